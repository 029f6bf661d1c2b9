/*
 * Builds a dotted profile identity from a collection of focus settings, one choice per setting,
 * and caches that string for ToString. Criteria turns the same collection into XML elements, so
 * the string and the XML describe the same set of choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FocusCollection;

namespace FormSetup
{
    public class Profile
    {
        internal FocusCollection.FocusCollection c;
        private string me;

        public Profile(string dotted, string[] keyorder)
        {
            string[] choices = dotted.Split(new char[] { '.' });
            c = new FocusCollection.FocusCollection();
            // Pairs choices with keys by position and stops at the shorter array, so "A.B.C" with
            // two keys yields only two settings.
            for (int i = 0; (i < choices.Length)&&(i < keyorder.Length);i++)
            {
                FocusSetting fs = new FocusSetting() { Setting = keyorder[i] };
                fs.AddChoice(choices[i]);
                c.Add(fs);
            }
            me = FromCollection(c);
        }

        public Profile(FocusCollection.FocusCollection ci)
        {
            c = ci;
            me = FromCollection(c);
        }

        public static string FromCollection(FocusCollection.FocusCollection c)
        {
            if (c == null)
                return string.Empty;

            // A setting with no matches contributes an empty segment, which keeps later segments
            // in their positions.
            return string.Join(".", c.Select(ci => ci.Matches.FirstOrDefault() ?? string.Empty).ToArray());
        }

        public override string ToString()
        {
            return me;
        }

        public IEnumerable<XElement> Criteria
        {
            get
            {
                if (c == null)
                    return new XElement[] { };
                return c.Select(a => a.toxml());
            }
        }
    }
}
