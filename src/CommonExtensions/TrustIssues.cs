/*
 * Holds a replaceable partial-trust check, an abstract gate type, and Shova, a pair of display and
 * data values with a compact string encoding for lists of them. BuildStream packs a list into one
 * delimited string. BuildStreamDataPrefixed does the same after folding each data value into its
 * displayed text. GetSimple splits such a string back into pairs.
 */
using CT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CommonExtensions
{
    public static class TrustIssues
    {
        /// <summary>
        /// Reports full trust by default; other code may assign a different delegate.
        /// </summary>
        public static Func<bool> InPartialTrust = ()=>false;   
    }
    public abstract class TerminationPoint
    {
        public abstract Task<bool> Allow();
        public abstract Task<bool> Proceed();
        public abstract string Description { get; }
    }

    public class Shova:IShova
    {
        public string ShowValue { get; set; }

        public string DataValue { get; set; }

        public bool NonConforming { get; set; }

        public static string BuildStream(IEnumerable<IShova> shovas)
        {
            if (shovas == null) return null;
            if (!shovas.Any()) return null;
            // Collects every character used in any value so the separator can be one that never
            // appears.
            HashSet<char> used = new HashSet<char>(shovas.SelectMany((a) => (((a.ShowValue ?? string.Empty) + (a.DataValue ?? string.Empty)).ToArray())));
            bool need8 = shovas.Any((j) => j.NonConforming);
            bool need2 = need8 || shovas.Any((j) => j.DataValue != j.ShowValue);
            if (need8) used.Add('\b');
            char sep = '~';
            // Tries '~' first and walks down the printable range until it finds an unused
            // character.
            while (sep >= ' ')
            {
                if (!used.Contains(sep)) break;
                sep--;
            }
            List<string> parts = new List<string>();
            // The leading part marks the layout: "2" means show and data values alternate, and
            // empty means only show values follow. Example: items A/A and B/B give "~A~B", while
            // one item Yes/Y gives "2~Yes~Y".
            if (need2) parts.Add("2");
            else parts.Add(string.Empty);
            foreach (var x in shovas)
            {
                string ss = x.ShowValue ?? string.Empty;
                // Non-conforming items carry a leading backspace, which is why that character is
                // reserved from the separator choice.
                if (x.NonConforming) ss = "\b" + ss;
                parts.Add(ss);
                if (need2) parts.Add(x.DataValue ?? string.Empty);
            }
            return string.Join(new string(sep, 1), parts.ToArray());
        }

        public static string BuildStreamDataPrefixed(IEnumerable<IShova> shovas)
        {
            if (shovas == null) return null;
            if (shovas.All((c) => c.DataValue == c.ShowValue)) return BuildStream(shovas);
            // Example: show "Yes" with data "Y" becomes show "Y : Yes", with the data unchanged.
            var x = shovas.Select((t) => new Shova { ShowValue = t.DataValue + " : " + t.ShowValue, DataValue = t.DataValue, NonConforming = t.NonConforming }).ToList();
            return BuildStream(x);
        }

        /// <summary>
        /// Reverses BuildStream. With a leading "2", the next character is the separator and values
        /// are read as show/data pairs, dropping an unpaired last value. Otherwise the first
        /// character is the separator and each value serves as both show and data. The input must
        /// be non-empty, and any backspace marker stays in the show value.
        /// </summary>
        public static Shova[] GetSimple(string choicespec)
        {
            Shova[] results = null;
            if (choicespec.StartsWith("2") && choicespec.Length>2)
            {
                choicespec = choicespec.Substring(1);
                char c = choicespec[0];
                choicespec = choicespec.Substring(1);
                string[] cc1 = choicespec.Split(c);
                List<Shova> ccs1 = new List<Shova>();
                for (int i = 0; i < cc1.Length - 1; i += 2)
                {
                    ccs1.Add(new Shova { ShowValue = cc1[i], DataValue = cc1[i + 1] });
                }
                results = ccs1.ToArray();
            }
            else
            {
                char q = choicespec[0];
                choicespec = choicespec.Substring(1);
                results = choicespec.Split(q).Select((k) => new Shova { ShowValue = k, DataValue = k }).ToArray();
            }
            return results;
        }

    }
}
