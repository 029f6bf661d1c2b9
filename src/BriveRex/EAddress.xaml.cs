/*
 * Code-behind for an address input whose script, data path and displacement are stored as Input
 * attached properties on the control itself, and whose eaddresscontext resource drives resets of
 * the myphone value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CT;
using CTData;

namespace BriveRex
{
  /// <summary>
  /// Interaction logic for EAddress.xaml
  /// </summary>
  public partial class EAddress : UserControl
  {eaddresscontext cx;
    [CTDev.DevProperty(MultiLine=true)]
    public string InputScript
    {get {return Input.GetInputScript(this);}
      set { Input.SetInputScript(this,value);}}
    [CTDev.DevProperty]
    public string DataPath
    {get {return Input.GetDataPath(this); }
      set {Input.SetDataPath(this, value); }}
    [CTDev.DevProperty(ReadOnly=true)]
    public string Displacement
    {get {return Input.GetDisplacement(this);}}

    public EAddress()
    {InitializeComponent();
      // The "eac" resource may be absent; then no reset handler is attached and Init is skipped.
      cx = TryFindResource("eac") as eaddresscontext;
      if (cx != null)
        cx.OnReset += Cx_OnReset;
      ContextMenuSetup.InitContextMenu(this);
      CTDev.CTDevSupport.PrepareMouseDevelopment(this);
      cx?.Init(myphone.rdb,"CommittedValue");
    }

    private void Cx_OnReset(object sender, EventArgs e)
    {
      // Reset commits "no!" when the context's DoNone is set, otherwise it commits null.
      if(cx != null&&cx.DoNone)
      {myphone.rdb.Value="no!";
        myphone.rdb.Commit();
      }
      else
      {
      myphone.rdb.Value=null;
      myphone.rdb.Commit();
      }
    }    private void focusOnVisible(object sender, DataTransferEventArgs e)
    {if (e.Property==UIElement.VisibilityProperty)
      {var fe = sender as FrameworkElement;
       if (fe == null) return;
       if (fe.Visibility != Visibility.Visible) return;
       if (fe.Focus()) return;
       // Reached only when Visibility changed to visible; if neither direct focus nor focus within
       // succeeds, the within attempt is retried in the background.
       if (fe.SetFocusOnOrWithin(false)==null)
       {TrackedJob.SchedBackground(()=>fe.SetFocusOnOrWithin(false));}
      }
    }
  }
}
