using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using CT;

namespace BriveRex
{
	/// <summary>
	/// The base of every data object and data space. A subclass answers single steps (_GetStep,
	/// SetStep, LoadBackRef, ExtendedStep for list expressions) and symbol lookups; this class
	/// walks whole paths over them: "a/b" steps through symbols, "*s" follows back references,
	/// "ns:rest" hands rest to the namespace's provider, and "./" stays on the same object.
	/// Values and failures are returned, not thrown.
	/// </summary>
	public abstract class CTDataProviderBase : ILookupTran, ILookupSymbol, IKeyed, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>Change notice for bound properties (data spaces shown on screen), kept by the shared event manager.</summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add { PropertyChanges.EventManager.AddListener(this, value); }
			remove { PropertyChanges.EventManager.RemoveListener(this, value); }
		}
		protected void _Raise(string s) { PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(s)); }

		protected abstract object _GetStep(IHandle n, ISymbol s);
		public abstract object SetStep(ISymbol s, object val, SetFlags flgs);
		public abstract IListExpr ExtendedStep(string instr, out string outstr);
		public abstract ISymbol LookupSymbol(IHandle h, string s);
		public abstract ITran LookupTran(string s);
		public abstract ITran MyType { get; }
		public abstract IDataContainer MyContainer { get; }
		public abstract object MyResolver { get; }
		public abstract string Target { get; }
		public abstract IPathCreator PathCreator { get; }
		public abstract IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp);
		public abstract IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb);
		public abstract bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig);
		public abstract bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig);
		public abstract void RemoveHandlers(params Action[] handlers);

		/// <summary>
		/// Compared by reference: a list set to this exact array is stored compacted, without
		/// placeholders.
		/// </summary>
		public static readonly CTDataProviderBase[] ReducedList = new CTDataProviderBase[0];

		/// <summary>
		/// Run on a folder's main object once it is loaded or varied. Nothing in the program sets
		/// it; a host that has rules to start on a folder puts them here.
		/// </summary>
		public static Action<CTDataProviderBase> ActivateVisionRules = mainfolder => { };

		public virtual object Context { get { return this; } }
		public virtual object User { get { return null; } }
		public virtual object Event { get { return null; } }
		public virtual bool IsDevelopment { get { return false; } }
		public virtual int Ordinal { get { return -1; } }
		public virtual List<string> ErrorList { get { return new List<string>(); } }
		public virtual CTDataProviderBase GetRoot() { return MyContainer?.Root; }
		public virtual IScriptHandler Scripter { get { return Repository.InProcess.Get<IScriptHandler>("ScriptHandler"); } }
		public Repository Session { get { return MyContainer?.Session; } }
		public ICTNamespaceResolver NamespaceResolver { get { return MyContainer?.NS; } }
		/// <summary>
		/// The identity the object stands for, shared by wrappers of the same data.
		/// </summary>
		public object Key { get { return Context; } }
		public bool IsMainFolder { get { var mf = MyContainer?.MainFolder; return mf != null && Equals(mf); } }
		public bool IsOfType(ITran t) { var mt = MyType; return t != null && mt != null && mt.DerivedFrom(t); }

		/// <summary>
		/// A short reference to the object ("OB20"), or null (or an exception) when it has none.
		/// </summary>
		public virtual object serialize() { return null; }
		public virtual string Serial { get { return Convert.ToString(serialize()); } }
		public virtual string SafeSerial { get { return serialize() as string; } }
		/// <summary>
		/// The object's public name, its $$19.
		/// </summary>
		public virtual string PublicString { get { var v = GetValueOf(null, "$$19"); return v is Exception ? null : v?.ToString(); } }

		public virtual object UnWrap(Type t) { return t != null && t.IsInstanceOfType(this) ? this : null; }
		public T UnWrap<T>() where T : class { return UnWrap(typeof(T)) as T; }

		public virtual bool VerifyProfile(string s) { var r = MyResolver as ILookupTran; return r != null && r.VerifyProfile(s); }
		public virtual object SpecialData(string name, IEnumerable args, object ctxt, IHandle notif)
		{
			var r = MyResolver as ILookupTran;
			return r == null ? null : r.SpecialData(name, args, ctxt, notif);
		}
		public virtual IBizCalendar BizCalendar(bool currentcompany) { return null; }
		public virtual object GetCreationDate(ISymbol s) { return null; }
		public virtual object GetLastModifyDate(ISymbol s) { return null; }
		protected virtual bool GetAnticipatedData(IHandle cb, string key, out object result) { result = null; return false; }
		protected virtual void SetAnticipatedData(string key, object val) { }

		/// <summary>
		/// Data set without the signals of a user's change; plain objects just store it.
		/// </summary>
		public virtual void SetPseudoData(ISymbol ifo, object ob) { SetStep(ifo, ob, SetFlags.Dispatch); }
		/// <summary>
		/// fwd sets this object's tag to the objects in iset; otherwise each of them is recorded as
		/// referring to this object through ifo.
		/// </summary>
		public virtual void SetPseudoTags(ISymbol ifo, IEnumerable iset, bool fwd)
		{
			var list = StaticConvertToList(iset) ?? new CTDataProviderBase[0];
			if (fwd) SetStep(ifo, list, SetFlags.Dispatch);
			else foreach (var b in list.Where(b => b != null)) AddReferredToBy(b, ifo, null);
		}

		/// <summary>
		/// One step; a failure comes back as the Exception.
		/// </summary>
		public virtual object GetStep(IHandle n, ISymbol s)
		{
			if (s == null) return null;
			try { return _GetStep(n, s); }
			catch (Exception ex) { return ex; }
		}

		/// <summary>
		/// Objects, arrays and lists of objects as an array; null for anything else.
		/// </summary>
		public static CTDataProviderBase[] StaticConvertToList(object o)
		{
			if (o == null || o is string) return null;
			if (o is CTDataProviderBase[]) return (CTDataProviderBase[])o;
			if (o is CTDataProviderBase) return new[] { (CTDataProviderBase)o };
			if (o is IndeterminateValue) return new CTDataProviderBase[0];
			var e = o as IEnumerable;
			if (e == null) return null;
			var items = e.Cast<object>().ToList();
			if (items.Any(i => i != null && !(i is CTDataProviderBase))) return null;
			return items.Cast<CTDataProviderBase>().ToArray();
		}

		/// <summary>
		/// As StaticConvertToList, and serial text ("OB20 OB21") is looked up in this object's
		/// container; no value (null) is no objects, as the callers that chain on it take it.
		/// </summary>
		public virtual CTDataProviderBase[] ConvertToList(object result)
		{
			if (result == null) return new CTDataProviderBase[0];
			var l = StaticConvertToList(result);
			if (l != null || !(result is string)) return l;
			var s = (string)result;
			if (string.IsNullOrWhiteSpace(s)) return new CTDataProviderBase[0];
			var dc = MyContainer;
			return dc == null ? null : dc.Deserialize(s);
		}

		public object ExecuteScript(object caller, string script, params object[] args)
		{
			var sh = Scripter;
			if (sh == null) return new Exception("No script handler for " + caller);
			return sh.Execute(caller, this, script, args);
		}

		public object ExecuteScriptAsync(object caller, IHandle h, string script, params object[] args)
		{
			var sh = Scripter;
			if (sh == null) return new Exception("No script handler for " + caller);
			return sh.ExecuteAsync(h, caller, this, script, args);
		}

		/// <summary>
		/// The symbol a path ends in: "ns:rest" asks the namespace's lookup, anything else the last
		/// step's symbol.
		/// </summary>
		public virtual ISymbol SymbolFor(IHandle h, string path)
		{
			if (string.IsNullOrEmpty(path)) return null;
			int colon = path.IndexOf(':');
			if (colon > 0)
			{
				var ns = path.Substring(0, colon);
				ns = ns.Substring(ns.LastIndexOf('/') + 1);
				var lf = ExtendedDataSpace.InitAttribute.MapLookup(ns);
				return lf == null ? null : lf(h, path.Substring(colon + 1), this);
			}
			var last = path.Split('/').Last().TrimStart('*');
			return LookupSymbol(h, (DnaPoint(last) ?? last).Split('/').Last().TrimStart('*'));
		}

		/// <summary>
		/// A step named for a dna node ("N12", smart data schemes and issues use them) stands for
		/// the node's data point or path in the target's dna (as DnaDocument.InspectItem gives it to
		/// the formula scan); null when step is no such node.
		/// </summary>
		string DnaPoint(string step)
		{
			if (step == null || step.Length < 2 || step[0] != 'N' || !step.Skip(1).All(char.IsDigit)) return null;
			var p = Session?.Get<Repository>("TargetInfo")?.InspectItem("dna:" + step);
			return p == null || p.StartsWith("ERROR") ? null : p;
		}

		public ISymbol SymbolFor(string path) { return SymbolFor(null, path); }

		/// <summary>
		/// The company the folder belongs to: the user name of its session's owner. a is called
		/// when that changes.
		/// </summary>
		public string getcompany(Action a)
		{
			var s = Session;
			if (s == null) return null;
			return s.Pull<User>(a == null ? null : new Handle(a), "OwnerObject")?._UserName();
		}

		public object GetValueOf(string path) { return GetValueOf(null, path); }

		/// <summary>Which lists are offered (006 DataHMonitor sets them from the presets, ListDef reads them): kept by the container.</summary>
		public void SetListActivation(Dictionary<string, bool> current) { MyContainer?.SetListActivation(current); }
		public bool? GetListActivation(IHandle h, string key) { return MyContainer?.GetListActivation(h, key); }

		public virtual object GetValueOf(IHandle h, string path)
		{
			if (string.IsNullOrEmpty(path)) return this;
			object result;
			if (h != null && h.Anticipate && GetAnticipatedData(h, path, out result)) return result;
			var pp = new PathParser(this) { h = h };
			pp.Parse(path);
			if (pp.errors != null) return h != null && h.Indeterminate ? null : new Exception(pp.errors);
			CTDataProviderBase cxt = this;
			result = this;
			for (int k = 0; k < pp.gstep.Count; k++)
			{
				var st = pp.gstep[k];
				if (k > 0)
				{
					cxt = cxt.ConvertToList(result)?.FirstOrDefault();
					if (cxt == null) return null;
				}
				if (st.namesp != null)
				{
					var ns = cxt.NamespaceResolver?.FindNamespace(st.namesp, cxt);
					if (ns == null) return new Exception("Unknown namespace: '" + st.namesp + "'");
					return ns.GetValueOf(h, st.pathafter);
				}
				h.RecordVisit(cxt, st.pathafter);
				try
				{
					if (st.lex != null) result = st.lex.Eval(h, cxt)?.ToArray();
					else if (st.back) result = cxt.LoadBackRef(h, st.s)?.ToArray();
					else if (st.s.Identifier == 1 && st.s.Extension == "MF") result = cxt.MyContainer?.MainFolder ?? cxt; // MF1: the record's main folder
					else result = cxt.GetStep(h, st.s);
				}
				catch (Exception ex) { return ex; }
				if (result == null || result is Exception || result is IndeterminateValue) return result;
			}
			return result;
		}

		public object SetValueOf(string path, object val) { return SetValueOf(path, val, SetFlags.Dispatch); }

		/// <summary>
		/// Sets the value at the end of path; gives the object set (or the namespace's answer),
		/// null, or an Exception.
		/// </summary>
		public virtual object SetValueOf(string path, object val, SetFlags flgs)
		{
			if (val is Anticipation || (flgs & SetFlags.Anticipate) != 0)
			{
				SetAnticipatedData(path, val);
				return this;
			}
			var pp = new PathParser(this);
			pp.Parse(path);
			if (pp.errors != null) return new Exception(pp.errors);
			CTDataProviderBase cxt = this;
			for (int k = 0; k < pp.gstep.Count; k++)
			{
				var st = pp.gstep[k];
				if (st.namesp != null)
				{
					var ns = cxt.NamespaceResolver?.FindNamespace(st.namesp, cxt);
					if (ns == null) return new Exception("Unknown namespace: '" + st.namesp + "'");
					return ns.SetValueOf(st.pathafter, val, flgs);
				}
				bool last = k == pp.gstep.Count - 1;
				if (st.lex != null && last)
				{
					var pc = cxt.PathCreator;
					if (pc == null) return new Exception("No path creator to set " + st.pathafter);
					string err = null;
					var tolist = val == null ? new CTDataProviderBase[0] : cxt.ConvertToList(val);
					if (tolist == null) return new Exception("Not a list of objects for " + st.pathafter);
					if (!pc.SetFinal(ref cxt, st.lex, tolist, ref err)) return new Exception(err ?? "Unable to set " + st.pathafter);
					return cxt;
				}
				if (last)
				{
					if (st.back) return new Exception("Back references cannot be set: " + st.pathafter);
					return cxt.SetStep(st.s, val, flgs);
				}
				object r;
				try
				{
					if (st.lex != null) r = st.lex.Eval(null, cxt)?.ToArray();
					else if (st.back) r = cxt.LoadBackRef(null, st.s)?.ToArray();
					else if (st.s.Identifier == 1 && st.s.Extension == "MF") r = cxt.MyContainer?.MainFolder ?? cxt; // MF1: the record's main folder
					else r = cxt.GetStep(null, st.s);
				}
				catch (Exception ex) { return ex; }
				if (r is Exception) return r;
				var next = cxt.ConvertToList(r)?.FirstOrDefault();
				string xerr = null; // a list step (a plain forward one too) that finds nothing makes its record, of the one type the step implies; setting nothing (null or '') makes none and is no error
				bool none = val == null || "".Equals(val);
				var lx = st.lex ?? (st.s != null && st.s.islist && !st.back ? new ListExpr { type = ListExpr.NodeType.Follow, args = st.s, left = new ListExpr { type = ListExpr.NodeType.LoadThis } } : null);
				var it = next == null && lx != null && !none && (flgs & SetFlags.NoAutoCreate) == 0 ? lx.ImpliedTypes : null;
				if (it != null && it.Length == 1 && (flgs & SetFlags.__ProbeOnly) != 0) return new ProbeResult(cxt); // a probe only tells that the path would expand
				if (it != null && it.Length == 1 && cxt.PathCreator != null) next = cxt.PathCreator.Expand(cxt, lx, it[0], ref xerr);
				if (next == null) return none ? (object)cxt : new Exception("Nothing at " + st.pathafter + " to set" + (string.IsNullOrEmpty(xerr) ? "" : ": " + xerr));
				cxt = next;
			}
			return new Exception("Empty path");
		}

		/// <summary>
		/// The name the folder's own data gives it (its main object's CT13391, as the folder-name
		/// script reads it), trimmed and cut to 45 characters; null when it has none yet.
		/// </summary>
		public string baselineFolderName()
		{
			var v = GetMainValueOf(null, CTDatRef.ct13391);
			if (v == null || v is Exception || v is IndeterminateValue) return null;
			var n = v.ToString().Trim();
			return n.Length > 45 ? n.Substring(0, 45) : n;
		}

		public object GetMainValueOf(IHandle h, string path) { return (MyContainer?.MainFolder ?? this).GetValueOf(h, path); }
		public object SetMainValueOf(string path, object val, SetFlags flgs) { return (MyContainer?.MainFolder ?? this).SetValueOf(path, val, flgs); }

		/// <summary>
		/// Runs f until it gives a result with no indeterminate data; throws when wait runs out.
		/// </summary>
		public static T GetSynchronousAndDeterminate<T>(Func<IHandle, T> f, TimeSpan wait, string what)
		{
			try { return new SyncEval<T>(f) { ThrowOnTimeout = true }.Provide(wait); }
			catch (TimeoutException ex) { throw new TimeoutException(what + ": no settled result within " + wait, ex); }
		}

		/// <summary>
		/// Splits a data path into steps, resolving each step's symbol (or list expression) on the
		/// provider it was made for. A namespace step ends the list; its pathafter is the text
		/// after the colon, for the namespace's provider.
		/// </summary>
		public class PathParser
		{
			public class Step
			{
				public string namesp;
				public string pathafter;
				public IListExpr lex;
				public ISymbol s;
				public bool back;
			}
			public List<Step> gstep;
			public string errors;
			/// <summary>
			/// The path goes on past a step that can give several objects.
			/// </summary>
			public bool aggregate;
			public IHandle h;
			readonly CTDataProviderBase on;

			public PathParser(CTDataProviderBase b) { on = b; }

			public void Parse(string path)
			{
				gstep = new List<Step>();
				errors = null;
				aggregate = false;
				var rem = path ?? string.Empty;
				while (rem.Length > 0 && errors == null)
				{
					if (rem == ".") break;
					if (rem.StartsWith("./")) { rem = rem.Substring(2); continue; }
					int slash = SlashOutsideBrackets(rem);
					var seg = slash < 0 ? rem : rem.Substring(0, slash);
					int nb = seg.IndexOf('[');
					var dp = on.DnaPoint(nb < 0 ? seg : seg.Substring(0, nb));
					if (dp != null)
					{
						rem = dp + rem.Substring(nb < 0 ? seg.Length : nb);
						slash = SlashOutsideBrackets(rem);
						seg = slash < 0 ? rem : rem.Substring(0, slash);
					}
					int colon = seg.IndexOf(':'), bracket = seg.IndexOf('[');
					if (colon > 0 && (bracket < 0 || colon < bracket))
					{
						gstep.Add(new Step { namesp = rem.Substring(0, colon), pathafter = rem.Substring(colon + 1) });
						break;
					}
					if (gstep.Any(g => g.lex != null || g.back || (g.s != null && g.s.islist))) aggregate = true;
					if (seg.StartsWith("*") || bracket >= 0)
					{
						string outstr;
						var lex = on.ExtendedStep(rem, out outstr);
						if (lex != null)
						{
							gstep.Add(new Step { lex = lex, pathafter = rem });
							rem = (outstr ?? string.Empty).TrimStart('/');
							continue;
						}
					}
					var name = seg.TrimStart('*');
					var s = bracket < 0 && name.Length > 0 ? on.LookupSymbol(h, name) : null;
					if (s == null) errors = "Unknown symbol '" + seg + "' in path " + path;
					else gstep.Add(new Step { s = s, back = seg.StartsWith("*"), pathafter = rem });
					rem = slash < 0 ? string.Empty : rem.Substring(slash + 1);
				}
			}

			static int SlashOutsideBrackets(string s)
			{
				int depth = 0;
				for (int i = 0; i < s.Length; i++)
				{
					if (s[i] == '[' || s[i] == '(') depth++;
					else if ((s[i] == ']' || s[i] == ')') && depth > 0) depth--;
					else if (s[i] == '/' && depth == 0) return i;
				}
				return -1;
			}
		}
	}
}
