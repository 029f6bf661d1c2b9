using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using static CT.XmlChanges;
using TorraVio;
using System.Threading.Tasks;
using System;
using static CTData.DataInit;
using Deadlock;


namespace BriveRex
{
	public partial class IssuesManager : CT.PropertyNotifier, TroubleCodeProvider, IPullPropertySource, IWeakTarget
	{
		/// <summary>
		/// Set once through MyContainer; until then every compute function that reads it returns
		/// null, and All returns an empty list.
		/// </summary>
		IDataContainer mycontainer = null;

		public IssuesManager()
		{
			// Pulls must run first: RefreshProvider reads pull_provider, which has no generate
			// function until Pulls assigns one.
			Pulls();
			RefreshProvider();
		}

		/// <summary>
		/// Gives each pull its compute function and a main-thread callback; only pull_allissues
		/// gets a callback that does something, raising AllIssues. pullf_scopedissues gets a
		/// callback but no generator.
		/// </summary>
		void Pulls()
		{
			pullf_scopedissues.MainThreadNotify = MarkDirty.DoNothing;
			pull_allissues.generate = compute_allissues;
			pull_allissues.MainThreadNotify = CheckAllIssues;
			pull_archivedby.generate = compute_archivedby;
			pull_archivedby.MainThreadNotify = MarkDirty.DoNothing;
			pull_ghosts.generate = compute_ghosts;
			pull_ghosts.MainThreadNotify = MarkDirty.DoNothing;
			pull_notifiers.generate = compute_notifiers;
			pull_notifiers.MainThreadNotify = MarkDirty.DoNothing;
			pull_provider.generate = compute_provider;
			pull_provider.MainThreadNotify = MarkDirty.DoNothing;
			pull_rawissues.generate = compute_rawissues;
			pull_rawissues.MainThreadNotify = MarkDirty.DoNothing;
			pull_scopedissues.generate = compute_scopedissues;
			pull_scopedissues.MainThreadNotify = MarkDirty.DoNothing;
			pull_top.generate = compute_top;
			pull_top.MainThreadNotify = MarkDirty.DoNothing;
			pull_topdefiners.generate = compute_topdefiners;
			pull_topdefiners.MainThreadNotify = MarkDirty.DoNothing;
		}

		public IDataContainer MyContainer
		{
			get{ return mycontainer; }
			set
			{
				// Accepts only the first non-null, writable container; later assignments, null and
				// read-only containers are ignored.
				if( mycontainer != null || mycontainer == value ) return;
				if( value.IsReadOnly ) return;
				mycontainer = value;
				pull_provider.SetDirty(); // first read in the constructor, before there was a container

				// Registers this manager on the container under two association keys, so it can be
				// looked up under either name.
				mycontainer.SetAssoc<IssuesManager>("IssuesManager",this);
				mycontainer.SetAssoc<IssuesManager>("TroubleSource",this);
			}
		}
		
		/// <summary>
		/// Returns null for null input and for any element not named "issue". The lock on the
		/// element makes the annotation check and the construction run one thread at a time per
		/// element; an Issue already annotated on the element is returned as is.
		/// </summary>
		public Issue GetOrCreateIssue( XElement x )
		{
			if(x == null) return null;
			if(x.Name != "issue") return null;
			lock(x)
			{
				Issue f = x.Annotation<Issue>();
				if(f != null) return f;
				return new Issue(this,x);
			}
		}
		
		public PullListProperty<XElement> pull_notifiers = new PullListProperty<XElement>();
		public IEnumerable<XElement> compute_notifiers( IMarkDirty m )
		{
			// Issues with a null or empty notify value are skipped. An issue with UUID U and
			// notify "ops" yields <more source="issue:U">ops</more>.
			List<Issue> forNotify = pull_allissues.Get(m)
				.Where(n => !string.IsNullOrEmpty(n.pull_notify.Get(m)))
				.ToList();
			return forNotify.Select(iss => new XElement("more",new XAttribute("source","issue:" + iss.UUID),
					iss.pull_notify.Get(m))).ToList();
		}

		public object Pull( IMarkDirty m , string prop )
		{
			// Only "Notifiers" is answered; any other property name yields null.
			switch(prop)
			{
				case "Notifiers":
					return pull_notifiers.Get(m).ToList();
				default:
					return null;
			}
		}
		

		PullProperty<string> pull_provider = new PullProperty<string>();

		void RefreshProvider()
		{
			// Every callback on the handle calls RefreshProvider again, so each notification reads
			// the provider anew through a fresh handle; the value read is discarded.
			Handle h = new Handle(RefreshProvider,RefreshProvider) { FastChanged = RefreshProvider };
			string provider = pull_provider.Get(h);
		}

		string compute_provider( IMarkDirty m )
		{
			CTDataProviderBase mf = mycontainer?.MainFolder;
			if(mf == null) return null;
			// An empty company is passed through m.Indet, and its result is returned instead of
			// the empty string.
			string company = mf.getcompany(MarkDirty.GetAction(m));
			if(string.IsNullOrEmpty(company)) return m.Indet(company);
			return company;
		}

		internal PullProperty<XElement> pull_top = new PullProperty<XElement>();

		XElement compute_top( IMarkDirty m )
		{
			// Null when there is no container, or when the "issues" association is missing or is
			// not an XElement.
			return mycontainer?.GetAssoc(m,"issues") as XElement;
		}
		
