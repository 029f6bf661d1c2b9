/*
 * Wraps a provider under the "datestring" data space. Dates are read back as text with abbreviated
 * weekday, abbreviated month, day and four-digit year, and entered text is written as a date.
 */
using System;
using System.Linq;

using BriveRex;
using DoScript;
using CT;
using Policy;

namespace ExtendedDataSpace
{
  [Provider]
  public class DateStringDS : CTDataProviderWrapper
  {
    public DateStringDS(CTDataProviderBase b) : base(b) { }

    [DataSpace("datestring")]
    public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
    {
      if (orig == null)
        return null;

      return new DateStringDS(orig);
    }

    public override object GetValueOf(CT.IHandle cb, string path)
    {
      if (this.wrapped == null)
        return null;
      var x = (Policy.Cast.ToDate(this.wrapped.GetValueOf(cb, path)));
      // Years at or below 1800 count as no date and read as null.
      if (x.Year <= 1800)
        return null;

      return x.ToString("ddd MMM d, yyyy");
    }

   public override object SetValueOf(string path, object val, CT.SetFlags flgsin)
   {
     if (this.wrapped == null)
       return null;
     // Blank text and years at or below 1800 store null; any other date is stored at noon UTC on
     // the parsed day.
     if (val != null)
     {
       var s = val.ToString();
       if (string.IsNullOrEmpty(s))
         val = null;
       else
       {
         var x = Policy.Cast.ToDate(s, true);
         if (x.Year <= 1800)
           val = null;
         else
           val = new DateTime(x.Year, x.Month, x.Day, 12, 0, 0, DateTimeKind.Utc);
       }
     }
     var ret = wrapped.SetValueOf(path,val,flgsin);
     // When the first write was not already quiet, the same value is written again with
     // notification suppressed.
     if (0 == (flgsin & CT.SetFlags.SuppressNotify))
       wrapped.SetValueOf(path, val,CT.SetFlags.SuppressNotify);
     return ret;
   }
  }
}
