/*
 * Holds an in-memory table of tree mappings keyed by int global ids or strings, loaded from a
 * treemap.xml file for the Target and edited through InputMapClient. Populate cancels any pending
 * download and starts a new one whose text goes to GotMappings. GotMappings swaps in a new table
 * but keeps GMap objects already handed out. Direct reads one entry's tree, and AddGlobalDirect
 * checks a key, changes the local entry, then sends it and bumps its version on success. Every
 * read and write of blockdirect happens under lock(this).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using CT.Net;
using CommonExtensions;

namespace Policy
{
	public class InputMappings
	{
		public void Populate()
		{
			if (gr != null)
			{
				gr.Cancel();
				gr = null;
			}

			// "<nothing/>" holds no treemap elements, so GotMappings replaces the table with an
			// empty one.
			if (string.IsNullOrEmpty(Target))
			{
				GotMappings("<nothing/>");
				return;
			}

			var rturi = @"http://storage.example/" + Target + @"/treemap.xml";

			gr = new WebManager("Retrieving input mappings") { RetryCount = 1, AskUserToRetry = ErrorManagement.AbortRetryIgnore, Url = rturi };

			gr.Fetch(GotMappings);
		}

		public class GMap
		{
			public PullField<XElement> pullf_tree = new PullField<XElement> { MainThreadNotify = MarkDirty.DoNothing };
			public XElement tree { set { pullf_tree.Set(value); } }
			/// <summary>
			/// A string is stored as the text of a &lt;v&gt; element and read back as its Value,
			/// e.g. "X" becomes &lt;v&gt;X&lt;/v&gt;; null clears the tree.
			/// </summary>
			public string bmap
			{
				get
				{
					var z = pullf_tree.Look;
					return z == null ? null : z.Value;
				}
				set
				{
					if (value == null)
						tree = null;
					else
						tree = new XElement("v", value);
				}
			}
			/// <summary>
			/// Last version known for this entry; the next send uses ver + 1.
			/// </summary>
			public int ver;
		}

		Dictionary<object, GMap> blockdirect = new Dictionary<object, GMap>();
		public string Target = "loan";

		WebManager gr = null;

		void GotMappings(string data)
		{
			try
			{
				var x1 = XElement.Parse(data);
				// Only treemap elements with a global or fpo attribute are kept. A duplicate key
				// makes ToDictionary throw, which the catch reports, and the old table stays in
				// place.
				var list = (from e in x1.Elements("treemap")
							where e.Attribute("global") != null || e.Attribute("fpo") != null
							select e).ToList();
				var dict = list.ToDictionary(
					e =>
					{
						// global wins when both are present. Keys are int for global and string
						// for fpo, the same types Direct and AddGlobalDirect look up.
						return e.Attribute("global") != null
							? (object)Convert.ToInt32(e.AttributeVal("global"))
							: (object)(e.AttributeVal("fpo"))
							;
					},
					e => new GMap { tree = e, ver = Convert.ToInt32(e.AttributeVal("ver")) }
					);
				lock (this)
				{
					foreach (var kv in dict.ToList())
					{
						GMap old;
						// An existing GMap is updated and kept, so holders of it see the new tree.
						// Keys missing from the new data drop out of the table.
						if (blockdirect.TryGetValue(kv.Key, out old) && old != null)
						{
							old.tree = kv.Value.pullf_tree.Look;
							old.ver = kv.Value.ver;
							dict[kv.Key] = old;
						}
					}
					blockdirect = dict;
				}
			}
			catch (Exception e)
			{
				ErrorManagement.DoMessageNotification("Unable to parse treemap data: " + e.Message);
			}
		}

		public XElement Direct(IMarkDirty m, object key)
		{
			if (key == null)
				return null;
			GMap g = null;
			var b = false;
			// Int keys, and FormPageOrd keys with a non-empty string form, get an empty GMap when
			// missing, which a later load fills in place. Other keys, as strings, return null when
			// absent.
			if (key is int)
				b = true;
			else if (key is FormPageOrd)
			{
				key = key.ToString();
				b = !string.IsNullOrEmpty(key as string);
			}
			else
				key = key.ToString();

			lock (this)
			{
				if (!blockdirect.TryGetValue(key, out g))
				{
					if (b)
						blockdirect[key] = g = new GMap();
					else
						g = null;
				}
				if (g == null)
					return null;
				return g.pullf_tree.Get(m);
			}
		}

		public void AddGlobalDirect(object key, XElement tinfo, string byuser,
			Action<Exception> onexception
			)
		{
			if (onexception == null)
				onexception = ex => { };
			if (key == null)
				throw new Exception("key must be an integer, string, or FormPageOrd");

			if (key is int)
			{
				if ((int)key <= 0)
				{
					onexception(new Exception("Global id must be a positive number"));
					return;
				}
			}
			else if (key is FormPageOrd)
			{
				var fkfpo = key as FormPageOrd;
				if (fkfpo.Empty)
				{
					onexception(new Exception("Key cannot be an empty FormPageord"));
					return;
				}
				// FormPageOrd keys are stored under their string form, the same as fpo keys from
				// the file.
				key = fkfpo.ToString();
			}
			else if (!(key is string) || string.IsNullOrEmpty(key.ToString()))
			{
				onexception(new Exception("Key must be integer, FormPageOrd, or non-empty string"));
				return;
			}

			GMap gmap = null;
			lock (this)
			{
				// A null tinfo removes the mapping, a tinfo with no child elements is a block name
				// for a key not yet mapped, and a tinfo with children adds or replaces one.
				if (tinfo == null)
				{
					if (!blockdirect.TryGetValue(key, out gmap) || gmap == null)
					{
						onexception(new Exception("Global/fpo mapping could not be removed"));
						return;
					}
					gmap.tree = null;
				}
				else if (!tinfo.HasElements)
				{
					// An element such as <x/> has Value "", so it is rejected here.
					if (tinfo.Value != null && tinfo.Value.Length < 1)
					{
						onexception(new Exception("Blockname cannot be empty"));
						return;
					}
					// An empty GMap made by Direct has no tree, so it passes this check and is
					// reused.
					if (blockdirect.TryGetValue(key, out gmap) && gmap != null && gmap.pullf_tree.Look != null)
					{
						onexception(new Exception("This global has already been mapped"));
						return;
					}
					if (gmap == null)
					{
						gmap = new GMap { ver = 0 };
						blockdirect[key] = gmap;
					}
					gmap.tree = tinfo;
				}
				else if (blockdirect.TryGetValue(key, out gmap) && gmap != null)
					gmap.tree = tinfo;
				else
				{
					gmap = new GMap { tree = tinfo, ver = 0 };
					blockdirect[key] = gmap;
				}
			}

			var imc = new InputMapClient { Target = this.Target };
			// Success is a null or empty reply, or XML with empty text; each raises gmap.ver. XML
			// with text is a denial passed on as its text, and a reply that is not XML is passed
			// on as is. The local change stays in place either way.
			Action<object> da = obj =>
			{
				if (obj == null)
					++gmap.ver;
				else if (obj is Exception)
					onexception(obj as Exception);
				else
				{
					var x = obj.ToString();
					if (string.IsNullOrEmpty(x))
						++gmap.ver;
					else
					{
						try
						{
							XElement z = XElement.Parse(x);
							if (string.IsNullOrEmpty(z.Value))
								++gmap.ver;
							else
								// edit was denied
								onexception(new Exception(z.Value));
						}
						catch
						{
							onexception(new Exception(x));
						}
					}
				}
			};

			// Sends ver + 1, e.g. ver 3 sends ver="4", and a successful reply then raises the
			// local ver to 4.
			imc.AddTreeMapping(key, gmap.pullf_tree.Look, gmap.ver + 1, byuser, da);
		}
	}
}
