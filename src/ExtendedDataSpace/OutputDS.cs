/*
 * Resolves "output" and "diff" form/page/ordinal paths into compiled dynamic symbols, then
 * evaluates them. GetSym builds a "target:path" cache key and puts a OneShotEvent in the shared
 * xdictn dictionary while the lookup is pending. Pending lookups are batched per alternate source
 * in clustering, and ProcessClustered either searches a local XML definition or sends one combined
 * remote query. Each answer passes through HandleXmlReply, which compiles a symbol, and _SetReply
 * swaps it in and fires the event. GetValueOf chooses a strategy from the resolved symbol: live
 * text, a step value, a composite wrapped fill, page-skip metadata, or script overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CT;
using CommonExtensions;
using CTData;
using Deadlock;
using Dictum;
using DoScript;
using Newtonsoft.Json;
using Policy;
using System.Xml.Linq;
using MeldeTro;

namespace ExtendedDataSpace
{
	using Math = System.Math;
	[Provider]
	[DoScript.Extension]
	public class OutputDS:BriveRex.CTDataProviderWrapper, ILookupSymbol
	{
		/// <summary>
		/// Replaceable hooks. Their defaults return a placeholder element or null, or report that
		/// no implementation was supplied. LiveGen feeds LiveGenAspect, and GetXpsSignatureOf is
		/// what GetLiveBackgroundSignature finally calls.
		/// </summary>
		public static Func<FormPageOrd,XElement> BlockLookup = (key) => new XElement("e");
		public static Func<string,string> GetXpsSignatureOf = (ign) => { throw new Exception("GetXpsSignatureOf has not been defined in the framework."); };
		public static Action<string,Action,Action<string>,Action<Exception>> GetXpsSignature = (path,retry,success,fail) => { if(fail != null)fail(new Exception("GetXpsSignature has not been defined in the framework")); };
		public static Func<IMarkDirty,FormPageOrd,BriveRex.CTDataProviderBase,IPullPropertySource> LiveGen = (m,fpo,b) => null;

		/// <summary>
		/// Maps a "target:path" key to a OneShotEvent while the lookup is pending, or to the
		/// ISymbol once it is answered. Every read and write in this class happens under
		/// lock(xdictn).
		/// </summary>
		private static Dictionary<string,Object> xdictn = new Dictionary<string, object>();
		/// <summary>
		/// Maps an alternate source to the lookups queued for it. The empty string stands for "no
		/// alternate". A list lives only until ProcessClustered removes it.
		/// </summary>
		private static Dictionary<string,List<Clustered>> clustering = new Dictionary<string, List<Clustered>>();
		/// <summary>
		/// Definition attributes that HandleXmlReply copies verbatim onto the compiled symbol as
		/// properties of the same name.
		/// </summary>
		internal static string[] propertycopy = 
		{
			"box",
			"TextAlignment",
			"FontSize",
			"FontFamily",
			"Global",
			"MyType",
			"ItemStream",
			"Compliance.DataName",
			"TabIndex",
			"Prompt",
			"controltype",
			"intemplate",
			"DefinitionSource","TextWrapping","FontStyle","FontWeight","OverflowMsg","LineHeight",
			"wrapfill"
		};

		static OutputDS()
		{
			// Registers the FormPageOrd overload of GetSym under "GetFPOSym", so it can be called
			// through the in-process repository by name.
			Repository.InProcess.SetFunc<IHandle,FormPageOrd,ILookupTran,ISymbol>("GetFPOSym",new Func<IHandle,FormPageOrd,ILookupTran,ISymbol>(GetSym));
		}

		public static IPullPropertySource RequestForm(BriveRex.CTDataProviderBase w, IHandle h,int n)
		{
			// Returns null when there is no provider, session or form source; otherwise the form
			// source answers for form number n.
			if(w == null || w.Session == null)return null;
			IFormSource fs = w.Session.Get<IFormSource>(h,"FormSource");
			if(fs == null)return null;
			return fs.Request(h,n);
		}
		public static T LiveGenAspect<T>(IMarkDirty m,FormPageOrd fpo,BriveRex.CTDataProviderBase b,string propname)
		{
			// A null live source or a null pulled value both give default(T). A non-null value of
			// another type makes the cast throw.
			IPullPropertySource liveups = LiveGen(m,fpo,b);
			if(liveups == null)return default(T);
			Object rawres = liveups.Pull(m,propname);
			if(rawres == null)return default(T);
			return (T)rawres;
		}

		/// <summary>
		/// Classifies a raw xdictn value. shot is set while a lookup is pending and sym once it is
		/// answered. A value that is neither counts as useless, and FindXDict treats it like a
		/// miss.
		/// </summary>
		public class XDictCacheItem
		{
			public Object c;
			public OneShotEvent shot;
			public ISymbol sym;
			public Exception err;
			public bool useless { get { return shot == null && sym == null; } }
			/// <summary>
			/// Set only by FindXDict when this call created the entry. It tells GetSym that its
			/// caller is the first one and must dispatch the request.
			/// </summary>
			public bool added = false;
			public XDictCacheItem(Object ci)
			{
				c = ci;
				shot = c as OneShotEvent;
				sym = c as ISymbol;
			}
		}

		/// <summary>
		/// Placeholder symbol base: string-typed, ownerless, not editable, no result paths and no
		/// properties. Subclasses supply only the name.
		/// </summary>
		public abstract class EmptySymbol : ISymbol
		{
			public abstract string SName { get; }
			public int Identifier { get { return 0; } }
			public string Extension { get { return string.Empty; } }
			public bool isstring { get { return true; } }
			public bool isnumeric { get { return false; } }
			public bool isdate { get { return false; } }
			public bool islist { get { return false; } }
			public bool isxml { get { return false; } }
			public bool isform { get { return false; } }
			public ITran Owner { get { return null; } }
			public string Target { get; set; }
			public int CharLimit { get { return 1; } }
			public int FractionLimit { get { return 0; } }
			public char EntryType { get { return ' '; } }
			public object DefaultValue { get { return null; } }
			public bool CanEdit { get { return false; } }
			public bool IsContextFree { get { return false; } }
			public object[] GetResultPaths(object resolver)
			{
				return new object[0];
			}
			public object Property(IMarkDirty m,string key)
			{
				return null;
			}
			public string ItemStream { get { return null; } }
		}
		public class SymbolError : EmptySymbol
		{
			public override string SName { get { return "ERROR"; } }
			public Exception TheError { get; set; }
		}
		public class NoSymbol : EmptySymbol
		{
			public override string SName { get { return "No Such Symbol"; } }
			public static NoSymbol Instance = new NoSymbol();
		}

		/// <summary>
		/// Joins an optional concealer, main and formatter script into one Joint script using fixed
		/// marker strings, and splits a Joint back into its three parts. Setting any part rebuilds
		/// Joint, and setting Joint re-derives the parts.
		/// </summary>
		public class ThreeScript
		{
			private string c;
			private string m;
			private string f;
			private string j;
			private const string startc = "<data_conceal env=\"s\" >\r\n";
			private const string endc = "\r\n</data_conceal> if data_conceal() Return(Conceal())\r\n";
			private const string start = "<data_retrieval env=\"s\" >\r\n";
			private const string middle = "\r\n</data_retrieval>\r\n";
			private const string quickend = "Return(data_retrieval())";
			private const string startf = "retrieved = data_retrieval()\r\nif retrieved.IsConceal Return(Conceal())\r\nif retrieved.IsError Return(retrieved)\r\n<data_formatting>\r\n";
			private const string endf = "\r\n</data_formatting>\r\nReturn(data_formatting(SafeEmpty(retrieved)))";

			public string Concealer
			{
				get { return c; }
				set { c = value; RedoJoint(); }
			}
			public string Main
			{
				get { return m; }
				set { m = value; RedoJoint(); }
			}
			public string Formatter
			{
				get { return f; }
				set { f = value; RedoJoint(); }
			}
			public string Joint
			{
				get { return j; }
				set { j = value; SplitUp(); }
			}
			private void RedoJoint()
			{
				// Without a main script there is no Joint at all, whatever the concealer and
				// formatter hold.
				if(string.IsNullOrEmpty(m))
				{
					j = null;
					return;
				}
				// Example: Main "A" with no formatter or concealer gives
				// start+"A"+middle+quickend. Adding Formatter "F" replaces quickend with
				// startf+"F"+endf. A concealer block is then put in front of everything.
				j = start+m+middle;
				if(string.IsNullOrEmpty(f))j += quickend;
				else j = j+startf+f+endf;
				if(!string.IsNullOrEmpty(c))j = startc+c+endc+j;
			}
			private void SplitUp()
			{
				// Works on j in place, cutting it down from the front as each block is consumed.
				if(string.IsNullOrEmpty(j))
				{
					c = m = f = null;
					return;
				}
				int cs = j.IndexOf(startc);
				int ce = j.IndexOf(endc);
				// If the concealer markers are absent, or nothing lies between them, there is no
				// concealer, and j is left intact for the main search.
				if(cs < 0 || ce < 0)c = null;
				else
				{
					cs += startc.Length;
					int clen = ce-cs;
					if(clen <= 0)c = null;
					else
					{
						c = j.Substring(cs,clen);
						j = j.Substring(ce+endc.Length);
					}
				}
				int ms = j.IndexOf(start);
				int me = j.IndexOf(middle);
				// Text without main markers is taken whole as Main, so a plain script assigned to
				// Joint comes back as Main with no formatter.
				if(ms < 0 || me < 0)
				{
					m = j;
					f = null;
					return;
				}
				ms += start.Length;
				int mlen = me-ms;
				if(mlen <= 0)
				{
					m = j;
					f = null;
					return;
				}
				m = j.Substring(ms,mlen);
				j = j.Substring(me+middle.Length);
				int fs = j.IndexOf(startf);
				int fe = j.IndexOf(endf);
				// The formatter block is optional; if its markers are missing, only the concealer
				// and main are recovered.
				if(fs < 0 || fe < 0)
				{
					f = null;
					return;
				}
				fs += startf.Length;
				int flen = fe-fs;
				if(flen <= 0)f = null;
				else f = j.Substring(fs,flen);
			}
		}

		/// <summary>
		/// Runs under the xdictn lock. A usable hit calls onhit and then onevery and returns the
		/// entry. On a miss, or when only a useless value is stored, the onmiss value is added with
		/// added=true and onevery is called. Null is returned when onmiss is absent or yields a
		/// useless value. Callbacks run while the lock is held.
		/// </summary>
		private static XDictCacheItem FindXDict(string key,Func<Object> onmiss,Action<XDictCacheItem> onhit,Action<XDictCacheItem> onevery)
		{
			lock(xdictn)
			{
				Object hitv = null;
				if(xdictn.TryGetValue(key,out hitv))
				{
					XDictCacheItem dat = new XDictCacheItem(hitv);
					if(!dat.useless)
					{
						if(onhit == null)
						{
						} else onhit(dat);
						if(onevery == null)
						{
						} else onevery(dat);
						return dat;
					}
				}
				if(onmiss != null)
				{
					XDictCacheItem ndat = new XDictCacheItem(onmiss());
					if(!ndat.useless)
					{
						ndat.added = true;
						xdictn.Add(key,ndat.c);
						if(onevery != null)onevery(ndat);
						return ndat;
					}
				}
			}
			return null;
		}
		public static string InspectXDict(string parts)
		{
			// Normalises the filter prefix. "T:xdict:3/1" drops the "xdict" segment and becomes
			// "T:3/1", a single segment "T" becomes "T:", and an empty input matches every key.
			// Segments past the second are dropped.
			List<string> parse = (parts??string.Empty).Split(new char[]{':'},StringSplitOptions.RemoveEmptyEntries).ToList();
			if(parse.Count == 0)parts = string.Empty;
			else
			{
				if(parse.Count > 1 && parse[1] == "xdict")
					parse.RemoveAt(1);
				if(parse.Count == 1)parts = parse[0]+":";
				else parts = parse[0]+":"+parse[1];
			}
			Dictionary<string,XDictCacheItem> res = new Dictionary<string, XDictCacheItem>();
			lock(xdictn)
			{
				// The matching keys are copied to a list while locked. The XML below is built from
				// this snapshot outside the lock.
				List<string> kys = xdictn.Keys.Where(ky => ky.StartsWith(parts)).ToList();
				foreach(string ky in kys)
				{
					XDictCacheItem dat = new XDictCacheItem(xdictn[ky]);
					if(!dat.useless)
						res[ky] = dat;
				}
			}
			XElement xml = new XElement("xdict");
			foreach(KeyValuePair<string,XDictCacheItem> kvp in res)
			{
				XElement bk = new XElement("map",new XAttribute("key",kvp.Key));
				// A pending entry shows "looking up". An answered one shows its formula source as
				// the element text and its non-null properties as attributes.
				if(kvp.Value.shot != null)bk.Value = "looking up";
				else if(kvp.Value.err != null)bk.Value = "ERROR:"+kvp.Value.err.Message;
				else
				{
					// if found, save the source, then the rest as attributes
					SymbolInfo syi = kvp.Value.sym as SymbolInfo;
					if(syi != null)
					{
						if(syi.formula != null)
						{
							bk.Value = syi.formula.source??"No source found";
						}
						SymbolInfo.PropDict syd = syi.Property(null,"all_properties") as SymbolInfo.PropDict;
						if(syd != null)
						{
							foreach(string key in syd.Keys)
							{
								var val = syd[key];
								if(val == null)continue;
								bk.SetAttributeValue(key, val.ToString());
							}
						}
					}
				}
				xml.Add(bk);
			}
			return xml.ToString();
		}
		public static void ClearXDict(string parts)
		{
			// Uses the same prefix normalisation as InspectXDict.
			List<string> parse = (parts??string.Empty).Split(new char[]{':'},StringSplitOptions.RemoveEmptyEntries).ToList();
			if(parse.Count == 0)parts = string.Empty;
			else
			{
				if(parse.Count > 1 && parse[1] == "xdict")
					parse.RemoveAt(1);
				if(parse.Count == 1)parts = parse[0]+":";
				else parts = parse[0]+":"+parse[1];
			}
			// The events of removed pending entries are collected into one event and fired after
			// the lock is released, so their waiting handles are notified even though no reply
			// will be stored for them.
			OneShotEvent all = new OneShotEvent();
			lock(xdictn)
			{
				List<string> kys = xdictn.Keys.Where(ky => ky.StartsWith(parts)).ToList();
				foreach(string ky in kys)
				{
					XDictCacheItem old = new XDictCacheItem(xdictn[ky]);
					all.Add(old.shot);
					xdictn.Remove(ky);
				}
			}
			all.Fire();
		}

		/// <summary>
		/// String entry point for "output" and "diff" lookups. A path that parses as empty gives
		/// NoSymbol.
		/// </summary>
		[ForLookup("output")]
		[ForLookup("diff")]
		public static ISymbol GetSym(IHandle cb,string sym,ILookupTran wrapped)
		{
			FormPageOrd fpo = new FormPageOrd(sym,0,0,null);
			if(fpo.Empty)return NoSymbol.Instance;
			return GetSym(cb,fpo,wrapped);
		}

		/// <summary>
		/// Builds a dynamic symbol whose formula calls GetLiveBackgroundSignature with form number
		/// fn. The type ' ' stays until the value is known. A compile error, or no free dynamic
		/// symbol, is stored as an error reply under key instead.
		/// </summary>
		public static ISymbol RedirectedSymbol(int fn,string key,DataSpecialization dsp,ILookupTran ilt)
		{
			Dictum.Dictum matcher = new Dictum.Dictum(ilt,dsp);
			matcher.desc = key;
			matcher.SetProperty("key",key);
			matcher.len = 64;
			// dummy type until we know
			matcher.SetType(' ');
			string fscript = "@ Return(GetLiveBackgroundSignature("+fn+"))";
			var fm = matcher.SetFormula(fscript);
			if(!string.IsNullOrEmpty(fm))
			{
				return ErrorReply(key,"Error: Formula compiling: "+fm);
			}
			int fzid = Dictum.Dictum.GetFZId(matcher);
			SymbolInfo syf = Dictum.Dictum.LookupFZ(fzid);
			if(syf == null)
			{
				return ErrorReply(key,"Out of dyanmic symbol space.");
			}
			// MyScript keeps the formula without its two-character "@ " header.
			syf.SetProperty("MyScript", fscript.Substring(2));
			// we do return the sym - the resolution will continue until that sym is complete
			return syf;
		}

		public static ISymbol GetSym(IHandle cb,FormPageOrd fpo,ILookupTran wrapped)
		{
			// only pages, forms, and arrays of same can have symbol equivalence
			if(fpo == null)return NoSymbol.Instance;
			if(wrapped == null)
			{
				// this primarily happens when moving to the toplevel scope in preview mode
				return new ContainerDS.Sym((ILookupTran)null){nm = fpo.ToString()};
			}
			var target = wrapped.Target;
			if(string.IsNullOrEmpty(target) || fpo.Empty)return new ContainerDS.Sym(wrapped){nm = fpo.ToString()};
			if(fpo.BlockBased)
			{
				return new SymbolError(){Target = target,TheError = new Exception(fpo+":type of FormPageOrd has no valid symbol equivalency")};
			}
			// Leading '~' characters are trimmed from the path text, so both spellings share one
			// cache entry.
			string key = target+":"+fpo.ToString().TrimStart(new char[]{'~'});
			string fiospec = Values.XamlPath(target,fpo.f,fpo.p);
			// A miss stores a new OneShotEvent. For every caller, whether first or later, the
			// handle is registered on a pending event so it is notified when _SetReply stores the
			// answer.
			XDictCacheItem fnd = FindXDict(key,()=>new OneShotEvent(),null,(fnd2)=>{if(fnd2.shot != null)fnd2.shot.Add(cb);});
			// Not the first caller. A pending lookup makes the caller indeterminate. A cached
			// NoSymbol retries with only the last '_' segment of the ordinal. Any other cached
			// symbol is returned as is.
			if(!fnd.added)
			{
				if(fnd.shot != null)
					return cb.Indet<ISymbol>(null);
				else if(fnd.sym is NoSymbol)
				{
					string ord = fpo.ord;
					// Example: ordinal "_grp_12" trims to "grp_12" and splits into [grp, 12]. "12"
					// starts with a digit, so the retry uses "_12". That ordinal trims to one part
					// and ends in NoSymbol, which stops the recursion.
					string[] parts = ord.Trim(new char[]{'_'}).Split(new char[]{'_'});
					if(parts.Length < 2)return NoSymbol.Instance;
					string lastpart = parts.Last();
					if(Char.IsDigit(lastpart[0]))
						lastpart = "_"+lastpart;
					return GetSym(cb,new FormPageOrd(null,fpo.f,fpo.p,lastpart),wrapped);
				}
				else return fnd.sym;
			}
			else
			{
				// we are the first, we will trigger the request
				DataSpecialization dsp = new DataSpecialization(wrapped.SpecialData);
				ILookupTran ilt = wrapped;
				// pushing the mouths into service thread would cost so much time that we would have to inflate the entire building process to overcome it, so just send the request as fast as possible and then the response builds are asynch
				if(fpo.Redirected)return _SetReply(key,RedirectedSymbol(fpo.f,key,dsp,ilt));
				DispatchXDict(fiospec,new Clustered(){lookup = key,fpo = fpo,dsp = dsp,ilt = ilt});
				return cb.Indet<ISymbol>(null);
			}
		}
		/// <summary>
		/// Groups lookups by alternate source; a null alternate becomes the empty string. The first
		/// lookup in a group schedules ProcessClustered with a 300 delay, and later lookups join
		/// that same batch until it runs.
		/// </summary>
		private static void DispatchXDict(string localspec,Clustered c)
		{
			string altSource = localspec.TestAlternate() ?? string.Empty;
			lock(clustering)
			{
				List<Clustered> cs = null;
				if(!clustering.TryGetValue(altSource,out cs))
				{
					cs = new List<Clustered>();
					clustering[altSource] = cs;
					TrackedJob.RunDelayed(()=>ProcessClustered(altSource),300);
				}
				cs.Add(c);
			}
		}
		/// <summary>
		/// Takes and removes the whole batch under the lock, so lookups that arrive afterwards
		/// start a new batch and a new delayed job.
		/// </summary>
		private static void ProcessClustered(string altSource)
		{
			List<Clustered> cluck = null;
			lock(clustering)
			{
				if(!clustering.TryGetValue(altSource,out cluck))
					return;
				clustering.Remove(altSource);
			}
			// A source longer than one character is treated as a loadable XML file. The empty
			// source and "S" fall through to the remote query below.
			if(altSource != null && altSource.Length > 1)
			{
				xdict.SearchAssist sa = null;
				Exception lasterror = null;
				try
				{
					XElement x = XElement.Load(altSource);
					sa = new xdict.SearchAssist(x);
				}
				catch(Exception e)
				{
					// A load failure is kept and given as the error reply to every lookup in the
					// batch.
					lasterror = e;
				}
				foreach(Clustered cc in cluck)
				{
					// if we did not get in, reply to all with the loading error
					if(lasterror != null)
					{
						ErrorReply(cc.lookup,lasterror);
						continue;
					}
					// we got in, so find and reply individually
					try
					{
						int line = 0;
						XElement xa = sa.FindExpanded(cc.fpo.ord,cc.fpo.f,cc.fpo.p,out line);
						// When the local file has no match, the answer is NoSymbol, which wakes
						// the callers waiting on that key's OneShotEvent.
						if(xa != null)
						{
							// The element is stamped with the cache key before compiling, so the
							// compiled symbol records which lookup it answers.
							xa.SetAttributeValue("key",cc.lookup);
							HandleXmlReply(cc.lookup,xa,cc.dsp,cc.ilt,cc.fpo,altSource);
						}
						else StandardReply(cc.lookup);
					}
					catch(Exception e)
					{
						ErrorReply(cc.lookup,e);
					}
				}
			}
			else
			{
				// build a query with all queries
				xdict.XDirenleVex client = new xdict.XDirenleVex();
				// One request carries every key in the batch, joined by commas.
				string multikey = string.Join(",",cluck.Select(cc=>cc.lookup).ToArray());
				// On success the whole reply goes to HandleReplies for the batch. It retries once,
				// and a final exception becomes an error reply for every lookup in the batch.
				var bgn = new AsyncScope<XElement>((data) => HandleReplies(data,cluck));
				bgn.RetryCount = 1;
				bgn.Critical = ErrorManagement.AbortOrRetry;
				bgn.OnException = (ex) =>
				{
					foreach(Clustered cc in cluck)
					{
						ErrorReply(cc.lookup,ex);
					}
				};
				
				// The "S" source uses the signature query instead of the ordinary lookup.
				if(altSource != null && altSource == "S")
					client.BeginGetSignatures(bgn,multikey);
				else client.BeginLookup(bgn,multikey);
			}
		}
		/// <summary>
		/// One queued lookup: its cache key, the parsed path, and the specialization and lookup
		/// context needed later to compile its formula.
		/// </summary>
		public class Clustered
		{
			public string lookup;
			public FormPageOrd fpo;
			public DataSpecialization dsp;
			public ILookupTran ilt;
		}

		internal static ISymbol StandardReply(string lk)
		{
			// Stores NoSymbol, meaning "not found", and wakes any waiters.
			return _SetReply(lk,NoSymbol.Instance);
		}
		internal static ISymbol ErrorReply(string lk,Exception e)
		{
			return _SetReply(lk,new SymbolError(){TheError = e});
		}
		internal static ISymbol ErrorReply(string lk,string es)
		{
			return ErrorReply(lk,new Exception(es));
		}

		/// <summary>
		/// Replaces a pending event with the final symbol and fires the event after the lock is
		/// released. If the key is gone, for example after ClearXDict, nothing is stored but the
		/// symbol is still returned.
		/// </summary>
		internal static ISymbol _SetReply(string lk,ISymbol isym)
		{
			OneShotEvent inevidence = null; // since we might put the oldsym in itself, we need to do the fire outside the lock
			lock(xdictn)
			{
				if(!xdictn.ContainsKey(lk))return isym; // most likely a late reply
				inevidence = xdictn[lk] as OneShotEvent;
				xdictn[lk] = isym;
			}
			if(inevidence != null)inevidence.Fire();
			return isym;
		}

		private static void HandleReplies(XElement x,List<Clustered> luster)
		{
			if(luster == null || !luster.Any())return;
			foreach(var c in luster)HandleReply(x,c);
		}
		/// <summary>
		/// A null batch entry gives NoSymbol without touching the cache. A null reply, a reply with
		/// no "e" elements, or no element whose key attribute equals the lookup all store NoSymbol.
		/// The first matching element is compiled. Exceptions are stored as errors.
		/// </summary>
		internal static ISymbol HandleReply(XElement bigresult,Clustered clue)
		{
			if(clue == null)return NoSymbol.Instance;
			string lk = clue.lookup;
			if(bigresult == null)return StandardReply(lk);
			try
			{
				// look for key = key, compile, and set reply for key
				var kids = bigresult.DescendantsAndSelf("e");
				if(kids.Count() == 0)return StandardReply(lk);
				foreach(var kid in kids)
				{
				XAttribute keyat = kid.Attribute("key");
				if(keyat == null)continue;
				if(keyat.Value != lk)continue;
				XElement x = kid;
				return HandleXmlReply(lk,x,clue.dsp,clue.ilt,clue.fpo,null);
				}
				
			}
			catch(Exception e)
			{
				return ErrorReply(lk,e);
			}
			return StandardReply(lk);
		}
		private static string SanitizeSource(string src)
		{
			if(src == null)return src;

			// some quotes arrive as typographic or Windows-1252 characters
			int saveCount = System.Text.Encoding.UTF8.GetByteCount(src);
			// If the UTF-8 byte count equals the character count, every character is ASCII and
			// nothing needs replacing.
			if(saveCount == src.Length)return src;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach(char c in src)
			{
				switch(c)
				{
				case '\u0093':
				case '\u0094':
				case '\u201C':
				case '\u201D':
				case '\u201F':
					sb.Append('"');continue;
				case '\u0091':
				case '\u0092':
				case '\u2018':
				case '\u2019':
				case '\u201B':
					sb.Append('\'');continue;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
		internal static ISymbol HandleXmlReply(string lk,XElement x,DataSpecialization dsp,ILookupTran ilt,FormPageOrd fpo,string altsource)
		{
			// An element with fewer than two attributes and no children counts as not found. An
			// element carrying only the stamped key attribute is one such case.
			if(x.Attributes().Count() < 2 && !x.HasElements)
				return StandardReply(lk);
			Dictum.Dictum matcher = new Dictum.Dictum(ilt,dsp);
			matcher.desc = lk;
			matcher.SetProperty("key",lk);
			matcher.len = 65000;
			// The symbol is compiled as type 'O' with a length limit of 65000. The default script
			// returns 0 for the numeric MyType values and nothing for the rest.
			matcher.SetType('O');
			string fscript = "Return(nothing)";
			var mty = "String";
			if(x.Attribute("MyType") != null)
			{
				mty = x.Attribute("MyType").Value;
				switch(mty)
				{
				case "Date": fscript = "Return(nothing)";break;
				case "Dollar": fscript = "Return(0)";break;
				case "Numeric": fscript = "Return(0)";break;
				case "Percent": fscript = "Return(0)";break;
				case "Float1":
				case "Float2":
				case "Float3":
				case "Float4":
				case "Float5":
				case "Float6":
				case "Float7":
				case "Float8":
				case "Float9":{
						byte places = Convert.ToByte(mty.Substring(5));
						fscript = "Return(0)";
					}
					break;
				}
			}
			if(x.Attribute("Prompt") != null)
			{
				// The Prompt attribute replaces the key as the symbol's description.
				matcher.desc = x.Attribute("Prompt").Value;
			}
			string mys = null;
			if(x.Element("script") != null)
			{
				mys = x.Element("script").Value;
				if(!string.IsNullOrEmpty(mys))
				{
					string fmts = x.Elements("formatter").Select(f => f.Value).FirstOrDefault();
					string cons = x.Elements("concealer").Select(f => f.Value).FirstOrDefault();
					// Separate formatter or concealer elements are merged with the main script
					// into one ThreeScript joint script.
					if(!string.IsNullOrEmpty(fmts) || !string.IsNullOrEmpty(cons))
					{
						ThreeScript ts = new ThreeScript();
						ts.Main = mys;
						if(!string.IsNullOrEmpty(fmts))ts.Formatter = fmts;
						if(!string.IsNullOrEmpty(cons))ts.Concealer = cons;
						mys = ts.Joint;
					}
				}
			}
			// some times the definition provider does not resolve names.
			// so we rewrite the blue scripts eagerly here
			else if(x.Attributes("controltype").Any(ct => ct.Value == "Blue"))
			{
				mys = BlueScripts.AdjustScript(mty);
			}
			if(!string.IsNullOrEmpty(mys))
			{
				// The script is bound to this path's form, page and ordinal before it is compiled.
				fscript = mys = DoScript.Walker.Contextualize(mys,fpo.f,fpo.p,fpo.ord,null);
			}
			fscript = SanitizeSource(fscript);
			// A fresh uuid element in the "@O" header makes the formula text different on every
			// call.
			fscript = "@O <uuid>"+Guid.NewGuid().ToString("N")+"</uuid>\r\n"+fscript;
			// SetFormula returns a non-empty message on a compile failure. The failure is both
			// reported and stored as the error reply for this key.
			var fm = matcher.SetFormula(fscript);
			if(!string.IsNullOrEmpty(fm))
			{
				ErrorManagement.DoMessageNotification("Unable to compile formula for Output control "+lk+":"+fm);
				return ErrorReply(lk,"Error: Formula compiling: "+fm);
			}
			int fzid = Dictum.Dictum.GetFZId(matcher);
			// A null result means no dynamic symbol could be allocated.
			SymbolInfo si = Dictum.Dictum.LookupFZ(fzid);
			if(si == null)
			{
				ErrorManagement.DoMessageNotification("Unable to allocate dynamic symbol for output control "+lk);
				return ErrorReply(lk,"Out of dyanmic symbol space.");
			}

			// cache the useful bits for serialization
			if(!x.HasElements && x.Value != null)si.SetProperty("Content",x.Value);
			if(!string.IsNullOrEmpty(mys))si.SetProperty("Script",mys);
			if(x.Element("click") != null)
			{
				string cs = x.Element("click").Value;
				cs = DoScript.Walker.Contextualize(cs,fpo.f,fpo.p,fpo.ord,null);
				si.SetProperty("Click",cs);
			}
			if(x.Element("concealer") != null)
			{
				string cs = x.Element("concealer").Value;
				cs = DoScript.Walker.Contextualize(cs,fpo.f,fpo.p,fpo.ord,null);
				si.SetProperty("Concealer",cs);
			}
			if(x.Attributes("canedit").Any(c => c.Value == "True"))
				si.SetProperty("CanEdit",true);
			foreach(var att in propertycopy)
			{
				var fnd = x.Attribute(att);
				if(fnd != null)
					si.SetProperty(att,fnd.Value);
			}
			// This label is set after the attribute copy, so it replaces any copied
			// DefinitionSource. Alternate sources without either prefix keep the copied value.
			if(!string.IsNullOrEmpty(altsource))
			{
				if(altsource.StartsWith("C:/TEST/"))
					si.SetProperty("DefinitionSource","alpha");
				else if(altsource.StartsWith("http://definitions.example/beta/"))
					si.SetProperty("DefinitionSource","beta");
			}

			// Storing the reply wakes every handle registered on the pending event for this key.
			return _SetReply(lk,si);
		}

		#region "instance stuff"
		public OutputDS(BriveRex.CTDataProviderBase around):base(around)
		{
		}
		
		[DataSpace("output")]
		public static BriveRex.CTDataProviderBase mkoutput(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig)
		{
			// Registered as the "output" data space factory. Without a provider to wrap it
			// produces nothing.
			if(orig == null)return null;
			return new OutputDS(orig);
		}

		public enum Strategy {Unknown,RetBlank,GetStep,UseLive,XDict,Composite}
		/// <summary>
		/// A parsed path that also carries its handle and evaluation strategy. $pagespresent and
		/// $skip metadata are marked Special. An ordinal containing '.' goes straight to UseLive,
		/// and GetValueOf then skips symbol lookup entirely.
		/// </summary>
		public class AboutPath:FormPageOrd
		{
			private SymbolInfo smi;
			public IHandle h {get;private set;}
			public AboutPath(string s,IHandle cb):base(s,0,0,null)
			{
				h = cb;
				if(Empty) return;
				Special = IsMetaData && (ord == "$pagespresent" || ord == "$skip");
				if(ord != null && ord.Contains('.'))Approach = Strategy.UseLive;

			}
			public bool Special {get;private set;}
			public BriveRex.CTDataProviderBase ActualContext(BriveRex.CTDataProviderBase b)
			{
				// Only a block-based path with a displacement changes context. The displacement's
				// value is converted to a list and its first provider is used. An indeterminate
				// handle or an empty result gives null.
				if(b == null || !BlockBased || string.IsNullOrEmpty(Displacement))return b;
				
				var subs = b.ConvertToList(b.GetValueOf(h,Displacement));
				if(h != null && h.Indeterminate)return null;
				if(subs == null || !subs.Any() || subs.First()==null)return null;
				return subs.First();
			}
			public Strategy Approach {get;private set;}
			public string cntrltype {get;private set;}
			public bool intempl {get;private set;}
			/// <summary>
			/// Control types that take the XDict route, where opinions can override scripts. The
			/// null entry covers symbols with no controltype.
			/// </summary>
			public static string[] deadboys = 
				{
					null,
					"Output",
					"Blue",
					"CTButton",
					"SmartImage",
					"Out",
					"SelectPanel"
				};
			public ISymbol MySymbol
			{
				get{return smi;}
				set
				{
					// Chooses Approach from the symbol. Null gives RetBlank. A non-SymbolInfo, or
					// one without formula source, gives GetStep. intemplate "True" gives UseLive,
					// and "Fit" gives Composite. A type outside deadboys gives UseLive; otherwise
					// XDict.
					if(value == null)
					{
						smi = null;
						Approach = Strategy.RetBlank;
					}
					else
					{
						smi = value as SymbolInfo;
						if(smi == null || smi.formula == null || smi.formula.source == null)
						{
							Approach = Strategy.GetStep;
						}
						else
						{
							cntrltype = smi.Property(h,"controltype") as string;
							intempl = Object.Equals(smi.Property(h,"intemplate"),"True");
							if(intempl)
							{
								Approach = Strategy.UseLive;
							}
							else if(cntrltype == "Fit")
							{
								// build composite behavior form wrapfill
								Approach = Strategy.Composite;
							}
							else if(!deadboys.Contains(cntrltype))
							{
								// just use the requested script in context
								Approach = Strategy.UseLive;
							}
							else
							{
								Approach = Strategy.XDict;
								string alt = smi.formula.source;
								// OrigScript is the formula text after its one- or two-character
								// "@" header. "@ Return(x)" has its space at index 1 and gives "
								// Return(x)". With no space, or a first space past index 2, it is
								// null.
								if(!alt.StartsWith("@"))OrigScript = null;
								else
								{
									int i = alt.IndexOf(' ');
									if(i < 1 || i > 2)OrigScript = null;
									else
									OrigScript = alt.Substring(i);
								}
							}
						}
					}
				}
			}
			public string OrigScript {get;private set;}
			
		}

		/// <summary>
		/// A font snapshot taken from symbol properties. DiffersFrom compares all four fields.
		/// </summary>
		public class fontchange
		{
			public string fontfamily;
			public string fontsize;
			public bool italic;
			public bool bold;
			
			internal void GetFontInfo(ISymbol fir)
			{
				fontfamily = fir.Property(null,"FontFamily") as string;
				fontsize = fir.Property(null,"FontSize") as string;
				if(Object.Equals(fir.Property(null,"FontStyle"),"Italic"))italic = true;
				string weight = fir.Property(null,"FontWeight") as string;
				if(weight != null && weight.Contains("Bold"))bold = true;
			}
			public bool DiffersFrom(fontchange ch)
			{
				if(fontsize != ch.fontsize)return true;
				if(fontfamily != ch.fontfamily)return true;
				if(italic != ch.italic)return true;
				if(bold != ch.bold)return true;
				return false;
			}
		}
		public class telemetry : fontchange
		{
			/// <summary>
			/// Holds a number for each text line (its width), with a fontchange object inserted
			/// wherever the font changes from the last one recorded.
			/// </summary>
			public List<object> lines = new List<object>();
		}
		/// <summary>
		/// Example: the first symbol has 2 lines of width 100, and a second symbol in the same font
		/// has 1 line of width 80. lines becomes [100,100,80]. A font change would add a fontchange
		/// entry just before the 80. The JSON is wrapped in telemetry tags so it can be pasted into
		/// a script.
		/// </summary>
		internal string Telemetry(List<ISymbol> from)
		{
			if(from == null || !from.Any())return null;
			ISymbol fir = from.First();
			telemetry t = new telemetry();
			t.GetFontInfo(fir);
			fontchange fc = t;
			
			int lc = LineCount(fir);
			int lw = LineWidth(fir);
			for(int i = 0;i < lc;i++)
				t.lines.Add(lw);
			foreach(ISymbol sub in from.Skip(1))
			{
				fontchange ffc = new fontchange();
				ffc.GetFontInfo(sub);
				if(ffc.DiffersFrom(fc))
				{
					t.lines.Add(ffc);
					fc = ffc;
				}
				int sub_lc = LineCount(sub);
				int sub_lw = LineWidth(sub);
				for(int i = 0;i < sub_lc;i++)
					t.lines.Add(sub_lw);
			}
			return "<telemetry>"+CTJSON.JSONSerialization.Serialize(t)+"\r\n</telemetry>\r\n";
		}
		internal int LineCount(ISymbol from)
		{
			string lh = from.Property(null,"LineHeight") as string;
			double g;
			// A missing, unparseable or below-2 LineHeight means a single line.
			if(!double.TryParse(lh,out g) || g < 2.0)return 1;
			string box = from.Property(null,"box") as string;
			var parts = box.Split(new char[]{','});
			if(parts.Length != 4)return 1;
			double y0,y1;
			if(!double.TryParse(parts[1],out y0) || !double.TryParse(parts[3],out y1))
				return 1;
			// box is "x0,y0,x1,y1". Example: box "0,10,200,70" with LineHeight "20" gives
			// floor(60/20) = 3 lines. Fewer than one is raised to 1.
			int gc = Convert.ToInt32(Math.Floor(Math.Abs(y1-y0) / g));
			if(gc < 1)gc = 1;
			return gc;
		}
		internal int LineWidth(ISymbol from)
		{
			string box = from.Property(null,"box") as string;
			var parts = box.Split(new char[]{','});
			if(parts.Length != 4)return 0;
			double x0,x1;
			if(!double.TryParse(parts[0],out x0) || !double.TryParse(parts[2],out x1))
				return 0;
			// Example: box "0,10,200,70" gives floor(|200-0|) = 200. A malformed box gives 0.
			return Convert.ToInt32(Math.Floor(Math.Abs(x1-x0)));
		}

		/// <summary>
		/// wrapfill lists the ordinals that share one flowing text, and this symbol is located in
		/// it by the last '/' segment of its name. Two dynamic symbols are compiled. The shared one
		/// runs WrappedFill over the first ordinal's value with the line telemetry. The per-ordinal
		/// one returns this ordinal's slice of lines. Failures are returned as Exception objects,
		/// not thrown.
		/// </summary>
		internal object BuildCompositeBehavior(IHandle cb,ISymbol sym,BriveRex.CTDataProviderBase cx)
		{
			if(sym == null)return null;
			string wrapfill = sym.Property(cb,"wrapfill") as string;
			if(string.IsNullOrWhiteSpace(wrapfill))return null;
			var parts = wrapfill.Split(new char[]{','}).ToList();
			var mes = sym.SName.Split(new char[]{'/'}).Last();
			int ordinal = parts.IndexOf(mes);
			if(ordinal < 0)return new Exception(@"wrapfill property of symbol does not contain symbol's ordinal.");
			// The part of the symbol name after the first ':' is parsed again to get the form and
			// page for the sibling ordinals.
			FormPageOrd fullfpo = new FormPageOrd(sym.SName.Split(new char[]{':'})[1],0,0,null);
			var syms = parts.Select(t => GetSym(cb,new FormPageOrd(null,fullfpo.f,fullfpo.p,t),cx)).ToList();
			if(syms.Any(j => j == null))return null;
			// The overflow message comes from the last ordinal in the list.
			string lastover = syms.Last().Property(cb,"OverflowMsg") as string;
			bool hasover = !string.IsNullOrEmpty(lastover);
			
			string fscript = "fullstring = GetV('"+syms[0]+"')\r\n";

			// send the line telemetry amongst them
			fscript += Telemetry(syms);
			fscript += "Return(WrappedFill(fullstring,telemetry))";
			
			Dictum.Dictum fmatcher = new Dictum.Dictum(cx,new DataSpecialization(cx.SpecialData));
			fmatcher.desc = "WrappedFill results for form "+fullfpo.f+" page "+fullfpo.p+", ordinals "+wrapfill;
			fmatcher.len = 65000;
			fmatcher.SetType('O');
			var fm = fmatcher.SetFormula("@O "+fscript);
			if(!string.IsNullOrEmpty(fm))
				return new Exception(@"ERROR building '"+fmatcher.desc+"': "+fm);
			int fzid = Dictum.Dictum.GetFZId(fmatcher);
			SymbolInfo resh = Dictum.Dictum.LookupFZ(fzid);
			if(resh == null)
			{
				ErrorManagement.DoMessageNotification("Unable to allocate dynamic symbol for "+fmatcher.desc);
				return new Exception("Out of dyanmic symbol space.");
			}
			
			fscript = string.Empty;
			if(hasover)
			{
				fscript +=
					"<overflowmsg>";
				// Only the first ordinal shows the overflow message; the others get an empty
				// overflowmsg block.
				if(ordinal == 0)fscript += lastover;
				fscript +=
					"</overflowmsg>\r\n";
			}
			// The symbols' own ToString output is placed inside GetV to refer to them from script.
			fscript += "telem = GetV('"+resh+"')\r\nif telem.IsError Return(telem)\r\n";
			if(hasover)
				fscript += "if telem.Overflowed Return(overflowmsg)\r\n";
			int linecount = 0;
			if(ordinal > 0)
				linecount = syms.Take(ordinal).Sum(LineCount);
			int thislines = LineCount(syms[ordinal]);
			fscript += "Return(telem.Lines("+linecount+","+thislines+"))";

			fmatcher = new Dictum.Dictum(cx,new DataSpecialization(cx.SpecialData));
			fmatcher.desc = "WrappedFill result for "+fullfpo.p;
			fmatcher.len = 65000;
			fmatcher.SetType(' ');
			fm = fmatcher.SetFormula("@ "+fscript);
			if(!string.IsNullOrEmpty(fm))
				return new Exception(@"ERROR building '"+fmatcher.desc+"': "+fm);
			fzid = Dictum.Dictum.GetFZId(fmatcher);
			resh = Dictum.Dictum.LookupFZ(fzid);
			if(resh == null)
			{
				ErrorManagement.DoMessageNotification("Unable to allocate dynamic symbol for "+fmatcher.desc);
				return new Exception("Out of dyanmic symbol space.");
			}
			// The per-ordinal symbol is evaluated in the control's context and its value is the
			// result.
			return cx.GetValueOf(cb,resh.ToString());
		}
		public override object GetValueOf (IHandle cb,string path)
		{
			if(wrapped == null)return String.Empty;
			AboutPath trist = new AboutPath(path,cb);
			if(trist.Empty)return String.Empty;
			// $pagespresent gives one character per page skip script: "1" for shown, "0" for
			// skipped. $skip gives "yes" or "no" for page p. A form that is not yet loaded is
			// indeterminate.
			if(trist.Special)
			{
				IPullPropertySource pps = RequestForm(wrapped,cb,trist.f);
				if(pps == null)return cb.Indet<object>(null);
				bool loaded = (pps.Pull(cb,"IsLoaded") as bool?).GetValueOrDefault();
				if(!loaded)return cb.Indet<object>(null);
				string retstr = string.Empty;
				IEnumerable<string> cps = pps.Pull(cb,"PageSkipScripts") as IEnumerable<string>;
				if(cps == null)return retstr;
				if(trist.ord == "$skip")
				{
					// Page numbers start at 1; a page below that, or a page with no script, is not
					// skipped.
					if(trist.p < 1)return "no";
					string scr = cps.Skip(trist.p-1).FirstOrDefault();
					if(string.IsNullOrEmpty(scr))return "no";
					try
					{
						var st = ("Page skip script, form "+trist.f+", page "+trist.p);
						bool rv = Cast.GetBoolean(wrapped.ExecuteScriptAsync(st,cb,scr));
						if(!rv)
							return "no";
						else return "yes";
					}
					catch{}
					return "yes";
				}
				foreach(string scr in cps.ToList())
				{
					if(string.IsNullOrEmpty(scr))
					{
						// if none available, default to not skipped (the form is defined to have only what it has)
						retstr += "1";
						continue;
					}
					try
					{
						// One character is appended per script, so retstr.Length+1 is the current
						// page number. Example: scripts [empty, true, false] give "101".
						var st = ("Page skip script, form "+trist.f+", page "+(retstr.Length+1));
						if(Cast.GetBoolean(wrapped.ExecuteScriptAsync(st,cb,scr)))
							retstr += "0";
						else retstr += "1";
					}
					catch{retstr += "0";continue;}
				}
				return retstr;
			}
			if(trist.IsMetaData)return String.Empty; // other possible output context permissions
			
			// get the controls context
			BriveRex.CTDataProviderBase cx = trist.ActualContext(wrapped);
			if(cx == null)
				return cb != null && cb.Indeterminate ? (object)null : String.Empty;
			
			// use a live definition that might already be in place in a dynamic symbol
			if(trist.Approach == Strategy.UseLive)
			{
				return LiveGenAspect<string>(cb,trist,cx,"FittedText");
			}
			
			// Errors are rethrown, not found gives null, and assigning MySymbol sets the Approach
			// used by the switch.
			ISymbol isym = GetSym(cb,trist,wrapped);
			SymbolError semb = isym as SymbolError;
			if(semb != null)throw semb.TheError;
			
			if(isym is NoSymbol)return null;
			
			trist.MySymbol = isym;
			
			object linescript;
			switch(trist.Approach)
			{
				case Strategy.UseLive:{
					return LiveGenAspect<string>(cb,trist,cx,"FittedText");
				}
				case Strategy.Composite:{
					return BuildCompositeBehavior(cb,trist.MySymbol,cx);
				}
				case Strategy.GetStep: {
					// if the handle is remote, it does not have a publicly visible instance of the variable, so you have to create a matching instance of the multi
					if(cb is BriveRex.MultiTraceHandle)
					{
						return GlobalDS.TraceValueOf(cb,cx,trist.MySymbol,(h,b,syb)=>b.GetStep(h,syb));
					}
					return cx.GetStep(cb,trist.MySymbol);
				}
				case Strategy.XDict:
					break;
				// RetBlank and Unknown both land here and yield an empty string.
				default:
					return String.Empty;
			}

			// by now, we must have had a symbol (not null or exception!)
			string fract = null;
			string combscript = null;
			string combform = null;
			// XDict route. Any concealer, script or formatter that OpinionDS gives for this path
			// replaces that part of the symbol's original script. If none is given, the plain step
			// value is used.
			OpinionDS opinions = new OpinionDS(wrapped);
			XElement ans = opinions.GetValueOf(cb,trist.ToString()) as XElement;
			if(ans != null)
			{
				fract = ans.Elements("concealer").Select(s => s.Value).FirstOrDefault();
				combscript = ans.Elements("script").Select(s => s.Value).FirstOrDefault();
				combform = ans.Elements("formatter").Select(s => s.Value).FirstOrDefault();
			}
			if(combscript == null && combform == null && fract == null)
				linescript = cx.GetStep(cb,trist.MySymbol);
			else
			{
				ThreeScript ts = new ThreeScript();
				ts.Joint = trist.OrigScript;
				if(combscript != null)ts.Main = combscript;
				if(combform != null)ts.Formatter = combform;
				if(fract != null)ts.Concealer = fract;
				combscript = ts.Joint;
				combscript = Walker.Contextualize(combscript,trist.f,trist.p,trist.ord,null);
				try{
					linescript = cx.ExecuteScriptAsync("GetV('output: "+trist+"')",cb,combscript);
				}catch(Exception linee)
				{
					// A script failure becomes the returned value instead of propagating.
					linescript = linee;
				}
			}
			return linescript;
		}
		
		public override ISymbol LookupSymbol(IHandle h,string path)
		{
			// A path that parses to a symbol uses GetSym. An empty parse, or a null result, falls
			// back to the display-name symbol.
			FormPageOrd fp = new FormPageOrd(path,0,0,null);
			if(fp.Empty)return SymbolFor(h,path);
			ISymbol sf = GetSym(h,fp,wrapped);
			if(sf == null)return SymbolFor(h,path);
			return sf;
		}
		public override ISymbol SymbolFor(IHandle cb,string path)
		{
			return GetPrettySymbol(cb,null,path,wrapped);
		}
		#endregion
		/// <summary>
		/// Builds a display-name symbol whose name joins parts with ", ". Example: a location
		/// ordinal "x10y20w30h40" splits on x, y, w and h into "at (10,20) 30 x 40". Then comes "Pg
		/// n" when the page is above 1, and finally the form's name, or "InputTree" for block-based
		/// paths.
		/// </summary>
		public static ISymbol GetPrettySymbol(IHandle cb,string prefix,string path,BriveRex.CTDataProviderBase wrapped)
		{
			if(wrapped == null)return null;
			FormPageOrd fpo = new FormPageOrd(path,0,0,null);
			if(fpo.Empty)return null;
			ContainerDS.Sym res = new ContainerDS.Sym(wrapped);
			res.climit = 0;
			List<string> parts = new List<string>();
			if(!string.IsNullOrEmpty(prefix))
				parts.Add(prefix);
			ISymbol fromsym = null;
			if(fpo.IsMetaData)
			{
				// Wildcard and $exists metadata add no description of their own.
				if(!(fpo.IsMetaDataWild || fpo.ord == "$exists"))
					parts.Add(fpo.ord);
			}
			else if(fpo.IsLocation)
			{
				string[] locparts = fpo.ord.Split(new char[]{'x','y','w','h'},StringSplitOptions.RemoveEmptyEntries);
				string posdesc = "at ("+locparts[0]+","+locparts[1]+") "+locparts[2]+" x "+locparts[3];
				parts.Add(posdesc);
			}
			else
			{
				fromsym = GetSym(cb,fpo,wrapped);
				string sp = "Control "+fpo.ord;
				if(fromsym != null)
				{
					// The resolved symbol's name is used only when it does not already contain the
					// raw path.
					if(!fromsym.SName.Contains(path))
						sp = fromsym.SName;
					if(fpo.IsProto)
					{
						object global = fromsym.Property(cb,"Global");
						if(global != null)
						{
							sp+="(Global "+global+")";
						}
					}
					foreach(var catt in new string[]{"controltype","Global"})
					{
						res.SetProperty(catt,fromsym.Property(cb,catt));
					}
				}
				parts.Add(sp);
			}
			if(fpo.p > 1)parts.Add("Pg "+fpo.p);
			if(fpo.BlockBased)
			{
				parts.Add("InputTree");
			}
			else
			{
				IPullPropertySource ps = RequestForm(wrapped,cb,fpo.f);
				if(ps != null)
				{
					string fn = ps.Pull(cb,"Name") as string;
					if(fpo.IsProto)fn = fn+"("+(ps.Pull(cb,"Type")as string) + ")";
					parts.Add(fn);
				}
				else parts.Add("Form "+fpo.f);
			}
			res.nm = string.Join(", ",parts.ToArray());
			if(fromsym != null)
			{
				res.et = fromsym.EntryType;
			}
			return res;
		}

		/// <summary>
		/// Script builtin. It returns null when the environment is not an IDoEnvironment or no
		/// background path is found, and returns Exception objects instead of throwing for bad
		/// input or failures.
		/// </summary>
		[DoScript.BuiltInAttribute]
		public static object GetLiveBackgroundSignature(object env,params object[] actuals)
		{
			if(!(env is DoScript.IDoEnvironment))return null;
			BriveRex.CTDataProviderBase cx = ((DoScript.IDoEnvironment)env).DataContext as BriveRex.CTDataProviderBase;
			if(cx == null)return new Exception("No data context provided");
			string target = cx.Target;
			if(string.IsNullOrEmpty(target))return new Exception("No target could be identified");
			if(actuals.Length < 1)return new Exception("1 arg required");
			decimal iarg = DoScript.Environment.GetDecimal(actuals[0]);
			if(iarg <= 0 || iarg >= int.MaxValue)return new Exception("Form number out of range.");
			// iarg is now within range
			int fn = Convert.ToInt32(iarg);
			// The local alternate is found from page 1 of the form.
			string localspec = Values.XamlPath(target,fn,1);
			string altSource = localspec.TestAlternate();
			string pth = null;
			try
			{
				if(altSource != null)
				{
					XElement x = XElement.Load(altSource);
					xdict.SearchAssist sa = new xdict.SearchAssist(x);
					pth = sa.BackgroundPath;
				}
				else
				{
					xdict.XDirenleVex client = new xdict.XDirenleVex();
					try{
						pth = client.GetBackgroundPath(target+":"+fn+"/1/background_signature");
						pth = Values.FlattenAsNeeded(pth);
					}catch{
						// open system fallback
						pth = Values.XpsPath(target,fn);
					}
				}
				if(string.IsNullOrEmpty(pth))return null;
				pth = Values.XpsPath(pth);
				// A URL alternate replaces the XPS path when TestAlternateUrl gives one.
				pth = pth.TestAlternateUrl() ?? pth;
				return GetXpsSignatureOf(pth);
			}
			catch(Exception e)
			{
				return e;
			}
		}
	}

}
