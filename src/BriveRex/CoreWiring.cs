/*
 * Exposes settings and field metadata stored in a configuration XML element and a data provider
 * for editing and display. ColDict reads and writes "when" elements keyed by their q attribute and
 * raises change notification after each write. ProfileLabels reads up to seven path and label
 * pairs once per data container. FactorConverter turns a field path into a title, an editor and
 * display text, drawing lazily on shared provider values through pull properties. The
 * commonheaders comparer treats every "forms:using/" key as one key, which ColDict relies on.
 */
using System;
using System.Linq;
using CT;
using System.Xml.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Specialized;
namespace BriveRex
{
	/// <summary>
	/// String indexer over the "when" children of one XElement, each pairing a q key with a v
	/// value.
	/// </summary>
	public class ColDict : PropertyNotifier
	{
		XElement wraps;
		public ColDict(XElement w){ wraps = w; }
		public string this[string key] {
			get {
				// Because of commonheaders.cmp, a "forms:using/..." key matches every
				// "forms:using/..." entry, not just one.
				var used = wraps.Elements((XName)"when").Attributes((XName)"q").Where(q=>commonheaders.cmp.Equals(q.Value,key)).ToList();
				if(!used.Any()) return null;
				// Builds a readable summary of all form entries from the second path segment of
				// each q and whether its v is a positive integer.
				if(key.StartsWith("forms:using/")){
					List<string> nms = new List<string>();
					foreach(var mem in used){
						var pts = mem.Value.Split('/');
						string val = mem.Parent.Attributes((XName)"v").Select(v=>v.Value).FirstOrDefault();
						if(val!=null && val.All(c=>char.IsDigit(c)) && Convert.ToInt64(val)>0) nms.Add(pts[1]); else nms.Add("NOT "+pts[1]);
					}
					// Example: "forms:using/B" with v="0" and "forms:using/A" with v="1" sort to
					// "A" and "NOT B", giving "A and NOT B"; three names give "A,B and C".
					if(nms.Count==1) return nms.First(); else {
						nms.Sort();
						return string.Join(",",nms.Take(nms.Count-1).ToArray())+" and "+nms.Last();
					}
				} else {
					// For any other key only the first matching entry's v is returned.
					var wh = used.First();
					var wp = wh.Parent;
					return wp==null?null:wp.Attributes((XName)"v").Select(v=>v.Value).FirstOrDefault();
				}
			}
			set {
				// Writing the value the getter already returns does nothing and raises no
				// notification.
				if(string.Equals(this[key],value)) return;
				var forms = key.StartsWith("forms:using/");
				if(forms){
					if(!string.IsNullOrEmpty(value))
					{
						// A non-digit form value changes no XML; it only schedules a change
						// notification on a background job.
						if(!value.All(c=>char.IsDigit(c))) { TrackedJob.SchedBackground(base.raiseall); return; }
						// The digits become the key's segment, so setting "5" stores
						// q="forms:using/5" with v="5", which the getter then reports as "5".
						key = "forms:using/"+value;
					}
				}
				var used = wraps.Elements((XName)"when").Attributes((XName)"q").Where(q=>commonheaders.cmp.Equals(q.Value,key)).ToList();
				if(!used.Any()){
					// Clearing a key that has no entries is a no-op.
					if(string.IsNullOrEmpty(value)) return;
					//no headers are being used, and the request is to modify
					wraps.Add(new XElement((XName)"when", new XAttribute((XName)"q",key), new XAttribute((XName)"v",value)));
					base.raiseall();
				}else{
					//isolate all "when"s containing q we're looking for
					if(string.IsNullOrEmpty(value)){
						//delete the q
						var detach = used.Select(p=>p.Parent).Where(p=>p.Parent!=null).ToList();
						// Removes the whole "when" element of every match; for a form key that is
						// every form entry.
						detach.Remove();
						base.raiseall();
					} else if(forms){
						// Form keys are replaced, not updated: all existing form entries go and
						// one new entry is added.
						var detach = used.Select(p=>p.Parent).Where(p=>p.Parent!=null).ToList();
						detach.Remove();
						wraps.Add(new XElement((XName)"when", new XAttribute((XName)"q",key), new XAttribute((XName)"v",value)));
						base.raiseall();
					} else {
						//set the first one 
						var wh = used.Select(p=>p.Parent).FirstOrDefault();
						if(wh==null) return;
						wh.SetAttributeValue((XName)"v",value);
						base.raiseall();
					}
				}
			}
		}
	}

