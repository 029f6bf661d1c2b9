/*
 * Shows a hamburger menu whose checkable item opens or closes a Detailer and whose second item
 * opens preset management for the node in DnaNode, with optional content placed before and after
 * the menu. State lives in pull fields and properties: each generate function reads its inputs
 * through Get(m), passing on the IMarkDirty it was given, and each MainThreadNotify callback
 * raises PropertyChanged so the menu bindings refresh. Pulls must wire the generators before
 * anything reads IsOpen or HasPresetSpec.
 */
using System;
using System.ComponentModel;
using System.Linq;  //Enumerable
using System.Windows;
using System.Windows.Controls; //ContentControl
using System.Windows.Data;  //Binding
using System.Windows.Input;  //Cursors
using CT;  //IHandle
using TorraVio;
namespace BriveRex
{
  public class DetailToggle : StackPanel, INotifyPropertyChanged
  {
    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        PropertyChanges.EventManager.AddListener(this, value);
      }
      remove
      {
        PropertyChanges.EventManager.RemoveListener(this, value);
      }
    }
    protected void _Raise(string s)
    {PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));}
    #endregion
    PullProperty<bool> pull_open = new PullProperty<bool>();
    /// <summary>
    /// With no Detailer assigned the result is false; otherwise it is the detailer's pullf_isopen,
    /// and both reads pass m along.
    /// </summary>
    bool compute_open(CT.IMarkDirty m)
    {
      var detailer = pullf_detailer.Get(m);
      if (detailer == null) return false;
      return detailer.pullf_isopen.Get(m);
    }

    void CheckOpen()
    {_Raise("IsOpen");}

    public bool IsOpen
    {
      get { return pull_open.Get(); }
      // The assigned value is ignored: the setter flips the detailer's current state, so a
      // checkbox click toggles it. With no detailer nothing changes, and IsOpen is re-raised in
      // the background so the checked item re-reads false.
      set
      {var detailer = pullf_detailer.Look;
        if (detailer != null)
        {if (detailer.pullf_isopen.Look) detailer.Close();
          else detailer.Open();
        }
        else TrackedJob.SchedBackground(CheckOpen);}
    }
    public object DescribeMenu
    {
      get { return checkitem.Header;}
      set { checkitem.Header = value;}
    }
    ContentControl mylcontent = null;
    Menu mytextimage = new Menu() { Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, IsTabStop = false };
    MenuItem hambur = new MenuItem() { Header = Standard.HamburgerMenu,IsTabStop=false };
    MenuItem checkitem = new MenuItem() { Header = "Show Issues",IsCheckable=true };
    ContentControl mycontent = null;
    /// <summary>
    /// Takes the last '/'-separated segment, strips leading 'N' characters and parses the rest, so
    /// "a/b/N42" gives 42. Null, empty or non-numeric input gives 0.
    /// </summary>
    public static int GetDnaNode(string s)
    {
      if (string.IsNullOrEmpty(s)) return 0;
      var t = s.Split('/').Last();
      t = t.TrimStart('N');
      int u;
      if (!int.TryParse(t, out u)) return 0;
      return u;
    }
    public int DnaNode = 0;
    PullField<CTDataProviderBase> pullf_db = new PullField<CTDataProviderBase>();
    public DetailToggle()
    {DataContextChanged += DetailToggle_DataContextChanged;
      // Seeds pullf_db with whatever DataContext already holds, since the handler above only sees
      // later changes.
      pullf_db.Set(DataContext as CTDataProviderBase);
      // Runs before the bindings below, which read IsOpen and HasPresetSpec through their pull
      // properties.
      Pulls();

      Orientation = Orientation.Horizontal;
      HorizontalAlignment = HorizontalAlignment.Left;
      VerticalAlignment = VerticalAlignment.Center;
      checkitem.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsOpen") { Source = this, Mode = BindingMode.TwoWay });
      hambur.Items.Add(checkitem);
      var ps = new MenuItem() { Header = "Manage Presets"};
      ps.SetBinding(MenuItem.IsEnabledProperty, new Binding("HasPresetSpec") { Source = this,Mode=BindingMode.OneWay});
      ps.Click+=PSInfo;
      hambur.Items.Add(ps);

      mytextimage.Items.Add(hambur);
      Children.Add(mytextimage);
      // Opening any submenu marks the preset spec dirty, so the enabled state of Manage Presets is
      // recomputed each time the menu opens.
      mytextimage.AddHandler(MenuItem.SubmenuOpenedEvent,new RoutedEventHandler(SubMenuOpened));
      hambur.Cursor = Cursors.Hand;
    }

    private void DetailToggle_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {pullf_db.Set(e.NewValue as CTDataProviderBase);}

    void SubMenuOpened(object sender, RoutedEventArgs e)
    {pull_mypresetspec.SetDirty();}

    /// <summary>
    /// Narrows the presets defined for DnaNode down to one, dropping those with a blank init value
    /// for their schematic and then those failing their pre-when check. An empty list at any stage
    /// gives null, and two or more survivors are logged as a conflict and also give null.
    /// </summary>
    PresetSpec compute_mypresetspec(IMarkDirty m)
    {
      if (DnaNode <= 0) return null;
      var h = MarkDirty.GetHandle(m);
      var db = pullf_db.Get(m);
      if (db == null) return null;
      var sd = smartdata.FindSmart(h, db);
      if (sd == null) return null;
      sd.OnLoaded.Add(h);
      var p = sd.PSDefined(DnaNode);
      bool none = !p.Any();
      if (none) return null;
      p.RemoveAll(t=>string.IsNullOrWhiteSpace(db.GetValueOf(h,"init:"+t.fromschematic) as string));
      none = !p.Any();
      if (none) return null;
      p.RemoveAll(pos => pos.FailsPreWhen(h,db));
      none = !p.Any();
      if (none) return null;
      if (p.Count > 1)
      {ErrorManagement.WriteToLog("Smart Data Qualifiers definition conflict: node "+DnaNode+", Schematics involved: "+string.Join(",",p.Select(s=>s.fromschematic.ToString()))+"\r\n");return null;}
      return p.First();
    }
    bool compute_haspresetspec(IMarkDirty m)
    {return pull_mypresetspec.Get(m) != null;}
    void CheckHasPresetSpec()
    {_Raise("HasPresetSpec");}
    public bool HasPresetSpec {get {return pull_haspresetspec.Get();}}
    PullProperty<PresetSpec> pull_mypresetspec = new PullProperty<PresetSpec>();
    PullProperty<bool> pull_haspresetspec = new PullProperty<bool>();
    /// <summary>
    /// Each lookup waits at most two seconds, and any missing spec, data context or path shows a
    /// message and stops. The path is read from the container's main folder when there is one, and
    /// the node is passed in its "N" form.
    /// </summary>
    private async void PSInfo(object sender, RoutedEventArgs e)
    {var pspec = await new SyncEvalPull<PresetSpec>(pull_mypresetspec.Get) { AllowDefault = false }.Get(TimeSpan.FromSeconds(2));
      if (pspec == null)
      {Message.Show("Preset template information not available.");return;}
      var db = DataContext as CTDataProviderBase;
      db = db?.MyContainer?.MainFolder ?? db;
      if (db == null)
      {Message.Show("Data context for preset management unavailable.");return;}
      var path = await new SyncEval<string>(h=>db.GetValueOf(h,"init:"+pspec.fromschematic) as string) { AllowDefault = false }.Get(TimeSpan.FromSeconds(2));
      if (string.IsNullOrEmpty(path))
      {Message.Show("Unable to determine the assignment path for this preset template.");return;}
      var dnoi = "N"+pspec.onnode;
      await RawDataBinding.LoadPresetInterface(db,dnoi,null,path,pspec.prewhen,pspec.when);
    }

    public object Content
    {
      get
      {
        if (mycontent == null) return null;
        return mycontent.Content;
      }
      // The ContentControl is created on the first non-null value and appended after the menu;
      // null before then is a no-op, and null afterwards clears the content but keeps the control.
      set
      {
        if (value == null)
        {
          if (mycontent == null) return;
        }
        else
        {
          if (mycontent == null)
          {
            mycontent = new ContentControl() { IsTabStop = false,Focusable=false };
            this.Children.Add(mycontent);
          }
        }
        mycontent.Content = value;
      }
    }
    public object LContent
    {
      get
      {
        if (mylcontent == null) return null;
        return mylcontent.Content;
      }
      // Same lazy creation as Content, but inserted at index 0 so it sits before the menu.
      set
      {
        if (value == null)
        {
          if (mylcontent == null) return;
        }
        else
        {
          if (mylcontent == null)
          {
            mylcontent = new ContentControl() { IsTabStop = false,Focusable=false };
            this.Children.Insert(0,mylcontent);
          }
        }
        mylcontent.Content = value;
      }
    }
    PullField<Detailer> pullf_detailer = new PullField<Detailer>();

    void CheckDetailer()
    {_Raise("MyDetailer");}

    public Detailer MyDetailer
    {
      get { return pullf_detailer.Get();}
      set {pullf_detailer.Set(value);}
    }
    void Pulls()
    {
      pullf_detailer.MainThreadNotify = CheckDetailer;
      pull_haspresetspec.generate = compute_haspresetspec;
      pull_haspresetspec.MainThreadNotify = CheckHasPresetSpec;
      pull_mypresetspec.generate = compute_mypresetspec;
      // The spec has no public property, so its changes are announced only through HasPresetSpec.
      pull_mypresetspec.MainThreadNotify = MarkDirty.DoNothing;
      pull_open.generate = compute_open;
      pull_open.MainThreadNotify = new FastActing(CheckOpen).DoFast;
    }
  }
}
