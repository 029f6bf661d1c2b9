/*
 * Describes an item whose waiver can be proposed, acknowledged and committed, with WaiverStatus
 * naming kinds of waiver change; implementers also raise PropertyChanged.
 */
using System ;

namespace BriveRex {
public enum WaiverStatus {None, NewWaiver, ChangeWaiver, DeleteWaiver, Proposed}

public interface IWaivable : System.ComponentModel.INotifyPropertyChanged {
  bool WaiverValid { get ; }
  bool NeedsExplanation { get ; }
  bool Acknowledged { get ; set ; }
  string ProposedWaiver { get ; set ; }
  string FullComment { get ; }
  DateTime? Expected { get ; }
  DateTime? Noticed { get ; }
  string Age { get ; }
  void CommitWaiver() ;
}
}
