/*
 * Loads list definitions for a target from a lists.xml resource, read from a local file or fetched
 * over HTTP, and checks them into a dictionary of ScopedListDef keyed by path. The dictionary is
 * published through ListDefs.pullf_alldefs. ScopedListDef turns its XML item elements into
 * ListInstance objects through a chain of pull properties: raw elements, then instances, then the
 * instances that are offered. Fixed lists take their items from the master dictionary. Dynamic
 * lists take theirs from a per-company CompanyListDef, which fetches company data and reloads when
 * a pub/sub notification arrives. Validation errors are logged and the bad list, property or item
 * is skipped.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using System.Collections.Generic;
using CT;
using CT.Net;
using MeldeTro;
using CommonExtensions;
using Policy;

namespace BriveRex
{
    public class ListDefs
    {
        public string target;
		public string sourceoflists = null;

		public CT.Repository withinrepos = null;
		public ILookupSymbol lookup = null;

        /// <summary>
        /// Every path through the constructor ends by setting this. Early exits set an empty
        /// dictionary; otherwise ProcessReply sets it from the file or the fetch reply.
        /// </summary>
        public PullField<Dictionary<string, ScopedListDef>> pullf_alldefs = new PullField<Dictionary<string, ScopedListDef>>();

		public ListDefs (string targ, Repository withi)
		{
			this.target = targ;
			withinrepos = withi;


			// Without a target or repository there is nothing to look up, so consumers get an
			// empty set of definitions right away.
			if (string.IsNullOrEmpty (this.target) || withinrepos == null)
			{
				this.pullf_alldefs.Set (new Dictionary<string, ScopedListDef> ());
				return;
			}

			lookup = withinrepos.Get <ILookupSymbol>("Platform");

			if (lookup == null)
			{
				pullf_alldefs.Set (new Dictionary<string, ScopedListDef> ());
				return;
			}


			string src1 = Values.StaticResource (targ, "lists.xml");

			// The result of TestAlternate is used when it is non-null; otherwise the plain
			// resource location is used.
			sourceoflists = src1.TestAlternate() ?? src1;

			var url = sourceoflists;

			// Local sources are read and processed synchronously inside the constructor; HTTP
			// sources are processed later, when WebManager invokes the ProcessReply callback.
			if (!UriHelper.IsHttpUri (url))
			{
				using (var file1 = new System.IO.StreamReader (url)) 
				{
					string s = file1.ReadToEnd();
					ProcessReply (s);
				}
			} else {
				WebManager wm = new WebManager ("Looking up dynamic list info for target " + target);
				wm.RetryCount = 2;
				wm.AskUserToRetry = ErrorManagement.AbortRetryIgnore;
				wm.Url = url;
				wm.OnError = ex => {
					ErrorManagement.WriteToLog ("Unable to retrieve " + wm.Url + ":\r\n");
					ErrorManagement.ReportException (ex);
				};
				wm.Fetch (ProcessReply);

			}
		}

		/// <summary>
		/// Write-only logging hook: assigning a non-empty message appends it to the log with a line
		/// break, and reading always yields null.
		/// </summary>
		public string LastError { 
			get{ return null; } 
			set 
			{
				if (string.IsNullOrEmpty (value))
					return;
					ErrorManagement.WriteToLog (value + "\r\n");
			} 
		}

		/// <summary>
		/// Validates each list element and returns only the lists that pass. Returns null only for
		/// a null root; a root with no list elements gives an empty dictionary.
		/// </summary>
		Dictionary<string, ScopedListDef> Extract(XElement top)
		{
            if (top == null)
                return null;

            var lists = top.Elements("list");

			if (!lists.Any ())
				return new Dictionary<string, ScopedListDef> ();

			// A list needs either path or dynamicname to be keyed; lists with neither are counted
			// once in a single log line and then dropped.
			var nopath = lists.Where (a => string.IsNullOrEmpty (a.AttributeVal ("path")) && string.IsNullOrEmpty (a.AttributeVal ("dynamicname"))).ToList();
			var wrong = sourceoflists;

			if (nopath.Any ())
			{
				ErrorManagement.WriteToLog ("ERROR: " + sourceoflists + ": " + nopath.Count () + " list(s) missing a path (or dynamicname) attribute.\r\n");
			}

			var result = new Dictionary<string, ScopedListDef> ();
			lists = lists.Except (nopath);


			if (!lists.Any ()) return result;

			Func<IHandle, string, ISymbol> lookupsymbol = lookup.SymbolFor;
			if (lookupsymbol == null) return result;


			foreach (XElement lis in lists)
			{
				var dynamic = false;

				var path = lis.AttributeVal("path");
				var dname = lis.AttributeVal("dynamicname");
				// Key and kind: with only dynamicname, that name becomes the key; with both
				// attributes, path is the key but the list is still dynamic; with only path, it is
				// fixed.
				if (string.IsNullOrEmpty(path))
				{
					path = dname;
					dynamic = true;
				} else if (!string.IsNullOrEmpty(dname))
				{
					dynamic = true;
				}


				if (result.ContainsKey (path))
				{
					LastError = "ERROR: " + wrong + ": Duplicate path/dyanmicname: " + path; continue;
				}



				var items = lis.Elements("item");

				if (!items.Any() && !dynamic)
				{
					LastError = "ERROR: " + wrong + ": Fixed list must have items: " +  path; continue;
				}

				if (dynamic && items.Any())
				{
					LastError = "ERROR: " + wrong + ": Dynamic lists cannot have items: " +  path; continue;
				}

				// Each item must carry a key attribute, because item keys are converted and
				// deduplicated below.
				if (items.Any (a => string.IsNullOrEmpty (a.AttributeVal ("key"))))
				{
					LastError = "ERROR: " + wrong + ": List has unkeyed items: " + path; continue;
				}


				var lisdef = new ScopedListDef (this, path, dname, dynamic);

				// Only the exact value "0" turns default offering off; any other Offered value
				// leaves it on.
				if (lis.Attributes ("Offered").Any (o => o.Value == "0"))
				{
					lisdef.defaultoffered = false;
				}

                var symb = lisdef.getpathsymb();
                if (symb == null || !symb.CanEdit || ( !symb.isnumeric && !symb.isstring )) 
                {
                    LastError = "ERROR: " + wrong + ": List path must be valid editable scalar: " +  path; continue;
                }

				// The list is stored before its items are checked, so a fixed list whose items all
				// fail is removed again at the end of the loop.
				result [path] = lisdef;

                
				var xmldefs = lis.Elements ("property");

				// Rebuilt for each list, so the names key, Key and IsSelected, and any name
				// repeated within one list, are rejected.
				var reserved = new HashSet<string> (new string[] { "key", "Key", "IsSelected"} );

				foreach (var xdef in xmldefs)
                {
                    var pni = xdef.AttributeVal ("name");

					if (string.IsNullOrEmpty (pni)) { LastError = "ERROR: " + wrong + ": list " + path + ": an unnamed property was defined"; continue; }
					if (!reserved.Add (pni))       { LastError = "ERROR: " + wrong + ": list " + path + ": property repeated/reserved: " + pni ; continue; }

                    var prop = new ScopedListDef.Prop (pni, xdef, false, lookupsymbol);
					if (prop.error != null) LastError = "ERROR: " + wrong + ": list " + path + ": property " + pni + ": " + prop.error;
					else lisdef.properties.Add (prop);
                }

                var seen = new HashSet<object>();

				// Each item key is converted according to the list's path symbol. It must convert
				// and be unique within the list before its required properties are checked.
				foreach (var idef in items)
				{
					var key = idef.AttributeVal("key");

					var instkey = DataKey (lisdef.getpathsymb (), key);

					if (instkey == null) { LastError = "ERROR: " + wrong + ": list " + path + ": key not a valid value: " + key; continue; }

					if (!seen.Add (instkey)) { LastError = "ERROR: " + wrong + ": list " + path + ": duplicate item key: " + key; continue; }

					var vbad = false;

					// Only required properties are checked per item; optional ones are not
					// validated here.
					foreach (var p in lisdef.properties.Where(pr => pr.req))
					{
						var att = idef.Attribute (p.name);
						if (att == null)
						{
							LastError = "ERROR: " + wrong + ": list " + path + " item " + key + ": property " + p.name + " is required"; 
							vbad = true;
						}
						else
						{
							var val = att.Value;

							object coval = null;

							// A failed ChangeType leaves coval null, which is reported below. When
							// the property has a symbol, coval is reset and the value is converted
							// again with DataKey, so the final value must pass both conversions.
							try
							{
								coval = Convert.ChangeType (val, p.typ);
								if (p.isym != null)
								{
									// redo the conversion using the language of the symbol, in case this is a symbol with builtin elements
									// (in which case, the type ideally would be specified, but we don't have to require it.)
									coval = null;
									coval = DataKey (p.isym, val);
								}
							}
							catch
							{
							}

							if (coval == null)
							{
								LastError = "ERROR: " + wrong + ": list " + path + " item " + key + ": property " + p.name + ": value not valid for type: " + val; 
								vbad = true;
							}
							else if (p.uniq)
							{
                                // The set is created lazily and exists only while one list is
                                // being processed, so unique values are checked across that list's
                                // items only.
                                if (p.valuesSeen == null)
                                    p.valuesSeen = new HashSet<object>();
                                if (!p.valuesSeen.Add (coval))
								{
									LastError = "ERROR: " + wrong + ": list " + path + " item " + key + ": unique property " + p.name + ": value repeated : " + val; 
									vbad = true;
								}
							}
						}
					}

					if (!vbad) lisdef.fixed_instances.Add (idef);
				}

				// Clears the unique-value sets so no state carries over to a later extraction.
				foreach (var pr in lisdef.properties) // don't hang on to these!
					pr.valuesSeen = null;

				if (!dynamic && lisdef.fixed_instances.Empty())
				{
					LastError = "ERROR: " + wrong + ": Fixed list has no valid items: " + path; 
					result.Remove (path);
					continue;
				}
            }

            return result;
		}

		/// <summary>
		/// Pipeline for both the file and HTTP paths: parse, validate, then publish the result to
		/// pullf_alldefs.
		/// </summary>
		void ProcessReply(string s)
		{
			var top = _ProcessReply (s);

			var newresult = Extract (top);

			pullf_alldefs.Set (newresult);
		}


        /// <summary>
        /// Unparseable text is logged and replaced by an empty none element; that element has no
        /// list children, so Extract returns an empty dictionary instead of failing.
        /// </summary>
        XElement _ProcessReply(string s)
        {
            s = s.RemoveUTF8();

            XElement top;
            try
            {
                top = XElement.Parse(s);
            }
            catch (Exception e)
            {
                ErrorManagement.WriteToLog("Unable to parse " + sourceoflists + ":\r\n");
                ErrorManagement.ReportException(e);
                top = new XElement("none");
            }

            return top;
        }






		/// <summary>
		/// Converts a raw key or value to its typed form, or null if invalid. With no symbol, it
		/// accepts integers only: "42" gives 42 and "4.2" gives null. For a string symbol, any
		/// value within CharLimit passes unchanged. For a numeric symbol with FractionLimit 2,
		/// "3.14" gives decimal 3.14 and "3.141" gives null, because its fraction part has 3
		/// digits.
		/// </summary>
		public static object DataKey (CT.ISymbol forsymb, string val)
		{
			if (forsymb == null)
			{
				var v = 0;
				if (!int.TryParse (val, out v)) return null;
				return v;
			} 

			if (val.Length > forsymb.CharLimit) return null;

			if (forsymb.isstring) return val;

			if (!forsymb.isnumeric) return null;

			var p = val.Split ('.');

			if (p.Length > 1)
			{
				if (p[1].Length > forsymb.FractionLimit) return null;
			}

			decimal dv = default(decimal);
			if (!decimal.TryParse (val, out dv)) return null;
			return dv;
		}



    }










    /// <summary>
    /// Holds one company's dynamic list items for a target, grouped by list path, and refetches
    /// them on Restart or when notified through pub/sub.
    /// </summary>
    public class CompanyListDef : CT.IRestartableResource
    {
        string company;
		string target;

        void ProcessEm(XElement x)
        {


            // The cache only ever holds lists with a path attribute. Items are grouped by the path
            // of their parent list, so a list with no items gets no entry at all.
            Dictionary<string, List<XElement>> newf = null;

            if (x == null)
                newf = new Dictionary<string, List<XElement>>();
            else
                newf = x.Elements("list")
                    .Where (l => l.Attribute ("path") != null)
                    .Elements("item")
                    .GroupBy(xx => xx.Parent.Attribute("path").Value)
                    .ToDictionary(ig => ig.Key, ig => ig.ToList());
                   
            pullf_dynodefs.Set(newf);
        }

        void HandleException(Exception ex)
        {
            ErrorManagement.WriteToLog("ERROR retrieving dynamic list data for target " + target + ", company " + company + "\r\n");
            ErrorManagement.ReportException(ex);
        }

        public PullField<Dictionary<string, List<XElement>>> pullf_dynodefs = new PullField<Dictionary<string, List<XElement>>>();

        ReplyHandler inprocess = null;

        public CompanyListDef(string t, string c)
        {
            company = c;
			target = t;
            // The first fetch starts before the subscription, so the data load does not wait for
            // any notification.
            Restart();
			
			var ps = CT.Repository.InProcess.Get<CT.IPubSub> ("IPubSub");

			if (ps != null)
			{
				// The channel name is built from target and company, so only changes for this pair
				// trigger a reload.
				ps.Subscribe<string>("dh#" + target + "#" + company + ".dynamiclists", OnPubSub);
			}
        }

		void OnPubSub(string recvd, string channel, long tmstamp)
		{
			ErrorManagement.WriteToLog("$$$$$ notified of dynamiclist change, company " + company + ", target " + target + ". Reloading...$$$$$\r\n");

			Restart();
		}


        public string Source
        {
            get { return new DataHClient().URL + " { target: " + target + ", company: " + company + ".dynamiclists }"; }
        }

        /// <summary>
        /// Cancels any request still in flight, then starts a new fetch that calls ProcessEm on
        /// success.
        /// </summary>
        public bool Restart()
        {
            var p = inprocess;
            if (p != null)
            {
                // CompareExchange clears the field only if it still holds the handler read above,
                // so concurrent callers cancel a given request at most once.
                p = Interlocked.CompareExchange<ReplyHandler>(ref inprocess, null, p);
                if (p != null)
                    p.Cancel();
            }
                

            inprocess = new DataHClient().BeginGetScopedData(
                    new AsyncScope<XElement>(ProcessEm) { OnException = HandleException, RetryCount = 1, Critical = ErrorManagement.AbortRetryIgnore }, target, company + ".dynamiclists");
            return true;
        }

        /// <summary>
        /// Renders the cached groups as XML for diagnostics, copying each item element rather than
        /// re-parenting it.
        /// </summary>
        public string Inspect()
        {
            Dictionary<string, List<XElement>> l = pullf_dynodefs.Look;

            if (l == null)
                return "no content";

            var x = new XElement("dynamiclists");

            x.SetAttributeValue ("company", company);

            foreach (var kvp in l)
            {
                if (kvp.Value == null)
                    { continue; }

                var x1 = new XElement("entry");

                x1.SetAttributeValue ("key", kvp.Key);

                x1.Add(kvp.Value.Select(j => new XElement(j)));

                x.Add(x1);

            }

            return x.ToString();
        }

        public bool Refresh(string subcomponent)
        {
            return false;
        }

        public string InspectItem(string subcomponent)
        {
            return "no subitems available";
        }


    }





    /// <summary>
    /// Equality comparer used to decide whether a freshly computed instance list matches the
    /// current one.
    /// </summary>
    public class InstanceCmp : IEqualityComparer<ListInstance>
    {
        #region IEqualityComparer<ListInstance> Members

        public bool Equals(ListInstance x, ListInstance y)
        {
            if (x == y) return true;
            if (x == null || y == null) return true;
            return x.Equals (y);
        }

        public int GetHashCode(ListInstance obj)
        {
            if (obj == null) return 0;
            return obj.GetHashCode ();
        }

        #endregion
    }

    public class ListInstance : PropertyNotifier
    {
        ScopedListDef within;
        XElement ix;

		CTDataProviderBase db { get{ return within == null ? null : within.db; } }

        /// <summary>
        /// Two instances are equal when they point to the same list definition and the same
        /// XElement object, so identical XML text in separate elements does not count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (this == null) return false;
            ListInstance i = obj as ListInstance;
            if (i == null) return false;
            if (i.within != within) return false;
            return i.ix == ix;
        }

        /// <summary>
        /// Consistent with Equals: the sum of the two reference hashes.
        /// </summary>
        public override int GetHashCode()
        {
            if (this == null) return 0;

            var i = 0;

            if (within != null) i += within.GetHashCode ();
            if (ix != null) i += ix.GetHashCode ();

            return i;
        }

        public static InstanceCmp cmp = new InstanceCmp ();

		public PullProperty<bool> pull_offered = new PullProperty<bool> ();

        public ListInstance(ScopedListDef win, XElement i)
        {
            within = win;
            ix = i;


			// Offered is computed lazily by compute_offered; when it changes, the main thread
			// raises the Offered property change.
			pull_offered.generate = compute_offered;
			pull_offered.MainThreadNotify = CheckOffered;

        }

        public string DisplayName 
        { 
            get { return ix.AttributeVal ("DisplayName"); } 
        }

        public string Key
        {
            get { return ix.AttributeVal ("key"); } 
        }


        /// <summary>
        /// Null when the item has no Offered attribute, which lets callers fall back to a
        /// list-level default.
        /// </summary>
        public bool? OfferedByDefault
        {
            get 
            {
                XAttribute o = ix.Attribute ("Offered");
                if (o == null)
                    return null;

                return Cast.GetBoolean (o.Value);
            }
        }

        /// <summary>
        /// Combines list path and slash-encoded key, giving for example path/key. This is the
        /// identifier used to look up activation in the data provider.
        /// </summary>
        public string MyFullKey
        {
            get
            {
                if (within == null) return null;
                var p = within.Path;
                if (string.IsNullOrEmpty (p)) return null;
                var k = Key;
                if (string.IsNullOrEmpty (k)) return null;
                return p + "/" + k.SlashEncode ();
            }
        }

		/// <summary>
		/// Precedence: the activation stored in db wins. Otherwise the item's Offered attribute is
		/// used, then the list's AssumeOffered. If there is no list definition, the fallback after
		/// the attribute is true. For example, with no db record, an Offered attribute of false
		/// hides the item even when AssumeOffered is true.
		/// </summary>
		bool compute_offered (IMarkDirty m)
        {
            var ao = true;
            if (within == null)
                return OfferedByDefault ?? true;

            ao = within.AssumeOffered;

            if (db == null)
                return OfferedByDefault ?? ao;


            var o = db.GetListActivation (m.GetHandle (), MyFullKey);
            if (o == null)
                return OfferedByDefault ?? ao;

            return o.Value;
        }

		void CheckOffered ()
		{
			_Raise ("Offered");
		}

        public bool Offered
        {
            get
            {
                return pull_offered.Get (null);
            }
        }
    }

    /// <summary>
    /// A list definition. A master copy is built by ListDefs from XML; derived copies are bound to
    /// a data provider and share the master's path, kind and default offering.
    /// </summary>
    public class ScopedListDef : PropertyNotifier
	{
        public class Prop
        {
            public string name { get; internal set; }
            public bool req = false;
            public string path { get; internal set; }
            public bool uniq = false;
            public bool custom = false;
            public string init = null;
            public Type typ = typeof (string);
            public string error;
            public ISymbol isym { get; internal set; }
            public HashSet<object> valuesSeen = null;

            /// <summary>
            /// Parses one property element. On the first problem it sets error and stops, so a Prop
            /// with a non-null error is only partly filled. The cust argument forces custom mode
            /// and reads init; Extract passes false.
            /// </summary>
            public Prop(string pni, XElement xdef, bool cust, Func<IHandle, string, ISymbol> lookupsymbol)
            {
				name = pni;
                req = xdef.AttributeVal ("required") == "True";
                path = xdef.AttributeVal ("path");
                if (cust)
                {
                    custom = true;
                    init = xdef.AttributeVal ("init");
                } else
                    custom = xdef.AttributeVal ("custom") == "True";

                uniq = xdef.AttributeVal ("unique") == "True";
                // Unique implies required, since uniqueness is checked only on values that every
                // item must supply.
                if (uniq)
                { 
                    if (custom)
                    {
                        error = "Custom and unique cannot be specified together";
                        return;
                    }
					req = true;
				}

                var ts = xdef.AttributeVal ("type");
                if (!string.IsNullOrEmpty (ts))
                {
                    // The type name goes to Type.GetType without throwing, so an unresolvable name
                    // becomes an error rather than an exception.
                    typ = Type.GetType (ts, false);
                    if (typ == null)
                    {
                        error = "Unknown type: " + ts;
                        return;
                    }
                }

                if (!string.IsNullOrEmpty (path))
                {
                    isym = lookupsymbol (null, path);
                    if (isym == null)
                    {
                        error = "Unknown symbol: " + path;
                        return;
                    }

                    // Unlike the list path check in Extract, property paths may also be date
                    // symbols.
                    if (!isym.CanEdit || ( !isym.isnumeric && !isym.isstring && !isym.isdate ))
                    {
                        error = "Path isn't an editable, scalar type: " + path;
                        return;
                    }
                }


				// Required properties are read as XML attributes on each item, so the name must be
				// accepted by XName.Get, which throws for invalid names.
				if (req)
				{
					try
					{
						var xn = XName.Get (name);
					}
					catch
					{
						error = "When property is required, its name must be a valid XML attribute name.";
					}
				}

            }
        }






		ListDefs master;
        ScopedListDef derivedfrom;

        private CT.Repository targetRepos
        {
            get {
                if (master == null) return null;
                return master.withinrepos; }
        }

        public string Path { get; protected set; }
		ISymbol pathsymb = null; 

		/// <summary>
		/// Resolves the path symbol once and caches it. Derived definitions reuse the master's
		/// symbol. A failed lookup is not cached, so it is tried again on the next call.
		/// </summary>
		internal ISymbol getpathsymb()
		{
			if (pathsymb != null) return pathsymb;
            if (derivedfrom != null)
            {
                pathsymb = derivedfrom.getpathsymb();
                return pathsymb;
            }

			if (string.IsNullOrEmpty (Path))
				return null;

			if (master == null)
				return null;

			var x = master.lookup;

			if (x == null)
				return null;


			pathsymb = x.SymbolFor (null, Path);
			return pathsymb;
		}

        internal bool defaultoffered = true;

        public bool IsDynamic { get; protected set; }
        /// <summary>
        /// Derived definitions always defer to the master's default, so the Offered attribute on
        /// the list element applies to every copy.
        /// </summary>
        public bool AssumeOffered
        {
            get
            {
                if (derivedfrom != null)
                {
                    return derivedfrom.AssumeOffered;
                }
                else
                {
                    return defaultoffered;
                }
            }
        }
        public string DynamicName { get; protected set; }
        public List<Prop> properties = new List<Prop>();

        public List <Prop> Properties { get { return properties.ToList (); } }

        public List<XElement> fixed_instances = new List<XElement>();

		public PullListProperty <XElement> pull_xinst = new PullListProperty<XElement>();

		/// <summary>
		/// Wires the three pull stages: raw elements feed the instances, and the instances feed the
		/// active list. Both constructors call this before anything can read the properties.
		/// </summary>
		void Pulls ()
		{
			pull_active.generate = compute_active;
			pull_active.MainThreadNotify = CheckActive;

			pull_instances.generate = compute_instances;
			pull_instances.MainThreadNotify = CheckInstances;


			pull_xinst.generate = compute_xinst;
			pull_xinst.MainThreadNotify = MarkDirty.DoNothing;
		}


		public ScopedListDef (ListDefs iwithin, string p, string p2, bool idynamo)
		{
            master = iwithin;
			Pulls ();
			Path = p;
			DynamicName = p2;
			IsDynamic = idynamo;
		}

        public ScopedListDef(ScopedListDef frm, CTDataProviderBase dbi)
        {
            derivedfrom = frm;
            master = frm.master;
            Pulls();
            Path = frm.Path;
            DynamicName = frm.DynamicName;
            IsDynamic = frm.IsDynamic;
            db = dbi;


        }
        internal CTDataProviderBase db;



		/// <summary>
		/// Fixed lists re-read the master dictionary each time, so a reloaded lists.xml replaces
		/// their items. Dynamic lists need a db with target and company and a company repository.
		/// Each missing piece falls back to fixed_instances, which is empty for a dynamic list.
		/// </summary>
		public IEnumerable<XElement> compute_xinst (IMarkDirty m)
		{
			if (!IsDynamic)
			{
                if (master == null) return fixed_instances;

				var x = master.pullf_alldefs.Get (m);
				if (x == null) return fixed_instances;

				var listdef = (ScopedListDef) null;

				if (!x.TryGetValue (Path, out listdef) || listdef == null) 
					return fixed_instances;

				return listdef.fixed_instances;
			}

			// get the dynamic instances

            if (db == null) return fixed_instances;

            var tar = db.Target;

            if (string.IsNullOrEmpty(tar)) return fixed_instances;

            var r = targetRepos;

			if (r == null) return fixed_instances;

            var co = db.getcompany(m.GetAction());

            if (string.IsNullOrEmpty(co)) return fixed_instances;

            var frepos = _ProfileSource.company_target_repository (r, m, co);

            if (frepos == null) return fixed_instances;

			// One CompanyListDef per company is kept in the company repository under this key, so
			// every list of that company shares a single fetch.
			var all = frepos.GetOrCreate <CompanyListDef> (m.GetHandle(), "CompanyListDef." + co, () => new CompanyListDef (tar, co));

            if (all == null) return fixed_instances;

			var alld = all.pullf_dynodefs.Get (m);
			// Company data not yet loaded is passed through m.Indet, unlike the other fallbacks,
			// which return plainly.
			if (alld == null) return m.Indet (fixed_instances);

			List<XElement> result = null;
			if (!alld.TryGetValue (Path, out result))
				return fixed_instances;

            return result;
		}

		/// <summary>
		/// Wraps each element in a ListInstance. When the result matches the current list element
		/// by element, the existing list object is returned, so an unchanged result keeps the same
		/// reference.
		/// </summary>
		List<ListInstance> compute_instances(IMarkDirty m)
		{
			IEnumerable<XElement> listdefs = pull_xinst.Get(m);
			if (listdefs == null)
				return m.Indet((List<ListInstance>)null);
			var newlist = listdefs.Select (i => new ListInstance (this, i)).ToList ();

            var cur = pull_instances.Current ?? new List<ListInstance>();

            if (cur.SequenceEqual(newlist, ListInstance.cmp))
                return cur;

			return newlist;
		}

		void CheckInstances()
		{
			_Raise("Instances");
		}
		public List<ListInstance> Instances
		{
			get
			{
				return pull_instances.Get(null) ?? new List<ListInstance>();
			}
		}

		public PullProperty<List<ListInstance>> pull_instances = new PullProperty<List<ListInstance>>();
		public PullProperty<List<ListInstance>> pull_active = new PullProperty<List<ListInstance>>();

		/// <summary>
		/// Filters instances by their Offered value; a null instance list passes through as null.
		/// </summary>
		List<ListInstance> compute_active(IMarkDirty m)
		{
			List<ListInstance> listdefs = pull_instances.Get(m);
			if (listdefs == null)
				return listdefs;

			var newlist = listdefs.Where (t => t.pull_offered.Get (m)).ToList ();

			var cur = pull_active.Current ?? new List<ListInstance>();

			if (cur.SequenceEqual (newlist, ListInstance.cmp))
                return cur;

            return newlist;
		}

		void CheckActive()
		{
			_Raise("Active");
		}
		public List<ListInstance> Active
		{
			get
			{
                return pull_active.Get(null) ?? new List<ListInstance>();
			}
		}

        /// <summary>
        /// Matches by key first within each element, but the first instance whose key or display
        /// name equals the text wins. A display name on an earlier item can therefore shadow a
        /// later item's key.
        /// </summary>
        public ListInstance Find(string data)
        {
            var l = Instances;

            if (!l.Any()) return null;

            return l.FirstOrDefault(ji => ji.Key == data || ji.DisplayName == data);
        }
    }
}