		PullListProperty<XElement> pull_rawissues= new PullListProperty<XElement>();
		IEnumerable<XElement> compute_rawissues( IMarkDirty m )
		{
			XElement top = pull_top.Get(m);
			if(top == null) return null;
			// Registers top_changed as a weak listener on the top element before reading it.
			XmlChanges.EventManager.AddWeakListener(top,top_changed);
			lock(top)
			{
				// Collects every element named issue at any depth, not only direct children, and
				// copies them to a list while holding the lock on top.
				return top.Descendants("issue").ToList();
			}
		}
		
		public PullField<List<XElement>> pullf_scopedissues = new PullField<List<XElement>>();

		/// <summary>
		/// Reads the uuid attribute; yields null for a null element, a missing or blank attribute,
		/// or text that is not a valid Guid.
		/// </summary>
		Guid? From( XElement k )
		{
			string s = k?.Attribute("uuid")?.Value;
			if(string.IsNullOrWhiteSpace(s)) return null;
			Guid g;
			if(! Guid.TryParse(s,out g) ) return null;
			return g;
		}
		
		public PullListProperty<Issue> pull_scopedissues = new PullListProperty<Issue>();
		//Static on the provider... in the main folder.
		IEnumerable<Issue> compute_scopedissues( IMarkDirty m )
		{
			List<XElement> list = pullf_scopedissues.Get(m);
			if(list == null || !list.Any()) return null;
			CTDataProviderBase mf = mycontainer?.MainFolder;
			if(mf == null) return null;
			// Reuses the Issue objects from this property's previous result, keyed by UUID, so an
			// element whose uuid matches keeps its Issue and only reloads its XML.
			IEnumerable<Issue> current = pull_scopedissues.Current;
			List<Issue> curr = current == null ? new List<Issue>() : current.ToList();
			Dictionary<Guid,Issue> cd = curr.ToDictionary(s=>s.UUID);
			List<Issue> finals = new List<Issue>();
			foreach( XElement xi in list )
			{
				Guid? possible = From(xi);
				// Elements without a parsable, nonzero uuid are dropped.
				if(possible == null || possible.Value == Guid.Empty) continue;
				Issue i = null;
				if(! cd.TryGetValue( possible.Value, out i ) )
				{
					// A new issue is built over the element, with DBForced set to the main folder.
					// It is discarded without being added if it wraps nothing or reports
					// IsUseless.
					Issue newso = new Issue( this ) { Shared = xi ,  DBForced = mf };
					if(newso.Wrapped == null || newso.IsUseless)
					{
						continue;
					}
					else
						finals.Add(newso);
				}
				else
				{
					// An existing issue is reloaded from the element's text; if it is now useless,
					// it is flagged for release and left out. Previous issues whose uuid no longer
					// appears in the list are not carried over.
					i.SetNormalizedXml( xi.ToString() );
					if( i.IsUseless )
						i.MarkedToRelease = true;
					else
						finals.Add(i);
				}
			}
			return finals;
		}
		
		PullListProperty<Issue> pull_ghosts = new PullListProperty<Issue>();
		IEnumerable<Issue> compute_ghosts( IMarkDirty m )
		{
			// Builds synthetic "Input required" issues, one for each data location that an
			// applicable issue spec from the smart data covers.
			CTDataProviderBase db = mycontainer?.MainFolder;
			if(db == null) return null;
			Handle h = MarkDirty.GetHandle(m);
			
			//The "schemes" here are guids

			string ft = Policy.Cast.ToString(db.GetValueOf(h,"$$159"));
			bool byscheme = false;
			// byscheme is true only when the value read under that key is exactly
			// "SmartFolderType". In that case every spec whose scheme matches is kept; otherwise
			// only specs with allfolders survive.
			if(ft == "SmartFolderType") byscheme = true;
			
			
			List<CTData.DataInit.InitCase> cases = db.GetValueOf(h,"init:all") as List<CTData.DataInit.InitCase>;
			smartdata sd = smartdata.FindSmart(h,db);
			if(cases == null || ! cases.Any() || sd == null) return null;
			
			// Maps each scheme Guid to the paths of every init case that lists it among its
			// sources. Example: cases at paths "x" and "y" that both source scheme G give G →
			// ["x","y"]. A case with no sources adds nothing.
			Dictionary<Guid,List<string>> schemepaths = cases.SelectMany(t=>t.SafeSources(m).Select(f=>new { scheme = f , path = t.Path }) )
				.GroupBy( a => a.scheme )
				.ToDictionary( s=>s.Key, s => s.Select(a=>a.path).ToList() );
				
			List<IssueSpec> specs = sd.IssuesSpecified();
			if(! specs.Any()) return null;
			
			//Weed out any FSPs that aren't applicable to the cases schemes
			specs.RemoveAll(k=> ! schemepaths.ContainsKey(k.fromschematic) );
			if(! specs.Any()) return null;
			
			//If the folder is not a smartfolder, then focus on forked specs
			if(! byscheme)
				specs.RemoveAll(k=>!k.allfolders);
			if(! specs.Any()) return null;

			// Each distinct path is read only once, even when several specs share it.
			HashSet<string> paths = new HashSet<string>( specs.SelectMany( fs => schemepaths[fs.fromschematic] ) );				
			Handle h2 = MarkDirty.GetResponsiveHandle(m);
			Dictionary<string,CTDataProviderBase[]> pathvals = paths.ToDictionary( p=>p, p=>db.ConvertToList( db.GetValueOf( h2,p ) ) );
			// If any read left the responsive handle indeterminate, the whole result is null
			// rather than a partial list.
			if(h2.Indeterminate) return null;

			List<Issue> awesome = new List<Issue>();
			foreach( IssueSpec fsi in specs )
			{
				List<string> filt = null;
				if(! schemepaths.TryGetValue(fsi.fromschematic,out filt) ) continue;
				if(filt == null || ! filt.Any()) continue;
				
				List<CTDataProviderBase> filtvals = new List<CTDataProviderBase>();
				// Gathers the providers from all of this spec's paths; missing or null values are
				// skipped.
				foreach(string f in filt)
				{
					CTDataProviderBase[] val = null;
					if(! pathvals.TryGetValue(f,out val) || val == null) continue;
					filtvals.AddRange(val);
				}
				if(! filtvals.Any()) continue;
				
				if(fsi.prewhen != null && fsi.prewhen.Any())
				{
					// Locations that fail the spec's prewhen test are dropped; a spec with no
					// prewhen keeps them all.
					filtvals.RemoveAll(oc=> fsi.FailsPreWhen( h2, oc ) );
					if(! filtvals.Any()) continue;
				}
				
				// One issue per remaining location, with About set to the spec's nodepath and
				// serial and DBForced taken from the location. Example: if path x yields 2
				// providers and y yields 1, the spec gives three ghosts before prewhen.
				awesome.AddRange(filtvals.Select(oneloc => new Issue(this)
				{
					About = fsi.nodepath,
					Required = true,
					AllowPrint = false,
					AllowPrep = false,
					AllForms = true,
					BaseComment = "Input required.",
					Editor = "restricted",
					serial = oneloc.SafeSerial,
					DBForced = oneloc,
					Author = fsi.fromschematic + "@schematics.org",
				}));
			}
			return awesome;
		}
		
		
		public PullCollection<Issue> pull_allissues = new PullCollection<Issue>();
		IList<Issue> compute_allissues( IMarkDirty m )
		{
			// Raw tree issues come first, then scoped issues, then ghosts; nothing is deduplicated
			// across the three sources.
			List<Issue> rawiss = pull_rawissues.Get(m).Select( j => GetOrCreateIssue(j) ).ToList();
			var scoped = pull_scopedissues.Get(m);
			
			rawiss.AddRange( scoped );

			List<Issue> ghostissues = pull_ghosts.Get(m).ToList();
			rawiss.AddRange(ghostissues);

			return rawiss;
		}
		//Access to pull at a given moment. Updated automatically.
		public IList<Issue> AllIssues{ get{ return pull_allissues.collection; } }
		
