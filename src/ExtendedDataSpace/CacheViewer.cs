/*
 * Renders a provider's folder as readable text: a header naming the folder key, then, for each
 * object of one looked-up type, its data nodes in sorted key order with a dirty marker and a value
 * preview, then a closing END. line. Null is returned when the provider, its container or the
 * container's main folder is absent.
 */
using System;
using System.Linq;
using System.Text;
using CT;
using BriveRex;
using Norbelor;

namespace ExtendedDataSpace
{
    using static Policy.Cast;
    public static class CacheViewer
    {
	public static string SeeCache(CTDataProviderBase b)
	{
            if (b == null)
                return null;
            var c = b.MyContainer;
            if (c == null)
                return null;
            var f = c.MainFolder;
            if (f == null)
                return null;
            var r = new System.Text.StringBuilder();
	    // For a variation, the header names the container it varies, so the key printed is the
	    // base container's key.
	    var c2 = c;
	    if (c.VariationOf != null)
	    {
		r.Append("Variation of ");
		c2 = c.VariationOf;
	    }
	    r.AppendLine("Folder " + c2.GetKey<Guid>() + ":");
            var objlist = f.LoadAllOfType(null, f.LookupTran("1.$$"), 'b').OfType<ObjNode>().ToList();
            foreach (var o in objlist)
            {
                r.AppendLine("object " + o.SafeSerial + ":");
		var dnkeys = o.datnodes.Keys.ToList();
		// The keys are sorted so the dump's order does not depend on dictionary order.
		dnkeys.Sort();
		foreach (var dnk in dnkeys)
                {
		    DatNode a = o.datnodes[dnk];
		    r.Append("  datnode " + dnk + ": ");
		    if (a.vtype == DatNode.ValueType.Property && (a.pull_value as DependableField).Dirty)
			r.Append("DIRTY,");
		    else
			r.Append(",");
		    if (a.vtype == DatNode.ValueType.Uninit)
			r.Append("UNINITIALIZED.");
		    else if (a.vtype == DatNode.ValueType.FirstPassList)
			r.Append("FIRSTPASS string" + a.firstpassdata);
		    else
		    {
			// Field nodes are read through Look and the other kinds through Current. A value of
			// 350 characters prints only its first 200.
			var op = a.vtype == DatNode.ValueType.Field ? a.pullf_value.Look : a.pull_value.Current;
			if (op == null)
			    r.AppendLine(" null.");
			else
			{
			    string res = op.ToString();
                            if (res.Length > 200)
                                res = res.Substring(0, 200);
                            r.AppendLine(res);
                        }
		    }
		}
	    }
            r.AppendLine("END.");
            return r.ToString();
        }
    }
}
