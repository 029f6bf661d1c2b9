using System;
using System.Linq;
using System.Xml.Schema; 
using CT; 

namespace CT
{
  /// <summary>
  /// The standard values and date/time formats for parsing among different RGs.
  /// </summary>
  public static class DataStandards
  {
    /// <summary>
    /// Parsing with this format expects 14 digits with no separators, for example "01312020235959".
    /// </summary>
    public static readonly string DateFormat = "MMddyyyyHHmmss";
    /// <summary>
    /// This value hard-codes 09:00:00 as the time of day after the date digits.
    /// </summary>
    public static readonly string NineAMFormat = "MMddyyyy090000";
    public static int MinimumYear = 1800;
  }

  /// <summary>
  /// Marker class that indicates that a handle's status was checked with intent to cause work_in_progress, but that
  /// there was no advance (yet.) 
  /// </summary>
  public class Anticipation
  {
    public static Anticipation Remove = new Anticipation();
  }

  /// <summary>
  /// Any object throwing one of these while an enclosing ".getprobe()" is running should be possible to "scent out" 
  /// for human interaction - basically that the most reactive thing is probably to bring this handle's data to
  /// the attention of the user.
  /// </summary>
  public class HumanScentException : Exception
  {
    public HumanScentException(string s)
      : base(s)
    {
    }
  }

  /// <summary>
  /// A structure containing information about the location and nature of the payload of a handle.
  /// This data structure has two main purposes.  One, if willChangeData is false, it specifies
  /// the symbolic location of the handle's value (ie, a path expression, symbol name, etc.) without
  /// actually doing the time-consuming work of realizing the handle.  Two, if willChangeData is
  /// true, it indicates that a user has given a value to the handle, thus unambiguously invalidating
  /// any dependencies, without actually getting the value involved.  It also sometimes returns the
  /// the thing that was given to it.
  /// </summary>
  public class ProbeResult
  {
    /// <summary>
    /// May be null.  If willChangeData is false, it indicates the thing that the probed expression
    /// would have realized to.  It might not be the final result from the probed value, but might
    /// instead be an indication of where to look next.
    /// </summary>
    public object locationOfData;

    /// <summary>
    /// Indication of whether the locationOfData really is the payload (false), or whether it is
    /// a clue as to how to find the payload.
    /// </summary>
    public bool willPathExpand;

    /// <summary>
    /// An indication that the data behind this probe is going to attract the application to change
    /// it when it is convenient to do do.  As such, dependencies on the value are invalid.  In some
    /// cases this might still be ok.
    /// </summary>
    public bool willChangeData;

    public ProbeResult() { }
    public ProbeResult(object loc, bool ch) { locationOfData = loc; willChangeData = ch; }
    /// <summary>
    /// This single-argument form sets both willChangeData and willPathExpand to true.
    /// </summary>
    public ProbeResult(object loc) { locationOfData = loc; willChangeData = willPathExpand = true; }
  }

  public class ReducingDelete
  {
    public override string ToString()
    {
      return null;
    }
  }
}