		void CheckAllIssues()
		{
			// This is pull_allissues' main-thread callback, so listeners on AllIssues are told
			// when that pull notifies.
			_Raise("AllIssues");
		}

		public PullListProperty<Issue> pull_topdefiners = new PullListProperty<Issue>();
		//This is the list that goes into a document spot when the form is composed.
		IEnumerable<Issue> compute_topdefiners( IMarkDirty m )
		{
			List<Issue> toporiginal = pull_allissues.Get(m).ToList();
			// Returns null when there are no issues at all. Otherwise it drops issues marked for
			// release, archived issues and sub-issues, in that order.
			if( ! toporiginal.Any() ) return null;
			toporiginal.RemoveAll( t => t.pull_markedtorelease.Get(m) );
			toporiginal.RemoveAll( t => t.pull_archived.Get(m) );
			toporiginal.RemoveAll( t => t.pull_issub.Get(m) );

			return toporiginal;
		}
		public List<Issue> ComputeIssuesForPredicate( IMarkDirty m , Predicate<Issue> test )
		{
			// The predicate is tested only on top definers. Sub-issues of the matches are appended
			// afterwards by IncludeSubs and are never tested.
			List<Issue> top = pull_topdefiners.Get(m).ToList();
			if( ! top.Any() )
				return new List<Issue>();

			List<Issue> issues = top.Where(i=> test(i) ).ToList();
			IncludeSubs(m,issues);
			return issues;
		}
		public List<Issue> ComputeIssuesFor( IMarkDirty m , int formnumber )
		{
			if ( formnumber < 1 )
				return new List<Issue>();

			// Matches when any of the issue's form positions is on the form, whatever its page.
			Predicate<Issue> test = ish => ish.pull_fpos.Get(m).Any( fp => fp.f == formnumber );
			return ComputeIssuesForPredicate(m,test);
		}
		public List<Issue> ComputeIssuesFor( IMarkDirty m , int formnumber , int pagenumber )
		{
			if ( formnumber < 1 )
				return new List<Issue>();

			Predicate<Issue> test = ish => ish.pull_fpos.Get(m).Any( fp => fp.f == formnumber );
			// A pagenumber of zero or less keeps the whole-form test of the two-argument overload.
			if( pagenumber > 0 )
				test = ish => ish.pull_fpos.Get(m).Any( fp => fp.f == formnumber && fp.p == pagenumber );

			return ComputeIssuesForPredicate(m,test);
		}
		//If this is not null it is the date/time at which all property is viable
		public DateTime? ComputeViabilityDate( IMarkDirty m )
		{
			// Only issues flagged folderviable decide. None gives the current time; any whose
			// satisfied is false or unknown gives null; otherwise the current time.
			List<Issue> deciders = ComputeIssuesForPredicate( m , ish => ish.pull_folderviable.Get(m) ).ToList();
			if(! deciders.Any()) return DateTime.UtcNow;
			if(deciders.Any(ish=>!ish.pull_satisfied.Get(m).GetValueOrDefault())) return null;
			return DateTime.UtcNow;
		}
		//If not null it is the highest print step that has not been acheived in a folder-governning situation.
		public int? ComputeStopPrintStep( IMarkDirty m )
		{
			List<Issue> deciders = ComputeIssuesForPredicate( m , ish => ! ish.pull_satisfied.Get(m).GetValueOrDefault() ).ToList();
			if(! deciders.Any()) return null;
			//Select lower number
			int ans = deciders.Min( ip=> ip.pull_printstep.Get(m).GetValueOrDefault(100) ); //100 should not exceed this.
			if(ans == 100) return null;
			return ans;
		}
		public List<Issue> _GetFolderIssues( IMarkDirty m )
		{
			// Starts from all top definers plus their subs, removes group definers, then appends
			// archived issues from the full list.
			List<Issue> issues = ComputeIssuesForPredicate(m,iss=>true);
			//Eliminate definers
			issues.RemoveAll(i=>i.pull_groupdef.Get(m));
			
			//Add issues for this folder that come from the archive, if any
			issues.AddRange(pull_allissues.Get(m).Where(a=>a.pull_archived.Get(m)));
			
			// Reads satisfied and expected on each issue through a handle whose callbacks do
			// nothing, and discards the values. Indeterminate is cleared before each read, so one
			// read's state does not affect the next.
			Handle hl2 = new Handle(MarkDirty.DoNothing,MarkDirty.DoNothing) { FastChanged = MarkDirty.DoNothing };
			foreach(Issue i in issues) //indepth
			{
				hl2.Indeterminate = false;
				bool? falso = i.pull_satisfied.Get(hl2);
				hl2.Indeterminate = false;
				DateTime? dt = i.pull_expected.Get(hl2);
			}

			return issues;
		}
		
		
		