	/// <summary>
	/// Maps profile setting paths to their labels, read once from the provider.
	/// </summary>
	public class ProfileLabels : NameValueCollection
	{
		public ProfileLabels(CTDataProviderBase cx)
		{
			if(cx==null) return;
			var timeout = TimeSpan.FromSeconds(2);
			// Reads slots 0 to 6 and skips any slot whose path or label is blank, each read having
			// a two-second timeout.
			for(int k=0; k<7; k++) {
				var pref = "profile:setting["+k+"]";
				var flds = new SyncEval<string>(h=>cx.GetValueOf(h,pref+"-path") as string) { AllowDefault=false }.Provide(timeout);
				if(string.IsNullOrWhiteSpace(flds)) continue;
				var label = new SyncEval<string>(h=>cx.GetValueOf(h,pref+"-label") as string) { AllowDefault=false }.Provide(timeout);
				if(string.IsNullOrWhiteSpace(label)) continue;
				base.Add(flds, label);
			}
		}
		/// <summary>
		/// Returns null without a provider or container; otherwise one instance is shared per
		/// container under "MapProfileLabels".
		/// </summary>
		public static ProfileLabels From(CTDataProviderBase b){
			var con = b==null?null:b.MyContainer; if(con==null) return null;
			return IDataContainerHelper.GetOrCreate(con,"MapProfileLabels", ()=>{ return new ProfileLabels(b); });
		}
	}

	/// <summary>
	/// Convert and ConvertBack are not always invertable.
	/// </summary>
	public class FactorConverter: PropertyNotifier, System.Windows.Data.IValueConverter
	{
		public string f {get;private set;}
		public int dnaid{get;private set;} //0 indicates not a prompt question (default based on N)
		public bool IsOutcome{get;private set;} = false;
		CTDataProviderBase cx;
		/// <summary>
		/// Each pull property computes its value through a generate function and calls its
		/// MainThreadNotify callback, which raises the matching property name.
		/// </summary>
		PullProperty<ScopedListDef> pull_sld = new PullProperty<ScopedListDef>();
		    void CheckSLD(){ _Raise("SLD"); }
		public ScopedListDef SLD { get { return pull_sld.Get(); } }
		PullProperty<FocusCollection.FocusSetting> pull_fset = new PullProperty<FocusCollection.FocusSetting>();
		    void CheckFset(){ _Raise("FSET"); }
		public FocusCollection.FocusSetting FSET { get { return pull_fset.Get(); } }
		PullProperty<ISymbol> pull_sym = new PullProperty<ISymbol>();
		    void CheckSym(){ _Raise("SYM"); }
		public ISymbol SYM { get { return pull_sym.Get(); } }
		PullProperty<string> pull_title = new PullProperty<string>();
		    void CheckTitle(){ _Raise("Title"); }
		public string Title { get { return pull_title.Get(); } }
		PullProperty<string> pull_itemstream = new PullProperty<string>();

