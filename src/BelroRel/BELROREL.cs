using System;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

using BriveRex;
using DoScript;
using CT;
using DictManager;

namespace BelroRel
{
  /// <summary>
  /// Handles temporarily saving key, small-scope, long-form XML data.
  /// 
  /// This only saves the XML itself; it doesn't create a DNA reference to where it came
  /// from. Put another way: The XML must come wholesale from somewhere else, and the 
  /// instructions for saving it somewhere will come in a callback.
  /// 
  /// This is to generalize support for tempsaving of "virtual" data. At this time it will
  /// be IFormData, but potentially could support other higher-level interfaces.
  /// </summary>
  public class TempSaver
  {
    /// <summary>
    /// Callback that persists the XML image under the container's Guid key. While it is null,
    /// Saveable returns false and no tempsave starts.
    /// </summary>
    public static Func<Guid, XElement, bool> HandleTempSaveImage = null;

    /// <summary>
    /// Any alteration from a container other than the one being tracked, or one that has become
    /// unsaveable, stops this saver.
    /// </summary>
    void container_OnAltered(object sender, EventArgs e)
    {
      var dc = sender as IDataContainer;
      if (dc == null) return;

      if (dc != container || !Saveable(dc))
      {
        Halt();
        return;
      }

      // Only the first change from the Initial state schedules a save 30 seconds later, so a burst
      // of edits does not stack timers.
      if (dc.Modifications == ModifyStatus.Initial)
      {
        TrackedJob.RunDelayed(TempSaveChanges, 30 * 1000);
      }
    }

    /// <summary>
    /// All conditions must hold: not a variation, writable, not unsaveable or test-only, a positive
    /// long key, a non-empty Guid key, and a registered handler.
    /// </summary>
    public static bool Saveable(IDataContainer dc)
    {
      if (dc is null)
        return false;
      if (dc.VariationOf != null)
        return false;
      if (dc.IsReadOnly)
        return false;
      if (dc.IsUnsaveable(null))
        return false;
      if (!(dc.GetKey<long>() > 0))
        return false;
      if (IDataContainerHelper.TestOnly(dc, null))
        return false;
      Guid g = dc.GetKey<Guid>();
      if (g == Guid.Empty)
        return false;
      if (HandleTempSaveImage == null)
        return false;
      return true;
    }

    /// <summary>
    /// Interlocked.Exchange makes Halt idempotent, so a second call finds null and returns without
    /// unhooking twice.
    /// </summary>
    public void Halt()
    {
      var c = Interlocked.Exchange(ref container, null);
      if (c is null)
        return;
      c.OnAltered -= container_OnAltered;
      CT.TrackedJob.StopTimer(TempSaveChanges);
      // Clears the association so that a later For() builds a fresh saver instead of returning
      // this halted one.
      c.SetAssoc("TempSaver", null);
    }

    /// <summary>
    /// Factory method.
    /// </summary>
    /// <param name="dc">A saveable NORBELOR container</param>
    /// <returns>A newly-initialized TempSaver handler, or an existing one that is working on this container</returns>
    public static TempSaver For(BriveRex.IDataContainer dc)
    {
      if (dc == null)
        return null;
      // Keyed on "TempSaver", so repeated calls for the same container return the same instance.
      return dc.GetOrCreate("TempSaver", () => new TempSaver(dc));
    }

    /// <summary>
    /// An intentional halt to a temp-save. This is the only way to call Halt() from outside
    /// the class. It may also never be called, as a tempsave may not be well-registered anywhere.
    /// </summary>
    /// <param name="dc"></param>
    public static bool StopTempSave(IDataContainer dc)
    {
      if (dc == null)
        return false;
      var ts = dc.Get<TempSaver>("TempSaver");
      if (ts == null)
        return false;
      ts.Halt();
      return true;
    }

    public static bool TempSaveChanges(IDataContainer dc)
    {
      var ts = dc.Get<TempSaver>("TempSaver");
      if (ts == null)
        return false;
      ts.TempSaveChanges();
      return true;
    }

    IDataContainer container = null;
    /// <summary>
    /// If the container is not saveable, the object is left with a null container and never hooks
    /// events.
    /// </summary>
    protected TempSaver(IDataContainer dc)
    {
      if (!Saveable(dc))
        return;
      container = dc;
      container.OnAltered += this.container_OnAltered;
      if (container.Modifications == ModifyStatus.Initial)
      {
        TrackedJob.RunDelayed(this.TempSaveChanges, 30 * 1000);
      }
    }

    /// <summary>
    /// Executed (for the top internal manager) after (internally defined) 30 seconds of
    /// unsaved changes.
    /// </summary>
    public void TempSaveChanges()
    {
      // Stops any pending timer first so a save that runs early is not repeated by the delayed
      // one.
      TrackedJob.StopTimer(this.TempSaveChanges);
      new QuietTempSave(this).Do();
    }

    /// <summary>
    /// When the job queue is not busy, goes ahead and TS.
    /// </summary>
    public class QuietTempSave
    {
      TempSaver saver;
      /// <summary>
      /// At 333 ms per retry, 30 tries allow about 10 seconds of waiting for a busy queue before
      /// saving anyway.
      /// </summary>
      int triesleft = 30;
      public QuietTempSave(TempSaver sv)
      {
        saver = sv;
      }

      public void Do()
      {
        // Saves once 20 or fewer jobs are pending, or when the retries run out.
        if (TrackedJob.PendingJobs() <= 20 || triesleft <= 0)
        {
          saver.ExecuteTempSave();
        }
        else
        {
          --triesleft;
          TrackedJob.RunDelayed(Do, 333);
        }
      }
    }

    private void ExecuteTempSave()
    {
      // Takes local copies of the container and handler, so a concurrent Halt or handler change
      // cannot null them between the checks and the use.
      IDataContainer c = this.container;
      Func<Guid, XElement, bool> da = HandleTempSaveImage;
      if (!Saveable(c))
      {
        Halt();
        return;
      }
      Guid kw = c.GetKey<Guid>();
      if (kw == Guid.Empty || da == null)
      {
        Halt();
        return;
      }
      // The original status is restored unless the handler reports success, so a failed save
      // leaves the container still marked as changed.
      var modifs = c.Modifications;
      try
      {
        XElement data = c.AsXml(false);
        if (data == null)
        {
          ErrorManagement.WriteToLog("NULL Norbelor data obtained for tempsave of " + kw + "\r\n");
          return;
        }
        // Marked TempSave before the handler runs, so the status seen during the callback already
        // reflects the save.
        c.Modifications = ModifyStatus.TempSave;
        if (da(kw, data))
          return;
      }
      catch (StopTempSaveException)
      {
        // The handler throws StopTempSaveException to end all further attempts for this container.
        c.Modifications = modifs;
        Halt();
        return;
      }
      catch { }
      c.Modifications = modifs;
      return;
    }
  }

  public class StopTempSaveException : Exception
  {
    public StopTempSaveException(Exception wraps) : base("No further tempsaves should be attempted", wraps) { }
  }
}
