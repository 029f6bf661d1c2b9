/*
 * A WPF control divides space into two star-sized grid sections and presents the split as a Phase
 * index from 0 to 3, plus three flags A, B and C. Phase picks the first section's weight from a
 * four-entry table and the second from the mirrored entry, so the weights always sum to 100.
 * BlockUpper or BlockLower overrides all of this: it collapses one section, forces the flags and
 * rejects writes. Notifications go through a shared event manager, and a rejected write re-raises
 * the property later so bound views snap back.
 */
using CT;
using CT.Net;
using static CT.PropertyChanges;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Thirds
{
  public class ThirdsManager : Control, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged
    {
      add { CT.PropertyChanges.EventManager.AddListener(this, value); }
      remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
    }
    protected void _Raise(string s) { CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s)); }
    protected void RaiseChanged(string s) { _Raise(s); }
    protected void RaiseRevert(string s)
    {
      // Background priority lets the binding finish pushing the rejected value first. The re-raise
      // then makes it read the unchanged getter back.
      Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (ThreadStart)(() => { RaiseChanged(s); }));
    }

    /** Explicit Implementation! These are here instead of being next to their use cite
     * so that they're out of the way, but still publically visible. **/
    public static readonly DependencyProperty BlockUpperProperty = DependencyProperty.Register("BlockUpper", typeof(bool), typeof(ThirdsManager), new PropertyMetadata(false, upperlower));
    public static readonly DependencyProperty BlockLowerProperty = DependencyProperty.Register("BlockLower", typeof(bool), typeof(ThirdsManager), new PropertyMetadata(false, upperlower));


    GridLength first = new GridLength(33, GridUnitType.Star), second = new GridLength(67, GridUnitType.Star);
    GridLength[] modes = new GridLength[] { new GridLength(0, GridUnitType.Star), new GridLength(33, GridUnitType.Star), new GridLength(67, GridUnitType.Star), new GridLength(100, GridUnitType.Star) };

    public ThirdsManager()
    {
      // The control is kept out of keyboard focus and the tab order.
      Focusable = IsTabStop = false;
    }

    /// <summary>
    /// This is the callback for both block properties, so it also runs on changes made through
    /// SetValue or bindings, not only through the CLR setters.
    /// </summary>
    protected static void upperlower(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      var tb = obj as ThirdsManager; if (tb != null) tb.SectionsChanged();
    }

    public bool BlockUpper { get { return (bool)GetValue(BlockUpperProperty); } set { if (value == BlockUpper) return; SetValue(BlockUpperProperty, value); RaiseChanged("BlockUpper"); } }
    public bool BlockLower { get { return (bool)GetValue(BlockLowerProperty); } set { if (value == BlockLower) return; SetValue(BlockLowerProperty, value); RaiseChanged("BlockLower"); } }

    private void SectionsChanged()
    {
      RaiseChanged("FirstSection");
      RaiseChanged("SecondSection");
      RaiseChanged("A");
      RaiseChanged("B");
      RaiseChanged("C");
    }

    public GridLength FirstSection
    {
      get
      {
        // BlockUpper wins when both blocks are set: the first section gets 0 stars and the second
        // 100.
        if (BlockUpper) return modes.First();
        else if (BlockLower) return modes.Last();
        return first;
      }
      set { }
    }
    public GridLength SecondSection
    {
      get
      {
        if (BlockUpper) return modes.Last();
        else if (BlockLower) return modes.First();
        return second;
      }
      set { }
    }

    int phase = 1;
    public int Phase
    {
      get { return phase; }
      set
      {
        if (value == phase) return;
        // Blocked or out-of-range writes leave phase unchanged and schedule a revert notification
        // instead.
        if (BlockUpper || BlockLower || value < 0 || value >= modes.Length) { RaiseRevert("Phase"); return; }
        phase = value;
        RaiseChanged("Phase");
        first = modes[phase];
        // The second weight uses the mirrored index: phase 1 gives first = 33 stars and second =
        // modes[2] = 67.
        second = modes[modes.Length - 1 - phase];
        SectionsChanged();
      }
    }
    public bool A
    {
      get
      {
        if (BlockUpper) return false;
        else if (BlockLower) return true;
        else return phase > 0;
      }
      set
      {
        // From phase 0, setting A moves to phase 1. Clearing A from phase 2 or 3 drops straight to
        // phase 0.
        if (value == A) return;
        if (BlockUpper || BlockLower) RaiseRevert("A");
        else if (Phase == 0) Phase = 1; else Phase = 0;
      }
    }
    public bool B
    {
      get
      {
        if (BlockUpper) return false;
        else if (BlockLower) return true;
        else return phase > 1;
      }
      set
      {
        // Turning B on jumps to phase 2 from phase 0 or 1. Turning it off goes to phase 1, so A
        // stays on.
        if (value == B) return;
        if (BlockUpper || BlockLower) RaiseRevert("B");
        else if (Phase < 2) Phase = 2; else Phase = 1;
      }
    }
    public bool C
    {
      get
      {
        if (BlockUpper) return false;
        else if (BlockLower) return true;
        else return phase > 2;
      }
      set
      {
        // Turning C off returns to phase 2, which keeps A and B on.
        if (value == C) return;
        if (BlockUpper || BlockLower) RaiseRevert("C");
        else if (Phase < 3) Phase = 3; else Phase = 2;
      }
    }
  }
}
