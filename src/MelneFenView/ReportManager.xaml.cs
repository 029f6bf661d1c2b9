/*
 * Lets the user pick a spreadsheet report from a working directory, copy templates into that
 * directory from a local folder or an online listing, and run the selected report. A run opens the
 * workbook and reads its Parameters sheet into a NameValueCollection. It turns the FormN entries
 * into FPOPlus column descriptors and validates them. On a background job it then queries the data
 * source for folder keys, downloads image data captures, and writes one XML element per folder (or
 * per issue) to a temporary file, which is imported into a DataSet sheet. Run state lives in
 * static fields that the UI thread sets before RunBack and the background code reads. The
 * UI-thread progress helpers also serve as the cancel check: they return false once listView1 is
 * re-enabled by the STOP click, and the background code then stops and finishes with whatever it
 * has written. OnlineTemplateDir and LocalTemplateDir are both derived from the single stored
 * value in pullf_templatedir.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using CT;
using System.IO;
using System.Windows.Media.Effects;
using System.Collections.Specialized;
using Norbelor;
using System.Net;
using BriveRex;
using System.Xml.Linq;
using System.Diagnostics;
using FocusReporting;
using System.Threading;
using System.Threading.Tasks;
using MelneFen;
using ExtendedDataSpace;
using CommonExtensions;

namespace MelneFenView
{
public partial class ReportManager : UserControl, INotifyPropertyChanged
 {
  #region basic
  /// <summary>
  /// Reads "Target" from the in-process repository through compute_target; it picks the default
  /// online template location and is also sent as the "who" of the data query.
  /// </summary>
  PullProperty<string> pull_target=new PullProperty<string>();

  /// <summary>
  /// Online template directory derived by compute_oltd; it is null when the stored setting is a
  /// local path.
  /// </summary>
  PullProperty<string> pull_oltd=new PullProperty<string>();
  /// <summary>
  /// Local template directory derived by compute_localtemplatedir; it is non-null only when the
  /// online value is null.
  /// </summary>
  PullProperty<string> pull_localtemplatedir=new PullProperty<string>();
  /// <summary>
  /// Working directory holding runnable reports; set in LoadedHandler or browseother_Click and used
  /// as the copy destination for templates.
  /// </summary>
  string basedir=null;
  /// <summary>
  /// Raw template-directory setting: blank, an http URL or a local path. Both derived pulls read
  /// it, and it is written only through the templatedir property or during LoadedHandler.
  /// </summary>
  PullField<string> pullf_templatedir=new PullField<string>();
  /// <summary>
  /// Pulls runs before InitializeComponent, so the generators and notify callbacks are attached
  /// before any property can be read during XAML loading.
  /// </summary>
  public ReportManager()
   {
    Pulls();
    InitializeComponent();
   }

  /// <summary>
  /// The two derived directory pulls raise PropertyChanged for their public property when they
  /// change; the raw field and the target pull get MarkDirty.DoNothing as their notify callback.
  /// </summary>
  void Pulls()
   {
    pullf_templatedir.MainThreadNotify=MarkDirty.DoNothing;
    pull_localtemplatedir.generate=compute_localtemplatedir;
    pull_localtemplatedir.MainThreadNotify=CheckLocalTemplateDir;
    pull_target.generate=compute_target;
    pull_target.MainThreadNotify=MarkDirty.DoNothing;
    pull_oltd.generate=compute_oltd;
    pull_oltd.MainThreadNotify=CheckOnlineTemplateDir;
   }

  /// <summary>
  /// The handle taken from m ties this read to the pull's dirty tracking, so pull_target recomputes
  /// when "Target" changes.
  /// </summary>
  string compute_target(IMarkDirty m)
   {
    return Repository.InProcess.Get<string>(m.GetHandle(),"Target");
   }

  /// <summary>
  /// Subscriptions are held by the shared event manager keyed on this instance rather than in a
  /// delegate field, and Raise fires through that same manager.
  /// </summary>
  public event PropertyChangedEventHandler PropertyChanged { add { CT.PropertyChanges.EventManager.AddListener(this,value); } remove { CT.PropertyChanges.EventManager.RemoveListener(this,value); } }

  internal void Raise(string s)
   {
    CT.PropertyChanges.EventManager.Fire(this,new PropertyChangedEventArgs(s));
   }

  /// <summary>
  /// The setters use this to re-raise a property's change notification after rejecting a value, so
  /// a bound control reads back the value that is still stored.
  /// </summary>
  internal void RaiseBack(Action a)
   {
    TrackedJob.SchedBackground(a);
   }

  bool IsOnline(string s)
   {
    if(string.IsNullOrEmpty(s)) return false;
    if(s.Length<5) return false;
    return s.Substring(0,5).ToUpper()=="HTTP:";
   }

  /// <summary>
  /// Blank setting: the default location comes from a static resource keyed by the target, or
  /// "loan" when the target is blank, and trailing 'f' characters are trimmed, so a value ending in
  /// report_templates/f ends in report_templates/. Online setting: it is returned with exactly one
  /// trailing slash. Local path: the result is null, which makes compute_localtemplatedir return
  /// the path.
  /// </summary>
  string compute_oltd(IMarkDirty m)
   {
    string s=pullf_templatedir.Get(m);
    if(string.IsNullOrWhiteSpace(s))
     {
      string target = pull_target.Get(m);
      if(string.IsNullOrWhiteSpace(target)) target="loan";
      return CT.Values.StaticResource(target,"report_templates/f").TrimEnd(new char[]{'f'});
     }
    if(IsOnline(s)) return s.TrimEnd(new char[]{'/'})+"/";
    return null;
   }

  void CheckOnlineTemplateDir()
   {
    Raise("OnlineTemplateDir");
   }

  public string OnlineTemplateDir
   {
    get
     {
      return pull_oltd.Get(null);
     }
    set
     {
      // Comparing with the raw setting avoids re-saving settings and refilling the list when the
      // value is unchanged. A null or empty value stores a blank setting, which switches back to
      // the default online location.
      if(string.Equals(templatedir,value)) return;
      if(string.IsNullOrEmpty(value) || IsOnline(value)) templatedir=value;
      else RaiseBack(CheckOnlineTemplateDir);
     }
   }

  /// <summary>
  /// Whenever an online directory resolves, including the default used for a blank setting, this
  /// yields null. LocalTemplateDir is therefore non-null only for a non-blank, non-http setting.
  /// </summary>
  string compute_localtemplatedir(IMarkDirty m)
   {
    string o = pull_oltd.Get(m);
    if(o!=null) return null; // use the online directory key directly 
    return pullf_templatedir.Get(m);
   }

  void CheckLocalTemplateDir()
   {
    Raise("LocalTemplateDir");
   }

  public string LocalTemplateDir
   {
    get
     {
      return pull_localtemplatedir.Get(null);
     }
    set
     {
      if(string.Equals(templatedir,value)) return;
      // Empty values are accepted here as well and likewise fall back to the default online
      // location.
      if(string.IsNullOrEmpty(value) || !IsOnline(value)) templatedir=value;
      else RaiseBack(CheckLocalTemplateDir); // online values get set just directly 
     }
   }

  /// <summary>
  /// This is the only path that persists the template setting. Every real change is written to user
  /// settings, saved, and followed by a refill of the template list.
  /// </summary>
  string templatedir
   {
    get
     {
      return pullf_templatedir.Look;
     }
    set
     {
      if(pullf_templatedir.Look==value) return;
      pullf_templatedir.Set(value);
      Properties.Settings.Default.ReportingTemplateDir=value;
      Properties.Settings.Default.Save();
      FillTemplate();
     }
   }
  #endregion
 
  #region header,miscellaneous
  /// <summary>
  /// Raised by Button_Click so the hosting window can hide this control.
  /// </summary>
  public event EventHandler OnHide;

  private void Button_Click(object sender, RoutedEventArgs e)
  {
   if(OnHide!=null) OnHide(this,new EventArgs());
  }

  private void LoadedHandler(object sender, RoutedEventArgs e)
  {
   // When no reporting directory is configured, a "MelneFen Reports" folder under the user's
   // Personal folder is used and created, so Fill finds an existing directory.
   basedir=global::MelneFenView.Properties.Settings.Default.ReportingDir;
   if(string.IsNullOrEmpty(basedir))
     {
      basedir=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"MelneFen Reports");
      Directory.CreateDirectory(basedir);
     }
   Fill(null);
   // The field is set directly rather than through templatedir, so the loaded value is not saved
   // back and the template list is filled only once, at the end of this handler.
   pullf_templatedir.Set(global::MelneFenView.Properties.Settings.Default.ReportingTemplateDir);
   // Radio selection follows the stored setting: blank selects radioButton1 (default online), a
   // local path selects radioButton3, and an explicit online URL selects radioButton2.
   if(string.IsNullOrWhiteSpace(pullf_templatedir.Look)) radioButton1.IsChecked=true;
   else if(!string.IsNullOrEmpty(LocalTemplateDir)) radioButton3.IsChecked=true;
   else radioButton2.IsChecked=true;
   // The Checked handler is attached after the initial selection, so the IsChecked assignment
   // above does not run it. Later checks of radioButton1 clear the setting back to the default.
   radioButton1.Checked+=(a,b)=>{OnlineTemplateDir=null;};
   // A null property name refreshes every binding on the control.
   Raise(null);
   FillTemplate();
  }

  /// <summary>
  /// Lists report workbooks in basedir. With starton null it tries to keep the current selection;
  /// otherwise it selects the file whose full path equals starton, ignoring case.
  /// </summary>
  private void Fill(string starton)
   {
    if(!Directory.Exists(basedir))
     {
      listView1.ItemsSource=null;
      return;
     }
    DirectoryInfo d = new DirectoryInfo(basedir);
    // "*.xls*" matches .xls, .xlsx and .xlsm. Read-only, hidden, system, directory and device
    // entries are excluded.
    var candidates = d.GetFiles("*.xls*").Where(di=>(di.Attributes & (FileAttributes.ReadOnly|FileAttributes.Hidden|FileAttributes.System|FileAttributes.Directory|FileAttributes.Device))==0).ToList();
    FileInfo sel = null;
    if(starton==null) sel=listView1.SelectedItem as FileInfo;
    else sel=candidates.FirstOrDefault(fi=>String.Equals(fi.FullName,starton,StringComparison.InvariantCultureIgnoreCase));
    listView1.ItemsSource=candidates;
    if(sel!=null) listView1.SelectedItem=sel;
   }

  private void ClearTemplates()
   {
    listView2.ItemsSource=null;
   }

  /// <summary>
  /// DTDs are ignored rather than processed, and no resolver is set, so no external entities are
  /// fetched. Both the online listing and the downloaded image captures are read with these
  /// settings.
  /// </summary>
  private static System.Xml.XmlReaderSettings SafeXmlSettings()
   {
    return new System.Xml.XmlReaderSettings() { DtdProcessing=System.Xml.DtdProcessing.Ignore, XmlResolver=null, IgnoreWhitespace=true };
   }

  /// <summary>
  /// A local template directory takes precedence. Otherwise the dir.xml listing under the online
  /// directory is loaded, and any failure while reading or parsing it just clears the list.
  /// </summary>
  private void FillTemplate()
   {
    string dir=LocalTemplateDir; // only fill the local directory if there is one 
    if(string.IsNullOrEmpty(dir))
     {
      // look for online
      dir=OnlineTemplateDir;
      if(!string.IsNullOrEmpty(dir))
       {
        Uri dirlist=new Uri(new Uri(dir),"dir.xml");
        XElement xel=null;
        try
         {
          using(System.Xml.XmlReader reader=System.Xml.XmlReader.Create(dirlist.ToString(),SafeXmlSettings())) xel=XElement.Load(reader);
         }
        catch{}
        if(xel==null)
         {
          ClearTemplates();
          return;
         }
        // The listing's own address is stored on the root element, so each OnlineEntry can resolve
        // its file relative to the listing.
        xel.SetAttributeValue("uri",dirlist);
        listView2.ItemsSource=xel.Elements("entry").Select(a=>new OnlineEntry(a)).ToList();
       }
      return;
     }
    if(!Directory.Exists(dir))
     {
      ClearTemplates();
      return;
     }
    DirectoryInfo d = new DirectoryInfo(dir);
    var candidates = d.GetFiles("*.xls*").Where(di=>(di.Attributes & (FileAttributes.ReadOnly|FileAttributes.Hidden|FileAttributes.System|FileAttributes.Directory|FileAttributes.Device))==0).ToList();
    listView2.ItemsSource=candidates;
   }

  /// <summary>
  /// Wraps one entry element of the online listing; the read-only properties expose its attributes
  /// as columns for listView2.
  /// </summary>
  public class OnlineEntry
   {
    XElement x;
    public OnlineEntry(XElement xi)
     {
      x=xi;
     }
    public string Name { get { return x.AttributeVal("Name"); } }
    public string Title { get { return x.AttributeVal("Title"); } }
    public string Length { get { return x.AttributeVal("Length"); } }
    public string LastWriteTime { get { return x.AttributeVal("LastWriteTime"); } }
    public Uri FullName { get { if(x.Parent==null) return null; return new Uri(new Uri(x.Parent.AttributeVal("uri")),Name.ToLower()); } }
   }

  /// <summary>
  /// Opens the selected report with the shell's default handler for its file type so the user can
  /// edit it. A missing file instead offers to refresh the list.
  /// </summary>
  private void configurebutton_Click(object sender, RoutedEventArgs e)
   {
    FileInfo fi = listView1.SelectedItem as FileInfo;
    if(fi==null) return;
    if(!File.Exists(fi.FullName))
     {
      if(BriveRex.Message.Show("Report not found. Update reports list?","NOTE",MessageBoxButton.YesNo)==MessageBoxResult.Yes)
       {
        Fill(null);
        return;
       }
      return;
     }
    // The Process handle is disposed at once; nothing waits for the opened application.
    using(Process p=Process.Start(fi.FullName)) {}
   }

  private void browseother_Click(object sender, RoutedEventArgs e)
   {
    // A null result from the dialog leaves basedir and the saved setting unchanged.
    string dir = WinFormXLS.GetDir(basedir,"Select Path To Primary Report Directory");
    if(dir!=null)
     {
      basedir=dir;
      global::MelneFenView.Properties.Settings.Default.ReportingDir=basedir;
      global::MelneFenView.Properties.Settings.Default.Save();
      Fill(null);
     }
   }

  #endregion

  /// <summary>
  /// A FormPageOrd extended with a source modifier m, the FormN line number it came from
  /// (fromline), an optional user label and an optional schema type code. It yields the column
  /// name, the XSD type and the data path for one report column.
  /// </summary>
  public class FPOPlus:FormPageOrd
   {
    public modifier m = modifier.image;
    public int fromline;
    public string schematype;
    public string label;
    /// <summary>
    /// Used when inputting xml data for any of its details that may arise.
    /// </summary>
    public static string Sanitize(string orig)
     {
      // Example: "Net Pay" becomes "Net_Pay" and "2nd" becomes "_2nd". An empty or null input
      // returns null.
      if(string.IsNullOrEmpty(orig)) return null;
      string r = string.Empty;
      foreach(char c in orig)
       {
        if(char.IsLetterOrDigit(c) || c=='.' || c=='-') r+=c.ToString(); // other non-name characters are permissible in xml but are likely to cause trouble in reporting, so we underscore them 
        else r+="_";
       }
      if(!char.IsLetter(r[0]) && r[0]!='_') r="_"+r; // if the user-provided label starts with a non-word character to begin with, we arbitrarily assume that the sanitized version starts with the only non-letter character that is permissible in an xml name 
      return r;
     }

    /// <summary>
    /// turns $ to sys_ and first non-alpha to _
    /// </summary>
    public static string UnderScore(string orig)
     {
      // Unlike Sanitize, empty input gives an empty string. Example: "$uuid" becomes "sys_uuid".
      if(string.IsNullOrEmpty(orig)) return string.Empty;
      orig=orig.Replace("$","sys_");
      orig=Sanitize(orig);
      return orig;
     }

    /// <summary>
    /// An explicit label wins after sanitizing; without one the deterministic FallbackLabel is
    /// used.
    /// </summary>
    public string Label
     {
      get
       {       
        if(label!=null) return Sanitize(label);
        return FallbackLabel;
       }
     }

    /// <summary>
    /// The code letter comes from the modifier: output "o", issues "i", forms "f", g "g", container
    /// "c", and "l" for image, folderDS, presentationDS and fpobased. The initial "_" is always
    /// replaced.
    /// </summary>
    public string FallbackLabel
     {
      get
       {
        string mcode = "_";
        if(m==modifier.output) mcode="o";
        else if(m==modifier.issues) mcode="i";
        else if(m==modifier.forms) mcode="f";
        else if(m==modifier.g) mcode="g";
        else
         {
          if(m==modifier.container) mcode="c";
          else mcode="l";
         }
        // Example: image with f=12, p=3 and ord "$uuid" gives "l12_p3sys_uuid". A g column "Rate",
        // which GetFPOs gives f=1 and p=1, gives "g1_p1Rate". runbutton_Click groups columns by
        // this value to find repeated sources.
        return mcode+f+"_p"+p+UnderScore(ord);
       }
     }
    /// <summary>
    /// Empty maps to "string"; "#", "$" and "%" map to "decimal"; "D" maps to "date"; any other
    /// code passes through verbatim as the type name.
    /// </summary>
    public string SchemaType { get { switch(schematype) { case null : case "" :return "string"; case "#" : case "$" : case "%" : return "decimal"; case "D" : return "date"; } return schematype; } }
    /// <summary>
    /// Entry for the schema request list: the bare label, or the label, "+" and the URL-encoded raw
    /// type code, e.g. "Amount+" followed by the encoded "$".
    /// </summary>
    public string SchemaSpec { get { if(string.IsNullOrEmpty(schematype)) return Label; return Label+"+"+schematype.UrlEncode(); } }
    /// <summary>
    /// Equality is by reference, so two descriptors parsed from identical parameters stay distinct;
    /// duplicate detection groups by label strings instead.
    /// </summary>
    public override bool Equals(object obj)
     {
      return this==obj;
     }
    public override int GetHashCode()
     {
       return base.GetHashCode();
     }
    /// <summary>
    /// Null yields an empty string, which GetXml relies on for placeholder attributes. Only decimal
    /// columns are filtered: "$1,234.50" becomes "1234.50".
    /// </summary>
    public string CleanData(string input)
     {
      if(input==null) return string.Empty;
      if(SchemaType!="decimal") return input;
      return new string(input.Where(c=>(char.IsDigit(c) || c=='.' || c=='+' || c=='-')).ToArray());
     }
    public string LivePath
     {
      get
       {
        // Bit 8 is set only for fpobased, image and output, so only those use the full
        // form/page/ordinal text. folderDS uses the bare ord, and the rest use "name:ord", e.g.
        // "g:Rate".
        if((m & modifier.fpobased)!=0) return m.ToString()+":"+ToString();
        if(m==modifier.folderDS) return ord; // global is implied
        return m.ToString()+":"+ord;
       }
     }

    /// <summary>
    /// Values below 8 carry a bare ordinal. Values with bit 8 set are parsed as form/page/ordinal
    /// strings in GetFPOs.
    /// </summary>
    public enum modifier
     {
      folderDS = 0,
      container = 1,
      presentationDS = 2,
      forms = 3,
      g = 4,
      issues = 5,
      fpobased = 8,
      image = 9,
      output = 10,
     }
   }


  /// <summary>
  /// Scans the keys Form1 through Form199 and skips empty ones. The prefix picks the modifier and
  /// is stripped; text without a known prefix stays image with its text unchanged. FormNLabel and
  /// FormNType supply the label and schema type.
  /// </summary>
  public static List<FPOPlus> GetFPOs(NameValueCollection nvc)
   {
    List<FPOPlus> lfpo = new List<FPOPlus>();
    for(int form=1;form<200;form++)
     {
      string s = "Form"+form;
      string f = nvc[s];
      if(string.IsNullOrEmpty(f)) continue;
      FPOPlus.modifier m=FPOPlus.modifier.image;
      if(f.StartsWith("image:")) f=f.Substring(6);
      else if(f.StartsWith("output:"))
       {
        f=f.Substring(7);
        m=FPOPlus.modifier.output;
       }
      else if(f.StartsWith("issues:"))
       { 
        f=f.Substring(7);
        m=FPOPlus.modifier.issues;
       }
      else if(f.StartsWith("forms:"))
       { 
        f=f.Substring(6);
        m=FPOPlus.modifier.forms;
       }
      else if(f.StartsWith("g:"))
       {
        f=f.Substring(2);
        m=FPOPlus.modifier.g;
       }
      else if(f.StartsWith("container:"))
       {
        f=f.Substring(10);
        m=FPOPlus.modifier.container;
       }
      else if(f.StartsWith("folderDS:"))
       {
        f=f.Substring(9);
        m=FPOPlus.modifier.folderDS;
       }
      else if(f.StartsWith("presentationDS:"))
       {
        f=f.Substring(15);
        m=FPOPlus.modifier.presentationDS;
       }
      FormPageOrd fpo;
      // Form/page/ordinal sources are parsed, and entries whose parsed form or page is not
      // positive are dropped.
      if((m & FPOPlus.modifier.fpobased)!=0)
       {
        fpo = new FormPageOrd(f);
        if(fpo.f<=0 || fpo.p<=0) continue;
       }
      else
       {
        if(string.IsNullOrEmpty(f)) continue;
        // Bare-ordinal sources get form 1 and page 1, so "g:Rate" yields ord "Rate" with f=1 and
        // p=1.
        fpo = new FormPageOrd() { f=1, p=1, ord=f };
       }
      FPOPlus lo = new FPOPlus() { fromline=form };
      lo.f=fpo.f;
      lo.p=fpo.p;
      lo.ord=fpo.ord;
      lo.m=m;
      // Entries with an empty ord are kept without label or type so that runbutton_Click can
      // reject them with a message naming their form and page.
      if(string.IsNullOrEmpty(lo.ord)) lfpo.Add(lo);
      else
       {
        f=nvc[s+"Label"];
        if(!string.IsNullOrEmpty(f)) lo.label=f;
        f=nvc[s+"Type"];
        if(!string.IsNullOrEmpty(f)) lo.schematype=f;
        lfpo.Add(lo);
       }
     }
    return lfpo;
   }


  /// <summary>
  /// Static run state shared by the UI handler and the background job, and across every
  /// ReportManager instance.
  /// </summary>
  static string filetoload=null;
  static NameValueCollection parameters=null;
  static IExcelApp xporter=null;
  static IExcelBook xbook=null;

  static string targo = null;


  /// <summary>
  /// Runs on the main thread. It returns false without appending once listView1 is enabled again,
  /// and background callers treat that as a cancel.
  /// </summary>
  private bool UpdateMessage(string append)
   {
    bool b = TrackedJob.GetInMainThread<bool>(()=>
     {
      if(listView1.IsEnabled) return false;
      runningblock.Text+=append;
      return true;
     });
    return b;
   }

  private bool UpdateOn(string what, string at)
   {
    bool b = TrackedJob.GetInMainThread<bool>(()=>
     {
      if(listView1.IsEnabled) return false;
      runningwhat.Text=what;
      runningat.Text=at;
      return true;
     });
    return b;
   }

  /// <summary>
  /// Used as keepgoing for folders without a live context, so GetXml never aborts those rows
  /// part-way.
  /// </summary>
  private bool AlwaysKeepGoing(int ign)
   {
    return true;
   }

  private bool UpdateProgress(int n)
   {
    bool b = TrackedJob.GetInMainThread<bool>(()=>
     {
      if(listView1.IsEnabled) return false;
      progressBar1.Value=n;
      return true;
     });
    return b;
   }

  /// <summary>
  /// The bank box service taken from this control's Tag when a run starts.
  /// </summary>
  static BankBoxPortal.bankbox datasource = null;

  /// <summary>
  /// Reportable issue bindings, loaded on the first issue run and then reused by later runs.
  /// </summary>
  static List<XmlBinderBase> forissues = null;

  /// <summary>
  /// A substring test, so any AdditionalFlags text containing "AllCompanies" turns it on.
  /// </summary>
  private static bool AllCompanies
   {
    get
     {
      if(parameters==null) return false;
      string ac = parameters["AdditionalFlags"];
      if(ac==null) return false;
      return ac.Contains("AllCompanies");
     }
   }

  /// <summary>
  /// Null when the parameter is absent or does not parse; runbutton_Click refuses to run without
  /// it.
  /// </summary>
  private static DateTime? mindate
   {
    get
     {
      if(parameters==null) return null;
      string ac = parameters["FolderCreationDateMinimum"];
      DateTime d=DateTime.MinValue;
      if(string.IsNullOrEmpty(ac) || !DateTime.TryParse(ac,out d)) return null;
      return d;
     }
   }

  private static bool GetIssues
   {
    get
     {
      if(parameters==null) return false;
      return Policy.Cast.GetBoolean(parameters["GetIssues"]);
     }
   }

  /// <summary>
  /// Namespace of the image and dataset elements; it is also paired with the schema URL in
  /// schemaLocation.
  /// </summary>
  static string ins = "http://reportdata.example/image";

  /// <summary>
  /// Collects the output either as an in-memory XElement or by streaming to a random file under the
  /// temp directory's "dynamicdata" folder. Finish returns the element or the file name, and
  /// ReportManager.Finish uses that type to pick the import method.
  /// </summary>
  public class DataOrFile:IDisposable
   {
    XElement x = null;
    System.Xml.XmlTextWriter writer = null;
    string filename = null;
    public DataOrFile(bool asfile, XName nm)
     {
      if(asfile)
       {
        string tdir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dynamicdata");
        if(!System.IO.Directory.Exists(tdir))
         {
          System.IO.Directory.CreateDirectory(tdir);
         }
        filename=System.IO.Path.Combine(tdir,System.IO.Path.GetRandomFileName()+".xml");
        writer = new System.Xml.XmlTextWriter(filename,System.Text.Encoding.ASCII);
        writer.WriteStartDocument();
        // In file mode, attributes must be added before the first child element, because the
        // writer can no longer write attributes on the root once content follows.
        writer.WriteStartElement(nm.LocalName,nm.NamespaceName);
       }
      else x=new XElement(nm);
     }
    public void Add(XAttribute a)
     {
      if(x!=null) x.SetAttributeValue(a.Name,a.Value);
      else if(writer!=null) writer.WriteAttributeString(a.Name.LocalName,a.Name.NamespaceName,a.Value);
     }
    public void Add(XElement e)
     {
      if(x!=null) x.Add(e);
      else if(writer!=null)
       {
        using(System.Xml.XmlReader reader=e.CreateReader())
         {
          writer.WriteNode(reader,false);
         }
       }
     }
    /// <summary>
    /// Closes the document and returns the file name once; after that the writer is null, so a
    /// second call in file mode returns null.
    /// </summary>
    public object Finish()
     {
      if(x!=null) return x;
      else if(writer!=null)
       {
        writer.WriteEndDocument();
        writer.Close();
        writer=null;
        return filename;
       }
      else return null;
     }
    /// <summary>
    /// Closes the writer only if Finish did not, which leaves a partial file behind on early exits.
    /// </summary>
    public void Dispose()
     {
      if(writer!=null)
       {
        writer.Close();
        writer=null;
       }
     }
   }

  /// <summary>
  /// Mutable flag shared by every Doubt delegate in one GetXml call. Handle callbacks set it
  /// whenever a live value may change, and GetXml re-reads until a pass finishes without any doubt.
  /// </summary>
  public class Doubter
   {
    public bool inval=false;
    public void Doubt() { inval=true;}
   }
  
  /// <summary>
  /// Builds one image element for folder key s, with folderUUID set to label. Image columns read
  /// the captured page data in qlook; other columns read live values from livecontext. It returns
  /// null as soon as keepgoing returns false.
  /// </summary>
  public static XElement GetXml(List<FPOPlus> lfpo,string s,Dictionary<string,FoundImage> qlook, string label, CTDataProviderBase livecontext, Func<int,bool> keepgoing, int progval, bool keepnullvalues)
   {
    XElement filler = new XElement(XName.Get("image",ins),new XAttribute("folderUUID",label));
    // The caller passes true only for its first folder, so the first row carries every column as
    // an empty attribute.
    if(keepnullvalues)
     {
      foreach(FPOPlus k in lfpo) filler.Add(new XAttribute(k.Label,k.CleanData(null)));
     }
    Doubter d = new Doubter();
    Action doubt=d.Doubt;
    Action doubtnotify = MarkDirty.DoNothing;
    foreach(FPOPlus lo in lfpo)
     {
      // keepgoing is checked before every column, so cancellation takes effect within one column.
      if(!keepgoing(progval)) return null;
      if(lo.m!=FPOPlus.modifier.image)
       {
        if(livecontext==null) continue; // if a datatesource was not specified then the non-image ordinals cannot be used 
        if(lo.m==FPOPlus.modifier.output)
         {
          while(true)
           {
            // The priming handles use DoNothing callbacks, so resolving the symbol does not by
            // itself mark the row as doubtful.
            Handle h = new Handle(){ Ready=doubtnotify, FastChanged=doubtnotify, Changed=doubtnotify };
            ExtendedDataSpace.OutputDS.GetSym(h,lo,livecontext);
            if(!h.Indeterminate) break;
            // we otherwise have to wait for the indeterminacy to clear
            Thread.Sleep(200);
            if(!keepgoing(progval)) return null;
           }
         }
        if(lo.m==FPOPlus.modifier.g)
         {
          while(true)
           {
            Handle h = new Handle(){ Ready=doubtnotify, FastChanged=doubtnotify, Changed=doubtnotify };
            ExtendedDataSpace.GlobalDS.GetSym(h,lo.ord,livecontext);
            if(!h.Indeterminate) break;
            // we otherwise have to wait for the indeterminacy to clear
            Thread.Sleep(200);
            if(!keepgoing(progval)) return null;
           }
         }
        string path = lo.LivePath;
        // Callbacks on this handle set the doubt flag if the value later changes, which triggers
        // the settle loop below.
        Handle w = new Handle(){ Ready=doubt, Changed=doubt, FastChanged=doubt };
        object ville = livecontext.GetValueOf(w,path);
        if(w.Indeterminate) doubt();
        if(ville==null) continue;
        filler.SetAttributeValue(lo.Label,lo.CleanData(ville.ToString()));
        continue;
       }
      // Matches qlook keys built as folder plus "." plus form number, e.g. s "1045" and form 7
      // give "1045.7". A folder without that form is skipped.
      string j = s+"."+lo.f;
      if(!qlook.ContainsKey(j)) continue;
      if(lo.IsMetaData)
       {
        if(lo.ord=="$created" || lo.ord=="$creationdate")
         {
          // Timestamps are written in the sortable yyyy-MM-ddTHH:mm:ss form. Unrecognised metadata
          // ordinals write nothing.
          filler.SetAttributeValue(lo.Label,LongTime.FromLong(qlook[j].timestamp).ToString("s"));
         }
        else if(lo.ord=="$uuid")
         {
          filler.SetAttributeValue(lo.Label,qlook[j].imageuuid.ToString("N"));
         }
        else if(lo.ord=="$exists")
         {
          filler.SetAttributeValue(lo.Label,"X");
         }
        else if(lo.ord=="$eventcount")
         {
          filler.SetAttributeValue(lo.Label,qlook[j].totalinstances.ToString());
         }
        continue;
       }
      XElement pages = qlook[j].data;
      string found = null;
      // A capture that failed to download is stored as an exception element, and every column of
      // that form then reads "EXCEPTION".
      if(pages.Name==XName.Get("exception")) found="EXCEPTION";
      else
       {
        // Takes the first page whose number attribute equals p as text, then the attribute whose
        // local name equals ord, ignoring its namespace.
        XElement page = pages.Elements(XName.Get("page")).Attributes(XName.Get("number")).Where(n=>n.Value==lo.p.ToString()).Select(c=>c.Parent).FirstOrDefault();
        if(page==null) continue;
        XAttribute v = page.Attributes().FirstOrDefault(a=>a.Name.LocalName==lo.ord);
        if(v==null) continue;
        found=lo.CleanData(v.Value);
       }
      filler.SetAttributeValue(lo.Label,found); // may be null
     }

    // Doubt can arise only from live reads, so rows without a live context skip this loop. Each
    // pass waits 100 ms, clears the flag and re-reads every non-image column.
    while(d.inval)
     {
      if(!keepgoing(progval)) return null;
      Thread.Sleep(100);
      d.inval=false;
      foreach(FPOPlus lo in lfpo)
       {
        if(lo.m==FPOPlus.modifier.image) continue;
        Handle h = new Handle(){Changed=doubt, Ready=doubt, FastChanged=doubt};
        Object ob = livecontext.GetValueOf(h,lo.LivePath);
        if(h.Indeterminate) doubt();
        XAttribute existing = filler.Attribute(lo.Label);
        if(ob==null)
         {
          // With keepnullvalues a null becomes an empty attribute; otherwise any existing
          // attribute is removed, so no stale value survives.
          if(keepnullvalues) ob=string.Empty;
          else
           {
            if(existing!=null) existing.Remove();
            continue;
           }
         }
        string trans = lo.CleanData(ob.ToString());
        if(existing==null) filler.Add(new XAttribute(lo.Label,trans));
        else if(existing.Value!=trans) existing.Value=trans;
       }
     }
    return filler;
   }


  /// <summary>
  /// One attachment record from the query. totalinstances starts at 1 only when both the uuid and
  /// the folder are present, and __RunBack later overwrites it with the size of its group.
  /// </summary>
  public class FoundImage
   {
    public string folder;
    public Guid imageuuid;
    public int formnumber=0;
    public long timestamp=0;
    public XElement data=null;
    public int totalinstances=0;
    public FoundImage(XElement x)
     {
      imageuuid=x.AttributeVal("uuid").ToGuidOrEmpty();
      folder=x.AttributeVal("folderid");
      if(x.Attribute("formNumber")!=null) formnumber=Convert.ToInt32(x.AttributeVal("formNumber"));
      if(x.Attribute("timestamp")!=null) timestamp=Convert.ToInt64(x.AttributeVal("timestamp"));
      if(imageuuid!=Guid.Empty && !string.IsNullOrWhiteSpace(folder)) totalinstances=1;
     }
   }


  /// <summary>
  /// Re-enabling listView1 is the signal every progress helper and Stopped check reads as "stop".
  /// </summary>
  private void BackToRunnable()
   {
    listView1.IsEnabled=true;
    runbutton.Content="Run";
    runbutton.Foreground=Brushes.Black;
    runbutton.Background=Brushes.White;
   }

  /// <summary>
  /// Returns true when the run was stopped. The awaited delays yield the UI thread, so a queued
  /// STOP click can run and a new status text can render.
  /// </summary>
  private async Task<bool> Stopped(string say=null)
   {
    await Task.Delay(50); // ticking time. bad timing
    if(listView1.IsEnabled) return true;
    if(!string.IsNullOrWhiteSpace(say)) runningblock.Text=say;
    // sleep here to wait for the runningblock text to update before returning
    await Task.Delay(50);
    return listView1.IsEnabled;
   }

  /// <summary>
  /// One button with two roles: while a run is active (listView1 disabled) a click only restores
  /// the idle state, which the running code then sees as cancellation. Returns inside the try still
  /// pass through finally, which quits the spreadsheet app and restores the button.
  /// </summary>
  private async void runbutton_Click(object sender, RoutedEventArgs e)
   {
    if(listView1.IsEnabled==false)
     {
      BackToRunnable();
      return;
     }
    FileInfo fi = listView1.SelectedItem as FileInfo;
    if(fi==null) return;
    if(!File.Exists(fi.FullName))
     {
      if(BriveRex.Message.Show("Report not found. Update reports list?","NOTE",MessageBoxButton.YesNo)==MessageBoxResult.Yes)
       {
        Fill(null);
        return;
       }
      return;
     }

    // Waits at most one second for the target; an empty result aborts before any UI changes.
    SyncEvalPull<string> targetpull = new SyncEvalPull<string>(pull_target.Get);
    targetpull.AllowDefault=false;
    targo = await targetpull.Get(TimeSpan.FromSeconds(1));
    if(string.IsNullOrEmpty(targo))
     {
      BriveRex.Message.Show("Cannot determine the application target.");
      return;
     }
    datasource = this.Tag as BankBoxPortal.bankbox;
    if(datasource==null)
     {
      BriveRex.Message.Show("Cannot locate a data source service");
      return;
     }
    filetoload=fi.FullName;
    try
     {
      // now that we've validated all the prerequisites, really start up the report.
      listView1.IsEnabled=false;
      runbutton.Content="STOP";
      runbutton.Background=Brushes.Red;
      runbutton.Foreground=Brushes.Yellow;
      runningblock.Text="Loading EXCEL...";
      progressBar1.Minimum=0;
      progressBar1.Maximum=100;
      progressBar1.Value=1;
      // Each Stopped check sits between slow steps, so STOP takes effect at the next boundary.
      if(await Stopped()) return;
      xporter = Exporting.GetExcelApp();
      if(xporter==null)
       {
        BriveRex.Message.Show("Unable to load the exporting interface for reporting");
        return;
       }
      if(await Stopped("Opening "+filetoload)) return;
      xbook = xporter.Open(filetoload);
      if(await Stopped("Reading "+filetoload)) return;

      ExtractParams(xbook);
      if(await Stopped()) return;

      // The date must come from the Parameters sheet, so this check can only follow ExtractParams.
      if(mindate==null)
       {
        BriveRex.Message.Show("This report does not configure the required DateTime FolderCreationDateMinimum");
        return;
       }
      if(await Stopped("Checking Parameters...")) return;
      SyncEvalPull<User> accountpull = new SyncEvalPull<User>(datasource.pull_account.Get);
      accountpull.AllowDefault=false;
      User account = await accountpull.Get(TimeSpan.FromSeconds(1));
      string userid=account?.NonBlankUserName??"Unknown User";
      SyncEvalPull<string> sponsorpull = new SyncEvalPull<string>(datasource.pull_sponsorid.Get);
      sponsorpull.AllowDefault=false;
      string who = await sponsorpull.Get(TimeSpan.FromSeconds(2));
      if(string.IsNullOrWhiteSpace(who))
       {
        BriveRex.Message.Show("Unable to determine the sponsoring company for this report.");
        return;
       }
      string withcompany = await new SyncEvalPull<string>(datasource.pull_sponsorname.Get).Get(TimeSpan.FromSeconds(1));
      if(AllCompanies)
       {
        // The AllCompanies option is allowed for only one sponsor id.
        if(who!="0000259e")
         {
          BriveRex.Message.Show("AllCompanies option -- access denied.");
          return;
         }
       }
      List<FPOPlus> lfpo = GetFPOs(parameters);
      if(!lfpo.Any() && !GetIssues)
       {
        BriveRex.Message.Show("The report does not configure any columns.");
        return;
       }
      if(await Stopped("Setting up Columns...")) return;
      // Form/page-based entries that parsed without an ordinal are rejected here, citing their
      // form and page.
      List<FPOPlus> toset = lfpo.Where(k=>string.IsNullOrEmpty(k.ord)).ToList();
      if(toset.Any())
       {
        FPOPlus fpop = toset.First();
        BriveRex.Message.Show("You must specify the a complete form/page/ordinal to access data from a form. Specifying only the form and page is no longer supported. ("+fpop.f+"/"+fpop.p+")");
        return;
       }
      List<FPOPlus> attaches = lfpo.ToList();
      // Columns with the same FallbackLabel read the same source. Such groups must agree on Label
      // and SchemaType, and otherwise the run is refused.
      List<IGrouping<string,FPOPlus>> flookup = attaches.GroupBy(k=>k.FallbackLabel).ToList();
      List<IGrouping<string,FPOPlus>> ulap = flookup.Where(k=>k.Count()>1).ToList();
      List<IGrouping<string,FPOPlus>> bad = ulap.Where(t=>t.Select(ti=>ti.Label).Distinct().Count()>1 || t.Select(ti=>ti.SchemaType).Distinct().Count()>1).ToList();
      if(bad.Any())
       {
        BriveRex.Message.Show("The report configures repeated columns but with conflicting labels and/or datatypes. (see "+bad.First().First()+")");
        return;
       }
      // For consistent repeats, every member but the first has its FormN key removed, e.g. Form3
      // and Form9 both "g:Rate" leave only Form3. The list is then parsed again.
      foreach(FPOPlus fpop in ulap.SelectMany(tr=>tr.Skip(1)))
       {
        if(fpop.fromline<1) continue;
        string string_to_delete = "Form"+fpop.fromline;
        if(parameters.AllKeys.Contains(string_to_delete)) parameters.Remove(string_to_delete);
       }
      // refetch, now trimmed and revalidated.
      lfpo = GetFPOs(parameters);
      attaches = lfpo.ToList();

      // Different sources that end up with the same Label would overwrite each other's attribute,
      // so this is refused.
      List<IGrouping<string,FPOPlus>> names = attaches.GroupBy(k=>k.Label).Where(gr=>gr.Count()>1).ToList();
      if(names.Any())
       {
        BriveRex.Message.Show("The report has a column-naming collision at "+names.First().Key);
        return;
       }
      // Issue columns are added to the same rows, so their names must not match any data column
      // label.
      if(GetIssues)
       {
        if(await Stopped("Adding Issue Columns...")) return;
        if(forissues==null)
         {
          forissues = BriveRex.Issue.GetAllXmlBindings();
          forissues.RemoveAll(b=>!b.reportable);
         }
        HashSet<string> checkit = new HashSet<string>(attaches.Select(fpop=>fpop.Label));
        foreach(XmlBinderBase xb in forissues)
         {
          if(checkit.Contains(xb.reportingcolumn))
           {
            BriveRex.Message.Show("The report has a column naming collision between issues and data, at "+xb.reportingcolumn);
            return;
           }
         }
       }

      if(await Stopped("Running "+filetoload)) return;
      // The awaited value is the temporary file name, or null when nothing was produced. A
      // cancelled background run rethrows TaskCanceledException here.
      var rv = await RunBack();
      runningblock.Text="Saving results...";
      // sleep a tick 
      await Task.Delay(100);
      Finish(rv,userid,withcompany);
     }
    catch(Exception x)
     {
      // Cancellation ends the run silently; any other exception is shown and reported.
      if(x is TaskCanceledException)
       {}
      else
       {
        BriveRex.Message.Show("Report Aborted: EXCEPTION: "+x.Message);
        ErrorManagement.ReportException(x);
       }
     }
    finally
     {
      // The exchange takes the app reference atomically. After a successful Finish it is already
      // null, so the released workbook is not quit.
      IExcelApp xp = Interlocked.Exchange(ref xporter,null);
      if(xp!=null) xp.Quit(); // this is for exceptional cases, when otherwise, the last release is supposed to clean it up.
      BackToRunnable();
     }
   }

  /// <summary>
  /// Rebuilds the static parameters from the Parameters sheet. No workbook leaves them null, and a
  /// workbook without that sheet leaves them empty.
  /// </summary>
  private void ExtractParams(IExcelBook xb)
   {
    parameters=null;
    if(xb==null) return;
    parameters=new NameValueCollection();
    var sht = xbook.FindSheet("Parameters");
    if(sht==null) return;
    foreach(string s in new string[] {"FolderCreationDateMinimum", "GetIssues", "AdditionalFlags"})
     {
      string v = sht.GetCell(s);
      if(!string.IsNullOrEmpty(v)) parameters[s]=v;
     }
    bool labelbail=false, typebail=false;
    // A FormN cell that returns null ends the scan, while a blank cell is skipped and scanning
    // continues.
    for(int i=1;i<=200;i++)
     {
      string s = "Form"+i;
      string l = sht.GetCell(s);
      if(l==null) return;
      if(!string.IsNullOrWhiteSpace(l)) parameters[s]=l;
      if(!labelbail)
       {
        string sl=s+"Label";
        l = sht.GetCell(sl);
        if(sl==null) labelbail=true;
        else if(!string.IsNullOrWhiteSpace(l)) parameters[sl]=l;
       }
      // Once a FormNType cell returns null, no later Type cells are read.
      if(!typebail)
       {
        string st=s+"Type";
        l = sht.GetCell(st);
        if(l==null) typebail=true;
        else if(!string.IsNullOrWhiteSpace(l)) parameters[st]=l;
       }
     }
   }

  /// <summary>
  /// Bridges TrackedJob to await through a TaskCompletionSource. Every exit of __RunBack must set
  /// the result or an exception, or this await never completes.
  /// </summary>
  private async Task<object> RunBack()
   {
    TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
    TrackedJob.RunAsync(()=>_RunBack(tcs));
    return await tcs.Task;
   }

  /// <summary>
  /// Any exception from the worker faults the task, so it resurfaces at the await in
  /// runbutton_Click.
  /// </summary>
  private void _RunBack(TaskCompletionSource<object> tcs)
   {
    try
     {
      __RunBack(tcs);
     }
    catch(Exception x)
     {
      tcs.TrySetException(x);
     }
   }

  private void __RunBack(TaskCompletionSource<object> tcs)
   {
    // The list holds issue columns first, then data columns, comma-separated, with the first item
    // appended straight after "=", e.g. "...&list=about,Amount+<encoded type>".
    string url = Values.PublicWebCall("xdict.aspx")+"?method=GetSimpleSchema&list=";
    if(GetIssues)
     {
      foreach(XmlBinderBase xb in forissues)
       {
        string str = xb.reportingcolumn;
        string est = xb.effectiveschematype;
        if(!string.IsNullOrEmpty(est)) str+="+"+est.UrlEncode();
        if(url.EndsWith("=")) url+=str;
        else url+=","+str;
       }
     }
    List<FPOPlus> exfpo = GetFPOs(parameters);
    foreach(FPOPlus lo in exfpo)
     {
      string str = lo.SchemaSpec;
      if(url.EndsWith("=")) url+=str;
      else url+=","+str;
     }

    // File mode, so a large dataset streams to disk. The schemaLocation attribute goes first
    // because attributes must precede child elements.
    using(DataOrFile fw = new DataOrFile(true,XName.Get("dataset",ins)))
     {
      // schemaLocation is the namespace and the schema URL separated by a space.
      fw.Add(new XAttribute(XName.Get("schemaLocation","http://www.w3.org/2001/XMLSchema-instance"),ins+" "+url));

      Platform platform = Repository.InProcess.Get<Platform>("Platform");
      foreach(FPOPlus lo in exfpo)
       {
        if(lo.m==FPOPlus.modifier.output)
         {
          ExtendedDataSpace.OutputDS.GetSym(null,lo,platform);
         }
        else if(lo.m==FPOPlus.modifier.g)
         {
          ExtendedDataSpace.GlobalDS.GetSym(null,lo.ord,platform);
         }
       }

      object acctandsince = null;
      // The anonymous object serialises to JSON with date, meta and who, plus issue_counts for
      // AllCompanies runs.
      if(AllCompanies) acctandsince = new { date=mindate.Value, meta=true, who=targo, issue_counts=true };
      else acctandsince = new { date=mindate.Value, meta=true, who=targo };
      string query = Newtonsoft.Json.JsonConvert.SerializeObject(acctandsince);
      string keylist = datasource.CTWebClient.Query(query);

      if(UpdateProgress(10)==false)
       {
        tcs.TrySetException(new TaskCanceledException());
        return;
       }
      List<string> ordered = keylist.Split(new char[]{' ', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries).ToList();
      // Duplicate keys are removed and the rest sorted numerically, so "10" follows "9" rather
      // than "1".
      ordered = ordered.Distinct().OrderBy(str=>Policy.Cast.ToDecimal(str)).ToList();

      if(!UpdateMessage("   Found: "+ordered.Count+" folders, "))
       {
        tcs.TrySetException(new TaskCanceledException());
        return;
       }

      datasource.PrefetchFolders(string.Join(" ",ordered.ToArray()));

      // Only forms referenced by columns are requested, and form 1 is never queried. An empty
      // filter skips the attachment query entirely.
      HashSet<int> formswithdata = new HashSet<int>(exfpo.Select(l=>l.f));
      formswithdata.Remove(1); // it's not terrible if there's a bunch of careless calls to form 1, but let's save the trouble and not query it. 
      List<FoundImage> images = new List<FoundImage>();

      string filterforms = string.Join(";",formswithdata.Select(f=>f.ToString()).ToArray());
      if(!string.IsNullOrEmpty(filterforms))
       {
        XElement found = datasource.CTWebClient.GetExternalAttachments("query="+query+"|forms="+filterforms);
        images = found.Descendants("attachment").Select(a=>new FoundImage(a)).ToList();
       }

      Dictionary<string,FoundImage> qlook = new Dictionary<string,FoundImage>();
      if(images.Any())
       {
        // Captures are grouped per folder and form. Only the newest by timestamp is kept, with the
        // group size as its instance count.
        List<IGrouping<string,FoundImage>> allbytypeandbyform = images.GroupBy(fi=>fi.folder+"."+fi.formnumber).ToList();
        Func<IGrouping<string,FoundImage>,FoundImage> reconstruction = g=>
         {
          FoundImage temp = g.OrderByDescending(k=>k.timestamp).FirstOrDefault();
          temp.totalinstances=g.Count();
          return temp;
         };
        qlook = allbytypeandbyform.ToDictionary(g=>g.Key,reconstruction); // faster dictionary lookups
       }

      if(!UpdateMessage("  "+qlook.Count+" images..."))
       {
        tcs.TrySetException(new TaskCanceledException());
        return;
       }
      if(UpdateProgress(20)==false)
       {
        tcs.TrySetException(new TaskCanceledException());
        return;
       }

      int total, current; 
      total=qlook.Count;
      current=0;
      // Per-folder weight: 10 for each non-image column, plus 100 when issues are wanted,
      // multiplied by the folder count.
      int extra = exfpo.Count(ilf=>ilf.m!=FPOPlus.modifier.image)*10;
      bool wantissues = exfpo.Any(ilf=>ilf.m==FPOPlus.modifier.issues);
      bool wantpresentation = exfpo.Any(ilf=>ilf.m==FPOPlus.modifier.presentationDS);
      if(GetIssues) extra+=100;
      extra*=ordered.Count;
      // Progress 20–100 is split by weight. With 50 images, 2 non-image columns, issues on and 10
      // folders: extra=1200 and imageshare=50*80/1250=3.2, so images advance 20 to 23 and folders
      // 23 to 100.
      decimal imageshare = total*80;
      if(total+extra>0) imageshare/=total+extra;
      foreach(FoundImage i in qlook.Values)
       {
        current++;
        if(UpdateOn("image",current.ToString())==false)
         {
          tcs.TrySetResult(fw.Finish());
          return;
         }
        // Capture data is fetched sequentially, one request per image.
        int updateat = 20+Convert.ToInt32(imageshare*current/total);
        try
         {
          // A failed download or parse is logged and recorded as an exception element instead of
          // stopping the run.
          byte[] data = datasource.CTWebClient.RetrievePart(i.imageuuid,CT.Values.SnapShotUri.ToString());
          using(System.Xml.XmlReader reader=System.Xml.XmlReader.Create(new StreamReader(new MemoryStream(data),true),SafeXmlSettings()))
           {
            i.data=XElement.Load(reader);
           }
         }
        catch(Exception x)
         {
          i.data=new XElement(XName.Get("exception"),x.Message);
          ErrorManagement.WriteToLog("\r\nException reading Image data capture for "+i.imageuuid+"\r\n");
          ErrorManagement.ReportException(x);
         }
        if(UpdateProgress(updateat)==false)
         {
          tcs.TrySetResult(fw.Finish());
          return;
         }
       }

      Func<int,BankBoxPortal.Folder> lookupfolder = CT.Repository.InProcess.Get<Func<int,BankBoxPortal.Folder>>("LookupFolder");

      // Convert.ToInt32 rounds 3.2 to 3, so in that example folder progress starts at 23.
      int folderstart = 20+Convert.ToInt32(imageshare);
      int folderspan = 100-folderstart;
      total=ordered.Count;
      current=0;
      CTDataProviderBase platform2 = null;
      DataContainer livecontext = null;
      try
       {
        BankBoxPortal.Folder f = null;
        bool firstbb=true;
        // Without a Platform in the repository no folder rows are written, and the dataset stays
        // empty.
        if(platform!=null)
         {
          foreach(string s in ordered)
           {
            // Labels: "L" plus the key for non-numeric keys, "R" plus the number for numeric ones,
            // and the folder's UUID text when the lookup finds one.
            string label = "L"+s;
            Guid? uuid=null;
            if(int.TryParse(s,out var nnums))
             {
              label="R"+nnums;
              if(lookupfolder!=null)
               {
                f = lookupfolder(nnums);
                if(f!=null)
                 {
                  if(f.UUIDAbs!=Guid.Empty)
                   {
                    uuid=f.UUIDAbs;
                    label=uuid.ToString();
                   }
                 }
               }
             }

            XElement folderdata = null;
            platform2 = null;
            // The full folder is fetched only when non-image columns or issues need it (extra>0)
            // and the key resolved to a folder UUID. Otherwise platform2 is null for this folder.
            if(extra>0 && uuid.HasValue)
             {
              // Retries until the fetch succeeds. No substitutes a bare element with only the
              // uuid, and Cancel finishes the dataset with the rows written so far.
              bool cont = false;
              while(!cont)
               {
                try
                 {
                  folderdata=datasource.CTWebClient.Fetch(uuid.Value);
                  cont=true;
                 }
                catch(Exception x)
                 {
                  MessageBoxResult mr = BriveRex.Message.Show("Retrieval of folder failed: "+x.Message+"\r\nRetry? (Cancel to End Report)","Retieval Failure",MessageBoxButton.YesNoCancel);
                  if(mr==MessageBoxResult.Yes) continue;
                  if(mr==MessageBoxResult.No)
                   {
                    folderdata = new XElement("cvagent", new XAttribute("uuid",uuid.Value)); // fake it, attempt to get just meta-data out of it instead.
                    cont=true;
                   }
                  else
                   {
                    tcs.TrySetResult(fw.Finish());
                    return;
                   }
                 }
               }
              // Each folder gets its own session repository and DataContainer, and the previous
              // container is marked discarded before being replaced.
              User owner = f.OwnerObject;
              Repository repo = new Repository(new object[] { "IsSession", true });
              repo.SetValue("TargetInfo",Repository.InProcess.Get<object>("TargetInfo"));
              // clean up old collection in case both 
              if(livecontext!=null) livecontext.Discarded=true;
              livecontext=new Norbelor.DataContainer(repo,folderdata,false,platform,true); // the last true was proper for instantiating a datacontainer in this fashion 
              livecontext.SetKey(f); // eval'ing without this results in every resource having the same container 
              repo.SetGenerator<User>("OwnerObject",vbc=>owner);
              if(wantpresentation) new PresentationDS().SessionInfo=repo;
              if(wantissues)
               {
                repo.SetFunc<IMarkDirty,int,CTDataProviderBase,bool>("FormSkipped",GetFormSkipped);
                new IssuesManager().MyContainer=livecontext;
               }

              platform2=livecontext.MainFolder;
              repo.SetValue("DB",platform2);
             }

            // Only folders with a live context use UpdateProgress as keepgoing, so only they can
            // be stopped inside GetXml.
            Func<int,bool> keepgoing = AlwaysKeepGoing;
            current++;
            int updateat = folderstart+folderspan*current/total;
            if(platform2!=null) keepgoing=UpdateProgress;
            List<XElement> issues = null;
            // Only want to generate the issues when it is necessary because it is an expensive proposition 
            if(GetIssues)
             {
              issues=IssueExportManager.ReportableIssues(folderdata);
             }
            // firstbb is true for the first folder only, so only that row gets empty placeholders
            // for every column.
            XElement attatched = GetXml(exfpo,s,qlook,label,platform2,keepgoing,updateat,firstbb);
            firstbb=false;
            if(attatched==null)
             {
              tcs.TrySetResult(fw.Finish());
              return;
             }
            // Without issue collection each folder yields one row. With it, a folder with no
            // reportable issues yields no row, and otherwise each issue gets a copy of the folder
            // row with the issue columns filled in.
            if(issues==null) fw.Add(attatched);
            else if(issues.Any())
             {
              foreach(XElement e in issues)
               {
                XElement more = new XElement(attatched);
                foreach(XmlBinderBase xb in forissues)
                 {
                  string fromissue = xb.Get(e);
                  TranslateCell(xb,platform2,ref fromissue);
                  more.SetAttributeValue(xb.reportingcolumn,fromissue);
                 }
                fw.Add(more);
               }
             }
            if(platform2!=null)
             {
              if(UpdateProgress(updateat)==false)
               {
                tcs.TrySetResult(fw.Finish());
                return;
               }
              if(UpdateOn("folder",current.ToString())==false)
               {
                tcs.TrySetResult(fw.Finish());
                return;
               }
             }
           }
         }
        if(UpdateOn(null,null)==false)
         {
          tcs.TrySetResult(fw.Finish());
          return;
         }

        tcs.TrySetResult(fw.Finish());
       }
      finally
       {
        // Marks the last folder's container discarded on every exit path, including cancellation
        // and exceptions.
        if(livecontext!=null) livecontext.Discarded=true;
       }
     } // end using 
   }

  /// <summary>
  /// Rewrites raw issue values for display, by column name; unnamed columns pass through unchanged.
  /// </summary>
  private void TranslateCell(XmlBinderBase b, CTDataProviderBase c, ref string s)
   {
    switch(b.reportingcolumn)
     {
      // A value without ':' is treated as a symbol and replaced by its name when a context exists.
      case "about":
       if(s==null) return;
       if(s.Contains(':') || c==null) return;
       ISymbol about = c.SymbolFor(s);
       if(about!=null) s=about.SName;
       return;
      case "satisfied":
       s=string.IsNullOrEmpty(s).ToString(); // if it was something, not satisfied==true
       return;
      // Negative or out-of-range step numbers become "Step n"; others index the "AllSteps" list,
      // e.g. 0 gives its first name.
      case "printstep":
       if(string.IsNullOrEmpty(s)) return;
       int nstep;
       if(!int.TryParse(s,out nstep)) return;
       if(nstep<0)
        {
         s="Step "+nstep;
         return;
        }
       List<string> names = Repository.InProcess.Pull<IEnumerable<string>>(ForceWait.Handle,"AllSteps").ToList();
       if(nstep>=names.Count)
        {
         s="Step "+nstep;
         return;       
        }
       s=names[nstep];
       return;
      default:return;
     }
   }

  /// <summary>
  /// Registered as the session's "FormSkipped" function. It returns true only when the latest entry
  /// found for the form converts to skippedguid; a null provider, a form below 1, a null value or
  /// an exception all give false.
  /// </summary>
  public static bool GetFormSkipped(IMarkDirty m, int form, CTDataProviderBase b)
   {
    if(b==null) return false;
    if(form<1) return false;
    Handle h = m.GetHandle();
    object skipfound = b.GetValueOf(h,"*$$151[$$149='"+form+"'][$$150='Prepare'][sortdescending()='$$148'][position()='0']/$$137");
    if(skipfound==null) return false;
    if(skipfound is Exception) return false;
    return skipfound.ToString().ToGuidOrEmpty()==skippedguid;
   }

  static Guid skippedguid = new Guid("01010000010105BB01010000010106BB");

  /// <summary>
  /// Imports the background output into a DataSet sheet, created if missing. A null result, from a
  /// run that wrote nothing, leaves the workbook untouched.
  /// </summary>
  private void Finish(object xmldata, string who, string withcompany)
   {
    if(xmldata==null) return;
    IExcelSheet s = xbook.FindSheet("DataSet");
    if(s==null) s=xbook.CreateSheet("DataSet");
    if(s==null)
     {
      BriveRex.Message.Show("Unable to find or create DataSet worksheet");
     }
    else
     {
      string rval;
      // The type of the run output picks the import: an element is imported directly, and a file
      // name is imported from disk.
      if(xmldata is XElement) rval = s.Import(xmldata as XElement);
      else rval = s.ImportXmlFile(xmldata.ToString());
      // Empty or "OK" counts as success; any other text is shown as the error.
      if(!string.IsNullOrEmpty(rval) && rval!="OK")
       {
        BriveRex.Message.Show(rval);
       }
      else
       {
        IExcelSheet p = xbook.FindSheet("Parameters");
        if(p!=null)
         {
          p.SetCell("RunWhen",DateTime.Now.ToString("MMM d, yyyy  hh:mm tt"));
          if(who!=null) p.SetCell("RunBy",who);
          if(withcompany!=null) p.SetCell("RunCompany",withcompany);
         }
        // Taking xporter here hands the workbook to the user and keeps the finally block in
        // runbutton_Click from quitting it. On failure the app stays set and is quit there.
        IExcelApp excel = Interlocked.Exchange(ref xporter,null);
        excel.ReleaseToUser();
       }
     }
   }

  /// <summary>
  /// A cancelled dialog keeps the current directory. The setter rejects online values and re-raises
  /// instead.
  /// </summary>
  private void button4_Click(object sender, RoutedEventArgs e)
   {
    LocalTemplateDir = WinFormXLS.GetDir(LocalTemplateDir,"Select Path To Template Source Directory")??LocalTemplateDir;
   }

  /// <summary>
  /// True when the extension starts with "xls", ignoring case: "a.xlsx" is true, while "a.csv" and
  /// "a" are false.
  /// </summary>
  private static bool IsExcelName(string s)
   {
    if(s==null) return false;
    string ext = Path.GetExtension(s);
    if(ext==null || !ext.TrimStart(new char[]{'.'}).ToUpper().StartsWith("XLS")) return false;
    return true;
   }

  /// <summary>
  /// Copies the selected template into basedir: online entries are downloaded and local files
  /// copied. Each asks before overwriting and then selects the new file in the report list.
  /// </summary>
  private void button5_Click(object sender, RoutedEventArgs e)
   {
    OnlineEntry ss = listView2.SelectedItem as OnlineEntry;
    if(ss!=null)
     {
      string wl = null;
      // A name without a spreadsheet extension is stripped of its last extension: "r.xlsm.txt" is
      // saved as "r.xlsm", and "r.dat" as "r.xlsx".
      if(IsExcelName(ss.Name)) wl=Path.Combine(basedir,Path.GetFileName(ss.Name));
      else
       {
        string ssq = Path.GetFileNameWithoutExtension(ss.Name);
        if(IsExcelName(ssq)) wl=Path.Combine(basedir,ssq);
        else wl=Path.Combine(basedir,ssq+".xlsx");
       }
      if(File.Exists(wl))
       {
        if(BriveRex.Message.Show("Overwrite existing file?","CONFIRM",MessageBoxButton.YesNo,MessageBoxImage.Exclamation,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
       }
      try
       {
        using(WebClient wc = new WebClient())
         {
          wc.DownloadFile(ss.FullName,wl);
         }
       }
      catch(Exception x)
       {
        ErrorManager.ReportException(x);
        BriveRex.Message.Show(x.Message+"\r\nSee the log file "+ErrorManager.LogFileName+" for more details.");
        return;
       }
      Fill(wl);
      return;
     }
    FileInfo fi = listView2.SelectedItem as FileInfo;
    if(fi!=null)
     {
      if(!File.Exists(fi.FullName))
       {
        if(BriveRex.Message.Show("Report not found. Update template list?","NOTE",MessageBoxButton.YesNo)==MessageBoxResult.Yes)
         {
          FillTemplate();
          return;
         }
        return;
       }
      string wl = Path.Combine(basedir,Path.GetFileName(fi.FullName));
      // A case-insensitive path comparison stops a template from being copied onto itself when
      // both directories are the same.
      if(string.Compare(wl,fi.FullName,true)==0)
       {
        BriveRex.Message.Show("The template and working directories are the same.");
        return;
       }
      if(File.Exists(wl))
       {
        if(BriveRex.Message.Show("Overwrite existing file?","CONFIRM",MessageBoxButton.YesNo,MessageBoxImage.Exclamation,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
       }
      try
       {
        fi.CopyTo(wl,true);
       }
      catch(Exception x)
       {
        BriveRex.Message.Show(x.Message);
        return;
       }
      Fill(wl);
      return;
     }
   }
 }
}