		internal PullProperty<Dictionary<string,List<Issue>>> pull_archivedby = new PullProperty<Dictionary<string,List<Issue>>>(  new Dictionary<string,List<Issue>>()  );
		Dictionary<string,List<Issue>> compute_archivedby( IMarkDirty m )
		{
			// Archived issues are grouped by their archive key; before the first computation the
			// pull holds an empty dictionary.
			return pull_allissues.Get(m).Where(i=>i.pull_archived.Get(m)).ToList().GroupBy(a=>a.pull_archivekey.Get(m))
				.ToDictionary(ig=>ig.Key, ig=>ig.ToList());
		}

		public async Task<Issue> CreateNewIssue( string s , string cmt , string serial )
		{
			// Both the about text and the comment must be non-empty.
			if(string.IsNullOrEmpty(s) || string.IsNullOrEmpty(cmt)) return null;
			
			// Waits up to two seconds for the top element; without one, no issue is created.
			XElement x = await new SyncEvalPull<XElement>(pull_top.Get).Get(TimeSpan.FromSeconds(2));
			if(x == null) return null;
			
			Issue n = new Issue(this) { About = s , BaseComment = cmt };
			
			// Serial stays unset when null or empty is given.
			if(! string.IsNullOrEmpty(serial)) n.serial = serial;
			Issue.AddIssueToTree(x,n);
			return n;
		}
		
		

		static bool TestIndet( IMarkDirty m , ref bool seen )
		{
			// Returns true only on the first call that finds m indeterminate; that call sets seen,
			// and every later call with the same flag returns false.
			if(m == null || seen) return false;
			if(m.Indeterminate)
			{
				seen = true;
				return true;
			}
			return false;
		}

		static string NormalizeOB21( string i )
		{
			// Null or blank becomes "OB21"; any other string is returned unchanged.
			if(string.IsNullOrWhiteSpace(i)) return "OB21";
			return i;
		}
		private string ImplyChannel( string s )
		{
			// Example: "ops" becomes "email!ops"; "sms!ops" is unchanged; null and empty are
			// returned as they are.
			if(string.IsNullOrEmpty(s)) return s;
			if(! s.Contains('!') )
				return "email!" + s;
			return s;
		}
		public foldertodo TodoJSON( IMarkDirty m , Guid g , string t )
		{
			bool indet = false;
			// This call only primes indet. If m is already indeterminate on entry, seen is set
			// here and no later step is tagged; otherwise only the first step after which m turns
			// indeterminate is tagged.
			TestIndet(m,ref indet);
			
			string provider = pull_provider.Get(m);
			
			foldertodo f = new foldertodo() { folder = g, target = t ,company = provider };
			if(TestIndet(m,ref indet)) f.indeterminate.Add("provider");
			
			
			List<Issue> issues = _GetFolderIssues(m);
			if(TestIndet(m,ref indet)) f.indeterminate.Add("issues");
			
			Dictionary<string,int> seenbefore = new Dictionary<string,int>();
			foreach(Issue i in issues) //First check for duplicates.
			{
				Guid name = i.pull_groupid.Get(m);
				
				if(name == Guid.Empty) continue;
				issuetodo stage = new issuetodo() { uuid = name };
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("uuid");
				stage.serial = NormalizeOB21(i.pull_serial.Get(m));
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("serial");
				
				//Consider uuid first, not serial.
				string test = stage.uuid.ToString() + stage.serial;
				int c = 0;
				// The key is uuid followed by serial. Example: with three issues sharing a key,
				// the first goes into issues, the second adds one issuekey to duplicated and sets
				// the count to 2, and the third only raises the count to 3.
				if( seenbefore.TryGetValue(test,out c) ) //duplicate; must be careful
				{
					if(c == 1) f.duplicated.Add(new issuekey(stage));
					seenbefore[test] = c + 1;
					continue;
				}
				seenbefore[test] = 1;
				
				f.issues.Add(stage);
				
				string notification = i.pull_notify.Get(m);
				// Example: "ops,?,sms!x" becomes ["email!ops","sms!x"]; empty entries and "?" are
				// dropped. A blank value leaves notify unset.
				if(! string.IsNullOrWhiteSpace(notification))
					stage.notify = notification.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries).Where( tc=>tc != "?" ).Select( ImplyChannel ).ToList();
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("notify");
				
				stage.noticed = i.pull_noticed.Get(m);
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("noticed");
				
				stage.description = i.pull_description.Get(m);
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("description");
				
				stage.comment = i.pull_fullcomment.Get(m);
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("comment");
				
				stage.satisfied = i.pull_satisfied.Get(m);
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("satisfied");
				
				stage.expected = i.pull_expected.Get(m);
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("expected");
				
				stage.due = i.pull_due.Get(m);
				if(TestIndet(m,ref indet)) stage.indeterminate.Add("due");
				
				Issue.todoinfo tdi = i.pull_docbased.Get(m);
				// type, doc and by are copied whenever doc-based info exists. The binding fields
				// are copied only when form and page are both present and ord is not blank.
				if(tdi != null)
				{
					stage.type = tdi.type;
					stage.doc = tdi.doc;
					stage.by = tdi.by;
					//Are they part of binding?
					if(tdi.form != null && tdi.page != null && ! string.IsNullOrWhiteSpace(tdi.ord))
					{
						stage.form = tdi.form;
						stage.page = tdi.page;
						stage.ordinal = tdi.ord;
					}
				}
				// The four doc-based fields come from one read, so they are tagged together.
				if(TestIndet(m,ref indet)) stage.indeterminate.AddRange( new string[] { "type" , "doc" , "by", "binding" } );
			}

