/*
 * Drives one credit report order from data entry to stored results, as a WPF element whose
 * DataContext must be a data provider of the expected type. On a context change, NewContext binds
 * an OrderObject for the order's fields and an OrderCore that holds submission state: stage,
 * request and response text, pending async results and the insubmission flag. Most other
 * properties read and write provider paths, and each change funnels into Ding, which recomputes
 * CanSubmit and the list of reasons against submitting. The Save command runs Submit, then the
 * optional DTD check, RequestReadyToSend and the async HTTP callbacks. Those end in ReplyReady,
 * which stores the vendor's XML by quality and copies scores into borrower credit records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using CT;
using BriveRex;
using Policy;
using CommonExtensions;
using System.Xml.Linq;
using System.ComponentModel;

namespace CreditReport
{
  /// <summary>
  /// Property-change subscriptions go through PropertyChanges.EventManager rather than a delegate
  /// field, so _Raise is the only way notifications reach listeners.
  /// </summary>
  public class Order : FrameworkElement, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged
    {
      add { PropertyChanges.EventManager.AddListener(this, value); }
      remove { PropertyChanges.EventManager.RemoveListener(this, value); }
    }
    internal void _Raise(string s) { PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s)); }
    /// <summary>
    /// Used as the change callback for provider-bound string properties, so any edit to those
    /// fields also re-evaluates whether the order can be submitted.
    /// </summary>
    internal void _Raise2(string s) { _Raise(s); CanSubmit = canexecutesave(); }
    /// <summary>
    /// The name is ignored and null is raised, which WPF treats as every property having changed.
    /// </summary>
    internal void _Raise3(string s) { _Raise(null); }
    /// <summary>
    /// Used when there is no OrderCore to write into: the deferred notification makes bindings
    /// re-read the property and see that the value did not change.
    /// </summary>
    internal void RaiseDelayed(string s) { TrackedJob.SchedBackground(new OneArgAction<string>(_Raise, s).Call); }

    /// <summary>
    /// Carries the request and its body through BeginGetRequestStream, so OnGotRequestStream can
    /// write the body and OnExecuteStop can find the request to abort.
    /// </summary>
    public class GetRequestStreamState
    {
      public HttpWebRequest r;
      public byte[] postdata;
      public GetRequestStreamState(HttpWebRequest ri, byte[] b) { r = ri; postdata = b; }
    }

    public const Int32 numberscorefactors = 5;

    /// <summary>
    /// Pairs a provider path with the public property name announced when that path's value
    /// changes.
    /// </summary>
    public class BoundToNorbelor
    {
      string path = null;
      string propname = null;

      public BoundToNorbelor(string p, string pn) { path = p; propname = pn; }
      /// <summary>
      /// Returns null when there is no provider, when the value is null, or when the provider hands
      /// back an Exception; otherwise the value's text. The Handle is given dinger already bound to
      /// propname, so its callback names this property.
      /// </summary>
      public string get(CTDataProviderBase b, Action<string> dinger)
      {
        if (b == null) return null;
        var h = new Handle(new OneArgAction<string>(dinger, propname).Call);
        var v = b.GetValueOf(h, path);
        if (v == null || v is Exception) return null;
        return v.ToString();
      }
      /// <summary>
      /// Without a provider the write is dropped and only a deferred notification is sent;
      /// otherwise the value is stored and the property is announced at once.
      /// </summary>
      public void set(CTDataProviderBase b, string val, Action<string> dinger)
      {
        if (b == null) { TrackedJob.SchedBackground(new OneArgAction<string>(dinger, propname).Call); return; }
        b.SetValueOf(path, val);
        dinger(propname);
      }
    }
    /// <summary>
    /// Field view of the bound order, created together with MyCore and order in NewContext; all
    /// three are null whenever there is no valid context.
    /// </summary>
    internal OrderObject MyOrder = null;
    internal OrderCore MyCore = null;
    CTDataProviderBase order = null;
    /// <summary>
    /// Cache of the three bureau slots, rebuilt by InitBureaus; reset to null on every context
    /// change.
    /// </summary>
    string[] bureaus = null;
    bool bureausPending = false;

    /// <summary>
    /// Save and Stop are routed commands, so they reach this element through its CommandBindings
    /// when invoked from inside it. The shared vendor list is filled once per construction.
    /// </summary>
    public Order()
    {
      Focusable = false;
      DataContextChanged += new DependencyPropertyChangedEventHandler(Order_DataContextChanged);
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, OnExecuteSave));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Stop, OnExecuteStop));
      AllVendors.Fill();
    }

    /// <summary>
    /// Each async stage keeps a different AsyncState: the connect stage holds a
    /// GetRequestStreamState and the receive stage holds the HttpWebRequest itself. Each is
    /// unpacked accordingly before calling Abort. Aborting makes the pending callback finish with
    /// an exception, and that callback's catch logs it and clears insubmission.
    /// </summary>
    void OnExecuteStop(object j, ExecutedRoutedEventArgs args)
    {
      if (pending_connect != null && !pending_connect.IsCompleted)
      {
        var asgr = pending_connect.AsyncState as GetRequestStreamState;
        if (asgr != null) { Stage = "Cancelled request"; asgr.r.Abort(); }
        pending_connect = null;
      }
      if (pending_receive != null && !pending_receive.IsCompleted)
      {
        var hwr = pending_receive.AsyncState as HttpWebRequest;
        if (hwr != null) { Stage = "Cancelled retrieval"; hwr.Abort(); }
        pending_receive = null;
      }
    }

    /// <summary>
    /// Submit reports its preconditions by throwing, so this catch turns them into a logged error
    /// and a "Stopped at error" stage.
    /// </summary>
    void OnExecuteSave(object j, ExecutedRoutedEventArgs args)
    {
      try { Submit(); }
      catch (Exception ex) { LogException2(ex); }
    }

    /// <summary>
    /// Collects every blocking reason rather than stopping at the first, so the UI can list them
    /// all; returns true only when the list ends up empty. Only two cases return early, an already
    /// submitted order and an unbound one, because later checks need MyOrder.
    /// </summary>
    public bool ReadyToSubmit(List<string> reasonsNot)
    {
      reasonsNot.Clear();
      Vendor v = null;
      if (SubmitDate != null)
      {
        reasonsNot.Add("This order has already been processed. Create a new credit report order.");
        return false;
      }
      if (MyOrder == null)
      {
        reasonsNot.Add("This Credit Report Order is not bound to data");
        return false;
      }
      // Only the first two borrowers are checked. An SSN counts as present when it has at least
      // nine characters.
      if (!MyOrder.Borrowers.Any()) reasonsNot.Add("The subject of the credit report has not been selected");
      else
      {
        var borrower = new Subject(MyOrder.Borrowers.First(), Ding);
        if (string.IsNullOrEmpty(borrower.LastName)) reasonsNot.Add("The Borrower is missing a last name");
        if (string.IsNullOrEmpty(borrower.FirstName)) reasonsNot.Add("The Borrower is missing a first name");
        if (borrower.SS.Length < 9) reasonsNot.Add("The Borrower SSN is missing or incomplete");
        if (!borrower.Address.IsComplete()) reasonsNot.Add("The borrower address information is incomplete");
        if (MyOrder.Borrowers.Count > 1)
        {
          var joint = new Subject(MyOrder.Borrowers[1], Ding);
          if (string.IsNullOrEmpty(joint.LastName)) reasonsNot.Add("The Co-Borrower is missing a last name");
          if (string.IsNullOrEmpty(joint.FirstName)) reasonsNot.Add("The Co-Borrower is missing a first name");
          if (joint.SS.Length < 9) reasonsNot.Add("The Co-Borrower SSN is missing or incomplete");
          if (!joint.Address.IsComplete()) reasonsNot.Add("The Co-Borrower address information is incomplete");
        }
      }
      // The vendor checks form a chain: unusable or "Do Not Use" vendors skip the credential,
      // upload and DTD checks.
      v = ChosenVendor;
      if (v == null) reasonsNot.Add("A credit reporting agency has not been selected");
      else if (!v.IsUsable) reasonsNot.Add("The credit agency '" + v + "' is not available for new report orders.");
      else if (v.IsDeprecated) reasonsNot.Add("You have marked credit agency '" + v + "' as 'Do Not Use'.");
      else
      {
        // Registers Ding on the vendor so later changes to its settings re-run these checks.
        v.AddChangeHandler(Ding);
        if (v.UseCertificate && v.CertificateMatch == null)
        {
          reasonsNot.Add("Communication with " + v.Name + " requires selection of a digital certificate.");
          if (!string.IsNullOrEmpty(v.CertificateName)) reasonsNot.Add("The certificate name " + v.CertificateName + " could not be resolved against the local certificate store.");
        }
        if (string.IsNullOrEmpty(v.InternalAccountIdentifier) && v.RequireInternalAccountIdentifier) reasonsNot.Add("The InternalAccountIdentifier has not been configured for " + v.Name);
        if (string.IsNullOrEmpty(v.LoginAccountIdentifier)) reasonsNot.Add("The LoginAccountIdentifier has not been configured for " + v.Name);
        if (string.IsNullOrEmpty(v.LoginAccountPassword)) reasonsNot.Add("The LoginAccountPassword has not been configured for " + v.Name);
        if (string.IsNullOrEmpty(ChosenVendor.AlternateName) && ChosenVendor.UseAlternateName) reasonsNot.Add("The Provider ID has not been configured for " + ChosenVendor.Name);

        // order is non-null here because NewContext sets it whenever it sets MyOrder. GetUpload
        // answers in four ways: null means still being fetched (Ding is called back later), an
        // Exception is a failure, UnsetValue means none is defined, and an empty string means an
        // empty or missing file.
        var uu = v.GetUpload(order.Target, Ding);
        if (uu == null) reasonsNot.Add("The upload required by the vendor is still being obtained");
        else if (uu is Exception) reasonsNot.Add("ERROR retrieving the upload " + v.UploadRequired + ": " + (uu as Exception).Message);
        else if (uu == DependencyProperty.UnsetValue) reasonsNot.Add("The vendor does not identify a valid upload for ordering credit reports");
        else if (object.Equals(uu, string.Empty)) reasonsNot.Add("The upload required by the vendor was an empty file or could not be found.");

        // Unlike the upload, an UnsetValue DTD is acceptable: Submit then skips validation.
        var ww = v.GetDtd(order.Target, Ding);
        if (ww == null) reasonsNot.Add("The DTD required by the vendor is still being obtained");
        else if (ww is Exception) reasonsNot.Add("ERROR retrieving the DTD " + v.DtdFile + ": " + (ww as Exception).Message);
        else if (ww != DependencyProperty.UnsetValue && object.Equals(ww, string.Empty)) reasonsNot.Add("The DTD required by the vendor was an empty file or could not be found.");
      }

      if (!UseEquifax && !UseExperian && !UseTransUnion)
      {
        reasonsNot.Add("At least one credit repository must be selected");
      }

      if (string.IsNullOrEmpty(TypeOfReport))
      {
        reasonsNot.Add("The Type of credit report has not been selected");
      }

      // "Submit" and "Add" must not carry an existing CreditReportIdentifier, and every other
      // action code needs one. For example, "Reissue" with an empty identifier adds a reason.
      if (string.IsNullOrEmpty(ActionCode))
      {
        reasonsNot.Add("The Action Code has not been selected");
      }
      else if (ActionCode == "Submit" || ActionCode == "Add")
      {
        if (!string.IsNullOrEmpty(CreditReportIdentifier)) reasonsNot.Add("A CreditReportIdentifier has been entered. To re-order, change Action Code from '" + ActionCode + "' to one like 'Reissue'.");
      }
      else
      {
        if (string.IsNullOrEmpty(CreditReportIdentifier))
        {
          reasonsNot.Add("The indicated action code requires a CreditReportIdentifier");
        }
      }

      if (string.IsNullOrEmpty(Submitter))
      {
        reasonsNot.Add("The name of the Submitter (individual requesting the report) is unknown.");
      }

      if (MyOrder.Lender == null) reasonsNot.Add("The lender information has not been provided");
      else
      {
        var lender = new Subject(MyOrder.Lender, Ding);
        if (string.IsNullOrEmpty(lender.CompanyName)) reasonsNot.Add("The lender name has not been provided");
        if (!lender.Address.IsComplete()) reasonsNot.Add("The lender address information is incomplete");
      }


      return reasonsNot.Count < 1;
    }

    /// <summary>
    /// The collection is owned by MyCore and refreshed in place by canexecutesave, so bindings keep
    /// one instance while its contents change.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> ReasonsAgainst
    {
      get
      {
        if (MyCore == null) return null;
        else return MyCore.ReasonsAgainst;
      }
    }

    /// <summary>
    /// While insubmission is set this returns false without touching ReasonsAgainst, which keeps
    /// Save disabled for the whole send and receive cycle.
    /// </summary>
    private bool canexecutesave()
    {
      if (MyCore == null) return false; // Is there no data context? Don't enable.
      if (MyCore.insubmission) return false; // Are we already doing this? Don't enable (again).
      var rr = new List<string>();
      var rrr = ReadyToSubmit(rr);
      ReasonsAgainst.UpdateValueCollection(rr);
      return rrr;
    }

    /// <summary>
    /// Stored in MyCore. Unchanged writes are skipped, and writes with no core only trigger a
    /// delayed notification.
    /// </summary>
    public bool CanSubmit
    {
      get
      {
        return MyCore != null && MyCore.CanSubmit;
      }
      set
      {
        if (value == CanSubmit) return;
        if (MyCore == null) { RaiseDelayed("CanSubmit"); return; }
        MyCore.CanSubmit = value;
      }
    }

    /// <summary>
    /// Recomputes CanSubmit first, then announces every property, because most values here derive
    /// from provider paths that may have changed together.
    /// </summary>
    protected void _Ding()
    {
      CanSubmit = canexecutesave();
      _Raise(null);
    }

    /// <summary>
    /// Provider, vendor and collection callbacks all go through here, so the full refresh runs as a
    /// scheduled job rather than inside the caller.
    /// </summary>
    protected void Ding()
    {
      TrackedJob.SchedBackground(_Ding);
    }

    /// <summary>
    /// Proxy to MyCore: reads give null and writes are dropped when there is no core.
    /// </summary>
    string request_data { get { return MyCore == null ? null : MyCore.request_data; } set { if (MyCore == null) return; MyCore.request_data = value; } }

    /// <summary>
    /// Checks run before any state changes and throw on failure. The upload and DTD are fetched
    /// with a null callback because this call only uses the current values. A DTD of UnsetValue
    /// leaves vendordtddata null, which later bypasses validation.
    /// </summary>
    void Submit()
    {
      request_data = null;
      var v = ChosenVendor;
      if (v == null || v is LeakedVendor) throw new Exception("Invalid vendor");
      if (string.IsNullOrEmpty(v.UploadRequired)) throw new Exception("No Upload defined.");
      if (order == null) throw new Exception("No object context established for this order.");
      if (SubmitDate != null) throw new Exception("This order has already been processed. Please create and fill out a new order");

      var upy = v.GetUpload(order.Target, null);
      if (upy == null) throw new Exception("Still obtaining vendor's upload definition");
      if (upy is Exception) throw upy as Exception;
      var upload = upy.ToString();
      if (string.IsNullOrEmpty(upload)) throw new Exception("Retrieved upload is empty");
      var ddy = v.GetDtd(order.Target, null);
      if (ddy == null) throw new Exception("Still obtaining vendor's DTD definition");
      if (ddy == DependencyProperty.UnsetValue) vendordtddata = null;
      else
      {
        if (ddy is Exception) throw ddy as Exception;
        vendordtddata = ddy.ToString();
        if (string.IsNullOrEmpty(vendordtddata)) throw new Exception("Retrieved DTD is empty");
      }

      // From here on every failure path resets insubmission, since it is what blocks CanSubmit.
      MyCore.insubmission = true;
      try
      {
        Stage = "Generating upload data";

        object res;
        // The MTWaits scope holds until work started by the script finishes, so res is complete
        // when read.
        using (new MTWaits())
        {// Wait for any work we start to complete.
          // The vendor's upload script runs against the order and returns the request body; null,
          // an Exception or empty text each end the submission with a logged error.
          res = order.ExecuteScript("Credit report upload script, vendor " + v.ExtendedName, upload, v);
        }
        if (res == null) { LogException("Upload Generated no data"); MyCore.insubmission = false; return; }
        if (res is Exception) { LogException("Upload failed: " + (res as Exception).Message); MyCore.insubmission = false; return; }
        request_data = Convert.ToString(res);
        if (string.IsNullOrEmpty(request_data)) { LogException("Upload generated an empty result"); MyCore.insubmission = false; return; }
      }
      catch (Exception ex) { LogException2(ex); MyCore.insubmission = false; return; }

      // Without a DTD the request goes straight to sending; otherwise ValidateRequest decides
      // whether it is sent.
      if (string.IsNullOrEmpty(vendordtddata)) { RequestReadyToSend(); return; }
      ValidateRequest();
    }

    /// <summary>
    /// Any DOCTYPE in the request is replaced by one named after the root element, whose internal
    /// subset is the vendor DTD. The text is then re-read with DTD validation so that any violation
    /// throws. Only this copy carries the DOCTYPE; request_data itself is sent unchanged.
    /// </summary>
    private void ValidateRequest()
    {
      if (string.IsNullOrEmpty(vendordtddata)) return;
      if (string.IsNullOrEmpty(request_data)) return;
      try
      {
        Stage = "Validating upload";
        var xd = XDocument.Parse(request_data);
        if (xd.DocumentType != null) xd.DocumentType.Remove();
        var xdt = new XDocumentType(xd.Root.Name.LocalName.ToString(), null, null, vendordtddata);
        xd.Root.AddBeforeSelf(xdt);
        var xdr = xd.ToString();
        byte[] data = UTF8Encoding.ASCII.GetBytes(xdr);
        var postStream = new System.IO.MemoryStream(data);
        var xs = new System.Xml.XmlReaderSettings();
        xs.CheckCharacters = true;
        xs.DtdProcessing = System.Xml.DtdProcessing.Parse;
        xs.ValidationType = System.Xml.ValidationType.DTD;
        // With no resolver, only the inline DTD text is used and no external references are
        // fetched.
        xs.XmlResolver = null;
        using (var xr = System.Xml.XmlReader.Create(postStream, xs))
        {
          while (xr.Read()) { }
        }
        RequestReadyToSend();
      }
      catch (Exception ex)
      {
        // A rejected request is still kept, through SaveRequestData(false), under the path used
        // for rejected requests instead of the accepted one.
        Stage = "Upload not valid and will not be sent";
        LogException2(new Exception("Unable to validate upload", ex));
        MyCore.insubmission = false;
        SaveRequestData(false);
      }
    }

    /// <summary>
    /// Static handler; the sender is the Order whose context changed.
    /// </summary>
    static void Order_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      Order co;
      if ((co = sender as Order) == null) return;
      co.NewContext(e.NewValue as CTDataProviderBase);
    }

    /// <summary>
    /// A provider whose type is not identifier 41 with extension "CT" is logged and treated as no
    /// context. The passthru subscription moves from the old core to the new one, so this element
    /// only hears its current core. The bureau cache is dropped because it belongs to the old
    /// provider.
    /// </summary>
    void NewContext(CTDataProviderBase b)
    {
      if (b != null && (!(b.MyType != null && b.MyType.Identifier == 41) || b.MyType.Extension != "CT")) { LogError("Credit report order placed in context of wrong type: " + b.MyType); b = null; }
      order = b;
      bureaus = null;
      if (MyCore != null) MyCore.PropertyChanged -= passthru;
      if (b == null)
      {
        MyOrder = null;
        MyCore = null;
      }
      else
      {
        MyOrder = new OrderObject(b, Ding);
        MyCore = OrderCore.FindOrCreateBinding(b);
        MyCore.PropertyChanged += passthru;
      }
      Ding();
    }

    /// <summary>
    /// A null name from the core means everything changed, so the full Ding refresh runs; named
    /// changes are forwarded as they are.
    /// </summary>
    void passthru(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == null) Ding();
      else _Raise(e.PropertyName);
    }

    /// <summary>
    /// A leading XML declaration is removed before storing, because the text is inserted as a
    /// DOCTYPE internal subset. For example, "&lt;?xml version=\"1.0\"?&gt;&lt;!ELEMENT A ANY&gt;"
    /// is stored as "&lt;!ELEMENT A ANY&gt;".
    /// </summary>
    string vendordtddata { get { return MyCore == null ? null : MyCore.vendordtddata; } set { if (MyCore == null) return; if (value != null && value.StartsWith("<?xml")) { int uc = value.IndexOf("?>"); if (uc > 4) value = value.Substring(uc + 2); } MyCore.vendordtddata = value; } }

    /// <summary>
    /// The getter has side effects. It re-subscribes to AllVendors, removing before adding so
    /// exactly one handler stays attached. When the order has no vendor key and the default vendor
    /// is not a LeakedVendor, it writes that vendor's key into the order. A stored key is matched
    /// first against vendor keys, then against vendor names.
    /// </summary>
    public Vendor ChosenVendor
    {
      get
      {
        if (MyOrder == null) return null;
        AllVendors.CollectionChanged -= AllVendors_CollectionChanged;
        AllVendors.CollectionChanged += AllVendors_CollectionChanged;
        var vendorkey = MyOrder.SVendor;
        if (String.IsNullOrEmpty(vendorkey))
        {
          var v = AllVendors.DefaultVendor;
          if (v != null && !(v is LeakedVendor)) { vendorkey = MyOrder.SVendor = v.Key; return v; }
        }
        var sv = AllVendors.FirstOrDefault(v => v.Key == vendorkey);
        if (sv == null) sv = AllVendors.FirstOrDefault(v => v.Name == vendorkey);
        if (sv != null) sv.PrepareToUse(order.Target);
        return sv;
      }
      // Choosing a vendor copies its MISMO version and its default bureau choices into the order.
      // Clearing it clears all three bureaus.
      set
      {
        if (ChosenVendor == value) return;
        if (MyOrder == null) { RaiseDelayed("ChosenVendor"); return; }
        if (value == null)
        {
          MyOrder.SVendor = null;
          MyOrder.MismoVersion = null;
          UseExperian = UseEquifax = UseTransUnion = false;
        }
        else
        {
          MyOrder.SVendor = value.Key;
          MyOrder.MismoVersion = value.MismoVersion;
          UseExperian = value.UseExperian;
          UseEquifax = value.UseEquifax;
          UseTransUnion = value.UseTransUnion;
          value.PrepareToUse(order.Target);
        }
        Ding();
      }
    }

    /// <summary>
    /// Vendors being added or removed can change which vendor the order resolves to, so the usual
    /// refresh runs.
    /// </summary>
    void AllVendors_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      Ding();
    }

    public AllVendorList AllVendors
    {
      get { return Statics.allvendors; }
      set { } // we ignore assignments to this.
    }


    public AllCertificates AllCertificates
    {
      get { return Statics.allcert; }
      set { } // we ignore assignments to this.
    }

    /// <summary>
    /// The three bureau slots are read once per context and cached. A slot whose value is still
    /// indeterminate stays null, and the next read asks again.
    /// </summary>
    void InitBureaus()
    {
      // The array is rebuilt only when absent or when a previous read left a slot pending.
      if (bureaus != null && !bureausPending) return;
      bureaus = new string[3];
      bureausPending = false;
      if (order == null) return;
      for (var bx = 0; bx < 3; bx++)
      {
        var s = new Handle(Ding);
        // The three slots live at consecutive paths RT7102, RT7103 and RT7104.
        var obj = order.GetValueOf(s, "RT" + (7102 + bx));
        // One indeterminate slot marks the whole cache pending, so the next call rebuilds all
        // three.
        if (s.Indeterminate) { bureausPending = true; continue; }
        if (obj != null && obj is Exception) obj = null;
        bureaus[bx] = obj == null ? null : obj.ToString();
      }
    }

    /// <summary>
    /// Returns -1 when not found. FindBureau(null) finds the first empty slot.
    /// </summary>
    int FindBureau(string s)
    {
      InitBureaus();
      return bureaus.ToList().IndexOf(s);
    }

    /// <summary>
    /// Returns false for an index outside 0 to 2, for a value already in place, with no context, or
    /// when the provider write does not return a provider object. The cache changes only on
    /// success. For example, FindBureau(null) returning -1 when all slots are full makes this a
    /// no-op.
    /// </summary>
    bool SetBureau(int loc, string s)
    {
      if (loc < 0 || !(loc < 3)) return false;
      InitBureaus();
      if (bureaus[loc] == s) return false;
      if (order == null) return false;
      var res = order.SetValueOf("RT" + (7102 + loc), s, SetFlags.NoWarningDialog);
      if (res == null || !(res is CTDataProviderBase)) return false;
      bureaus[loc] = s;
      return true;
    }

    /// <summary>
    /// A value that is not yet determined reads as false; the Handle brings Ding back once it
    /// resolves.
    /// </summary>
    bool BooleanLookup(string pth)
    {
      if (String.IsNullOrEmpty(pth))
        return false;
      if (order == null) return false;
      var h = new Handle(Ding);
      var v = order.GetValueOf(h, pth);
      if (h.Indeterminate) return false;
      return Cast.GetBoolean(v);

    }

    /// <summary>
    /// true is stored as "1" and false as null, which clears the field.
    /// </summary>
    bool SetBoolean(String path, bool v)
    {
      if (order == null) return false;
      if (String.IsNullOrEmpty(path)) return false;
      var ox = order.SetValueOf(path, v?"1":null, SetFlags.NoWarningDialog);
      return ox != null && ox is CTDataProviderBase;
    }

    /// <summary>
    /// A bureau counts as chosen if its name sits in any of the three slots or its direct flag path
    /// reads true. Setting it writes both forms.
    /// </summary>
    public class BureauMapper
    {
      public string val;
      public string directpath;
      public bool get(Order o)
      {
        o.InitBureaus();
        if (o.bureaus.Contains(val)) return true;
        return o.BooleanLookup(directpath);
      }

      public void set(Order o, bool value)
      {
        if (!value)
        { // Clear anywere we find
          // Removes every occurrence, at most three. With no free slot, turning a bureau on leaves
          // the slots as they are, but the direct flag is still set.
          for (int k = 3; k > 0; k--)
          {
            var i = o.FindBureau(val);
            if (i < 0) break;
            o.SetBureau(i, null);
          }
        }
        else
        { // Store in first empty slot
          var i = o.FindBureau(null);
          o.SetBureau(i, val);
        }
        o.SetBoolean(directpath, value);
      }
    }

    /// <summary>
    /// Shared by all instances; they hold only the slot name and flag path, and take the Order as
    /// an argument.
    /// </summary>
    static BureauMapper expmap = new BureauMapper() { val = "EXPERIAN(TRW)", directpath = "CT14973" };
    static BureauMapper tumap = new BureauMapper() { val = "TRANSUNION", directpath = "CT14974" };
    static BureauMapper eqfxmap = new BureauMapper() { val = "EQUIFAX", directpath = "CT14972" };

    /// <summary>
    /// Setters skip unchanged values, so a bureau already on is never placed in a second slot.
    /// </summary>
    public bool UseExperian { get { return expmap.get(this); } set { if (value == UseExperian) return; expmap.set(this, value); Ding(); } }
    public bool UseTransUnion { get { return tumap.get(this); } set { if (value == UseTransUnion) return; tumap.set(this, value); Ding(); } }
    public bool UseEquifax { get { return eqfxmap.get(this); } set { if (value == UseEquifax) return; eqfxmap.set(this, value); Ding(); } }

    public string Error { get { return MyCore == null ? null : MyCore.Error; } internal set { if (String.Equals(Error, value)) return; if (MyCore == null) { RaiseDelayed("Error"); return; } MyCore.Error = value; } }
    /// <summary>
    /// Messages accumulate, each followed by a line break.
    /// </summary>
    public void LogError(string s) { if (Error == null) Error = s + "\r\n"; else Error = Error + s + "\r\n"; }
    public static event Action<Exception> OnException = null;
    /// <summary>
    /// Always appends to Error as well as raising OnException.
    /// </summary>
    public void LogException(string s) { Stage = "Stopped at error"; if (OnException != null) OnException(new Exception(s)); LogError(s); }
    /// <summary>
    /// Unlike LogException, this appends to Error only when nobody handles OnException.
    /// </summary>
    public void LogException2(Exception ex) { Stage = "Stopped at error"; if (OnException != null) OnException(ex); else LogError(ex.Message); }

    /// <summary>
    /// With no core it shows "unknown". If the core has no stage, it falls back to
    /// FinalDisposition, or "Not Started" when that is empty.
    /// </summary>
    public String Stage { get { return MyCore == null ? "unknown" : MyCore.Stage == null ? (string.IsNullOrEmpty(FinalDisposition) ? "Not Started" : FinalDisposition) : MyCore.Stage; } internal set { if (String.Equals(Stage, value)) return; if (MyCore == null) { RaiseDelayed("Stage"); return; } MyCore.Stage = value; } }
    IAsyncResult pending_receive { get { return MyCore == null ? null : MyCore.pending_receive; } set { if (MyCore == null) return; MyCore.pending_receive = value; } }
    IAsyncResult pending_connect { get { return MyCore == null ? null : MyCore.pending_connect; } set { if (MyCore == null) return; MyCore.pending_connect = value; } }

    /// <summary>
    /// SuppressSend stops here with the request built and, if a DTD exists, validated. A send is
    /// refused while an earlier connect or receive is still pending.
    /// </summary>
    void RequestReadyToSend()
    {
      if (MyCore.SuppressSend)
      {
        Stage = "Stopped at send"; MyCore.insubmission = false;
        return;
      }
      if (MyCore.pending_receive != null) { LogException("Attempt to send while a receive is still in progress"); MyCore.insubmission = false; return; }
      if (pending_connect != null) { LogException("Attempt to send while a connection attempt is still in progress"); MyCore.insubmission = false; return; }
      try
      {
        Stage = "Sending request";
        var ven = ChosenVendor;
        var sendthere = ven.SendUri(request_data);
        var postdata = ven.PostData(request_data);

        // The vendor supplies the address and body; a client certificate is attached only when the
        // vendor requires one, and responses are never served from cache.
        var connect = (WebRequest.Create(sendthere) as HttpWebRequest);
        if (ven.UseCertificate)
        {
          connect.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequired;
          connect.ClientCertificates.Add(ven.CertificateMatch.MyCertificate);
        }
        connect.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
        ven.SpecialPreparation(connect);
        // With a body, the rest of the send continues in OnGotRequestStream. SubmitDate and the
        // stored request are only set once the body is written.
        if (postdata != null)
        {
          connect.Method = "POST";
          connect.ContentType = ven.SendMIME;
          Stage = "Connecting...";
          pending_connect = connect.BeginGetRequestStream(OnGotRequestStream, new GetRequestStreamState(connect, postdata));
          return;
        }

        Stage = "Waiting for response";
        Mark();
        SaveRequestData(true);

        pending_receive = connect.BeginGetResponse(OnGotReply, connect);
      }
      catch (Exception ex)
      {
        LogException2(ex);
        MyCore.insubmission = false;
      }
    }

    /// <summary>
    /// Setting SubmitDate makes both ReadyToSubmit and Submit refuse this order from now on.
    /// </summary>
    void Mark() {SubmitDate = DateTime.Now;}

    string response_data { get { return MyCore == null ? null : MyCore.response_data; } set { if (MyCore == null) return; MyCore.response_data = value; } }
    public string ResponseData { get { return response_data; } }

    /// <summary>
    /// Runs as an async callback, off the main thread. Work that touches the stage, SubmitDate and
    /// the provider is sent to the main thread, while BeginGetResponse is started from here.
    /// </summary>
    void OnGotRequestStream(IAsyncResult iar)
    {
      ThreadGather.Detect();
      pending_connect = null;// We are responding to this, and once the threading dust settles it is no longer pending.
      var asgr = iar.AsyncState as GetRequestStreamState; if (asgr == null) return;
      var res_data = asgr.r; if (res_data == null) return;
      try
      {
        // The stream is disposed after the body is written, which completes the upload before the
        // response is requested.
        using (var iff = res_data.EndGetRequestStream(iar)) // Can only call endgetrequstream once
        {
          iff.Write(asgr.postdata, 0, asgr.postdata.Length);
        }
        TrackedJob.InMainThread(
        delegate
        {
          Stage = "Waiting for response";
          Mark();
          SaveRequestData(true);
        });
        pending_receive = res_data.BeginGetResponse(OnGotReply, res_data);
      }
      catch (Exception ex)
      {
        // We are running in the threadpool here, so no exceptions can propagate further                
        TrackedJob.InMainThread(delegate { LogException2(ex); Stage = "Connection attempt failed"; MyCore.insubmission = false; });
      }
    }

    /// <summary>
    /// Reads the whole reply as UTF-8, switching encoding if a byte order mark is present. The text
    /// is stored on the main thread, then ReplyReady is scheduled to process it.
    /// </summary>
    void OnGotReply(IAsyncResult iar)
    {
      ThreadGather.Detect();
      pending_receive = null; // completed
      var res_data = iar.AsyncState as HttpWebRequest; if (res_data == null) return;
      try
      {
        var hwr = res_data.EndGetResponse(iar) as System.Net.HttpWebResponse;
        using (Stream outs = hwr.GetResponseStream())
        {
          string tostr = null;
          using (StreamReader sr = new StreamReader(outs, System.Text.Encoding.UTF8, true)) // detectencodingfrombytereadorder = true
          {
            tostr = sr.ReadToEnd();
          }
          TrackedJob.InMainThread(delegate { response_data = tostr; });
          TrackedJob.SchedBackground(ReplyReady);
        }
      }
      catch (Exception ex)
      {
        // We are running in the threadpool here, so no exceptions can propagate further
        TrackedJob.InMainThread(delegate { LogException2(ex); Stage = "Retrieval failed"; MyCore.insubmission = false; });

      }
    }

    public XElement ResponseXML
    {
      get
      {
        if (MyCore == null) return null; else return MyCore.response_xml;
      }
    }

    XElement final_xml
    {
      get { return MyCore == null ? null : MyCore.finalxml; }
      set { if (MyCore != null) MyCore.finalxml = value; }
    }

    /// <summary>
    /// Reads announce through _Raise2. Writes announce every property through _Raise3, which
    /// includes Stage, whose text falls back to FinalDisposition.
    /// </summary>
    static BoundToNorbelor finaldisp = new BoundToNorbelor("RT7105", "FinalDisposition");
    public string FinalDisposition { get { return finaldisp.get(order, _Raise2); } set { finaldisp.set(order, value, _Raise3); } }

    static BoundToNorbelor crident = new BoundToNorbelor("CT4056", "CreditReportIdentifier");
    /// <summary>
    /// Writes are skipped when the value is unchanged, so an unchanged write does not announce the
    /// property.
    /// </summary>
    public string CreditReportIdentifier
    {
      get { return crident.get(order, _Raise2); }
      set
      {
        if (String.Equals(CreditReportIdentifier, value)) return;
        crident.set(order, value, _Raise2);
      }
    }

    static BoundToNorbelor typerep = new BoundToNorbelor("CT11595", "TypeOfReport");
    public string TypeOfReport
    {
      get { return typerep.get(order, _Raise2); }
      set
      {
        if (String.Equals(TypeOfReport, value)) return;
        typerep.set(order, value, _Raise2);
      }
    }

    static BoundToNorbelor acode = new BoundToNorbelor("CT11596", "ActionCode");
    public string ActionCode { get { return acode.get(order, _Raise2); } set { if (String.Equals(ActionCode, value)) return; acode.set(order, value, _Raise2); } }

    static BoundToNorbelor submitter = new BoundToNorbelor("presentationDS:UserName", "Submitter");
    /// <summary>
    /// Read-only; the name comes from "presentationDS:UserName" and ReadyToSubmit requires it to be
    /// present.
    /// </summary>
    public string Submitter { get { return submitter.get(order, _Raise2); } }

    static BoundToNorbelor subdat = new BoundToNorbelor("CT9353", "SubmitDate");
    /// <summary>
    /// Kept as text in DataStandards.DateFormat and parsed back with Cast.ToDate; empty text reads
    /// as null. A non-null value marks the order as already processed.
    /// </summary>
    internal DateTime? SubmitDate
    {
      get
      {
        var r = subdat.get(order, _Raise2);
        if (string.IsNullOrEmpty(r)) return null;
        return Cast.ToDate(r);
      }
      set
      {
        if (value == null) subdat.set(order, null, _Raise2); else
          subdat.set(order, value.Value.ToString(DataStandards.DateFormat), _Raise2);
      }
    }

    /// <summary>
    /// Whatever _ReplyReady does, insubmission is cleared afterwards, which lets CanSubmit recover.
    /// </summary>
    void ReplyReady()
    {
      try { _ReplyReady(); }
      catch (Exception ex) { LogException2(ex); }
      finally { MyCore.insubmission = false; }
    }

    /// <summary>
    /// An accepted request goes to CT14408 and a rejected one to RT14408. SuppressStore disables
    /// both writes.
    /// </summary>
    void SaveRequestData(bool good)
    {
      if (MyCore == null || MyCore.SuppressStore) return;
      if (order == null) return;
      if (good)
        order.SetValueOf("CT14408", request_data);
      else
        order.SetValueOf("RT14408", request_data);
    }

    void ClearRequestData()
    {
      if (MyCore == null || MyCore.SuppressStore) return;
      if (order == null) return;
      order.SetValueOf("CT14408", null);
    }

    /// <summary>
    /// The three response paths hold at most one value between them. Missing clears all three, Bad
    /// keeps the raw text in CT14407, Incomplete keeps the parsed XML in CT14405, and Final keeps
    /// it in CT14406.
    /// </summary>
    enum SaveQuality { Missing, Bad, Incomplete, Final }
    void SaveResponse(SaveQuality q)
    {
      if (MyCore == null || MyCore.SuppressStore || order == null) return;
      switch (q)
      {
        case SaveQuality.Missing:
          order.SetValueOf("CT14405", null);
          order.SetValueOf("CT14406", null);
          order.SetValueOf("CT14407", null);
          break;
        case SaveQuality.Bad:
          order.SetValueOf("CT14405", null);
          order.SetValueOf("CT14406", null);
          order.SetValueOf("CT14407", ResponseData);
          break;
        case SaveQuality.Incomplete:
          order.SetValueOf("CT14405", ResponseXML);
          order.SetValueOf("CT14406", null);
          order.SetValueOf("CT14407", null);
          break;
        case SaveQuality.Final:
          order.SetValueOf("CT14405", null);
          order.SetValueOf("CT14406", ResponseXML);
          order.SetValueOf("CT14407", null);
          break;
      }
    }

    /// <summary>
    /// Raised with every disposition, even when SuppressStore keeps it from being written to the
    /// order.
    /// </summary>
    public static event Action<string> OnFinalDisposition = null;
    void SetFinalDisposition(string s)
    {
      if (MyCore != null && !MyCore.SuppressStore && order != null)
        FinalDisposition = s;
      if (OnFinalDisposition != null) OnFinalDisposition(s);
    }

    /// <summary>
    /// With finishit false this only reports whether CREDIT_ERROR_MESSAGE elements exist. With true
    /// it also stores the reply as Incomplete and records the disposition and stage.
    /// </summary>
    bool FoundErrorElements(bool finishit)
    {
      if (ResponseXML == null) return false;
      if (ResponseXML.Descendants("CREDIT_ERROR_MESSAGE").Count() != 0)
      {
        if (!finishit) return true;
        SaveResponse(SaveQuality.Incomplete);
        SetFinalDisposition("Response contains error elements");
        Stage = "Response contains errors";
        return true;
      }
      return false;
    }

    /// <summary>
    /// Stages of handling: blank text is stored as Missing, text that is not XML is stored as Bad
    /// with the raw reply, and parsed XML must yield an identifier before it is judged complete.
    /// </summary>
    void _ReplyReady()
    {
      Stage = "Response received";
      if (string.IsNullOrEmpty(ResponseData))
      { LogError("Response was blank"); SaveResponse(SaveQuality.Missing); SetFinalDisposition("Response was blank"); Stage = "Response cannot be processed"; return; }
      try { MyCore.response_xml = XElement.Parse(ResponseData); }
      catch (Exception ex) { MyCore.response_xml = null; SaveResponse(SaveQuality.Bad); SetFinalDisposition("Response was not valid XML: " + ex.Message); LogError("Response was not valid XML: " + ex.Message); Stage = "Response cannot be processed"; return; }

      var rx = ResponseXML;
      string crid = null;
      // The identifier comes from the first CREDIT_RESPONSE carrying either CreditReportIdentifier
      // or CreditReportTransactionIdentifier, tried in that order.
      foreach (var tgs in new string[] { "CREDIT_RESPONSE", })
        foreach (var xr2 in rx.Descendants(tgs))
        {
          crid = xr2.AttributeVal("CreditReportIdentifier");
          if (!string.IsNullOrEmpty(crid)) break;
          crid = xr2.AttributeVal("CreditReportTransactionIdentifier"); // For Transunion
          if (!string.IsNullOrEmpty(crid)) break;
          crid = null; // Didn't find it? Coninue other tags.
        }
      // Without an identifier, error elements take priority as the disposition; otherwise the
      // reply is stored as incomplete.
      if (crid == null)
      {
        if (FoundErrorElements(true)) return;
        else
        {
          SaveResponse(SaveQuality.Incomplete); SetFinalDisposition("Response does not contain a Credit Report Identifier");
          LogError("Missing CreditReportIdentifier");
          Stage = "Response is incomplete";
        }
        return;
      }
      CreditReportIdentifier = crid;

      // Any liability, credit file or score element makes the reply final. Error elements then
      // only add "with warnings" to the stage, and scores are extracted.
      bool valid = rx.Descendants("CREDIT_LIABILITY").Any() || rx.Descendants("CREDIT_FILE").Any();
      if (!valid) valid = rx.Descendants("CREDIT_SCORE").Any();
      if (valid) // It is final, store both the result and the store and quit.
      {
        SaveResponse(SaveQuality.Final);
        if (FoundErrorElements(false))
          Stage = "Reponse received and stored (with warnings)";
        else
          Stage = "Response received and stored";
        SetFinalDisposition(Stage);

        ExtractData(MyCore.response_xml);
      }
      else
      {
        if (FoundErrorElements(true)) return;
        SaveResponse(SaveQuality.Incomplete);
        Stage = "Partial response (pending?) received and stored";
        SetFinalDisposition(Stage);
      }
    }

    /// <summary>
    /// Stores each bureau score from the reply into the credit record of the matching order
    /// borrower. The issue date is converted before the loop: hyphens are removed, and text of
    /// eight or more characters in YYYYMMDD order becomes MMDDYYYY followed by "120000". A missing
    /// date is stored as an empty string.
    /// </summary>
    void ExtractData(XElement reply)
    {
      if (order == null || MyOrder == null || MyCore == null || MyCore.SuppressStore) return;
      var il = reply.Descendants("CREDIT_SCORE").ToList();
      var date_ = reply.DescendantsAndSelf().Attributes("CreditReportFirstIssuedDate").Select(c => c.Value).FirstOrDefault();
      if (date_ == null) date_ = string.Empty;
      else
      {
        date_ = date_.Replace("-", "");
        if (date_.Length >= 8)
          date_ = date_.Substring(4, 2) + date_.Substring(6, 2) + date_.Substring(0, 4) + "120000";
      }
      if (!il.Any()) return;
      //Each score element has a borrowerid, a credit source, complete with source data.
      // Note that one subject may have significant credit reports on more than one credit bureau.
      foreach (var csc in il)
      {

        // Scores without a BorrowerID, or from a source other than Equifax, TransUnion or
        // Experian, are skipped.
        var bid = csc.AttributeVal("BorrowerID");
        if (String.IsNullOrEmpty(bid)) { continue; }

        var crtype = csc.AttributeVal("CreditRepositorySourceType");
        CScoreFields sc = new CScoreFields();
        switch (crtype)
        {
          case "Equifax": sc.ScoreF = "CT9813"; sc.FactorF[0] = "CT13868"; sc.FactorF[1] = "CT13869"; sc.FactorF[2] = "CT13870"; sc.FactorF[3] = "CT13871"; sc.FactaF = "CT14789"; sc.IssueDateF = "CT13888"; break;
          case "TransUnion": sc.ScoreF = "CT9814"; sc.FactorF[0] = "CT13872"; sc.FactorF[1] = "CT13873"; sc.FactorF[2] = "CT13874"; sc.FactorF[3] = "CT13875"; sc.FactaF = "CT14791"; sc.IssueDateF = "CT13889"; break;
          case "Experian": sc.ScoreF = "CT9340"; sc.FactorF[0] = "CT13876"; sc.FactorF[1] = "CT13877"; sc.FactorF[2] = "CT13878"; sc.FactorF[3] = "CT13879"; sc.FactaF = "CT14790"; sc.IssueDateF = "CT13890"; break;
          default: sc = null; break;
        }
        if (sc == null || sc.Incomplete)
        {/* Unknown 2nd parter supplied */
          continue;
        }

        // This finds the borrower's CREDIT_FILE from the same repository as this score. It is used only to
        // look for a FACTA alert message when the score itself has no inquiries indicator.
        var corepair = reply.Descendants("CREDIT_FILE").FirstOrDefault(cf => cf.AttributeVal("BorrowerID") == bid && cf.Attributes("CreditRepositorySourceType").Any(t => t.Value == crtype));
        // The reply's BORROWER with the same ID and a non-empty SSN gives the SSN, which is
        // compared with hyphens removed against each order borrower's SS.
        var bor = reply.Descendants("BORROWER").Where(b => b.AttributeVal("BorrowerID") == bid && !String.IsNullOrEmpty(b.AttributeVal("_SSN"))).FirstOrDefault();
        if (bor == null) { continue; }
        var ssn = bor.AttributeVal("_SSN").Replace("-", "");
        if (String.IsNullOrEmpty(ssn)) continue;
        
        // now find the borrower that has this ssn number
        Subject co = MyOrder.Borrowers.Select(j => new Subject(j, Ding)).Where(b => b.SS == ssn).FirstOrDefault();
        // When no order borrower matches, or the match has no provider, the method returns, so
        // later scores in the reply are not stored.
        if (co == null) return;
        if (co.provider == null) return;
        // now find the credit information, or create it, and proceed to update it.
        var creditinfo = co.provider.ConvertToList(co.provider.GetValueOf("*CT9556")).FirstOrDefault();
        if (creditinfo == null)
        {
          creditinfo = co.provider.MyContainer.CreateOne(co.provider.LookupTran("685.CT"));
          if (creditinfo == null)
          {
            continue;
          }
          var mf = order.MyContainer.MainFolder;
          creditinfo.SetValueOf("CT9556", co.provider);
          if (mf != null) creditinfo.SetValueOf("CT9339", mf);
        }

        creditinfo.SetValueOf(sc.ScoreF, csc.AttributeVal("_Value"));
        var foc = csc.Elements("_FACTOR").ToList();
        // At most four factors are stored, in document order; extra slots keep their earlier
        // values when the reply has fewer factors.
        for (int i = 0; i < CScoreFields.numberOfFactors; i++)
        {
          if (foc.Count <= i) break;
          var f = FactorFormat(foc[i]);
          creditinfo.SetValueOf(sc.FactorF[i], f);
        }

        String facs = null;
        // A "Y" FACTA inquiries indicator gives a fixed sentence. Otherwise the matching credit
        // file's alert is used, found by category or by text prefix, with its lines joined by line
        // breaks and "FACTA: " changed to "FACTA-". With neither, null clears the field.
        if (csc.Attributes("FACTAInquiriesIndicator").Any(j => j.Value == "Y"))
          facs = "FACTA-Risk Score Value was adversely affected by credit inquiries present in the credit file.";
        else if (corepair != null)
        {
          var factaalert
            = corepair.Elements("_ALERT_MESSAGE").FirstOrDefault(j => j.Attributes("_CategoryType").Any(ct => ct.Value == "FACTARiskScoreValue"))
            ?? corepair.Elements("_ALERT_MESSAGE").FirstOrDefault(am => am.Elements("_Text").Any(t => t.Value.StartsWith("FACTA: Risk Score Value")));
          if (factaalert != null)
            facs = string.Join("\r\n", factaalert.Elements("_Text").Select(tx => tx.Value.Replace("FACTA: ", "FACTA-")).ToArray());
        }
        creditinfo.SetValueOf(sc.FactaF, facs);

        creditinfo.SetValueOf(sc.IssueDateF, date_);
      }
    }

    /// <summary>
    /// The code is padded to three digits before the text: code "12" with text "T" gives "012-T",
    /// and a non-numeric code gives "???-T".
    /// </summary>
    static String FactorFormat(XElement f)
    {
      if (f == null) return String.Empty;
      var txt = f.AttributeVal("_Text");
      var val = f.AttributeVal("_Code");
      decimal code = (decimal)0.0;
      if (Decimal.TryParse(val, out code) == false) return "???-" + txt;
      return code.ToString("000") + "-" + txt;
    }

    /// <summary>
    /// Holds the provider paths where one bureau's score, four factors, FACTA text and issue date
    /// are stored. Incomplete is true only when no score path was assigned.
    /// </summary>
    public class CScoreFields
    {
      public const int numberOfFactors = 4;
      public string ScoreF;
      public string[] FactorF = new string[numberOfFactors];
      public string FactaF;
      public string IssueDateF;
      public Boolean Incomplete { get { return String.IsNullOrWhiteSpace(ScoreF); } }
    }

  }
}
