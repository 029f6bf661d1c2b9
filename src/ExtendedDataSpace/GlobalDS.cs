using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using BriveRex;
using CommonExtensions;
using System.Xml.Linq;
using CT.Net;

namespace ExtendedDataSpace {
	/// <summary>
	/// This is a class that abstracts lookups of secondary global data that is stored on the server.  
	/// </summary>
	[Provider] public class GlobalDS: CTDataProviderWrapper {
		public GlobalDS(CTDataProviderBase b): base(b) {}
      
      [DataSpace("g")] public static CTDataProviderBase mkit(
         CTDataProviderBase mainf, CTDataProviderBase specif) {
         // The specific provider is preferred over the main one.
         CTDataProviderBase final = specif ?? mainf;
         if (final == null) return null; else return new GlobalDS(final);
      }
		
		public override object GetValueOf(IHandle cb, string path) {
			if (path == null) return path;
			int g = -1;
         // An "xml" prefix returns the raw cached definition element, for example "xml7" gives
         // global 7, rather than its evaluated value.
         if (path.StartsWith("xml")) {
            path = path.Substring(3);
            if (!int.TryParse(path, out g) || g <= 0) return null;
            string targ = wrapped.Target;
            if (string.IsNullOrEmpty(targ)) return null;
				return GlobalCli.ObtainGlobal(cb, targ, g);
			} else {
            if (path.Contains('/')) {
               FormPageOrd fpo = new FormPageOrd(path, 0, 0, null);
               if (fpo.Empty) return null;
               // A path with a slash must name an ordinal like "g5"; anything else, or a
               // nonpositive number, yields null.
               if (!(fpo.ord != null && fpo.ord.StartsWith("g") && int.TryParse(fpo.ord.Substring(1), out g)) || g <= 0)
                  return null;
            } else if (path.StartsWith("g")) {
               path = path.Substring(1);
               if (!int.TryParse(path, out g) || g <= 0) return null;
            } else if (!int.TryParse(path, out g) || g <= 0) return null;
            ISymbol sym = GetSym(cb, path, wrapped);
            if (sym == null) return null;
            OutputDS.SymbolError se = sym as OutputDS.SymbolError;
            // A failed fetch or compile surfaces here as a thrown exception, not a null value.
            if (se != null) throw se.TheError;
            if (sym is OutputDS.NoSymbol) return null;
            if (cb is MultiTraceHandle)
               return TraceValueOf(cb, wrapped, sym, null);
            return wrapped.GetValueOf(cb, sym.ToString());

				}
			}

      public static object TraceValueOf(IHandle h, CTDataProviderBase b, ISymbol sy, Func<IHandle, CTDataProviderBase, ISymbol, object> fallback) {
         if (b == null || sy == null) return null;
         SymbolInfo si = sy as SymbolInfo;
         // A compiled trace is built only for a tracing handle and a defined symbol with nonempty
         // bytecode; every other case goes to the fallback, or to a plain value lookup when there
         // is none.
         if (h == null || !(h is MultiTraceHandle) || si == null || !si.defined 
            || si.formula == null || si.formula.bytecode == null || si.formula.bytecode.Length < 1
            ) {
            if (fallback == null) return b.GetValueOf(h, sy.ToString());
            return fallback(h, b, sy);
            }
         Mismo.AddedCalc ac = new Mismo.AddedCalc(b, si);
         Op op = ac.GenerateMe(h);
         if (op == null) return null;
         return Resolver.BestReturnType(op);
      }

      private static ISymbol GetLocalizedGlobalScript(IHandle cb, int form, int pg, int global, ILookupTran wrapped) {
         if (form <= 0 || pg <= 0 || global <= 0) return OutputDS.NoSymbol.Instance;
         FormPageOrd fpo = new FormPageOrd(null, form, pg, "r(" + global + ")");
         // Without a handle a throwaway one with a no-op Ready callback is used, so the lookup can
         // still signal completion.
         IHandle h = cb ?? new Handle() {
            Ready = MarkDirty.DoNothing
         };
         if (h.Ready == null) h.Ready = MarkDirty.DoNothing;
         ISymbol s= OutputDS.GetSym(h, fpo, wrapped);
         // An indeterminate handle means the data is still loading, which is reported as null
         // rather than as a missing symbol.
         if (h.Indeterminate) return null;
         if (s != null) return s;
         return OutputDS.NoSymbol.Instance;
         }

      [ForLookup("g")]
		public static ISymbol GetSym(IHandle cb, string id, ILookupTran wrapped) {
			if (id == null) return null;
			// When no target is known, a plain named symbol is returned instead of a server
			// lookup.
			if (wrapped == null) return new ContainerDS.Sym(wrapped) { nm = id };
         string targ = wrapped.Target;
         if (string.IsNullOrEmpty(targ)) return new ContainerDS.Sym(wrapped) { nm = id };
			int g = 0;
			FormPageOrd fpo = null;
         if (id.Contains('/')) {
            fpo = new FormPageOrd(id, 0, 0, null);
            if (!fpo.Empty) id = fpo.ord;
            }
         // Every leading 'g' is stripped, so "g12" and "gg12" both name global 12.
         id = id.TrimStart(new char[] { 'g' });
			if (!int.TryParse(id, out g)) return new ContainerDS.Sym(wrapped) { nm = id };
         if (fpo != null && !fpo.Empty) {
            ISymbol lgs = GetLocalizedGlobalScript(cb, fpo.f, fpo.p, g, wrapped);
            if (lgs == null) return null;
            // A localized script with a positive identifier, or an error, wins over the
            // target-wide global; otherwise the lookup falls through to the shared cache.
            if (lgs.Identifier > 0) return lgs;
            if (lgs is OutputDS.SymbolError) return lgs;
            }
			XElement x = GlobalCli.ObtainGlobal(cb, targ, g);
			if (x == null) return null;
			// Locking the element lets two callers that reach the same global compile it only
			// once; the finished symbol is stored as an annotation and reused afterwards.
			lock (x) {
            ISymbol sym = x.Annotation<ISymbol>();
            if (sym != null) return sym;
            DataSpecialization dsp = new DataSpecialization(wrapped.SpecialData);
            sym = SymbolFrom(g, x, wrapped, dsp);
            if (sym != null)
               x.AddSingleAnnotation<ISymbol>(sym);
            return sym;
				}
			}

      public override ISymbol LookupSymbol(IHandle h, string path) {
         return GetSym(h, path, wrapped);
         }

		private static ISymbol SymbolFrom(int g, XElement x, ILookupTran ilt, DataSpecialization dsp) {
			if (x == null) return null;
			string script = x.Elements("script").Select(tv => tv.Value).FirstOrDefault();
			if (string.IsNullOrEmpty(script)) {
            if (x.Name.LocalName == "error") {
               string prompt = x.Attributes("prompt").Select(p => p.Value).FirstOrDefault() ?? string.Empty;
               return new OutputDS.SymbolError { TheError = new Exception("ERROR: " + prompt) };
               }
           return new OutputDS.SymbolError { TheError = new Exception("No 'script' element found in global definition.") };
				}
         OutputDS.ThreeScript scr = new OutputDS.ThreeScript();
         scr.Main = script;
         scr.Formatter = "Return(arg1)";
         // The script is wrapped as an "@O" formula whose formatter just returns its first
         // argument.
         string formulaText = "@O " + scr.Joint;
         Dictum.Dictum sy = new Dictum.Dictum(ilt, dsp);
         sy.desc = "global " + g;
         sy.len = 1;
         sy.SetType('O');
         if (x.Attribute("descr") != null) {
            sy.desc = x.Attribute("descr").Value;
            }
         string error = sy.SetFormula(formulaText);
         if (!string.IsNullOrEmpty(error)) {
            ErrorManagement.DoMessageNotification("Unable to compile formula for global " + g + ":" + error);
            return new OutputDS.SymbolError { TheError = new Exception("Global script compile error:" + error) };
            }
         // The compiled formula is placed in the dynamic symbol table; when that table is full the
         // lookup returns null and the global becomes an error symbol.
         int fz = Dictum.Dictum.GetFZId(sy);
         SymbolInfo sym = Dictum.Dictum.LookupFZ(fz);
         if (sym == null) {
            ErrorManagement.DoMessageNotification("Unable to allocate dynamic symbol for global " + g);
            ErrorManagement.WriteToLog("Out of dynamic symbol space for global " + g + "\r\n");
            return new OutputDS.SymbolError { TheError = new Exception("Out of dynamic symbol space.") };
            }
         // Only these three attributes from the definition are copied onto the symbol as
         // properties.
         foreach (string a in new string[] { "contin", "signer", "mytype" }) {
            XAttribute xa = x.Attribute(a);
            if (xa != null) sym.SetProperty(a, xa.Value);
            }
         return sym;
			}
		}