			return f;
		}
		
		
		
		/// <summary>
		/// Does nothing for a null or empty list. Expands only one level: extra is built before
		/// AddRange, so subs of the appended subs are not added.
		/// </summary>
		public static void IncludeSubs( IMarkDirty m , List<Issue> list )
		{
			if(list == null) return;
			if(! list.Any()) return;
			List<Issue> extra = list.SelectMany(l=>l.pull_subs.Get(m).ToList()).ToList();
			list.AddRange(extra);
		}
		public static void FilterForContext( IMarkDirty m , List<Issue> tofilter , CTDataProviderBase b )
		{
			// A null context empties the list. Otherwise the list keeps issues whose serial equals
			// b.SafeSerial, plus null or empty serials when b is the main folder. Example: a
			// non-main b with serial "S2" keeps only "S2" issues.
			if(tofilter == null || ! tofilter.Any()) return;
			if(b == null)
			{
				tofilter.Clear();
				return;
			}
			
			List<string> allow = new List<string>();
			allow.Add(b.SafeSerial);
			if(b.IsMainFolder)
			{
				allow.Add(null);
				allow.Add("");
			}
			tofilter.RemoveAll(i=>! allow.Contains(i.pull_serial.Get(m)));
		}

		public TroubleCode GeneralInterrogate( IMarkDirty m )
		{
			// Looks only at issues flagged allforms, plus their subs, with no context filter.
			// Returns the highest trouble, or None when there are none.
			Predicate<Issue> test = ish => ish.pull_allforms.Get(m);
			List<Issue> iss = ComputeIssuesForPredicate(m,test);

			if(! iss.Any()) return TroubleCode.None;
			return iss.Max( i=> i.pull_trouble.Get(m) );
		}
		public bool StopAllPrint( IMarkDirty m )
		{
			TroubleCode tc = GeneralInterrogate(m);
			// Printing is stopped when the form-independent trouble is Fatal or above.
			return ( tc >= TroubleCode.Fatal );
		}
		
		/// <summary>
		/// Returns the larger of the general trouble and the worst form-bound issue left after
		/// context filtering. When no form-bound issue remains, the general trouble is returned as
		/// it is.
		/// </summary>
		public TroubleCode Interrogate( IMarkDirty m , CTDataProviderBase b , int formnumber )
		{
			if( b == null || formnumber < 1 )
				return TroubleCode.None;

			TroubleCode genTrouble = GeneralInterrogate(m);
			
			//Now get all that are form-bound
			List<Issue> formiss = ComputeIssuesFor(m,formnumber);
			if(! formiss.Any()) return genTrouble;
			
			FilterForContext(m,formiss,b);
			if(! formiss.Any()) return genTrouble;

			TroubleCode output = formiss.Max( i=> i.pull_trouble.Get(m) );
			return output > genTrouble ? output : genTrouble;
		}

		public TroubleCode Interrogate( IMarkDirty m , CTDataProviderBase b , int formnumber, int pagenumber )
		{
			// Unlike the form overload, this folds in no general trouble, and a pagenumber below 1
			// gives None instead of a whole-form answer. A formnumber below 1 yields an empty list
			// and so None.
			if ( pagenumber < 1 || b == null )
				return TroubleCode.None;

			//Now get all
			List<Issue> formiss = ComputeIssuesFor(m,formnumber,pagenumber);
			if(! formiss.Any()) return TroubleCode.None;
			
			FilterForContext(m,formiss,b);
			if(! formiss.Any()) return TroubleCode.None;

			return formiss.Max( i=> i.pull_trouble.Get(m) );
		}
		public List<Issue> ComputeIssuesFor( IMarkDirty m , CTDataProviderBase b , FormPageOrd fpo )
		{
			if(fpo == null || fpo.Empty || b == null)
				return new List<Issue>();
				
			// Form positions are compared with a comparer that ignores the index.
			Predicate<Issue> test = delegate(Issue ish)
			{
				IEnumerable<FormPageOrd> bla = ish.pull_fpos.Get(m);
				return bla.Contains( fpo , FormPageOrd.ICompareIgnIndex );
			};
			List<Issue> relatedissues = ComputeIssuesForPredicate(m,test);
			if(! relatedissues.Any()) return relatedissues;

			FilterForContext(m,relatedissues,b);
			return relatedissues;
		}
	
