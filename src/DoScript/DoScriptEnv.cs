/*
 * Provides an environment that answers lookups with defaults, and a builder that turns a field
 * format kind into a short script. EmptyEnvironment keeps values in its dictionary base, and its
 * other members return null or empty results. AdjustScript produces script text that reads a form
 * value into amt, formats it according to the kind, and returns it.
 */
using CT;
using Policy;
using CommonExtensions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CTJSON;

namespace DoScript
{
    public class EmptyEnvironment : Dictionary<string, object>, IDoEnvironment, IToStringEqual
    {
        public override string ToString()
        {
            return string.Empty;
        }

        /// <summary>
        /// Declares its own indexer, hiding the dictionary's. Missing keys read as an empty string
        /// instead of throwing, except "IsBlank", which reads as "yes" until it is set. A null key
        /// reads as null, and writes to it are dropped. Code holding the object typed as
        /// Dictionary&lt;string, object&gt; gets the base indexer instead.
        /// </summary>
        public object this[string key]
        {
            get 
            {
                if (key == null) return null;
                object o;
                if (!this.TryGetValue(key, out o))
                {
                    if (key == "IsBlank") return "yes";
                    return string.Empty;
                }
                return o;                
            }
            set
            {
                if (key == null) return;
                base[key] = value;
            }
        }

        public object CallProto(string name, object[] actuals)
        {
            return null;
        }

        public object DataContext
        {
            get { return null; }
        }

        public IHandle FullHandle
        {
            get { return null; }
        }

        public bool DataNotReady { get; set; }
    }

    public static class BlueScripts
    {
        /// <summary>
        /// Every script starts by loading amt and ends with Return(amt); a kind not listed adds
        /// nothing in between, so the value comes back unformatted. Each fragment ends with a space
        /// so the pieces stay separated when joined.
        /// </summary>
        public static string AdjustScript(string mitie)
        {
            string letsgo = "amt = GetValueOf(|forms:|) ";

            switch (mitie)
            {
                case "Date":
                    letsgo +=
                        @"if Equal(amt,nothing) else amt = DateFormat(amt,'%B %N, %Y') ";
                    break;

                case "YesNo":
                    letsgo +=
                        @"if amt { amt='X' } else amt=nothing ";
                    break;

                case "Dollar":
                    letsgo +=
                         "if Equal(amt,nothing) else amt = NumericFormat(amt,'3,3,3,3,3.^2>0|%p|(%p)') ";
                    break;

                case "Numeric":
                    letsgo +=
                        "if Equal(amt,nothing) else amt = NumericFormat(amt,'3,3,3,3,3^|%p|-%p') ";
                    break;

                case "Percent":
                    letsgo +=
                         "if Equal(amt,nothing) else amt = NumericFormat(amt,'2.^5>0|%p|-%p') ";
                    break;

                case "Phone":
                    letsgo +=
                         "if Equal(amt,nothing) else amt = NumericFormat(amt,'(3) 3-4^') ";
                    break;


                case "Float1":
                case "Float2":
                case "Float3":
                case "Float4":
                case "Float5":
                case "Float6":
                case "Float7":
                case "Float8":
                case "Float9":
                    // The digit after "Float" becomes the place count in the pattern; for example,
                    // "Float3" gives '3,3,3,3,3.^3>0|%p|-%p'.
                    string pl = mitie.Substring(5);
                    letsgo +=
                         "if Equal(amt,nothing) else amt = NumericFormat(amt,'3,3,3,3,3.^" + pl + ">0|%p|-%p') ";                     
                    break;

            }

            letsgo +=
                 " Return(amt)";

            return letsgo;

        }
    }
}