		public FactorConverter(string field, CTDataProviderBase c, bool asOutcome=false){
			f=field??string.Empty;
			cx = c;
			var pts = f.Split('/');
			var nps = pts.Last();
			// The last path segment "N" plus digits sets dnaid, so "a/b/N12" gives 12; "N" alone
			// or "N1x" leaves it 0.
			if(nps.Length>1 && nps.StartsWith("N") && nps.Skip(1).All(char.IsDigit)){
				dnaid = System.Convert.ToInt32(nps.Substring(1));
			}
			IsOutcome=asOutcome;
			Pulls();
		}
		public FactorConverter(){ Pulls(); }
		/// <summary>
		/// Wires the generate functions; both constructors call it so the pulls work even when f is
		/// null.
		/// </summary>
		void Pulls(){
			pull_fset.generate = m=>{
				if(f==null||cx==null) return null;
				var fs = cx.GetValueOf(MarkDirty.GetHandle(m),"focus:Settings") as FocusCollection.FocusCollection;
				if(fs==null) return null;
				return fs.Where(fa=>fa.Path==f).FirstOrDefault();
			};
			pull_fset.MainThreadNotify = CheckFset;
			// The item stream comes first from the prompt choice stream, then from the symbol, but
			// is null when a list definition or focus setting exists.
			pull_itemstream.generate = m=>{
				if(cx!=null && dnaid>0){
					var dnaf = cx.GetValueOf(MarkDirty.GetHandle(m),"dna:choice"+dnaid+".tostream") as string;
					if(!string.IsNullOrWhiteSpace(dnaf)) return dnaf;
				}
				if(pull_sld.Get(m)!=null || pull_fset.Get(m)!=null) return null; //supercedes
				var sym = pull_sym.Get(m);
				if(sym==null) return null;
				if(sym.EntryType=='M' && !string.IsNullOrWhiteSpace(sym.ItemStream)) return sym.ItemStream;
				if(sym.EntryType=='Y') return "2|||No|0|Yes|1";
				return null;
			};
			pull_itemstream.MainThreadNotify = ()=>{}; //just one consumer, nothing to raise
			pull_sld.generate = m=>{
				if(f==null || cx==null) return null;
				var dict = cx.GetValueOf(MarkDirty.GetHandle(m),"list:alldefs") as Dictionary<string,ScopedListDef>;
				if(dict==null) return null;
				ScopedListDef sld = null;
				if(dict.TryGetValue(f,out sld)) return sld;
				return null;
			};
			pull_sld.MainThreadNotify = CheckSLD;
			pull_sym.generate = m=>{
				if(f==null || cx==null) return null;
				return cx.SymbolFor(MarkDirty.GetHandle(m),f);
			};
			pull_sym.MainThreadNotify = CheckSym;
			// Title precedence: forms key, then prompt text, list DynamicName, profile label,
			// symbol SName, the init label, and finally the raw path.
			pull_title.generate = m=>{
				// Only the parameterless constructor leaves f null, giving "Outcome" for outcomes
				// and null otherwise.
				if(f==null) return IsOutcome?"Outcome":f;
				if(f.StartsWith("forms:using/")) return "Form in Use";
				if(cx==null) return f;
				if(dnaid>0){
					var dnaprompt = cx.GetValueOf(MarkDirty.GetHandle(m),"dna:prompt"+dnaid) as string;
					if(!string.IsNullOrEmpty(dnaprompt)) return dnaprompt;
				}
				var sld = pull_sld.Get(m);
				if(sld!=null && !string.IsNullOrEmpty(sld.DynamicName)) return sld.DynamicName;
				var pl = ProfileLabels.From(cx);
				if(pl!=null){
					var lab = pl[f];
					if(!string.IsNullOrWhiteSpace(lab)) return lab;
				}
				var sym = pull_sym.Get(m);
				if(sym!=null && !string.IsNullOrEmpty(sym.SName)) return sym.SName;
				if(IsOutcome && IsInit(f)) return "Include in Init";
				return f;
			};
			pull_title.MainThreadNotify = CheckTitle;
		}
		/// <summary>
		/// True for exactly two segments whose second is a GUID, such as "x/" followed by a GUID.
		/// </summary>
		static bool IsInit(string s){
			if(s==null) return false;
			var pts = s.Split('/');
			if(pts.Length!=2) return false;
			Guid g;
			if(!Guid.TryParse(pts[1],out g)) return false;
			return true;
		}
		IValueEditor inputter = null;
		/// <summary>
		/// Builds the editor once and caches it, trying item stream, list definition, focus
		/// setting, symbol type and then a plain text box.
		/// </summary>
		public async Task<IValueEditor> GetInputter(){
			if(inputter!=null) return inputter;
			var itms = await new SyncEvalPull<string>(pull_itemstream.Get).Get(TimeSpan.FromSeconds(2)); //may just be computed
			if(!string.IsNullOrWhiteSpace(itms)){
				// Outcome converters pass a null field to the editor; only the focus-setting
				// branch always passes f.
				inputter = new CBTabEnter(IsOutcome?null:f, null, null, itms);
				return inputter;
			}
			var sld = await new SyncEvalPull<ScopedListDef>(pull_sld.Get).Get(TimeSpan.FromSeconds(2));
			if(sld!=null){
				inputter = new CBTabEnter(IsOutcome?null:f, null, sld, null);//is list
				return inputter;
			}
			var fset = await new SyncEvalPull<FocusCollection.FocusSetting>(pull_fset.Get).Get(TimeSpan.FromSeconds(2));
			if(fset!=null){
				inputter = new CBTabEnter(f,fset,null,null);
				return inputter;
			}
			var sym = await new SyncEvalPull<ISymbol>(pull_sym.Get).Get(TimeSpan.FromSeconds(2));
			if(sym!=null){
				// Entry types '#', '$' and '%' get a decimal editor.
				if("#$%".Contains(sym.EntryType)){
					inputter = new DecimalTabEnter(IsOutcome?null:f, sym);
					return inputter;
				}
				if(sym.EntryType=='M' && !string.IsNullOrWhiteSpace(sym.ItemStream)){
					inputter = new CBTabEnter(IsOutcome?null:f, null, null, sym.ItemStream);
					return inputter;
				}
				if(sym.EntryType=='Y') {
					inputter = new CBTabEnter(IsOutcome?null:f, null, null, "2|||No|0|Yes|1");
					return inputter;
				}
			}
			// This init yes/no editor is not cached, so later calls build a new one.
			if(IsOutcome && IsInit(f)){
				return new CBTabEnter(null,null,null, "2|||No|0|Yes|1");
			}
			inputter = new TextBoxOnTabEnter(IsOutcome?null:f);
			return inputter;
		}
		/// <summary>
		/// Turns a stored value into display text; null, empty text or a null field pass through
		/// unchanged.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if(value==null) return value;
			string s = value.ToString();
			if(string.IsNullOrEmpty(s)) return value;
			if(f==null) return value; 
			var sld = SLD;
			if(sld!=null){
				var n = sld.Instances.Where(inst=>inst.Key==s).Select(k=>k.DisplayName).FirstOrDefault();
				if(!string.IsNullOrEmpty(n)) return n;
			}
			// Looks up the value's show text in the item stream, waiting up to one second.
			var itm = new SyncEvalPull<string>(pull_itemstream.Get).Provide(TimeSpan.FromSeconds(1));
			if(!string.IsNullOrWhiteSpace(itm)){
				var shv = CommonExtensions.Shova.GetSimple(itm);
				var mem = shv.FirstOrDefault(k=>k.DataValue == value?.ToString());
				if(mem!=null) return mem.ShowValue;
			}
			var sym = SYM;
			if(sym!=null){
				// Dates display like "Mar 5, 2021" style text via the "MMM d, yyyy" format; yes/no
				// symbols show "Yes" or "No".
				if(sym.isdate) return Policy.Cast.ToDate(value, true).ToString("MMM d, yyyy");
				if(sym.EntryType=='Y') return Policy.Cast.GetBoolean(value)?"Yes":"No";
				// The value text goes into the script as arg1, never into the script source.
				if(sym.EntryType=='P') return cx.ExecuteScript(null,"Return(NumericFormat(arg1,'(3) 3-4^'))",s);
				if(sym.EntryType=='#') return cx.ExecuteScript(null,"Return(NumericFormat(arg1, '3,3,3,3,3^'))",s);
				if(sym.EntryType=='$') return cx.ExecuteScript(null,"Return(NumericFormat(arg1, '$3,3,3,3,3^.2'))",s);
				if(sym.EntryType=='%') return cx.ExecuteScript(null,"Return(NumericFormat(arg1, '3^.5%'))",s);
			}
			if(IsOutcome && IsInit(f)){
				return Policy.Cast.GetBoolean(value)?"Yes":"No";
			}
			return value;
		}
		/// <summary>
		/// Maps display text back to stored form; item-stream text and '#', '$', '%' numbers are
		/// returned unchanged.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if(value==null) return value;
			string s = value.ToString();
			if(string.IsNullOrEmpty(s)) return value;
			if(f==null) return value; 
			var sld = SLD;
			if(sld!=null){
				var n = sld.Instances.Where(inst=>inst.DisplayName == s).Select(k=>k.Key).FirstOrDefault();
				if(!string.IsNullOrEmpty(n)) return n;
				// With a list definition, unknown display text is returned as is without trying
				// the symbol rules.
				return value;
			}
			var sym = SYM;
			if(sym!=null){
				if(sym.isdate){
					DateTime d;
					if(!DateTime.TryParse(s, out d)) return value;
					// Parsed dates are stored as "MMddyyyyHHmmss" text.
					return d.ToString("MMddyyyyHHmmss");
				}
				if(sym.EntryType=='Y') return Policy.Cast.GetBoolean(value)?"1":"0";
				// Phone values keep only their digits, so "(12) 34-5" becomes "12345".
				if(sym.EntryType=='P') return new string(s.Where(c=>char.IsDigit(c)).ToArray());
			}
			return value;
		}
	}
	/// <summary>
	/// String comparer under which all keys starting with prefix are equal; two nulls are equal,
	/// and null never equals a non-null string.
	/// </summary>
	public class commonheaders:IEqualityComparer<string>{
		public bool Equals (string x, string y)
		{
			if(x==null || y==null) return string.Equals(x,y);
			if(x.StartsWith(prefix) && y.StartsWith(prefix)) return true;
			return string.Equals(x,y);
		}

		/// <summary>
		/// Every prefixed key hashes to the prefix's hash, matching Equals so hashed lookups group
		/// them together.
		/// </summary>
		public int GetHashCode (string obj)
		{
			if(obj==null) return 0;
			if(obj.StartsWith(prefix)) return prefix.GetHashCode();
			return obj.GetHashCode();
		}
		public const string prefix = "forms:using/";
		public static commonheaders cmp = new commonheaders();
	}
}