		public TroubleCode Interrogate( IMarkDirty m , CTDataProviderBase b , FormPageOrd key )
		{
			if(key == null || key.Empty || b == null)
				return TroubleCode.None;

			List<Issue> relatedissues = ComputeIssuesFor(m,b,key);
			if(! relatedissues.Any()) return TroubleCode.None;

			// The worst trouble among the matching, context-filtered issues, or None when there
			// are none.
			return relatedissues.Max( i=> i.pull_trouble.Get(m) );
		}
		
		public List<Issue> FromDocSpot( IMarkDirty m , IPullPropertySource mydocspot )
		{
			List<Issue> ans = new List<Issue>();
			FormPageOrd stdfpo;
			if(mydocspot == null) return ans;
			var um = this;
			if(um == null) return ans;
			
			stdfpo = mydocspot.Pull(m,"MainFPO") as FormPageOrd;
			//There are two possibilies here, one for the whole form, the other for a page of the form.
			List<Issue> related = null;
			// Without a usable MainFPO, issues match when their about equals the doc spot's
			// FullDataPath. With no path, the result is empty.
			if(stdfpo == null || stdfpo.Empty )
			{
				string pth = mydocspot.Pull(m,"FullDataPath") as string;
				if(string.IsNullOrEmpty(pth)) return ans;
				
				related = um.pull_topdefiners.Get(m).Where( i => i.pull_about.Get(m) == pth ).ToList();
			}
			else
				related = um.pull_topdefiners.Get(m).Where( i => i.pull_fpos.Get(m).Any( po => po.SameAsIgnIndex(stdfpo) ) ).ToList();
			
			IncludeSubs(m,related);
			// Group definers are removed after the subs are added, so definers brought in as subs
			// are dropped as well.
			related.RemoveAll(i=>i.pull_groupdef.Get(m));	//force out all group definers (They can safely be empty.)
			
			// Context filtering happens only when the doc spot supplies a Context. Without one
			// every match is kept, whereas FilterForContext given null would clear the list.
			CTDataProviderBase b = mydocspot.Pull(m,"Context") as CTDataProviderBase;
			if(b != null)
				FilterForContext(m,related,b);

			return related;
		}
		
		
		internal async Task<List<Issue>> All()
		{
			if(mycontainer == null) return new List<Issue>();
			// Polls up to 30 times, 500 ms apart (about 15 seconds), until two determinate reads
			// in a row return the same count, which may be zero. An indeterminate read resets the
			// count.
			int lastcount = -1;
			List<Issue> alliss = null;
			int times = 30;
			while(times > 0)
			{
				// A fresh handle each pass, so Indeterminate reflects only this read.
				Handle h = new Handle(MarkDirty.DoNothing) { Ready = MarkDirty.DoNothing};
				alliss = pull_allissues.Get(h);
				if(! h.Indeterminate)
				{
					int nowcount = alliss.Count;
					if(nowcount == lastcount)
					{
						break;
					}
					lastcount = nowcount;
				}
				else
				{
					lastcount = -1;
				}
				await Task.Delay(500);
				times--;
			}
			
			if(lastcount < 0)
			{
				// A run whose last read was indeterminate lands here.
				throw new Exception("Timeout building an issues list for the folder.");
			}
			// If all 30 passes end with counts still changing and the last read was determinate,
			// that list is returned without error.
			return alliss;
		}
		
		
		public async Task<List<Issue>> ConnectedToForm( int formnumber , int pg , string serial )
		{
			List<Issue> alliss = await All();
			// Uses the synchronous properties to drop released and archived issues. A pg above 0
			// also requires that page.
			alliss.RemoveAll( t => t.MarkedToReleaseSync || t.ArchivedSync );
			if(pg > 0)
				alliss.RemoveAll( t => ! t.FPOsSync.Any( k => k.f == formnumber && k.p == pg ) );
			else
				alliss.RemoveAll( t => ! t.FPOsSync.Any( k => k.f == formnumber ) );
			
			return alliss;
		}
		internal List<Issue> FindUnsatisfied( IHandle h , List<Issue> within )
		{
			if(within == null || ! within.Any()) return new List<Issue>();
			
			//Issues that need attention...
			List<Issue> me = within.Where( t => t.pull_needsmyattention.Get(h) ).ToList();
			
			//Exception is the conditional group definers
			List<Issue> condgroup = me.Where( c => c.AboutSync.StartsWith("issues:") && c.AboutAsFPOSync.f > 0 ).ToList();
			// Each conditional group definer pulls in every issue in within that is on its target
			// form and has the same serial, with null treated as empty; these issues need not need
			// attention themselves, and Union keeps each issue once. After that, issues that are
			// activated but not yet noticed are removed, including pulled-in ones.
			foreach( Issue simplegroup in condgroup )
			{
				int targf = simplegroup.AboutAsFPOSync.f;
				string loc = simplegroup.pull_serial.Get(h) ?? string.Empty;
				var passers = within.Where( c => c.FPOsSync.Any( j => j.f == targf ) && ( c.pull_serial.Get(h) ?? string.Empty ) == loc ).ToList();
				if(passers.Any())
					me = me.Union( passers ).ToList();
			}
			
			//Eliminate issues that are set to already go: this somewhat duplicates logic from smartdata
			me.RemoveAll(t=>t.pull_activated.Get(h) && ! t.pull_noticed.Get(h).HasValue);
			return me;
		}
		public async Task<List<Issue>> ConnectedToMe( )
		{
			List<Issue> alliss = await All();
			alliss.RemoveAll( t => t.MarkedToReleaseSync || t.ArchivedSync );
			// FindUnsatisfied runs through SyncEval, with a ten-second limit.
			alliss = await new SyncEval<List<Issue>,List<Issue>>( FindUnsatisfied, alliss ).Get(TimeSpan.FromSeconds(10));
			return alliss;
		}
		public static DNAIssueActivation FilterForInput( IHandle h , List<Issue> myiss )
		{
			DNAIssueActivation dniss = new DNAIssueActivation();
			// A null list gives an empty activation. Group definers are removed from the caller's
			// own list, not from a copy.
			if(myiss == null) return dniss;
			
			//ToReleases
			myiss.RemoveAll( t => t.pull_groupdef.Get(h) );
			if(! myiss.Any()) return dniss;
			
			// An issue can fall into more than one category below, for example both a custom
			// script and a condition, and then gets an entry under each key.
			OutputIssueClosure oic = new OutputIssueClosure(h);
			
			//Fpo aboutness
			List<Issue> fpoiss = myiss.Where(oic.Is).ToList();
			// Keyed by form position and serial. An unconditional issue makes the entry always; a
			// conditional one adds its uuid unless the entry is already always. Example: for two
			// issues on one position, one with a condition and one without, the entry ends as
			// always in either order.
			foreach(Issue i in fpoiss)
			{
				FormPageOrd fpo = i.pull_aboutasfpo.Get(h);
				if(fpo == null) continue;
				string serial = i.pull_serial.Get(h);
				DNAIssueResult diri = dniss.FindOrCreate(fpo,serial);
				if(diri == null) continue;
				if(! diri.always)
				{
					string s = i.pull_condition.Get(h);
					if(string.IsNullOrEmpty(s))
						diri.always = true;
					else
						diri.conditional.Add(i.pull_uuid.Get(h));
				}
			}

			//symbol aboutness
			List<Issue> symiss = myiss.Where(oic.IsSym).ToList();
			foreach(Issue i in symiss)
			{
				string nodepath = i.pull_about.Get(h);  //Get it from here cause definitely set symbol
				if(string.IsNullOrEmpty(nodepath)) continue;
				string serial = i.pull_serial.Get(h);
				// Keyed by the issue's node path string.
				DNAIssueResult diri = dniss.FindOrCreate(nodepath,serial);
				if(diri == null) continue;
				if(! diri.always)
				{
					string s = i.pull_condition.Get(h);
					if(string.IsNullOrEmpty(s))
						diri.always = true;
					else
						diri.conditional.Add(i.pull_uuid.Get(h));
				}
			}
			
			//Custom properties or scripts
			List<Issue> scriptiss = myiss.Where(oic.IsScript).ToList();
			foreach(Issue i in scriptiss)
			{
				string script = i.pull_custom.Get(h);
				
				if(string.IsNullOrWhiteSpace(script)) continue;
				// The "@" prefix makes the script text the key.
				script = "@" + script;
				string serial = i.pull_serial.Get(h);
				DNAIssueResult diri = dniss.FindOrCreate(script,serial);
				if(diri == null) continue;
				if(! diri.always)
				{
					string s = i.pull_condition.Get(h);
					if(string.IsNullOrWhiteSpace(s))
						diri.always = true;
					else
						diri.conditional.Add(i.pull_uuid.Get(h));
				}
			}

			//Conditionals
			List<Issue> condiss = myiss.Where(oic.IsCond).ToList();
			foreach(Issue i in condiss)
			{
				string condition = i.pull_condition.Get(h);
				if(string.IsNullOrWhiteSpace(condition)) continue;
				condition = "@" + condition;
				string serial = i.pull_serial.Get(h);
				DNAIssueResult diri = dniss.FindOrCreate(condition,serial);
				if(diri == null) continue;
				// The condition text itself becomes the key, so its entry is always active.
				diri.always = true;
			}

			//Pulse based: needsattach, issticky
			//These scripts always stand by themselves with no need to activate.
			List<Issue> pulseiss = myiss.Where(oic.IsOther).ToList();
			foreach(Issue i in pulseiss)
			{
				string serial = i.pull_serial.Get(h);
				// The issue object itself is the key.
				DNAIssueResult diri = dniss.FindOrCreate(i,serial); //importance: always
				if(diri == null) continue;
				if(! diri.always)
				{
					string s = i.pull_condition.Get(h);
					if(string.IsNullOrWhiteSpace(s))
						diri.always = true;
					else
						diri.conditional.Add(i.pull_uuid.Get(h));
				}
			}
			
			return dniss;
		}
		
