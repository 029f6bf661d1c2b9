/*
 * Trims an Op's ShowValue to 80 characters; a 100-character value ends with "...(20 more chars)".
 */
using System;
using CT;

namespace Norbelor
{
    public static class OpExtension
    {
        public static string Nice(this Op o)
        {
            String itm = o.ShowValue;

            if (itm.Length <= 80)
                return itm;
            return itm.Substring(0, 80) + "...(" + (itm.Length - 80) + " more chars)";
        }

    }
}
