/*
 * Runs a script against this Border's data context and shows the result as wrapped text, or as
 * live elements when the result holds markup. Nearly every value is a pull property wired in
 * Pulls(): a compute_ method produces it, reading dependency properties through the shadow gdep
 * and other pulls through the IMarkDirty handle, and a Check method raises PropertyChanged on the
 * main thread when it changes. Data flows from DataContext and Displacement to the context, from
 * Global or Script to the script text, then to scripted text, scripted content and finally the
 * content shown in the inner ContentControl. The border brush reflects printing, trouble codes,
 * hover and the chosen roles. Readiness queries pass only when that chain is clean and the content
 * has been presented, otherwise they poll and report back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CT;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows.Markup;
using CTDev;
using System.Windows.Data;

namespace BriveRex
{
  /// <summary>
  /// Markup content is routed to IgnoreText, whose setter discards it, so the visible child is only
  /// the ContentControl built in the constructor.
  /// </summary>
  [ContentProperty("IgnoreText")]
  public class MiniForm: Border, IInterrogateReady, INotifyPropertyChanged, IDocSpot, IBindToInput, CT.IPullPropertySource, IDependencyShadow, CT.IRaisePropertyChanged, IVariableOutputSource, ICTDesignable, CT.IPullContext, CT.IContextBound
  {
    public bool IsDying { get; set; }
    /// <summary>
    /// Taken from EnhancedSyncContext.Cur() at construction; every place that creates or compares
    /// WPF objects runs through this context with mysynch.Get.
    /// </summary>
    public EnhancedSyncContext mysynch { get; private set; }
    public string IgnoreText { get { return null; } set  {  } }

    public MiniForm()
    {
      mysynch = EnhancedSyncContext.Cur();
      // Each registered property can then be read with gdep.GetValue from a computation, and its
      // changes reach gdep through OnPropertyChanged and the DataContextChanged handler below.
      gdep = new DependencyShadow(this);
      gdep.Register(DesignerProperties.IsInDesignModeProperty);
      gdep.Register(Output.GlobalProperty);
      gdep.Register(NameProperty);
      gdep.Register(DataContextProperty);
      gdep.Register(Input.DisplacementProperty);
      gdep.Register(Input.BlockNameProperty);
      gdep.Register(FormId.FormNumberProperty);
      gdep.Register(FormId.PageNumberProperty);
      gdep.Register(FormId.FormProperty);
      gdep.Register(FormId.IsPrintingProperty);
      gdep.Register(FormId.SubOrdinalProperty);
      gdep.Register(FormId.NestedUnderProperty);
      gdep.Register(OutputBase.ScriptProperty);
      gdep.Register(Compliance.DataNameProperty);
      gdep.Register(Output.ProposedTIndexProperty);
      gdep.Register(Control.TabIndexProperty);
      Focusable = false;
      BorderThickness = new Thickness(1.0);
      DataContextChanged += gdep.DepChange2;
      // Must run before the bindings below, since they read NormalBrush and ScriptedContent, whose
      // pulls need their generators assigned first.
      Pulls();
      MouseEnter += On_MouseEnter;
      MouseLeave += On_MouseLeave;
      PreviewMouseUp += On_MouseDown;

      this.SetBinding(BorderBrushProperty, new Binding("NormalBrush") { Source = this, Mode = BindingMode.OneWay });
      Child = mycontent = new ContentControl();
      // NotifyOnTargetUpdated makes the binding raise TargetUpdated once the content has really
      // been transferred, which is what marks the presented state dirty.
      mycontent.SetBinding(ContentControl.ContentProperty, new Binding("ScriptedContent") { Source = this, Mode = BindingMode.OneWay, NotifyOnTargetUpdated = true });
      mycontent.SetBinding(FormId.NestedUnderProperty, new Binding("FullOrdinal") { Source = this, Mode = BindingMode.OneWay });
      mycontent.TargetUpdated += mycontent_TargetUpdated;
      IDocSpotExtender.PrepareMenu(this);
    }

    /// <summary>
    /// True only once the ContentControl holds the very object the scripted-content pull produced;
    /// == on object compares references, so a freshly built TextBlock reads as not presented until
    /// the binding transfers it.
    /// </summary>
    bool compute_contentpresented(IMarkDirty m)
    {
      var v = pull_scriptedcontent.Get(m);
      return mysynch.Get(() => mycontent.Content == v);
    }

    void mycontent_TargetUpdated(object sender, DataTransferEventArgs e)
    {
      // The NestedUnder binding on the same control also raises TargetUpdated, so only Content
      // transfers count.
      if (e.Property != ContentControl.ContentProperty)
        return;
      pull_contentpresented.SetDirty();
    }

    /// <summary>
    /// Detaches the handlers the constructor attached to this control's own events.
    /// </summary>
    protected virtual void RemoveEvents()
    {
      PreviewMouseUp -= On_MouseDown;
      MouseLeave -= On_MouseLeave;
      MouseEnter -= On_MouseEnter;
      DataContextChanged -= gdep.DepChange2;
    }

    void On_MouseEnter(object sender, MouseEventArgs e)
    {
      if (HasInputs)
        Cursor = System.Windows.Input.Cursors.Hand;
      pullf_mouseover.Set(true);
    }

    void On_MouseLeave(object sender, MouseEventArgs e)
    {
      pullf_mouseover.Set(false);
    }

    /// <summary>
    /// Only the left button activates, and only the innermost form or output under the mouse (the click
    /// tunnels through the outer ones first). Ctrl and Shift add their flags.
    /// </summary>
    internal static async void On_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton != System.Windows.Input.MouseButton.Left || (e.OriginalSource as DependencyObject).VisualAncestorsOrSelf().FirstOrDefault(o => o is MiniForm || o is Output) != sender)
        return;
      // Flags combine bitwise; a Ctrl+Shift left click yields MousePressed | Controlled | Shifted.
      var v = IDocSpotExtender.ActivationFlags.MousePressed;
      if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
        v |= IDocSpotExtender.ActivationFlags.Controlled;
      if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        v |= IDocSpotExtender.ActivationFlags.Shifted;
      await IDocSpotExtender.Activate((IDocSpot)sender, v);
    }

    public void EndAffected(object ign)
    {
      IDocSpotExtender._EndAffected(this, ign);
    }

    DependencyShadow gdep;
    /// <summary>
    /// Last exception produced by compute_scriptedtext; Failures and Ask read it, and each
    /// recomputation clears it first.
    /// </summary>
    System.Exception myex;

    public CTDataProviderBase Context { get { return pull_context.Get(); } }

    void CheckContext() { _Raise("Context"); }

    /// <summary>
    /// The DataContext must be a CTDataProviderBase. With a Displacement, trailing slashes are
    /// trimmed and the first item of the value at that path becomes the context, so "Rows/" looks
    /// up "Rows". When that lookup gives nothing but a DataContext existed, the original is wrapped
    /// in NoData, so the result is null only when there was no DataContext at all.
    /// </summary>
    CTDataProviderBase compute_context(IMarkDirty m)
    {
      var c = gdep.GetValue<CTDataProviderBase>(m, DataContextProperty);
      var ret = c;

      var disp = gdep.GetValue<string>(m, Input.DisplacementProperty);

      if (c != null && !string.IsNullOrEmpty(disp))
      {
        disp = disp.TrimEnd(new char[] { '/' });
        var hand = MarkDirty.GetHandle(m);
        var pullList = c.ConvertToList(c.GetValueOf(hand, disp));
        c = (pullList == null) ? null : pullList.FirstOrDefault();
      }

      if (c == null)
      {
        if (ret != null)
          c = new NoData(ret);
      }

      return c;
    }

    /// <summary>
    /// The script's return value is discarded here; what matters is the set the MultiTraceHandle
    /// collects while it runs. Null without a context or a script.
    /// </summary>
    HashSet<string> compute_physms(IMarkDirty m)
    {
      var c = pull_context.Get(m);
      if (c == null)
        return null;
      var sc = pull_script.Get(m);
      if (string.IsNullOrEmpty(sc))
        return null;
      MultiTraceHandle h = new MultiTraceHandle(MarkDirty.GetHandle(m));
      c.ExecuteScriptAsync(new ComplexCaller() { control = this, Identity = "Miniform script, " + MainFPO }, h, sc);
      return h.traced;
    }

    void CheckPhysms() { _Raise("Physms"); }

    public HashSet<string> Physms { get { return pull_physms.Get(); } }
    PullProperty<bool> pull_hasinputs = new PullProperty<bool>();

    /// <summary>
    /// While printing there are never inputs; otherwise inputs exist when the traced set holds at
    /// least one entry.
    /// </summary>
    bool compute_hasinputs(IMarkDirty m)
    {
      if (gdep.GetValue<bool>(m, FormId.IsPrintingProperty))
        return false;
      var p = pull_physms.Get(m);
      return p != null && p.Any();
    }

    public bool HasInputs { get { return pull_hasinputs.Get(); } }

    void CheckHasInputs() { _Raise("HasInputs"); }

    PullProperty<bool> pull_formsdeveloper = new PullProperty<bool>();

    /// <summary>
    /// True when the RolesPresentation stored in-process as "RoleCh" has a chosen role that is a
    /// developer role and whose simplename contains "Forms"; missing roles data gives false.
    /// </summary>
    bool compute_formsdeveloper(IMarkDirty m)
    {
      CT.RolesPresentation rp = CT.Repository.InProcess.Get<RolesPresentation>(MarkDirty.GetHandle(m), "RoleCh");
      if (rp == null)
        return false;
      return rp.GetChosen(m).Any(xx => xx.IsDeveloper && xx.simplename.Contains("Forms"));
    }

    void CheckAffected() { _Raise("Affected"); }

    PullField<bool> pullf_mouseover = new PullField<bool>();
    PullField<bool> pullf_affected = new PullField<bool>();
    public bool Affected
    {
      get { return pullf_affected.Get(); }
      set
      {
        // Equal values are skipped so the field is not set, and listeners not notified, for no
        // change.
        if (Affected == value)
          return;
        pullf_affected.Set(value);
      }
    }

    PullProperty<Brush> pull_normalbrush = new PullProperty<Brush>();

    /// <summary>
    /// Checks run in priority order and the first match wins: printing gives Transparent, Affected
    /// gives Blue, then a trouble code, then hover, design mode or the forms developer role. A
    /// hovered form with inputs and no trouble shows Pink, but the same form while Affected shows
    /// Blue.
    /// </summary>
    Brush compute_normalbrush(IMarkDirty m)
    {
      if (gdep.GetValue<bool>(m, FormId.IsPrintingProperty))
        return Brushes.Transparent;
      if (pullf_affected.Get(m))
        return Brushes.Blue;
      var f = pull_mainfpo.Get(m);
      var c = pull_context.Get(m);
      // Trouble is looked up only with a non-empty MainFPO and a context; codes not listed in the
      // switch fall through to the later checks.
      if (!f.Empty && c != null)
      {
        var tcp = c.MyContainer?.GetAssoc(MarkDirty.GetHandle(m), "TroubleSource") as TroubleCodeProvider;
        if (tcp != null)
          switch (tcp.Interrogate(m, c, f))
          {
            case TroubleCode.AskUser:
              return Brushes.Yellow;
            case TroubleCode.Infected:
            case TroubleCode.Contagious:
              return Brushes.Red;
            case TroubleCode.Lethal:
              return Brushes.DarkRed;
          }
      }
      if (pullf_mouseover.Get(m) && pull_hasinputs.Get(m))
        return Brushes.Pink;
      if (gdep.GetValue<bool>(m, DesignerProperties.IsInDesignModeProperty))
      {
        return Brushes.Purple;
      }
      if (pull_formsdeveloper.Get(m))
        return Brushes.Purple;
      return Brushes.Transparent;
    }

    public Brush NormalBrush { get { return pull_normalbrush.Get(); } }

    void CheckNormalBrush() { _Raise("NormalBrush"); }


    internal PullProperty<string> pull_ordinal = new PullProperty<string>();

    /// <summary>
    /// The ordinal is simply the element's Name.
    /// </summary>
    string compute_ordinal(IMarkDirty m)
    {
      return gdep.GetValue<string>(m, NameProperty);
    }

    void CheckOrdinal() { _Raise("Ordinal"); }

    public string Ordinal { get { return pull_ordinal.Get(); } }

    public PullProperty<string> pull_fullordinal = new PullProperty<string>();

    /// <summary>
    /// Null when Name is empty; otherwise FormId.OrdinalOf supplies the value, which the
    /// constructor binds onto the inner content's NestedUnder property.
    /// </summary>
    string compute_fullordinal(IMarkDirty m)
    {
      var n = gdep.GetValue<string>(m, NameProperty);
      if (string.IsNullOrEmpty(n))
        return null;
      return FormId.OrdinalOf(this);
    }

    void CheckFullOrdinal() { _Raise("FullOrdinal"); }

    public string FullOrdinal { get { return pull_fullordinal.Get(); } }

    PullProperty<bool> pull_intemplate = new PullProperty<bool>();

    /// <summary>
    /// False without a Name; otherwise the attached SubOrdinal value, with null treated as false.
    /// </summary>
    bool compute_intemplate(IMarkDirty m)
    {
      var o = pull_ordinal.Get(m);
      if (string.IsNullOrEmpty(o))
        return false;
      return FormId.GetSubOrdinal(this) ?? false;
    }

    void CheckInTemplate() { _Raise("InTemplate"); }

    [DevProperty(IsBoolean = true, ReadOnly = true, LabelToUse = "In Template")]
    public bool InTemplate { get { return pull_intemplate.Get(); } }

    PullDefaultProperty<FormPageOrd> pull_mainfpo = new PullDefaultProperty<FormPageOrd>();

    /// <summary>
    /// A form number of -11 together with a Name builds a block-style ordinal with page 1. For
    /// example BlockName "Addr", Displacement "Owners" and Name "x1" give "block(Owners\Addr)x1"; a
    /// missing BlockName becomes "???". Any other form number uses the PageNumber property and the
    /// Name as is.
    /// </summary>
    FormPageOrd compute_mainfpo(IMarkDirty m)
    {
      var fn = gdep.GetValue<int>(m, FormId.FormNumberProperty);
      var subord = pull_ordinal.Get(m);
      if (fn == -11 && !string.IsNullOrEmpty(subord))
      {
        var bn = gdep.GetValue<string>(m, Input.BlockNameProperty) ?? "???";
        var disp = gdep.GetValue<string>(m, Input.DisplacementProperty);
        if (!string.IsNullOrEmpty(disp))
          bn = disp + "\\" + bn;
        return new FormPageOrd(null, fn, 1, "block(" + bn + ")" + subord);
      }
      var pn = gdep.GetValue<int>(m, FormId.PageNumberProperty);
      return new FormPageOrd(null, fn, pn, subord);
    }

    void CheckMainFPO() { _Raise("MainFPO"); }

    public FormPageOrd MainFPO { get { return pull_mainfpo.Get(); } }
    PullProperty<XElement> pull_boundtofpo = new PullProperty<XElement>();

    XElement compute_boundtofpo(IMarkDirty m)
    {
      return IDocSpotExtender._GetBoundTree(this, m, pull_mainfpo.Get(m));
    }

    void CheckBoundToFPO() { _Raise("BoundToFPO"); }

    /// <summary>
    /// The setter stores the tree under the MainFPO current at the time of the call, inside an
    /// MTWaits scope.
    /// </summary>
    public XElement BoundToFPO
    {
      get { return pull_boundtofpo.Get(); }
      set
      {
        using (var mt = new MTWaits())
        {
          IDocSpotExtender._SetBoundTree(this, MainFPO, value);
        }
      }
    }
    PullProperty<XElement> pull_boundtoglobal = new PullProperty<XElement>();

    XElement compute_boundtoglobal(IMarkDirty m)
    {
      return IDocSpotExtender._GetBoundTree(this, m, gdep.GetValue<int>(m, Output.GlobalProperty));
    }

    void CheckBoundToGlobal() { _Raise("BoundToGlobal"); }

    public XElement BoundToGlobal
    {
      get { return pull_boundtoglobal.Get(); }
      set
      {
        using (var mt = new MTWaits())
        {
          IDocSpotExtender._SetBoundTree(this, Global, value);
        }
      }
    }
    PullProperty<XElement> pull_boundtodna = new PullProperty<XElement>();

    XElement compute_boundtodna(IMarkDirty m)
    {
      return IDocSpotExtender._GetBoundDNA(this, m, pull_mainfpo.Get(m));
    }

    public XElement BoundToDNA { get { return pull_boundtodna.Get(); } }

    void CheckBoundToDNA() { _Raise("BoundToDNA"); }
    public PullProperty<XElement> pull_boundoutline = new PullProperty<XElement>();

    /// <summary>
    /// The first non-null tree wins, in the order DNA, FPO, Global.
    /// </summary>
    XElement compute_boundoutline(IMarkDirty m)
    {
      return pull_boundtodna.Get(m) ?? pull_boundtofpo.Get(m) ?? pull_boundtoglobal.Get(m);
    }

    void CheckBoundOutline() { _Raise("BoundOutline"); }

    public XElement BoundOutline { get { return pull_boundoutline.Get(); } }
    PullProperty<string> pull_totalissues = new PullProperty<string>();

    string compute_totalissues(IMarkDirty m)
    {
      return IDocSpotExtender.GetIssueCount(m, string.Empty, this);
    }

    void CheckTotalIssues() { _Raise("TotalIssues"); }

    public string TotalIssues { get { return pull_totalissues.Get(); } }

    /// <summary>
    /// Global number whose script was last requested; lx compares against it, so a Fetch answer for
    /// an earlier number can be told apart from the current one.
    /// </summary>
    int keyinresource = 0;
    PullField<string> pullf_stringresource = new PullField<string>();
    internal PullProperty<string> pull_script = new PullProperty<string> { computeMT = true };

    /// <summary>
    /// With Global zero or less the Script property is used directly. When Global changes,
    /// Interlocked.Exchange stores the new number and only a caller that really swapped it goes on
    /// to look up resource "Glob"+number. If no resource is found, Globals.Fetch is started and a
    /// placeholder script is returned; the Access call makes this pull depend on the field, so when
    /// Fetch sets it the pull recomputes and, the number now matching, returns the fetched text.
    /// </summary>
    string compute_script(IMarkDirty m)
    {
      int ig = general_dependencies.GetValue<int>(m, Output.GlobalProperty);
      if (ig <= 0)
        return general_dependencies.GetValue<string>(m, OutputBase.ScriptProperty);
      if (keyinresource != ig && !(Interlocked.Exchange(ref keyinresource, ig) == ig))
      {
        var str = mysynch.Get(() => TryFindResource("Glob" + ig) as string);
        if (str != null)
        {
          pullf_stringresource.Set(str);
          return str;
        }
        pullf_stringresource.Access(m);
        Globals.Fetch(ig, lx, this, pullf_stringresource.Set);
        return "Return(|getting...|)";
      }
      return pullf_stringresource.Get(m);
    }

    /// <summary>
    /// True only when the number asked about is still the latest one stored in keyinresource.
    /// </summary>
    bool lx(int igfinal) { return igfinal == keyinresource; }

    /// <summary>
    /// With Global above zero the script comes from the globals, so an edit is not stored; instead
    /// ScriptUsed is raised again in the background so listeners re-read the unchanged value.
    /// Otherwise the Script property is written and the edit reported as a development action.
    /// </summary>
    [DevProperty(MultiLine = true)]
    public string ScriptUsed
    {
      get
      {
        return pull_script.Get();
      }
      set
      {
        using (var mt = new MTWaits())
        {
          if (ScriptUsed == value)
            return;
          if (Global > 0)
          {
            mysynch.SchedBackground(CheckScript);
            return;
          }
          Script = value;
          CTDevSupport.OnDevelopmentAction(this, "ScriptUsed", value);
        }
      }
    }

    void CheckScript() { _Raise("ScriptUsed"); }

    PullListProperty<string> pull_symbolsused = new PullListProperty<string>();

    /// <summary>
    /// Null when there is no script, no context, or the context has no Scripter.
    /// </summary>
    IEnumerable<string> compute_symbolsused(IMarkDirty m)
    {
      string scr = pull_script.Get(m);
      if (string.IsNullOrEmpty(scr))
        return null;
      var c = pull_context.Get(m);
      if (c == null || c.Scripter == null)
        return null;
      return c.Scripter.GetSymbols(scr, c);
    }

    void CheckSymbolsUsed() { _Raise("SymbolsUsed"); }

    [DevProperty(IsSymbolList = true)]
    public List<string> SymbolsUsed { get { return pull_symbolsused.Get().ToList(); } }

    PullField<bool> pullf_indeterminate = new PullField<bool>();

    protected PullProperty<string> pull_scriptedtext = new PullProperty<string>();

    /// <summary>
    /// Each run first clears the indeterminate flag and myex. When the handle reports Indeterminate
    /// after the script, the previous value is kept and the flag set, which readiness checks treat
    /// as not ready. A thrown exception is replaced by a new Exception whose message starts with
    /// "Exception: ", so a script throwing "bad" shows text starting "System.Exception: Exception:
    /// bad" and also appears in Failures.
    /// </summary>
    string compute_scriptedtext(IMarkDirty m)
    {
      pullf_indeterminate.Set(false);
      myex = null;
      object val = null;
      var c = pull_context.Get(m);
      if (c == null)
        return null;
      var script = pull_script.Get(m);

      if (string.IsNullOrEmpty(script))
        return null;
      Handle h = MarkDirty.GetHandle(m);
      try
      {
        val = c.ExecuteScriptAsync(new ComplexCaller() { control = this, Identity = "Miniform script, " + MainFPO }, h, script);
        if (h.Indeterminate)
        {
          val = pull_scriptedtext.Current;
          pullf_indeterminate.Set(true);
        }
      }
      catch (Exception ex)
      {
        val = new Exception("Exception: " + ex.Message);
      }
      myex = val as System.Exception;
      if (myex != null)
        return myex.ToString();
      if (val == null)
        return null;
      return val.ToString();
    }

    public string ScriptedText { get { return pull_scriptedtext.Get(); } }

    void CheckScriptedText() { _Raise("ScriptedText"); }

    public PullProperty<string> pull_design = new PullProperty<string>();

    /// <summary>
    /// "0" for empty text, otherwise the Base64 form of the SHA-1 hash of the UTF-8 text (28
    /// characters), so any change in the text changes this value.
    /// </summary>
    string compute_design(IMarkDirty m)
    {
      string pc = pull_scriptedtext.Get(m);

      if (string.IsNullOrEmpty(pc))
        return "0";
      System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed();
      byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(pc));
      string base64String = Convert.ToBase64String(hash);
      return base64String;
    }

    void CheckDesign() { _Raise("Design"); }

    public string Design { get { return pull_design.Get(); } }

    /// <summary>
    /// The four pieces of state that decide readiness; a new array is built on each read.
    /// </summary>
    internal IDirty[] alldetails
    {
      get
      {
        return new IDirty[] { pullf_indeterminate, pull_script, pull_scriptedcontent,
            pull_contentpresented};
      }
    }

    /// <summary>
    /// Accessing each detail with m makes the caller depend on all of them; a null handle does
    /// nothing.
    /// </summary>
    public void Sensitize(IMarkDirty m)
    {
      if (m == null)
        return;
      foreach (var d in alldetails)
        d.Access(m);
    }

    PullProperty<object> pull_scriptedcontent = new PullProperty<object>();
    /// <summary>
    /// You can create a TextBlock to have WPF stylar text capabilities, but in that case you'll construct some WPF and pass it in strings of XML
    /// </summary>
    object compute_scriptedcontent(IMarkDirty m)
    {
      var s = pull_scriptedtext.Get(m);
      if (string.IsNullOrEmpty(s))
        return null;
      // Text without '<' becomes a wrapping TextBlock, e.g. "Hello"; anything with '<' is parsed
      // as markup. Both are created on the sync context.
      if (!s.Contains('<'))
        return mysynch.Get(() => new TextBlock() { Text = s, TextWrapping = TextWrapping.Wrap });

      ParserContext px = new ParserContext();
      px.XamlTypeMapper = new System.Windows.Markup.XamlTypeMapper(new string[0]);
      px.XamlTypeMapper.AddMappingProcessingInstruction("sys", "System", "mscorlib");
      // The default namespace lets markup such as "<TextBlock Text='Hi'/>" parse without its own
      // xmlns declaration.
      px.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
      px.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
      px.XmlnsDictionary.Add("Custom", "custom");
      px.XmlnsDictionary.Add("System", "sys");
      return mysynch.Get<object>(() =>
      {
        try
        {
          // A parse error is shown as a wrapping TextBlock reading "ERROR: " plus the message
          // instead of being thrown.
          return XamlReader.Parse(s,px);
        }
        catch (Exception ex)
        {
          return new TextBlock()
          {
            Text = "ERROR: " + ex.Message,
            TextWrapping = TextWrapping.Wrap
          };
        }
      });
    }

    public object ScriptedContent { get { return pull_scriptedcontent.Get(); } }

    void CheckScriptedContent() { _Raise("ScriptedContent"); }
    public bool ConcealMe { get { return false; } }

    [DevProperty(ReadOnly = true)]
    public string Displacement
    {
      get
      {
        return gdep.GetValue<string>(null, Input.DisplacementProperty);
      }
      set
      {
        // Equal values are skipped; a new value is written to the attached property, whose change
        // reaches gdep and so the context and MainFPO computations.
        if (value == Displacement)
          return;
        Input.SetDisplacement(this, value);
      }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      // Every dependency property change is passed to gdep after base handling.
      base.OnPropertyChanged(e);
      gdep.RegisteredDepChange(e);
    }

    /// <summary>
    /// Setters do nothing; both values are read from the FormId attached properties.
    /// </summary>
    public int FormNumber { get { return gdep.GetValue<int>(null, FormId.FormNumberProperty); } set { } }

    public int PageNumber { get { return gdep.GetValue<int>(null, FormId.PageNumberProperty); } set { } }

    ContentControl mycontent = null;

    #region Pull Declarations ------------------------------------------------------

    PullProperty<bool> pull_contentpresented = new PullProperty<bool>();
    PullProperty<CTDataProviderBase> pull_context = new PullProperty<CTDataProviderBase>();
    public PullProperty<HashSet<string>> pull_physms = new PullProperty<HashSet<string>>();
    /// <summary>
    /// Each pull gets its generator, its owner and, for most, a Check method as main-thread
    /// notification. The presented-content and forms-developer pulls get no notification; they are
    /// read only by other computations and readiness checks. NormalBrush's notification goes
    /// through FastNotify.
    /// </summary>
    void Pulls()
    {
      pullf_affected.MainThreadNotify = CheckAffected;
      pullf_affected.owner = this;
      pull_boundoutline.generate = compute_boundoutline;
      pull_boundoutline.MainThreadNotify = CheckBoundOutline;
      pull_boundoutline.owner = this;
      pull_boundtodna.generate = compute_boundtodna;
      pull_boundtodna.MainThreadNotify = CheckBoundToDNA;
      pull_boundtodna.owner = this;
      pull_boundtofpo.generate = compute_boundtofpo;
      pull_boundtofpo.MainThreadNotify = CheckBoundToFPO;
      pull_boundtofpo.owner = this;
      pull_boundtoglobal.generate = compute_boundtoglobal;
      pull_boundtoglobal.MainThreadNotify = CheckBoundToGlobal;
      pull_boundtoglobal.owner = this;
      pull_contentpresented.generate = compute_contentpresented;
      pull_contentpresented.owner = this;
      pull_context.generate = compute_context;
      pull_context.MainThreadNotify = CheckContext;
      pull_context.owner = this;
      pull_design.generate = compute_design;
      pull_design.MainThreadNotify = CheckDesign;
      pull_design.owner = this;
      pull_formsdeveloper.generate = compute_formsdeveloper;
      pull_formsdeveloper.owner = this;
      pull_fullordinal.generate = compute_fullordinal;
      pull_fullordinal.MainThreadNotify = CheckFullOrdinal;
      pull_fullordinal.owner = this;
      pull_hasinputs.generate = compute_hasinputs;
      pull_hasinputs.MainThreadNotify = CheckHasInputs;
      pull_hasinputs.owner = this;
      pull_intemplate.generate = compute_intemplate;
      pull_intemplate.MainThreadNotify = CheckInTemplate;
      pull_intemplate.owner = this;
      pull_mainfpo.generate = compute_mainfpo;
      pull_mainfpo.MainThreadNotify = CheckMainFPO;
      pull_mainfpo.owner = this;
      pull_normalbrush.generate = compute_normalbrush;
      pull_normalbrush.MainThreadNotify = new FastNotify(CheckNormalBrush).DoFast;
      pull_normalbrush.owner = this;
      pull_ordinal.generate = compute_ordinal;
      pull_ordinal.MainThreadNotify = CheckOrdinal;
      pull_ordinal.owner = this;
      pull_physms.generate = compute_physms;
      pull_physms.MainThreadNotify = CheckPhysms;
      pull_physms.owner = this;
      pull_script.generate = compute_script;
      pull_script.MainThreadNotify = CheckScript;
      pull_script.owner = this;
      pull_scriptedcontent.generate = compute_scriptedcontent;
      pull_scriptedcontent.MainThreadNotify = CheckScriptedContent;
      pull_scriptedcontent.owner = this;
      pull_scriptedtext.generate = compute_scriptedtext;
      pull_scriptedtext.MainThreadNotify = CheckScriptedText;
      pull_scriptedtext.owner = this;
      pull_symbolsused.generate = compute_symbolsused;
      pull_symbolsused.MainThreadNotify = CheckSymbolsUsed;
      pull_symbolsused.owner = this;
      pull_totalissues.generate = compute_totalissues;
      pull_totalissues.MainThreadNotify = CheckTotalIssues;
      pull_totalissues.owner = this;
    }
    #endregion

    #region Interfaces - forwarders
    /// <summary>
    /// Fixed or empty members satisfying the implemented interfaces for a control that has no input
    /// of its own.
    /// </summary>
    public virtual bool IsBlue { get { return false; } }
    public Output.BlueCast MyType { get { return Output.BlueCast.String; } set { } }
    public string ItemStream { get { return null; } set { } }
    public string Prompt { get { return null; } set { } }
    public string DataName { get { return Compliance.GetDataName(this); } }
    public FrameworkElement ContextMenuAnchor { get { return this; } }
    MenuItem issuetop = null;
    public MenuItem IssueMenu { get { return issuetop; } set { issuetop = value; } }
    public int TIndex { get { return 0; } set { } }
    public TextBox LiveTextBox { get { return null; } }
    public DependencyShadow general_dependencies { get { return gdep; } }
    #endregion

    public override string ToString()
    {
      return "MiniForm,Global=" + Global;
    }

    #region Parts

    public string Script { get { return general_dependencies.GetValue<string>(null, OutputBase.ScriptProperty); } set { SetValue(OutputBase.ScriptProperty, value); } }

    [DevProperty(EditorType = typeof(GlobalEditor))]
    public int Global
    {
      get { return gdep.GetValue<int>(null, Output.GlobalProperty); }
      set
      {
        using (var mt = new MTWaits())
        {
          if (Global == value)
            return;
          SetValue(Output.GlobalProperty, value);
        }
      }
    }

    /// <summary>
    /// Handlers are accepted and dropped, so none is ever called.
    /// </summary>
    public event Action OnGotGlobal
    {
      add { }
      remove { }
    }
    /// <summary>
    /// A new list on each read, holding the last script exception if there is one.
    /// </summary>
    public List<Exception> Failures
    {
      get
      {
        List<Exception> ret = new List<Exception>();
        if (myex != null) ret.Add(myex);
        return ret;
      }
    }
    #endregion

    #region INotifyPropertyChanged Members

    /// <summary>
    /// Listeners are kept by CT.PropertyChanges.EventManager rather than a delegate field, and
    /// _Raise fires through the same manager.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        CT.PropertyChanges.EventManager.AddListener(this, value);
      }
      remove
      {
        CT.PropertyChanges.EventManager.RemoveListener(this, value);
      }
    }

    internal void _Raise(string s)
    {
      CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
    }

    public void RaisePropertyChanged(string s)
    {
      _Raise(s);
    }

    #endregion

    /// <summary>
    /// Names not listed return null; "NetScript" and "ScriptUsed" both give the script text.
    /// </summary>
    public object Pull(CT.IMarkDirty m, string nam)
    {
      switch (nam)
      {
        case "BoundOutline":
          return pull_boundoutline.Get(m);
        case "Context":
          return pull_context.Get(m);
        case "ControlType":
          return MyType;
        case "Global":
          return gdep.GetValue<int>(m, Output.GlobalProperty);
        case "IsBlue":
          return IsBlue;
        case "MainFPO":
          return pull_mainfpo.Get(m);
        case "NetScript":
        case "ScriptUsed":
          return pull_script.Get(m);
      }
      return null;
    }

    #region IInterrogateReady Members

    readonly CT.OneShotEvent<string> whenreadyid = new CT.OneShotEvent<string>();
    event Action<string> WhenReadyId
    {
      add { whenreadyid.Add(value); }
      remove { whenreadyid.Remove(value); }
    }

    /// <summary>
    /// Returns early when GC() returns 0, so the name is built only when fired.
    /// </summary>
    void FireId()
    {
      if (whenreadyid.GC() == 0)
        return;
      string myname = GetMyName();
      whenreadyid.Fire(myname);
    }

    /// <summary>
    /// Falls back from the Name read through gdep, to Name read on the dispatcher thread, to the
    /// hash code, then adds " - MiniForm"; an unnamed control gives something like "12345 -
    /// MiniForm".
    /// </summary>
    string GetMyName()
    {
      string s = general_dependencies.GetValue<string>(null, NameProperty);
      if (string.IsNullOrWhiteSpace(s))
        s = Dispatcher.Invoke(() => this.Name);
      if (string.IsNullOrWhiteSpace(s))
        s = GetHashCode().ToString();
      s += " - MiniForm";
      return s;
    }

    /// <summary>
    /// Without a callback only the current state is reported. With one, the callback gets the name
    /// when WhenReady later fires FireId.
    /// </summary>
    public uint NowReady(Action<string> onstatuschanged, out uint notready)
    {
      if (onstatuschanged == null)
      return HowReady(null, out notready);
      WhenReadyId += onstatuschanged;
      return HowReady(FireId, out notready);
    }

    /// <summary>
    /// Returns 1 when all details are clean, the flag is not indeterminate and content is
    /// presented. Otherwise notready is set to 1, the callback is queued on WhenReady and a poll is
    /// scheduled, returning 0.
    /// </summary>
    public uint HowReady(Action onstatuschanged, out uint notready)
    {
      notready = 0;
      if (!alldetails.Any(k => k.Dirty) && !pullf_indeterminate.Look && pull_contentpresented.Current)
      {
        return 1;
      }
      notready = 1;
      WhenReady.Add(onstatuschanged);
      dopool();
      return 0;
    }

    CT.OneShotEvent WhenReady = new CT.OneShotEvent();

    void dopool()
    {
      mysynch.RunAsync(PoolUpdate, 20);
    }

    /// <summary>
    /// A stored exception is reported as an error before any subscription. Otherwise the callback
    /// is subscribed first, then the checks run in order and the first unmet one is reported as not
    /// ready with a poll scheduled; only when all pass is the control reported ready.
    /// </summary>
    public void Ask(IInterrogationResult r)
    {
      string myname = GetMyName();
      if (myex != null)
      {
        r.RecordErrors(myname, One.Item(myex));
        return;
      }
      WhenReadyId += r.OnStatusChanged;
      WhenReady.Add(FireId);
      if (pullf_indeterminate.Look)
      {
        r.RecordNotReady(myname, "miniform content indeterminate.");
        dopool();
        return;
      }
      if (pull_script.Dirty)
      {
        r.RecordNotReady(myname, "script evaluation still in progress.");
        dopool();
        return;
      }
      if (pull_scriptedcontent.Dirty)
      {
        r.RecordNotReady(myname, "script content evaluation still in progress.");
        dopool();
        return;
      }
      if (pull_contentpresented.Dirty)
      {
        r.RecordNotReady(myname, "evaluation of content presentation is still in progress.");
        dopool();
        return;
      }
      if (!pull_contentpresented.Current)
      {
        r.RecordNotReady(myname, "The content hasn't been presented yet.");
        dopool();
        return;
      }
      r.RecordReady(myname, null);
    }

    /// <summary>
    /// Touches every detail through a SyncEvalHandle that does nothing on dirty marks, then fires
    /// the queued WhenReady callbacks, among them FireId.
    /// </summary>
    void PoolUpdate()
    {
      var sh = new SyncEvalHandle(MarkDirty.DoNothing);
      foreach (var d in alldetails)
        d.Access(sh);
      WhenReady.Fire();
    }

    #endregion
    /// <summary>
    /// Explicit IDocSpot and ICTDesignable members forward to the Border's own properties.
    /// </summary>
    double IDocSpot.ActualWidth { get { return ActualWidth; } }

    double IDocSpot.ActualHeight { get { return ActualHeight; } }

    bool IDocSpot.IsVisible { get { return IsVisible; } }

    object ICTDesignable.DataContext { get { return DataContext; } }

  }

}