		/// <summary>
		/// Category predicates for FilterForInput; each reads issue properties through the one
		/// handle given at construction.
		/// </summary>
		public class OutputIssueClosure
		{
			IHandle h;
			public OutputIssueClosure( IHandle hi )
			{
				h = hi;
			}
		
			/// <summary>
			/// True only when about starts with "output:" and testsabout is set.
			/// </summary>
			public bool Is( Issue i)
			{
				string nodepath = i.pull_about.Get(h) ?? string.Empty;
				if(! nodepath.StartsWith("output:") ) return false;
				if(! i.pull_testsabout.Get(h) ) return false;
				return true;
			}
			/// <summary>
			/// Excludes symbols that are forms, and issues whose about resolves to a form number
			/// above 0; both are handled by Is.
			/// </summary>
			public bool IsSym( Issue i )
			{
				ISymbol sym = i.pull_symbol.Get(h);
				if(sym == null) return false;
				if(sym.isform) return false; //because that would be caught by the fpo detection
				
				
				FormPageOrd fpo = i.pull_aboutasfpo.Get(h);
				if(fpo.f > 0) //uses fpo not issue attribute data
					return false;
				
				if(! i.pull_testsabout.Get(h) ) return false;
				return true;
			}
			public bool IsScript ( Issue i )
			{
				string script = i.pull_custom.Get(h);
				return ! string.IsNullOrWhiteSpace(script);
			}
			public bool IsCond( Issue i )
			{
				string cond = i.pull_condition.Get(h);
				return ! string.IsNullOrEmpty(cond);
			}
			//Pulse based: needsattach, issticky
			public bool IsOther( Issue i )
			{
				if(i.pull_needsattach.Get(h)) return true;
				if(i.pull_issticky.Get(h)) return true;
				return false;
			}
		}
		