	/// <summary>
	/// This is a static class that does most of the hard work of grabbing the content of globals.  This includes
	/// an in-memory cache and the actual interface with the server.
	/// </summary>
	public static class GlobalCli {
		/// <summary>
		/// This is a capture cache of XML elements that are globals keyed by the element's global identifier.
		/// The compiled symbol of each global is kept as an annotation on its element.
		/// </summary>
		public static Dictionary<string, Dictionary<int, XElement>> captured = new Dictionary<string, Dictionary<int, XElement>>();
		/// <summary>
		/// This is an associative list of an update tag for each target's globals.
		/// </summary>
		public static Dictionary<string, Guid> etags = new Dictionary<string, Guid>();
		public static XElement ObtainGlobal(IHandle h, string targ, int g) {
			if (string.IsNullOrEmpty(targ) || g <= 0) return null;
			lock (captured) {
				if (!captured.ContainsKey(targ)) {
					Dictionary<int, XElement> d = new Dictionary<int, XElement>();
					captured[targ] = d;
					etags[targ] = Guid.Empty;
				}
				Dictionary<int, XElement> d1 = captured[targ];
				// A cached element with no "id" attribute is still the pending placeholder, so the
				// caller joins its waiting event and is answered as indeterminate until the reply
				// arrives.
				if (d1.ContainsKey(g)) {
					XElement e = d1[g];
					if (e.Attribute("id") == null) {
						e.Annotation<OneShotEvent>().Add(h);
						return h.Indet((XElement)null);
						}
					return e;
					}
				// The placeholder is an id-less "g" element carrying the waiters; its presence in
				// the cache stops a second fetch of the same global from being dispatched.
				XElement e1 = new XElement("g");
				OneShotEvent ose = new OneShotEvent();
				ose.Add(h);
				if (h != null) h.Indeterminate = true;
				e1.AddAnnotation(ose);
				d1[g] = e1;
			    }
			// Dispatch happens outside the cache lock, and the first requester gets null while its
			// handle is marked indeterminate.
			DispatchGlobal(targ, g);
			return null;
			}
		/// <summary>
		/// This is a class that clusters the globals being fetched by target and timing.
		/// </summary>
		public class TargGClust : List<int> {
			string target;
			public TargGClust(string t) {
				target = t;
			}
            public void Process() {
    			lock (clustering) {
    				// Removing the cluster from the table before fetching means globals requested
    				// after this point start a new cluster and a new delayed call instead of
    				// joining a list already sent.
    				if (!clustering.Remove(target)) return;
    				}
    			// A cluster that was emptied or never filled sends no web call.
    			if (!this.Any()) return;
                try {
				WebManager wm = new WebManager("Fetching definitions of globals " + this.First() + " and " + (Count - 1) + " other(s)") {
					Url = Values.PublicWebCall("Dev"),
					OnError = ex => NotGot(target, this, ex),
					RetryCount = 1
				};
				wm.SetParam("method", "GetGlobal");
				wm.SetParam("target", target);
				wm.SetParam("idlist", string.Join(",", this.Select(c => c.ToString()).ToArray()));
				wm.Fetch(str => {
					try { GotMany(str, target); } catch (Exception fx) { NotGot(target, this, fx); }
				});
                } catch (Exception ex) {
                ErrorManagement.ReportException(ex);
                NotGot(target, this, ex);
                }
                }
			}
		private static Dictionary<string, TargGClust> clustering = new Dictionary<string, TargGClust>();
		/// <summary>
		/// This method receives the web call to fetch a global's definition from the target's web server.
		/// If there is already a cluster of pending calls to the same server, the global will be added to that.
		/// Otherwise, a new cluster is established with a timed delayed call if there is not one otherwise pending.
		/// If a delayed call to the target already exists, no new one is dispatched since the global will be captured
		/// in the cluster update in the delayed call.
		/// </summary>
		private static void DispatchGlobal(string targ, int g) {
			if (targ == null) return;
			lock (clustering) {
				TargGClust t = null;
				if (!clustering.TryGetValue(targ, out t)) {
					t = new TargGClust(targ);
					clustering[targ] = t;
					// Requests for one target arriving within the 300 delay are gathered into this
					// cluster and sent as one comma-separated id list.
					TrackedJob.RunDelayed(t.Process, 300);
					}
				t.Add(g);
 				}
			}
		/// <summary>
		/// This method is called when the cluster of global requests to a server have failed.  The errors are placed in the downloaded
		/// cache, and an OneShotEvent is called to process change updates downstream.
		/// </summary>
		/// <param name="targ">The target that should be good for the web call</param>
		/// <param name="g">A list of globals that were clustered in the request</param>
		/// <param name="ex">The exception that caused the web call to fail.  This "ex" is inserted as the prompt of the error item.</param>
		private static void NotGot(string targ, List<int> g, Exception ex) {
			if (string.IsNullOrEmpty(targ) || g == null || !g.Any() || ex == null) return;
			OneShotEvent ose = new OneShotEvent();
			lock (captured) {
				if (!captured.ContainsKey(targ)) return;
				Dictionary<int, XElement> d = captured[targ];
				foreach (int q in g) {
					// Processing stops at the first id missing from the cache, so later ids in the
					// cluster keep their placeholders and waiters.
					if (!d.ContainsKey(q)) return;
					XElement er = d[q];
					if (er.Attribute("id") != null) continue;
					OneShotEvent os2 = er.Annotation<OneShotEvent>();
					if (os2 != null) {
						ose.Add(os2);
						os2.Clear();
						}
					// The error element carries an "id", so later lookups treat it as resolved and
					// it compiles into an error symbol instead of being fetched again.
					d[q] = new XElement("error", new XAttribute("id", q), new XAttribute("prompt", ex.Message));
					}
				}
			// Waiters are fired only after the lock is released, so their callbacks can call back
			// into the cache without blocking on it.
			ose.Fire();
			}
		private static void GotMany(string reply, string targ) {
            if (string.IsNullOrEmpty(reply) || string.IsNullOrEmpty(targ)) {
                ErrorManagement.WriteToLog("Global reply missing data or target.\r\n");
                return;
                }
            try {
				XElement x = XElement.Parse(reply);
				// Any element in the reply with an "id" attribute counts as a global definition;
				// ids that are not positive integers are skipped, and a later duplicate id
				// replaces an earlier one.
				List<XAttribute> l = x.DescendantsAndSelf().Attributes("id").ToList();
				if (!l.Any()) return;
				Dictionary<int, XElement> gmap = new Dictionary<int, XElement>();
				foreach (XAttribute xa in l) {
					int c = 0;
					if (!int.TryParse(xa.Value, out c) || c <= 0) continue;
					gmap[c] = xa.Parent;
					}
				OneShotEvent ose = new OneShotEvent();
				lock (captured) {
					if (!captured.ContainsKey(targ)) return;
					Dictionary<int, XElement> d = captured[targ];
					foreach (int c in gmap.Keys) {
						// Ids the cache never asked for are ignored rather than added.
						if (!d.ContainsKey(c)) continue;
						XElement er = d[c];
						OneShotEvent os2 = er.Annotation<OneShotEvent>();
						if (os2 != null) {
							ose.Add(os2);
							os2.Clear();
							}
						d[c] = gmap[c];
						}
					}
				ose.Fire();
				} catch (Exception ex) {
    			string s1 = reply;
    			// Only the first 50 characters of a malformed reply are logged.
    			if (s1.Length > 50) s1 = s1.Substring(0, 50);
    			ErrorManagement.WriteToLog("ERROR processing global lookup result: " + s1 + "\r\n");
    			ErrorManagement.ReportException(ex);
    			throw;
				}
			}
		}
	}
