/*
 * Holds one data object's values as DatNode entries keyed by symbol text, inside an optional
 * containing DataCore (within). Reads go through _GetStep, which creates a missing node from the
 * symbol default, may redirect to a variation twin, and unwraps the value in Current. Writes go
 * through SetStep, which checks the flags, converts the value, enforces lock and manual-entry
 * rules, changes the node and writes audit records. Back references live under keys prefixed "*"
 * as list operands, maintained by AddReferredToBy and DropReferredToBy and read by
 * LoadBackRefData. Objects are built from <obj> XML elements by GetOrCreate, and BindXml and Pass3
 * keep the element's id in step with the serialized position. Most access to datnodes takes
 * betterlock on the dictionary, but SetValFast expects its caller to hold it.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.ComponentModel;
using System.IO;

using DictManager;
using CT;
using BriveRex;
using Policy;
using Deadlock;

using Source = Norbelor.ObjNode;
using ScriptManager = Norbelor.ScriptManager;
using static CT.Enhanced;
using BizDays;
using Newtonsoft.Json;

namespace Norbelor{
	public class ObjNode:CTDataProviderBase,ISameValue{
		/// <summary>
		/// Only two temporary objects can match. Both need the same number of nodes, and each key
		/// here must exist in the other with a non-null field value whose Look is generally equal.
		/// Nodes held as properties (pullf_value null) make the result false. With equal counts and
		/// every key found, the key sets are identical.
		/// </summary>
		public bool SameValue(object o){
			if(!IsTemporary)return false;
			ObjNode on=o as ObjNode;
			if(on==null)return false;
			if(!on.IsTemporary)return false;
			if(on.datnodes.Count!=datnodes.Count)return false;
			foreach(KeyValuePair<string,DatNode> kvp in datnodes){
			DatNode dn=kvp.Value;
			  if(dn==null)return false;
			  if(dn.pullf_value==null)return false;
			DatNode otherdn=null;
			  if((!on.datnodes.TryGetValue(kvp.Key,out otherdn))||(otherdn==null))return false;
			  if(otherdn.pullf_value==null)return false;
			  if(!GeneralCompare.GenerallyEqual(
			    dn.pullf_value.Look,otherdn.pullf_value.Look))return false;
			}
			return true;
		}

		public ObjNode()
		{
		}
		
		/// <summary>
		/// An object not yet placed in a DataCore counts as temporary; otherwise the container
		/// decides.
		/// </summary>
		public bool IsTemporary{
			get{
				if(within==null)return true;//no containing DataCore
				return within.IsTemporary;
			}
		}
		/// <summary>
		/// Caches the index found in within.inorder; only a non-negative index is cached, so a miss
		/// is searched again on the next read.
		/// </summary>
		private int? pos=null;
		public string refid=null;
		internal Tran _mytype=null;
		internal ObjCreation _createinfo=null;
		internal Dictionary<string,DatNode> datnodes=new Dictionary<string,DatNode>();
		public DataCore within=null;
		/// <summary>
		/// Created on first use by GetAnticipatedData or SetAnticipatedData.
		/// </summary>
		private Dictionary<string,Ticip> anticipations=null;//used for CIF anticipation
		private DateTime? alterdate=null;
		private DateTime? creationdate=null;
		
		public override CTDataProviderBase GetRoot(){
			if(within==null){
				return null;
			}
			return within.GetRoot();
		}

		/// <summary>
		/// Once cached, the index is returned without searching inorder again, even if the array
		/// later changes.
		/// </summary>
		public int position{get{
			if(pos!=null)return (int)pos;
			if(within==null)return -1;
			if(within.inorder==null)return -1;
			int t=Array.IndexOf(within.inorder,this);
			if(t>=0)pos=t;
			return t;
		}}
		
		public override ITran MyType{get{
			return _mytype;
		}}
		
		internal XElement boundto=null;
		/// <summary>
		/// Set-once: assignments after the first and null assignments are ignored. If the object is
		/// already bound to XML, the creation element goes in as the first child of the bound
		/// element.
		/// </summary>
		public ObjCreation createinfo{
			get{return _createinfo;}
			set{
				if((_createinfo!=null)||(value==null))return;
				_createinfo=value;
				if(boundto!=null){
					XElement x=_createinfo.Xml;
					if(x!=null)
						boundto.AddFirst(x);
				}
			}
		}
		
		/// <summary>
		/// Matches by reference, removes the first key holding d and clears its XML binding. It
		/// returns right after Remove, so the enumeration never continues over the changed
		/// dictionary.
		/// </summary>
		protected bool KillDatNode(DatNode d){
			using(new betterlock(datnodes)){
				foreach(KeyValuePair<string,DatNode> kvp in datnodes){
					if(kvp.Value==d){
						datnodes.Remove(kvp.Key);
						d.boundto.Clear();
						return true;
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Returns true only when an existing non-null node is found. When tocreate supplies a node
		/// it is stored and returned through retval, but the result is still false, so callers
		/// wanting the node read retval rather than the return value. When tocreate is SetVal,
		/// SetVal has already added the node and the indexer stores the same node again.
		/// </summary>
		public bool GetDatNode(string key,out DatNode retval,Func<DatNode> tocreate=null){
			retval=null;
			using(new betterlock(datnodes)){
				if(datnodes.TryGetValue(key,out retval)&&(retval!=null))
					return true;
				if(tocreate!=null){
					retval=tocreate();
					if(retval!=null)
						datnodes[key]=retval;
				}
			}
			return false;
		}
		
		//SetDirty calls Changed on whichever container this object belongs to
		public void Changed(object by){
			if(within==null) return;
			
			Tran mytype=MyType as Tran;
			if(mytype==null || IsTemporary) {
				within.Changed();//call parent's Changed handlers for normal data;
				return;          //     also for anticipated data
			}

			//if an enumOnCommit target is changed by the user, it should be processed
			//	as a new datanode assignment
			TranExtra tx=mytype.Extra();
			if(tx.enumOnCommit==null) {
				within.Changed();//Changed handlers for data containing no enumerated values
				return;
			}
			DatNode dnode=by as DatNode;
			SymbolInfo enumtarget=null;
			if(dnode!=null){
				enumtarget=dnode.i;
			}
			foreach(SymbolInfo s in tx.enumOnCommit){
				if(s==enumtarget) //	  unless it's the same as that which raised this event
					continue;
					
				string fkey=s.ToString();
				DatNode	d=null;
				Op dfltop=s.DfltDat;
				GetDatNode(fkey
					,out d
					,delegate{return SetVal(fkey,s,dfltop);}
					);
				d.human=true;
				dfltop=d.Enumerate();
				if(dfltop==null) {
					continue;
				}
				d.ChangeVal(dfltop);
			}
			
			within.Changed();
			
		}
		
		public bool IsReadOnly{get{
			if(within==null)return false;
			return within.IsReadOnly;
		}}
		
		//called from CTStandard.ComponentProvider
		//use Queryable.OrderBy(ObjNode) or Queryable.GroupBy(ObjNode)
		public override int Ordinal{get{
			if(within==null) return -1;
			return Array.IndexOf(within.inorder,this);
		}}
		
		//called from Xml serializers, named expressions system, etc,
		//	everywhere except comparison operations
		//returns a short form of the same string returned by ToString();
		public override object serialize(){
			if(within==null)
				return new Exception("Unable to serialize a reference to an orphan ObjNode");
			int offset=Array.IndexOf(within.inorder,this);
			if(offset==-1)
				return new UnSerializable();
			offset+=32;
			if(IsTemporary)
				return "TP"+offset.ToString("X");
			return "OB"+offset.ToString("X");
		}
		
		/// <summary>
		/// When serialize returns one of its failure objects rather than a string, the hash code
		/// stands in as the text.
		/// </summary>
		public override string ToString(){
			object o=serialize();
			if((o==null)
				||!(o is string))
				return Convert.ToString(GetHashCode());
			return o as string;
		}
		
		//this unsafe version relies on externals to lock the datnodes
		internal void SetValFast(string id,SymbolInfo sym,Op v){
			DatNode dn=null;
			if(v!=null)
				v.indeterminate=false;
			if(datnodes.TryGetValue(id,out dn))
				dn.ChangeVal(v,SetFlags.PreSerialize,null);
			else{
				dn=new DatNode(this,id);
				dn.i=sym;
				if(v==null)
					dn.pull_value=new PullProperty< Op >(sym.DfltDat);
				else
					dn.pullf_value=new PullField< Op >(v);
				datnodes.Add(id,dn);
			}
		}
		
		//all local uses of the indexer[] into DataNodes should use this method
		internal DatNode SetVal(string id,SymbolInfo sym,Op v){
			DatNode dn=null;
			if(v!=null)
				v.indeterminate=false;
			using(new betterlock(datnodes)){
				if(datnodes.TryGetValue(id,out dn)){
					if(v==null)
						v=sym.DfltDat;
					if(dn.vtype==DatNode.ValueType.Field)
					dn.pullf_value.Set(v);
					return dn;
				}
				dn=new DatNode(this,id);
				dn.i=sym;
				if(sym.defined)//intersecting symbols allow values to propagate up the chain
					dn.pull_value=new PullProperty< Op >(v??sym.DfltDat);
				else
					dn.pullf_value=new PullField< Op >(v??sym.DfltDat);
				datnodes.Add(id,dn);
				
				// A symbol with this description that is also its owner's lookingatyou symbol has
				// its node marked enforced.
				if(sym.desc=="'Looking At You'"){//#6509 - really just ignore setting this one on load
					if((sym.owner!=null)//it should be impossible to be null owner
						&&(sym.owner.Extra().lookingatyou==sym))
						dn.enforced=true;
				}
				return dn;
			}
		}
				
		//custom literals convert to string/decimal re-using digit characters only
		internal static object StripPunct(object o){
			if(o==null)return null;
			if((o is decimal)|(o is NumericOp))
				return o;
			string s=Policy.Cast.ToString(o);
			return new string(s.Where((c)=>char.IsDigit(c)).ToArray());
		}
		
		/// <summary>
		/// Leaves who unchanged unless the current synchronization context is a SyncWrap, whose
		/// Source replaces it.
		/// </summary>
		public static void CheckBizRule(ref string who){
			SyncWrap sw=SynchronizationContext.Current as SyncWrap;
			if(sw!=null) who=sw.Source;
		}
		
		private const SetFlags sfExplicit=SetFlags.Explicit;
		private const SetFlags sfLock=SetFlags.Lock;
		private const SetFlags sfUnlock=SetFlags.UnLock;
		private const SetFlags sfInvalidate=SetFlags.Invalidate;
		private const SetFlags sfDataHelper=SetFlags.ByDH;
		private const SetFlags sfUser=SetFlags.ByUser;
		private const SetFlags sfEnumCommit=SetFlags.ProhibitEnum;
		private const SetFlags sfProbe=SetFlags.__ProbeOnly;
		private const SetFlags sfRemove=SetFlags.Remove;
		/// <summary>
		/// Remove may not be combined with explicit,
		/// by-datahelper, by-user, probe or anticipate.
		/// </summary>
		private const SetFlags sfNotWithRemove=SetFlags.Explicit|SetFlags.ByDH|SetFlags.ByUser|SetFlags.__ProbeOnly|SetFlags.Anticipate;
		/// <summary>
		/// Explicit, lock, unlock or invalidate each need an existing data
		/// node even when the value is null.
		/// </summary>
		private const SetFlags sfNeedsValue=SetFlags.Explicit|SetFlags.Lock|SetFlags.UnLock|SetFlags.Invalidate;
		
		/// <summary>
		/// True when any bit of f is set, so a combined mask such as sfNotWithRemove tests for any
		/// one of its flags.
		/// </summary>
		private static bool Has(SetFlags sf,SetFlags f){
			return (sf&f)!=0;
		}
		
		/// <summary>
		/// Null or empty text is returned as is; otherwise the length followed by the unit.
		/// Example: "abcd" with " bytes" gives "4 bytes".
		/// </summary>
		private static string SizeNote(string s,string unit){
			if(string.IsNullOrEmpty(s))return s;
			return s.Length+unit;
		}
		
		/// <summary>
		/// Applies one assignment. Rejections are returned as Exception objects, or as a
		/// ProbeResult when probing, and success returns this. The only throw is a tag type
		/// mismatch outside a probe. The order is: validate symbol and flags, read the old value,
		/// find the node (never created here), then invalidate-only, convert, predict the change,
		/// check tag types, take the data-helper path or the normal path with lock handling, audit,
		/// lock, and finally remove.
		/// </summary>
		public override object SetStep(ISymbol f,object value,SetFlags sf){
			if(f==null)
				return new Exception("Invalid symbol");
			if(!f.CanEdit)
				return new Exception("Symbol cannot be assigned to: "+f);
			SymbolInfo sym=f as SymbolInfo;
			if(sym==null)
				return new Exception("Symbol info incomplete: "+f);
			if(Has(sf,sfEnumCommit)&&sym.enumerated)
				return new WarningException("Assignment to an enum-on-commit variable prohibited: "+sym);
			if(Has(sf,sfRemove)){
				if(value!=null)
					return new Exception("The remove flag may only be used when setting the value null.");
				if(Has(sf,sfNotWithRemove))
					return new Exception("You may not combine the remove flag with any of the flags (anticipate, by-datahelper, by-user, explicit, probe)");
			}
			bool probe=Has(sf,sfProbe);
			if(probe&&Has(sf,sfInvalidate))
				return new Exception("You may not combine invalidate and probe flags");
			// The current value is read before anything changes so that a user edit of a non-list
			// symbol inside a container can be audited with its old text.
			Op v=Resolver.OnGetData(null,this,sym);
			bool byuser=Has(sf,sfUser);
			string oldval=null;
			if(!f.islist&&byuser&&(v!=null)&&(within!=null))
				oldval=v.AsString();
			DatNode dn=null;
			string key=sym.ToString();
			// A null value with no flag that needs a node is a quiet no-op. Any other write to a
			// symbol with no node in this object is reported as a question not in context.
			if(!GetDatNode(key,out dn,null)){
				if((value==null)&&!Has(sf,sfNeedsValue))
					return this;
				return new CommonExtensions.QuestionNotInContext(sym,MyType,ToString());
			}
			// Invalidate marks the node dirty without changing its value; with Explicit, the
			// container is also notified.
			if(Has(sf,sfInvalidate)){
				if(dn.vtype==DatNode.ValueType.Field)
					dn.pullf_value.FakeSet();
				else if(dn.vtype==DatNode.ValueType.Property)
					((MarkDirty)dn.pull_value).SetDirty();
				if(Has(sf,sfExplicit)&&(within!=null))
					within.Changed();
				return this;
			}
			try{
				if(sym.islist)
					value=ConvertToList(value);
				else if((sym.EntryType=='P')||(sym.EntryType=='I'))
					value=StripPunct(value);
				v=Resolver.ToOperand(value,sym.typeofcompare,this);
				sym.Conform(v,false);
			}catch(Exception ex){
				return new Exception("Unable to assign '"+value+"' to "+sym+": "+ex.Message);
			}
			v.plicit=Has(sf,sfExplicit);
			// The predicted change decides tag checking, whether to act, and whether to audit.
			bool changes=dn.PredictChangeVal(v);
			// Each object in a changed tag list must have a type derived from the symbol's tag
			// type. The check is skipped only when the tag type has id 1 and is systematic. A
			// mismatch is returned while probing and thrown otherwise.
			if(changes&&sym.islist&&(sym.tags!=null)){
				Tran tagtype=sym.tags.tags;
				if((tagtype!=null)&&((tagtype.id!=1)||!tagtype.ext.Systematic)){
					ListOp lo=v as ListOp;
					if(lo!=null){
						foreach(CTDataProviderBase tagged in lo.DataList){
							if(tagged==null)
								continue;
							ITran taggedtype=tagged.MyType;
							if(taggedtype==null)
								continue;
							if(!taggedtype.DerivedFrom(tagtype)){
								Exception ex=new Exception("Object "+tagged+" cannot be tagged by "+sym+": Type "+taggedtype+" is not derived from "+tagtype);
								if(probe)
									return ex;
								throw ex;
							}
						}
					}
				}
			}
			// A lock or unlock request turns off the data-helper path, so it is handled by the
			// normal path below.
			bool byhelper=Has(sf,sfDataHelper);
			bool unlock=Has(sf,sfUnlock);
			bool lockit=Has(sf,sfLock);
			if(lockit|unlock)
				byhelper=false;
			// A data helper never overwrites manually entered or locked data, and it does not mark
			// the node as manual. After a change it audits as "preset" only in a stored,
			// non-variation container and for non-list symbols. XML symbols log sizes, and those
			// with extension "$$" log nothing.
			if(byhelper){
				if(!changes){
					if(probe)return new ProbeResult(this,false);
					return this;
				}
				if(dn.human)
					return new HumanScentException(sym+": dataHelper cannot overwrite data entered manually.");
				if(dn.islocked)
					return new Exception("Data is locked.");
				if(probe)
					return new ProbeResult(this,true);
				dn.ChangeVal(v,sf,null);
				if(!((within!=null)&&(within._variationsource==null)&&!within.IsTemporary)||f.islist)
					return this;
				if(f.isxml){
					if(f.Extension!="$$")
						within.LogAuditRecord("preset",SafeSerial,f.ToString(),SizeNote(oldval," bytes"),SizeNote(v.AsString()," bytes of xml"));
				}else
					within.LogAuditRecord("preset",SafeSerial,f.ToString(),oldval,v.AsString());
				return this;
			}
			// In a value clone, the first write to a node records it as a local exception. The
			// same symbol on the twin in the variation source is then invalidated asynchronously,
			// and after this _GetStep reads the local node instead of the twin.
			if((within!=null)&&(within.asclone==CloneType.value)){
				if(!dn.variationexception){
					dn.variationexception=true;
					ObjNode ganger=GetVariationTwin();
					if(ganger!=null)
						TrackedJob.RunAsync(delegate{ganger.SetStep(f,null,sfInvalidate);});
				}
			}
			// With no value change, a lone lock or unlock still acts if it flips the lock state;
			// both together cancel through the XOR. Example: lock on an unlocked node with the
			// same value acts, while lock on an already locked node returns at once.
			bool act=changes;
			if(!act&&(lockit^unlock))
				act=(lockit&&!dn.islocked)||(unlock&&dn.islocked);
			if(!act){
				if(probe)return new ProbeResult(this,false);
				return this;
			}
			// A locked node refuses writes unless this same call unlocks it, and the unlock is
			// cleared before the value is written.
			if(dn.islocked&&!unlock)
				return new Exception("Data is locked.");
			if(probe)
				return new ProbeResult(this,true);
			if(unlock)
				dn.islocked=false;
			// Marks the node as manually entered, which makes later data-helper writes fail.
			dn.human=true;
			if(changes){
				// A delta is only gathered for lists, so the audit can log one record per added or
				// removed item.
				DatNode.DeltaBoy delta=f.islist?new DatNode.DeltaBoy():null;
				dn.ChangeVal(v,sf,delta);
				if((within!=null)&&(within._variationsource==null)&&!within.IsTemporary){
					// User edits are logged with a null who. Otherwise "system" is used unless the
					// synchronization context supplies a source.
					string who="system";
					if(byuser)
						who=null;
					else if(byhelper)
						who="preset";
					else
						CheckBizRule(ref who);
					if(f.isxml){
						if(f.Extension!="$$")
							within.LogAuditRecord(who,SafeSerial,f.ToString(),SizeNote(oldval," bytes"),SizeNote(v.AsString()," bytes of xml"));
					}else if(f.islist){
						foreach(string change in delta.AddRemove())
							within.LogAuditRecord(who,SafeSerial,f.ToString(),null,change);
					}else{
						within.LogAuditRecord(who,SafeSerial,f.ToString(),oldval,v.AsString());
						// After a user edit of a plain value, the CIF update rule runs with the
						// new text before the lookup below.
						if(byuser){
							CIFManager.CIFUpdateRule(this,f.ToString(),v.AsString());
							// a customer key (a keytype's datum) the user changes fills its record from the CIF
							CIFManager.ExecuteLookup(v.AsString(),this,string.Empty,CIFUpdating.GetDownloadBindings(f.ToString()));
						}
					}
				}
			}
			// The lock is applied after writing, so a lock-and-set call stores its value first.
			if(lockit)
				dn.islocked=true;
			// When only the lock state changed, the container is still notified and the node is
			// marked dirty the same way as the invalidate path.
			if(!changes){
				if(within!=null)
					within.Changed();
				if(dn.vtype==DatNode.ValueType.Field)
					dn.pullf_value.FakeSet();
				else if(dn.vtype==DatNode.ValueType.Property)
					((MarkDirty)dn.pull_value).SetDirty();
			}
			// Remove drops the node. A removal is audited as "system-remove" only in a stored,
			// non-variation container and for non-list, non-XML symbols.
			if(Has(sf,sfRemove)){
				if(KillDatNode(dn)&&(within!=null)&&(within._variationsource==null)&&!within.IsTemporary&&!f.islist&&!f.isxml)
					within.LogAuditRecord("system-remove",SafeSerial,f.ToString(),v.AsString(),string.Empty);
			}
			return this;
		}
		
		public override IPathCreator PathCreator{get{
			return new DictManager.CreatePath.Path();
		}}
		
		/// <summary>
		/// The handle's Changed action, or FastChanged when that is null, is passed on as the
		/// change notification. This and the resolver members below dereference within without a
		/// check, so they need an object placed in a DataCore.
		/// </summary>
		public override ISymbol LookupSymbol(IHandle h,string s){
			Action a=null;
			if(h!=null){
				a=h.Changed??h.FastChanged;
			}

			return within.resolver.OnLookupQuestion(a, s);
		}

		// Determines if a CT profile is assignable to the current user.
		public override bool VerifyProfile(string s) {
			return within.resolver.VerifyProfile(s);
		}

		public override object MyResolver{get{
			return within.resolver;
		}}

		public override IScriptHandler Scripter { get {
				return new ScriptManager();
			}
		}
		
		public override IDataContainer MyContainer { get {
			return within.effectiveContainer;	
		}}
	
		//called from XmlNSManager.LookupTran()
		public override ITran LookupTran(string tran){
			return within.resolver.OnLookupTran(tran);
		}

		/// <summary>
		/// Arguments that are not Op are dropped; null arguments become an empty array.
		/// </summary>
		public override object SpecialData(string nm, IEnumerable enumargs, object cx, IHandle cb) {
			Handle h = cb as Handle;
			Op[] v=new Op[0];
			if(enumargs!=null)
				v=enumargs.OfType<Op>().ToArray();
			return within.DataCoreSpecialData(nm,v,cx,h);
		}
		
		/// <summary>
		/// The notification is first registered on container event lists chosen by type kind. For a
		/// final type that is "$$" → new DD objects, with no base types → underived objects,
		/// otherwise → new objects. For an abstract type it goes on new objects, plus new DD
		/// objects for "$$" and underived objects for id 1. The objects are then filtered by type
		/// and by c: 'c' closed, 'o' open, and 'b' or any other character unfiltered.
		/// </summary>
		public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif,ITran ts,char c){
		Tran t=ts as Tran;
			if(t==null) return ListExpr.Nothing();
			if(t.FinalDerivation){
				if(t.Extension=="$$")
					within.OnNewDDObjects.Add(notif);
				else if((t.derivedfrom==null)||(!t.derivedfrom.Any()))
					within.OnUnderivedObjects.Add(notif);
				else within.OnNewObjects.Add(notif);
			}else{
				within.OnNewObjects.Add(notif);//only triggered once on the base type
				//add the next base type in the case of a dictionary object
				if(t.Extension=="$$"){
					within.OnNewDDObjects.Add(notif);
					if(t.id==1)within.OnUnderivedObjects.Add(notif);
				}
			}
			
			// The filters run lazily over this copy of the container's order, not over inorder
			// itself.
			List< Source > o=within.CopyInOrder();
			DataCore.TypeFilter tf=new DataCore.TypeFilter(t);
			IEnumerable< Source > p=o.Where(tf.Satisfy);
			if(c!='b'){
				DataCheck dc=new DataCheck(notif);
				switch(c){
			case 'c':p=p.Where(dc.AreClosed);break;
			case 'o':p=p.Where(dc.AreOpen);break;
				}
			}
			return p.OfType<CTDataProviderBase>();
		
		}
		
		/// <summary>
		/// Finds the object with this object's serial in the variation source. Anything other than
		/// exactly one result, or any exception, gives null.
		/// </summary>
		private ObjNode GetVariationTwin(){
		var iw=within;if(iw==null)return null;
		var ivs=iw._variationsource;if(ivs==null)return null;
			try{
				CTDataProviderBase[] o=ivs.Deserialize(Serial);
				if((o==null)||(o.Length!=1))return null;
				return o[0] as ObjNode;
			}catch(Exception){}
			return null;//if this item no longer exists in the source (we're a clone)
		}
		
		public static CTDatRef ct7576=new CTDatRef("CT7576");
		/// <summary>
		/// For the symbol CT7576, objects back-referring through the symbol looked up as CT6936 are
		/// each followed through the symbol looked up as CT14403. Their results are united with the
		/// direct back references; if either lookup fails, only the direct list is returned.
		/// </summary>
		public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif,ISymbol symb){
			IEnumerable<CTDataProviderBase> o=LoadBackRefData(notif,symb);
			if(ct7576.Is(symb)){//#14403 - when a toplink/children element is... 
				ISymbol iextendself=LookupSymbol(null,"CT6936");
				ISymbol iextendimplied=LookupSymbol(null,"CT14403");
				if((iextendself!=null)&&(iextendimplied!=null)){
					IEnumerable<CTDataProviderBase> ff=LoadBackRefData(notif,iextendself);
					if(ff!=null) ff=ff.SelectMany((On) =>{
							IEnumerable dc=On.GetStep(new Handle(notif),iextendimplied) as IEnumerable;
							if(dc==null)return ListExpr.Nothing();return dc.OfType<CTDataProviderBase>();
						});
					if(ff!=null) return ff.Union(o);
				}
			}
			return o;
		}
		
		/*return  all the objects which have been linked to us via this symbol  */
		public IEnumerable<CTDataProviderBase> LoadBackRefData(IHandle notif,ISymbol symb){
			SymbolInfo si=symb as SymbolInfo;
			if(si==null)return ListExpr.Nothing();
			if(si.entrytype!='T')return ListExpr.Nothing();
			string key = "*" + symb;
			DatNode backreflist=null;
			GetDatNode(key,out backreflist,delegate{ return SetVal(key,si,new ListOp(TriState.Unknown));});
			ListOp lo=backreflist.pullf_value.Get(notif) as ListOp;
			if(lo==null)return ListExpr.Nothing();
			return lo.DataList;
		}
		
		public override object Context{get{
			return this;
		}}
		
		public override List<string> ErrorList{get{
			return (MyResolver as Resolver).GetDebugStrings();
		}}
		
		//called by Query.Target, Scan.Target, Script.PlatformInternal()
		public override string Target{get{
			ILookupTran platform = null;
			IDataContainer dc = MyContainer;
			if (dc != null) {
				platform = dc.GetPlatform(null) as ILookupTran;
				if (platform == null && dc.TargetRepository != null)
					platform = dc.TargetRepository.Get< ILookupTran >("Platform");
			}
			if(platform==null){
				platform=Repository.InProcess.Get< ILookupTran >("Platform");
				if(platform==null)return null;
			}
			return platform.Target;
		}}
		
		/// <summary>
		/// Null or empty handler lists are ignored, and the rest are also passed to the container.
		/// </summary>
		public override void RemoveHandlers(params Action[] handlers){
			if((handlers==null)||(handlers.Length<1))return;
			_RemoveHandlers(handlers);
			if(within!=null)
				within.RemoveHandlers(handlers);
		}
		
		internal void _RemoveHandlers(Action[] handlers){
		}
		
		/// <summary>
		/// With currentcompany the calendar uses getcompany; otherwise it uses a fixed company
		/// code.
		/// </summary>
		public override IBizCalendar BizCalendar(bool currentcompany){
			IBizCalendar ret;
			if(currentcompany)
				ret=new CompanyCalendar(getcompany);
			else
				ret=new CompanyCalendar((ignoreact)=>"00000020");
			if(ret==null) return base.BizCalendar(currentcompany);
			return ret;
		}

		//called from from within Script Handler (itself called from CIF.FireRule)
		protected override bool GetAnticipatedData(IHandle cb, string key, out object result){
			result=null;
			if(anticipations==null)anticipations=new Dictionary<string, Ticip>();
			Ticip tv=null;
			if(!anticipations.TryGetValue(key,out tv)){
				anticipations[key]=new Ticip(cb);
				return false;//first time called
			}
			tv.changed.Add(cb);
			result=tv.s;
			return tv.valid;
		}
		
		/// <summary>
		/// The Remove value invalidates an existing valid entry and fires its handlers; with no
		/// entry it does nothing. Other values are stored as text. When the entry is new, a
		/// matching node is marked dirty so it is evaluated again.
		/// </summary>
		protected override void SetAnticipatedData(string key, object val) {
		bool remove = Equals(val, Anticipation.Remove);
			if(anticipations==null){
				if(remove)
					return;
				anticipations=new Dictionary<string, Ticip>();
			}
			Ticip tv=null;
			bool b = false;
			if(!anticipations.TryGetValue(key,out tv)){
				if(remove)
					return;
				anticipations[key]=tv=new Ticip();
				b=true;
			}
			if(remove) {
				if(!tv.valid)
					return;
				tv.valid=false;
				tv.changed.Fire();
				return;
			}
			tv.valid=true;
			tv.s=val==null?null:val.ToString();
			DatNode dn;
			if (b && datnodes.TryGetValue(key, out dn)) {
				if(dn.vtype==DatNode.ValueType.Field)
					dn.pullf_value.FakeSet();
				else if(dn.vtype==DatNode.ValueType.Property)
					((MarkDirty)dn.pull_value).SetDirty();
			}
		}
				
		/// <summary>
		/// For editable symbols the default is passed in, which makes SetVal clear its
		/// indeterminate flag; otherwise SetVal falls back to the same default without touching it.
		/// </summary>
		protected override object _GetStep(IHandle n, ISymbol s){
		SymbolInfo sym=s as SymbolInfo;
			if(sym==null)
				return new Exception("Unable to interpret as SymbolInfo: "+s);
			string key=sym.ToString();
			DatNode dn=null;
			Op uv=null;
			if(sym.editable)
				uv=sym.DfltDat;
			GetDatNode(key,out dn
				,delegate{return SetVal(key,sym,uv);});
			// A value clone reads editable non-list symbols from its twin until this object has
			// written them locally.
			if((!dn.variationexception)&&(within!=null)&&(within.asclone==CloneType.value)&&sym.editable&&!sym.islist) {
				ObjNode twin=GetVariationTwin();
				if(twin!=null)
					return twin._GetStep(n,s);
			}
			return Current(n,dn);		
		}
		
		/// <summary>
		/// Reports the node's lock and manual-entry state to the handle first. It throws for nodes
		/// not fully initialized or holding no operand, and marks the handle indeterminate when the
		/// operand is.
		/// </summary>
		protected object Current(IHandle n,DatNode dn){
			if(n!=null){
				n.Locked=dn.islocked;
				n.Scented=dn.human;
			}
			if((dn.vtype==DatNode.ValueType.Uninit)||(dn.vtype==DatNode.ValueType.FirstPassList))
				throw new Exception("Accessing a data node before it is fully initialized.");
			Op o=dn.vtype==DatNode.ValueType.Field?dn.pullf_value.Get(n)
				:dn.pull_value.Get(n);
			if(o==null)
				throw new Exception("Operand not available in initialized data node");
			if(n!=null)
			if(o.indeterminate)
				n.Indeterminate=true;
			return Resolver.BestReturnType(o);
		}
		

		
		public override IListExpr ExtendedStep(string instr,out string outstr){
			return ListExpr.ParseDataPathExtensions(this,instr,out outstr);
		}
		

		/// <summary>
		/// A missing node is created with by already placed in its list and the call returns true.
		/// For an existing node, the result comes from adding by to the stored list, and it is
		/// false when the stored value is not a list.
		/// </summary>
		public override bool AddReferredToBy(CTDataProviderBase by,ISymbol via,OneShotEvent sig) {
			SymbolInfo svia = via as SymbolInfo;
			if(svia==null)return false;
			DatNode bl=null;
		string key="*"+via;
			if(GetDatNode(key
				,out bl
				,delegate{ListOp lop=new ListOp(TriState.Unknown);lop.SetStatic(by);return SetVal(key,svia,lop);}
				)){
			PullField<Op> pf = bl.pullf_value;
			if(pf==null) return false;
				return pf.ModifyStored(delegate(PullField<Op> self) {
					ListOp lo=self.Look as ListOp;if(lo==null)return false;
					return lo.AddData(by);
				});
			}
			return true;
		}
		/// <summary>
		/// False when no back-reference node exists for via; otherwise the result of dropping by
		/// from the stored list.
		/// </summary>
		public override bool DropReferredToBy(CTDataProviderBase by,ISymbol via,OneShotEvent sig) {
			DatNode bl=null;
		string key="*"+via;
			if(!GetDatNode(key,out bl,null))return false;
			PullField<Op> pf = bl.pullf_value;
			if(pf==null) return false;
			return pf.ModifyStored(delegate(PullField<Op> self) {
				ListOp lo=self.Look as ListOp;if(lo==null)return false;
				return lo.DropData(by);
			});
		}
		
		//returns the edges of a directed graph where we are specifically
		//doing the step NODE^symbol ^ "CT15624"  for all NODE
		public void CollectBackTaggers(Dictionary<string,HashSet<String>> into){
			List<DatNode> ldn;
			using(new betterlock(datnodes)){
				ldn=datnodes.Values.ToList();
			}//because of the size of the contents of this loop, I don't want to issue a lock on datnodes the entire time
			string mine=SafeSerial;
			foreach(DatNode dn in ldn){
				if(dn.vtype!=DatNode.ValueType.Field)continue;
				string keyit=dn.Key;
				if(keyit.StartsWith("*"))
					continue;//this is a backtagger node
				ListOp lo=dn.valop as ListOp;
				if(lo==null)
					continue;//not a tags attribute
				CTDataProviderBase[] al=lo.DataList;//des is a tags attribute - add its source to the graph
				foreach(CTDataProviderBase b in al){
					if(b==null)
						continue;
					string akey=
						  b.SafeSerial
						+"/*"+keyit;
					HashSet<string> peer=null;
					if(!into.TryGetValue(akey,out peer)){
						peer=new HashSet<String>();
						peer.Add(mine);
						into[akey]=peer;
					}else
						peer.Add(mine);
				}
			}
		}
		
		/// <summary>
		/// Sums four counters from each node's own report and shows one progress line per symbol.
		/// The progress task is not awaited. Cancellation is checked before and after each awaited
		/// report, and the partial sums are returned.
		/// </summary>
		public async Task<int[]> QualityReport(CT.OneShotEvent fire
				,Dictionary<string,HashSet<String>> backtaggers
				,Func<string,Task> SetProgress
				,Func<string,Task> SetResults
				,CancellationToken can
				){
		int[] ret=new int[4];
			if(can.IsCancellationRequested)return ret;
			List<DatNode> dn;
			using(new betterlock(datnodes)){
				dn=datnodes.Values.ToList();
			}//because of the size of the contents of this loop, I don't want to issue a lock on datnodes the entire time
		int di=0;
			foreach(DatNode d in dn){
				di++;
				string head=String.Format("Symbol {0} of {1}: {2}",di,dn.Count,d.i.ToString());
				var ign=SetProgress(head);
				if(can.IsCancellationRequested){break;}
				var pick=await d.QualityReport(fire,backtaggers,SetResults);
				if(can.IsCancellationRequested){break;}
				ret[0]+=pick[0];
				ret[1]+=pick[1];
				ret[2]+=pick[2];
				ret[3]+=pick[3];
			}
			return ret;
		}
		
		/// <summary>
		/// An object counts as closed when its "$$4" value parses as a non-zero integer. Example:
		/// "1" is closed, while "0" or unparsable text is open. Null objects are neither open nor
		/// closed.
		/// </summary>
		public class DataCheck{
			public IHandle notif;
			public DataCheck(IHandle n){notif=n;}
			public bool AreOpen(CTDataProviderBase b){
				if(b==null)return false;return !IsClosed(b);
			}
			public bool AreClosed(CTDataProviderBase b){
				if(b==null)return false;return IsClosed(b);
			}
			protected bool IsClosed(CTDataProviderBase b){
				string bok=Convert.ToString(b.GetValueOf(notif,"$$4"));int bah=0;
				if(!Int32.TryParse(bok,out bah)||(bah==0))return false;return true;
			}
		}
		
		public override object GetLastModifyDate(ISymbol s){
			if(alterdate!=null)return (DateTime)alterdate;
			return base.GetLastModifyDate(s);
		}
		
		/// <summary>
		/// Only a DateTime result is cached, so any other base result is asked for again on the
		/// next call.
		/// </summary>
		public override object GetCreationDate(ISymbol s){
			if(creationdate!=null)return (DateTime)creationdate;
		object o=base.GetCreationDate(s);
			creationdate=o as DateTime?;
			return o;
		}
		
		/// <summary>
		/// Only temporary objects accept these values. Systematic id 40 sets the type once from its
		/// string, and ids 2 and 7 set the modify and creation dates. Other systematic symbols,
		/// like all others, must be editable. The value is stored without locking only when its
		/// operand class matches the symbol's compare type; other compare types are ignored.
		/// </summary>
		public override void SetPseudoData(ISymbol ifo,object ob){
		Op	o = ob as Op;
		SymbolInfo s = ifo as SymbolInfo;
			if((o==null)||(s==null))return;
			if(!IsTemporary)return;//these cases can't fix a container value
			string key;
			if(s.ext.Systematic){//certain fields are different
				if(s.id==40){//this is the index primary key table row
					if(MyType!=null)return;//only gets the one time, type row, no changing it later
					StringOp o40=o as StringOp;
					if((o40==null)||string.IsNullOrEmpty(o40.str))return;
					_mytype=LookupTran(o40.str) as Tran;
					if(MyType==null)return;
					
				}else if(s.id==2){//this is the last modify date
					DateOp o2=o as DateOp;
					if(o2==null)return;
					alterdate=o2.dt;return;
					
				}else if(s.id==7){//this is the creation date
					DateOp o7=o as DateOp;
					if(o7==null)return;
					creationdate=o7.dt;return;
					
				}else if(!s.editable)//otherwise system fields are readonly
					return;
			}else if(!s.editable)//only editable we can set at any time
				return;
			key=s.ToString();
			if(s.typeofcompare==OperandType.Decimal){
				NumericOp o0=o as NumericOp;
				if(o0==null)return;
				s.Conform(o0);
				SetValFast(key,s,o0);
			}else if(s.typeofcompare==OperandType.Char){
				StringOp o1=o as StringOp;
				if((o1==null)||(o1.str==null))return;
				s.Conform(o1);
				SetValFast(key,s,o1);
			}else if(s.typeofcompare==OperandType.Date){
				DateOp o2=o as DateOp;
				if(o2==null)return;
				s.Conform(o2);
				SetValFast(key,s,o2);
			}else if(s.typeofcompare==OperandType.Xml){
				XmlOp o5=o as XmlOp;
				if(o5==null)return;
				s.Conform(o5);
				SetValFast(key,s,o5);
			}
		}
		
		private const TriState tsPseudoTags=TriState.CSense;
		
		/// <summary>
		/// Only temporary ObjNodes from the set are kept, and an empty result stores nothing. The
		/// list is stored under the symbol key when fwd is true and under the "*" back-reference
		/// key otherwise.
		/// </summary>
		public override void SetPseudoTags(ISymbol ifo,System.Collections.IEnumerable iset,bool fwd){
			if(!IsTemporary)return;//these cases can't fix a container value
			SymbolInfo si=ifo as SymbolInfo;
			if(si==null)return;//can't load tags on nothing
			if(si.typeofcompare!=OperandType.List)return;//just a check on our programming integrity, really
			if(!si.editable)return;
			if(iset==null)return;
			ObjNode[] bl=iset.OfType<ObjNode>().Where((ObjNode k)=> ((k!=null)&&k.IsTemporary)).ToArray();
			if(bl.Length<1)return;
			ListExpr.ObjectList ol=new ListExpr.ObjectList();
			for(int i=0;i<bl.Length;i++){
				ol.Add(bl[i]);//keeps a list of temporary datums to mate as types
			}
				
			ListOp lol=new ListOp(tsPseudoTags);
			lol.expr.type=ListExpr.NodeType.ObjectList;
			lol.expr.args=ol;
		string key=si.ToString();
			if(fwd)
				SetVal(key,si,lol);
			else
				SetVal("*"+key,si,lol);
			}
		
		/// <summary>
		/// Appends an &lt;obj&gt; element after the last existing one, or as the first child when
		/// there is none. The annotation lets GetOrCreate find this object again from the element.
		/// </summary>
		internal void BindXml(XElement top){
			if(top==null)return;
			if(boundto!=null)return;
			boundto=new XElement("obj",new XAttribute("id",this.serialize()));
			XElement last=top.Elements("obj").LastOrDefault();
			if(last==null)
				top.AddFirst(boundto);
			else
				last.AddAfterSelf(boundto);
			boundto=top.Elements("obj").Last();
			boundto.AddAnnotation(this);
		}
		
		/// <summary>
		/// Rewrites the id when the current serial differs from the one written at binding, for
		/// example after the object's position changed.
		/// </summary>
		internal void Pass3(){//this pass runs immediately before the object is written
			if(boundto==null)return;//to the database as part of streaming the XML results
			string bqlid=boundto.Attributes("id").Select((id)=>id.Value).FirstOrDefault();
			string sid=SafeSerial;
			if(!string.Equals(sid,bqlid))
				boundto.SetAttributeValue("id",sid);
		}
		
		/// <summary>
		/// The element must carry a non-empty id and a DD40 that resolves to a final type, and may
		/// have at most one &lt;obj.created&gt;; each failure throws. Nodes are made from every
		/// attribute except id, DD40 included, and from child elements named obj.* other than
		/// obj.created. A duplicate fullkey makes ToDictionary throw. Without such data, datnodes
		/// stays the empty dictionary from its initializer.
		/// </summary>
		private ObjNode(XElement x,DataCore dc){
			within=dc;
			if(x==null)return;
			boundto=x;x.RemoveAnnotations(typeof(ObjNode));x.AddAnnotation(this);
			XAttribute xa=x.Attribute("id");
			if((xa==null)||string.IsNullOrEmpty(xa.Value))
				throw new Exception("<obj> element has missing/empty required attribute id");
			refid=xa.Value;
			xa=x.Attribute("DD40");
			if(xa==null)
				throw new Exception("<obj> element with id "+refid+" missing required attribute DD40");
			string o40=xa.Value;
			if(string.IsNullOrEmpty(o40))
				throw new Exception("<obj> element with id "+refid+" has empty DD40 attribute");
			if((within!=null)&&(within.resolver!=null)){
				_mytype=within.resolver.OnLookupTran(o40);
			}
			if(_mytype==null){
				throw new Exception("Unknown object type: "+o40);
			}
			if(!_mytype.FinalDerivation){
				throw new Exception("Object type "+o40+" in <obj> with id "+refid+" is an abstract type.");
			}

			List<XElement> kx=x.Elements("obj.created").ToList();
			if(kx.Any()){
				if(kx.Count>1){
					throw new Exception("Only one <obj.created> node may appear below an <obj> element.");
				}
				_createinfo=ObjCreation.Create(kx.First());
			}
			XName xidname=XName.Get("id");
		XName xoc=XName.Get("obj.created");
			List<XAttribute> attrlist = (from XAttribute a in x.Attributes() where a.Name!=xidname select a).ToList();
			List<XElement> elemlist = (from XElement e in x.Elements()
				where (e.Name.LocalName.StartsWith("obj.")&&(e.Name!=xoc)) //only nodes ^obj|.obj.
				select e).ToList();
			//<obj.created> is a super structure used for delta exchange
			if((!attrlist.Any())&&(!elemlist.Any()))return;
		//only create the datnode table if we really need to, otherwise constructor is free
			datnodes = attrlist.OfType<XObject>().Union(elemlist.OfType<XObject>())
				.Select((xo) => new DatNode(xo, this))
				.ToDictionary((dn) => dn.fullkey);
		}
		
		/// <summary>
		/// An element already annotated returns its existing object, moved to the given container;
		/// otherwise a new one is built.
		/// </summary>
		public static Source GetOrCreate(XElement x, DataCore dc){
			if(x==null)return null;
		var a=x.Annotation< Source >();
			if(a!=null){
				a.within=dc;
				return a;
			}
			return new Source(x,dc);
		}
	
		/// <summary>
		/// The setter fires changed only when the text actually differs. valid tells readers
		/// whether the stored text may be used.
		/// </summary>
		public class Ticip{
		private string __s;
		public string s{get{return __s;}set{
			if(!string.Equals(__s,value)){
				__s=value;
				changed.Fire();
			}
		}}
			public bool valid=false;//value returned with changed:
			public OneShotEvent changed=new OneShotEvent();
			public Ticip(IHandle h){changed.Add(h);}
			public Ticip(){}
		}
	}
}