		/// <summary>
		/// One activation entry for a key and serial: either always active, or active under a set
		/// of issue uuids.
		/// </summary>
		public class DNAIssueResult
		{
			public string serial;
			/// <summary>
			/// always is stored as conditional being null. Setting it true drops the set, setting
			/// it false from true starts an empty set, and setting the current value does nothing.
			/// </summary>
			public bool always
			{
				get{ return conditional == null; }
				set
				{
					if(value == always) return;
					if(value) conditional = null;
					else conditional = new HashSet<Guid>();
				}
			}
			public HashSet<Guid> conditional = new HashSet<Guid>();
			public const string AlwaysActive = "ALWAYS";
			public string ActivatorString
			{
				// "ALWAYS", or the conditional uuids joined with commas; an empty set gives an
				// empty string.
				get{ if(always) return AlwaysActive; else return string.Join(",",conditional.ToArray()); }
			}
			
			
			/// <summary>
			/// At most one annotation per type; a new value of the same type replaces the old one.
			/// </summary>
			Dictionary<Type,object> _annot = new Dictionary<Type,object>();
			public void Annotate<T>( T wid )
			{
				// Default values such as null or 0 are ignored, so they are never stored.
				if(object.Equals(wid,default(T))) return;
				_annot[typeof(T)] = wid;
			}
			public T GetAnnotation<T>()
			{
				object o;
				// A type with no annotation yields its default value.
				if(! _annot.TryGetValue(typeof(T),out o)) return default(T);
				return (T)o;
			}
			public bool HasAnnotations{ get{ return _annot.Any(); } }
		}
		
		//Key is a nodepath string, a FormPageOrd or an Issue
		public class DNAIssueActivation : Dictionary<object,List<DNAIssueResult>>
		{
			public DNAIssueResult FindOrCreate( FormPageOrd fpo , string serial )
			{
				return _FindOrCreate(fpo,serial);
			}
			//Used in "other" category only
			public DNAIssueResult FindOrCreate( Issue iss , string serial )
			{
				return _FindOrCreate(iss,serial);
			}
			public DNAIssueResult FindOrCreate( string path , string serial )
			{
				if(string.IsNullOrWhiteSpace(path)) return null;
				return _FindOrCreate(path,serial);
			}
			
			/// <summary>
			/// A null key yields null.
			/// </summary>
			DNAIssueResult _FindOrCreate( object key , string serial )
			{
				if(key == null) return null;
				List<DNAIssueResult> lschema = null;
				if(! TryGetValue(key,out lschema) )
				{
					this[key] = lschema = new List<DNAIssueResult>();
				}
				
				// Null or empty serials are stored as "OB21", so each key holds at most one result
				// per serial.
				if(string.IsNullOrEmpty(serial)) serial = "OB21";
				DNAIssueResult dres = lschema.FirstOrDefault( diri=> diri.serial == serial );
				if(dres == null)
				{
					dres = new DNAIssueResult() { serial = serial };
					lschema.Add(dres);
				}
				
				return dres;
			}

			//This is used for the activation descriptor (ASF)
			public Dictionary<string,DNAIssueActivation> SplitSerial()
			{
				// Throws if any entry is annotated. Otherwise it splits the map into one
				// activation per serial, each keeping the original keys.
				if(this.Values.SelectMany(t=>t).Any( j => j.HasAnnotations )) throw new Exception("Do not apply SplitSerial on a DNAIssueActivation that has already been annotated");
				Dictionary<string,DNAIssueActivation> pss = new Dictionary<string,DNAIssueActivation>();
				foreach(KeyValuePair<object,List<DNAIssueResult>> k in this)
				{
					foreach(DNAIssueResult res in k.Value)
					{
						DNAIssueActivation slot = null;
						if(! pss.TryGetValue(res.serial,out slot) )
						{
							pss[res.serial] = slot = new DNAIssueActivation();
						}
						// Example: key K with results for serials "A" and "OB21" lands in
						// pss["A"][K] and pss["OB21"][K]. always is carried over, and otherwise
						// each conditional uuid is copied.
						var dnais = slot._FindOrCreate( k.Key , res.serial );
						if(res.always) dnais.always = true;
						else
						{
							foreach(Guid zzz in res.conditional)
								dnais.conditional.Add(zzz);
						}
					}
				}
				return pss;
			}
			
		}
	}
}
