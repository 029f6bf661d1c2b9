/*
 * Fetches a global script by its positive id through a control's data context and reports text to
 * a caller's callback. Fetch runs GlobRequest.Finish off the calling thread. Finish locates the
 * control's XAML and form page, then its data provider. It asks that provider for the global's XML
 * and stores the script under key "Glob" plus id, both in the page's live resources and in the
 * page's XML content. Each failure reports a message string instead of throwing.
 */
using CT;
using BriveRex;
using System;
using System.Linq;
using System.Windows;

namespace CTDev
{
	public static class Globals
	{
	

		/// <summary>
		/// Writes only when the stored value is not an equal string, so an unchanged script causes
		/// no resource replacement. Errors from that write are swallowed, and a missing key is
		/// added.
		/// </summary>
		public static void UpdateResourceGlobal(ResourceDictionary dict, string key, string val)
		{
			if (dict == null) return;
			if (string.IsNullOrEmpty(key)) return;
			if (dict.Contains(key))
			{
				string s = dict[key] as string;
				if (s == null || !string.Equals(val,s))
				{
					try
					{
						dict[key] = val;
					}
					catch { }
				}
				return;
			}
			dict.Add(key, val);
		}

		public class GlobRequest
		{
			public int g;
			public IDependencyShadow o;
			public Predicate<int> test;
			public Action<string> final;
			public void emit(string s)
			{
				// The predicate is checked again at output time, so a request rejected after it
				// was queued stays silent.
				if (!test(g)) return;
				final(s);
			}
			public void Finish()
			{
				FormPage fpage;

				try
				{
					if (g <= 0)
					{
						emit("Global id for lookup must be positive.");
						return;
					}

					System.Xml.Linq.XElement self = CTDevSupport.CorrespondingXml(o, out fpage, out var le);
					if (self == null)
					{
						if (le != null) emit("<xyzabc>" + le.Message + "</xyzabc> Return(xyzabc)");
						else emit("Return(|error locating XAML resource for control|)");
						return;
					}
					if (fpage==null)
					{
						emit("Return(|FormPage for control could not be determined.|)");
						return;
					}

					// The provider must arrive within 2 seconds; AllowDefault false keeps a
					// default value from counting as a result.
					SyncEval<int, int, CTDataProviderBase> dbc = new SyncEvalPull<CTDataProviderBase>(h => o.general_dependencies.GetValue<CTDataProviderBase>(h, FrameworkElement.DataContextProperty));
					dbc.AllowDefault = false;
					CTDataProviderBase cdp = dbc.Provide(TimeSpan.FromSeconds(2));
					if (cdp == null)
					{
						emit("Return(|no context for global lookup|)");
						return;
					}
					if (string.IsNullOrEmpty(cdp.Target))
					{
						emit("Return(|context has no target|)");
						return;
					}
					// For g = 7 the provider is asked for "g:xml7", with up to 10 seconds to
					// answer. A null answer is reported as a timeout.
					SyncEval<int, int, System.Xml.Linq.XElement> dop = new SyncEval<System.Xml.Linq.XElement>(h => cdp.GetValueOf(h, "g:xml" + g) as System.Xml.Linq.XElement);
					System.Xml.Linq.XElement globel = dop.Provide(TimeSpan.FromSeconds(10));
					if (globel == null)
					{
						emit("Return(|Timeout in lookup of global " + g+ "|)");
						return;
					}
					String scripttext = globel.Elements("script").Select(s => s.Value).FirstOrDefault();
					if (string.IsNullOrEmpty(scripttext))
					{
						emit("Return(|Global " + g + " has no script element|)");
						return;
					}
					string globkey = "Glob" + g;
					// The live resource update runs on the page's dispatcher and is skipped when
					// there is none.
					fpage.Dispatcher?.Invoke(() => Globals.UpdateResourceGlobal(fpage.Resources, globkey, scripttext));
					System.Xml.Linq.XElement hold = new System.Xml.Linq.XElement(Constants.SysString,
								new System.Xml.Linq.XAttribute(Constants.xKey, "Glob" + g),
								new System.Xml.Linq.XAttribute(Values.xmlspace, "preserve"),
								new System.Xml.Linq.XCData(scripttext));
					System.Xml.Linq.XElement newresource = fpage.ContentAsXml;
					// For a root element named Page this builds "Page.Resources" in the root's
					// namespace.
					System.Xml.Linq.XName globpname = System.Xml.Linq.XName.Get(newresource.Name.LocalName + ".Resources",newresource.Name.NamespaceName);

					// Creates the page's property-element Resources node as the first child when
					// it is missing, then puts the entry there in place of any with the same key.
					if (newresource.Element(globpname) == null) newresource.AddFirst(new System.Xml.Linq.XElement(globpname));
					newresource.Element(globpname).Elements().Where(e => (string)e.Attribute(Constants.xKey) == globkey).ToList().ForEach(e => e.Remove());
					newresource.Element(globpname).Add(hold);

					emit(scripttext);
				}
				catch (Exception ex)
				{
					emit("ERROR in lookup of Global: " + ex.Message);
				}
			}
		}
		public static void Fetch(int g, Predicate<int> test, IDependencyShadow o, Action<string> final)
		{
			// A null test accepts every id. A null final drops the request without doing any work.
			if (test==null) test=i => true;
			if (!test(g)) return;
			if (final==null) return;
			GlobRequest r = new GlobRequest { g = g, o = o, final = final, test = test };
			TrackedJob.RunAsync(r.Finish);
		}

	}
}
