/*
 * Resolves paths of the form uuid[.selector[.rest]] to data of one issue record under the wrapped
 * provider, which a fixed query picks by the uuid. Reading comment or okby returns a field of that
 * record. Reading attachment yields an attachment id, and when the record has none it falls back
 * to the container's IssuesManager issues with the same uuid. Any further segments go to an
 * AttachDS built on the same provider. A write takes exactly uuid.selector and maps the selector
 * to a subpath of the same query. Clearing an attachment also resets the matching issues'
 * old-style attachment.
 */
using CT;
using BriveRex;
using System;
using static Policy.Cast;
using System.Linq;
using System.Collections.Generic;


namespace ExtendedDataSpace
{
    [Provider] public class StickyDS: CTDataProviderWrapper, ILookupSymbol
    {
	public StickyDS(CTDataProviderBase b) : base(b) {}
	[DataSpace("stick")]
	public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
	{
	    if (orig == null)
		return null;
	    return new StickyDS(orig);
	}
	/// <summary>
	/// Keeps the manager's issues whose uuid equals g, then narrows them with FilterForContext
	/// against the wrapped provider. A missing container, association or manager yields an empty
	/// list rather than null.
	/// </summary>
	List<Issue> FindMatchingIssues(IHandle cb, Guid g)
	{
	    var ret = new List<Issue>();
	    var container = wrapped.MyContainer;
	    if (container == null)
		return ret;
	    var p = container.GetAssoc(cb, "IssuesManager");
	    if (p == null)
		return ret;
	    var mgr = p as IssuesManager;
	    if (mgr == null)
		return ret;
	    var issuelist = mgr.pull_allissues.pull_datalist.Get(cb).Where(testi => testi.pull_uuid.Get(cb)==g).ToList();
	    IssuesManager.FilterForContext(cb, issuelist, wrapped);
	    if (issuelist == null)
		return ret;
	    return issuelist;
	}
	public override object GetValueOf(IHandle cb, string path)
	{
	    if (wrapped == null)
		return null;
	    if (string.IsNullOrEmpty(path))
		return null;
	    var sel = path.Split('.');
	    Guid g;
	    if (!Guid.TryParse(sel[0],out g))
		return null;
	    // The query matches the 32 hex digits in lowercase with no hyphens, whatever form sel[0]
	    // was given in.
	    string spg = g.ToString("N").ToLower();
	    var coll = wrapped.ConvertToList(wrapped.GetValueOf(cb, $"*$$151[$$150='Issue Data'][$$147='{spg}'][position()='0']"));
	    CTDataProviderBase dataissueinst = null;
	    if (coll != null && coll.Any())
		dataissueinst = coll.First();
	    // A bare uuid returns the record itself, or null when none matched.
	    if (sel.Length < 2)
		return dataissueinst;
	    string seltype = sel[1];
	    string item = null;
	    switch (seltype)
	    {
		case "comment":
		    if (dataissueinst != null)
			return dataissueinst.GetValueOf(cb, "RT153");
		    return null;
		case "okby":
		    if (dataissueinst != null)
			return dataissueinst.GetValueOf(cb, "RT154");
		    return null;
		case "attachment":
	    	    if (dataissueinst != null)
			item = Policy.Cast.ToString(dataissueinst.GetValueOf(cb,"$$137"));
		    break;
		default:
		    return null;
	    }
	    if (string.IsNullOrEmpty(item))
	    {
		var mydata = FindMatchingIssues(cb, g);
		// The issues are consulted only when the record gave no attachment. An ambiguous match is
		// returned as an Exception instead of picking one.
		if (mydata.Count > 1)
		    return new Exception("More than one issue instance matches the specified UUID and data context");
		if (mydata.Any())
		{
		    var r = mydata.First();
	    	    switch (seltype)
		    {
			case "attachment":
			    var a = r.pull_attachmentold.Get(cb);
			    if (a != Guid.Empty)
				item = a.ToString("N");
			    break;
		    }
		}
	    }
	    if (string.IsNullOrEmpty(item))
		return null;
	    // Two segments return the id as text. For example, "uuid.attachment.name" forwards
	    // "id.name" to AttachDS.
	    if (sel.Length <= 2)
		return item;
	    var attachfolder = new AttachDS(wrapped);
	    return attachfolder.GetValueOf(cb, $"{item}." + string.Join(".", sel.Skip(2).ToArray()));
	}
	public override object SetValueOf(string path, object val, SetFlags flgsin)
	{
	    if (string.IsNullOrEmpty(path))
		return null;
	    if (wrapped == null)
		return new Exception("No starting data context");
	    var sel = path.Split('.');
	    // A write needs exactly two segments, so deeper attachment paths cannot be set here.
	    if (sel.Length != 2)
		return new Exception("Invalid subselector");
	    Guid g;
	    if (!Guid.TryParse(sel[0], out g))
		return new Exception("First selector not a valid UUID: " + sel[0]);
	    if (g == Guid.Empty)
		return new Exception("First selector must be non-empty guid");
	    string gspg = g.ToString("N").ToLower();
	    string sel2 = $"*$$151[$$150='Issue Data'][$$147='{gspg}'][position()='0']";
	    var seltype = sel[1];
	    bool additionalactions = false;
	    switch (seltype)
	    {
		case "comment":
		    sel2 += "/RT153";
		    break;
		case "okby":
		    if (val != null && !(val is string))
		    {
			if (val is IEnumerable<string>)
			{
			    // A list of strings is joined with commas; for example, ["a","b"] is stored as
			    // "a,b".
			    val = string.Join(",", (val as IEnumerable<string>).ToArray());
			}
			else
			    return new System.Exception("Data type must be string or IEnumerable<string>");
		    }
		    sel2 += "/RT154";
		    break;
		case "attachment":
		    sel2 += "/$$137";
		    // Null, or a value that trims to nothing once leading and trailing zeros are removed,
		    // counts as cleared. For example, "000" is cleared while "0a0" trims to "a" and is
		    // not.
		    additionalactions = val == null || val.ToString().Trim(new char[] { '0' }).Length == 0;
		    break;
		default:
		    return new Exception("Selector " + seltype + " is invalid");
	    }
	    var actret = wrapped.SetValueOf(sel2, val, flgsin);
	    if (additionalactions)
	    {
		// This runs after the record write and with no handle, and only the attachment selector
		// resets anything.
		var issuelist = FindMatchingIssues(null, g);
		foreach (var mod in issuelist)
		{
	    	    if (seltype=="attachment")
			mod.OldStyleAttachment = Guid.Empty;
		}
	    }
	    return actret;
	}
	public override ISymbol SymbolFor(IHandle cb, string path)
	{
	    return OutputDS.GetPrettySymbol(cb, "Sticky Note", path, wrapped);
	}
	public override ISymbol LookupSymbol(IHandle h, string path)
	{
	    return SymbolFor(h, path);
	}
    }
}
