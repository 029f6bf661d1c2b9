/*
 * Handles the agent view's issue navigation, tempsave checks and attachment work, plus the
 * role-based company filter and a per-target lookup of the sponsoring company's state profiles. A
 * click on an issue is queued to a background job that tries to open the best form and page for
 * one of the issue's spots, and otherwise checks the user's rights and may prompt or push
 * generated DNA values. Attaching runs CreateAttachment once in test-only mode to check
 * preconditions, then uploads the chosen file asynchronously and stores the new GUID on the issue.
 * ExtractAttachment reads an attachment back from a local copy, fetching it first on a cache miss.
 * The code shares state through gtoo_inprocess, stateprofilekey and AttachmentSource.
 */
namespace MelneFen {
	#region -- using --

	using BankBoxPortal;
	using CommonExtensions;
	using CT;
	using CT.Net;
	using BriveRex;
	using MeldeTro;
	using BelroRel;
	using DoScript;
	using FormManager;
	using Microsoft.Win32;
	using Newtonsoft.Json.Linq;
	using Policy;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Runtime.ExceptionServices;
	using System.Runtime.Remoting.Contexts;
	using System.Runtime.Remoting.Messaging;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Xml.Linq;
	using System.Xml.Serialization;
	using xdict;
	using MessageBox = BriveRex.Message;

	#endregion
	public partial class AgentView:UserControl, INotifyPropertyChanged {
		/// <summary>
		/// An empty message is dropped when it may be ignored; otherwise it is replaced by a
		/// generic critical-error text. The message is added through TrackedJob.SchedAfter, so
		/// DisplayedMessages changes after the caller returns rather than during its call.
		/// </summary>
		private void QueueRetryMessage(string msg, bool allowignore, Action retryaction, Action ignoreaction) {
			if (string.IsNullOrEmpty(msg)) {
				if (allowignore) return;
				msg = "A critical error has occurred";
			}
			var dm = new DisplayedMessage { Message = msg, CanIgnore = allowignore, retryfunc = retryaction, ondismissed = ignoreaction };
			TrackedJob.SchedAfter(() => DisplayedMessages.Add(dm));
		}

		private void test_for_role_change(object obj, PropertyChangedEventArgs args) {
			// A null property name means that all properties changed, so the filter is recomputed
			// then as well as on a Role change.
			if (args.PropertyName == null || args.PropertyName=="Role") AdminFilter();
		}


		private void AdminFilter() {
			// Removing the handler before adding it keeps exactly one subscription, however often
			// this method runs, including when the handler itself calls it. Without the removal,
			// each call would add one more handler and the filter would be recomputed several
			// times per change.
			presenter.PropertyChanged -= test_for_role_change;
			presenter.PropertyChanged += test_for_role_change;
			var r = presenter.ActiveRoles;
			// The filter falls back to 0 when there are no active roles or no admin role;
			// otherwise it takes the filt of the first admin role.
			var j = 0;
			if (r != null) {
				var rch = r.FirstOrDefault(si => si.IsAdmin);
				if (rch != null) j = rch.filt;
			}
			Web2Connector.CompanyFilter = j;


		}

		private void HaveNewTarget() {
			var ax = new Handle(HaveNewTarget);
			// The handle built from this method is passed to the repository read of "Target".
			var tgt = Repository.InProcess.Get<string>(ax, "Target");
			string u = null;
			// An empty or missing target clears the icon; a target of "7", for example, gives the
			// resource path "images/melnefen7.png".
			if (!string.IsNullOrEmpty(tgt))
				u = CT.Values.StaticResource(null, "images/melnefen" + tgt + ".png");
			Within.IconPath = u;
			RefreshToolTips();
		}
		private void MonitorCompanySponsor() {
			var ax = MarkDirty.GetHandleForAction(MonitorCompanySponsor);
			var uuid = pull_sponsorid.Get(ax);
			var tgt = Repository.InProcess.Get<string>(ax, "Target");
			// If either the sponsor id or the target is missing, the cached key and the state list
			// are both cleared.
			bool a = string.IsNullOrEmpty(uuid), t = string.IsNullOrEmpty(tgt);
			if (a || t) {
				stateprofilekey = null;
				StatesWithProfiles = null;
			} else {
				// The key joins target and sponsor id, e.g. "A" and "u1" give "A:u1". An unchanged
				// pair returns early, so the service is not asked again for the same pair.
				var ky = tgt + ":" + uuid;
				if (string.Equals(stateprofilekey, ky)) return;
				// The key is stored before the request is sent, so a failed request for the same
				// pair is not repeated until the target or sponsor changes.
				stateprofilekey = ky;
				var clnt = new BriveRex.DataHClient();
				// The result is written to StatesWithProfiles through the main-thread hook, with
				// one retry. On an exception the list is cleared and the user is told.
				var scope = new AsyncScope<string>(str => StatesWithProfiles = str) {
						InMainThread= act=>TrackedJob.InMainThread(act),
						RetryCount=1,
						OnException=ex => {
							StatesWithProfiles = null;
							ErrorManager.DoMessageNotification("Error while verifying sponsoring company's profiles: " + ex.Message);
						}
					};
				 clnt.BeginGetStateusage(scope,tgt,uuid);
			}
		}

		private XElement SymbolsInInputTree(FormPageOrd fpo) {
			// Returns null when the page is not block-based, when no input tree is loaded, or when
			// the block or ord is missing.
			if (!fpo.BlockBased) return null;
			if (PolicyDictionary.InputPoints == null) return null;
			var blk = fpo.BlockName;
			var ord = fpo.OrdInBlock;
			if (string.IsNullOrEmpty(blk) || string.IsNullOrEmpty(ord)) return null;

			XElement blox = null;
			// A failed lookup leaves blox null, so both cases return null.
			if (!PolicyDictionary.InputPoints.blocks.TryGetValue(blk, out blox) || blox == null) return blox;
			
			var uars = new SearchAssist(blox);
			var di = 0;
			// The found index di is not used further.
			var there = uars.Find(ord, fpo.f, fpo.p, out di);

			if (there == null) return there;
			var ky = Repository.InProcess.Get<string>("Target");
			// The element is tagged with the target and the page spot, and with a DefinitionSource
			// label chosen by the prefix of the tree's source. Any other prefix leaves that
			// attribute unset.
			there.SetAttributeValue("key", ky + ":" + fpo);
			if (PolicyDictionary.InputPoints.Source != null) {
				if (PolicyDictionary.InputPoints.Source.StartsWith(@"C:/TEST/"))
					there.SetAttributeValue("DefinitionSource", "alpha");
				else if (PolicyDictionary.InputPoints.Source.StartsWith("http://melnefen.example/beta/"))
					there.SetAttributeValue("DefinitionSource", "beta");
			}
			return there;
		}

		#region -- HandleTempSaveImage --

		#region -- CheckForStopping --

		/// <summary>
		/// Turns only an exception whose message contains both phrases into a stop signal; a null
		/// exception or message, or any other text, gives null.
		/// </summary>
		private StopTempSaveException CheckForStopping(Exception orig) {
			string s = orig?.Message;
			if (s == null) return null;

			if (s.Contains("may not tempsave") && s.Contains("checked out to you")) {
				return new StopTempSaveException(orig);
			}
			return null;
		}
		#endregion

		private bool HandleTempSaveImage(Guid g, XElement x) {

			// Three preconditions throw a StopTempSaveException: a folder must be loaded, its GUID
			// must match g, and it must have a positive storage id. A null image simply returns
			// false.
			if (x == null) return false;

			var currentloaded = currentlyLoaded;
			if (currentloaded == null) {
				throw new StopTempSaveException(new Exception("This tempsave's folder is not the  currently-loaded one."));
			}
			if (currentloaded.UUIDAbs != g) {
				throw new StopTempSaveException(new Exception("This tempsave's folder has a different GUID than the currently loaded folder."));
			}
			if (!(currentloaded.IdSync > 0)) {
				throw new StopTempSaveException(new Exception("This tempsave's folder has not been assigned permanent storage."));
			}
			StopTempSaveException toss = null;
			try {
				return Web2Connector.CTWebClient.TempSave(x);
			} catch (Exception e) {
				// Every failure is logged, but the user is notified only when the failure is not a
				// stop condition. A stop condition is rethrown after logging and wraps the
				// original exception, while other failures return false.
				toss = CheckForStopping(e);
				ErrorManagement.WriteToLog("ERROR executing tempsave: \r\n");
				ErrorManagement.ReportException(e);
				if (toss == null) {
					ErrorManagement.DoMessageNotification("Temp Save Error: " + e.Message);
				}
			}
			if (toss != null) throw toss;
			return false;
		}
		#endregion
		#region -- IssuePopup --

		private void GeneralIssuePopup(object o) {

			// A data-bound control gets its own issue list anchored to itself. Otherwise an
			// IDocSpot gets the form-level popup, and any other object is ignored.
			var icd = o as IDataBound;
			if (icd != null) {
				var isc = new issuesofcontrol() { DataContext = icd };
				var hold = new ScrollViewer() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = isc };

				var fe = icd as FrameworkElement;
				ErrorManager.ShowFloater(hold, fe, ErrorManager.UseAlternate);
			} else {
				var ids = o as IDocSpot;
				if (ids != null) FormLevelIssuePopup(ids);
			}

		}

		private void FormLevelIssuePopup(IDocSpot ids) {
			var isc = new issuesofcontrol() { DataContext = ids };
			var hold = new ScrollViewer() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = isc };
			var fe = ids as FrameworkElement;
			ErrorManager.ShowFloater(hold, fe, ErrorManager.UseAlternate);
		}

		#endregion
		static private FormInContext BestForm(int fnum, CTDataProviderBase b, CTDataProviderBase b2) {
			// Checks run in this order: the number must be positive and in the master form set,
			// then candidates come from the user's form list. For example, with fnum 12 and two
			// forms numbered 12, the one whose context matches b wins, then one matching b2, and
			// otherwise the first.
			if (fnum <= 0 || b == null) return null;
			var h = Repository.InProcess.Pull<HashSet<int>>(null, "PullMasterFormHash");
			if (h == null || !h.Contains(fnum)) return null;
			var flist = Repository.InProcess.Pull<IEnumerable<FormInContext>>(null, "ForTheUser");
			if (flist == null) return null;
			var fformlist = flist.ToList();
			var subgroup =
				(from k in fformlist where k.NumberAsForm == fnum select k).ToList();
			if (!subgroup.Any()) return null;
			if (subgroup.Count == 1) return subgroup.First();
			var atra =
				(from gi in subgroup where gi.Context.Context == b.Context select gi).FirstOrDefault();
			if (atra != null) return atra;
			if (b2 != null) {
				atra =
					(from gi in subgroup where gi.Context.Context == b2.Context select gi).FirstOrDefault();
				if (atra != null) return atra;
			}
			return subgroup.First();
		}

		private async void AdvanceTab(List<IDocSpot> choices, IDocSpotExtender.ActivationFlags locus) {

			// Jump or Forward in the locus sets this flag.
			var infunnyplace = (locus & (IDocSpotExtender.ActivationFlags.Jump | IDocSpotExtender.ActivationFlags.Forward)) != 0;
			if (choices == null || !choices.Any()) return;
			// The wait scope stays open across the awaited navigation below.
			using (new MTWaits()) {
				if (!choices.Any()) return;
				// The first choice that is not ruled out is taken; if every choice is ruled out,
				// the first one is used.
				var best = choices.Where(cx => !RuledOut(cx)).FirstOrDefault();
				if (best == null) best = choices.FirstOrDefault();
				var gofor = best.MainFPO;
				if (gofor.Empty) return;

				// ImmediateTab and FromTearpaper are always set; of PlainVisit, Jump and Forward,
				// only those present in locus are carried over.
				var zemove = IDocSpotExtender.ActivationFlags.ImmediateTab | IDocSpotExtender.ActivationFlags.FromTearpaper | (locus & (IDocSpotExtender.ActivationFlags.PlainVisit | IDocSpotExtender.ActivationFlags.Jump | IDocSpotExtender.ActivationFlags.Forward));

				if (string.IsNullOrEmpty(gofor.ord)) return; //something's wrong
				var larg2 = new List<object>(new object[] { gofor.ord });

				await GotoFirstFormPageOrd(gofor.p, larg2, zemove);
			}
		}

		private bool RuledOut(IDocSpot ids) {
			return false;
		}

		private bool Issue_Clicked(Issue i) {
			if (i==null) return false;
			// Returns true as soon as the work is queued; navigation and prompts happen later in
			// _IssueClicked.
			TrackedJob.RunAsync(()=>_IssueClicked(i));
			return true;
		}

		private bool GotoOneOf(List<FormPageOrd> ifpos, CTDataProviderBase cx, CTDataProviderBase balt, List<object> xtra) {
			// Any earlier pending goto is deactivated first, even when this call goes on to return
			// false.
			if (gtoo_inprocess!=null) {
				gtoo_inprocess.Active = false;
				gtoo_inprocess = null;
			}
			if (cx == null || ifpos == null || !ifpos.Any()) return false;
			FormInContext fic = null;
			int pg = 0;
			var larg = new List<object>();
			if (xtra != null) larg.AddRange(xtra);
			// in case the one that is already active is the relevant one...
			foreach (FormPageOrd i in ifpos) {
				fic = BestForm(i.f, cx, balt);
				if (fic != null) {
					pg = i.p;
					larg.Add(i.ord);
					break;
				}
			}
			if (fic?.Context == null) return false;
			// Spot-level navigation needs a positive page and at least one string in the
			// arguments. For example, extras [issue] with ord "B3" give arguments [issue, "B3"]
			// and one FormPageOrd for page pg.
			if (pg > 0 && larg.OfType<string>().Any()) {
				var xacf = IDocSpotExtender.ActivationFlags.FromTearpaper;
				// Forms opened as attachments are visited plainly.
				if (fic.AsAttachment != null) xacf |= IDocSpotExtender.ActivationFlags.PlainVisit;
				var olist = larg.OfType<string>().Select(k => new FormPageOrd(null, fic.NumberAsForm, pg, k)).ToList();
				gtoo_inprocess = new GotoOneOfFacilitator(this) {
					context=fic.Context,
					spots=olist,
					ord=larg,
					pg=pg,
					flag=xacf
				};
				// The facilitator's Try runs once the page is reached; without a target spot,
				// adorners are cleared at that point instead.
				AchievedPage.Add(gtoo_inprocess.Try);
			} else AchievedPage.Add(ClearAdorners);
			TrackedJob.SchedBackground(()=>OnGotoFormInContext(fic));
			return true;
		}
		private void _IssueClicked(Issue i) {
			if (i.Context == null) return;
			List<object> more = new List<object>();
			more.Add(i);
			if (i.FPOsSync.Any()) {
				CTDataProviderBase p = null;
				var esubs = i.pull_subs.Get().ToList();
				if (esubs.Any()) {
					// A sub-context with Okay false is preferred over one with Okay null, and it
					// is passed as the fallback context to BestForm.
					var rch = esubs.Where(s => s.Okay == false).FirstOrDefault();
					if (rch == null) rch = esubs.Where(s => s.Okay == null).FirstOrDefault();
					if (rch != null) p = rch.Context;
				}

				// If navigation started, nothing else is done.
				if (GotoOneOf(i.FPOsSync, i.Context, p, more)) return;
			}

			// Each refusal clears adorners before showing its message.
			if (!menuv.isemployee) {
				ClearAdorners();
				MessageBox.Show("Only an employee can address this issue");
				return;
			}
		

			if (!menuv.haseditauthority) {
				ClearAdorners();
				MessageBox.Show("You do not have edit authority in this folder");
				return;
			}
		

			if (i.pull_symbol.Get() != null && i.pull_symbol.Get().CanEdit) {
				// When the issue's About matches an elevated policy, the user is asked to confirm;
				// only on confirmation are the proposal and shift set on the activity monitor.
				PolicyInfo ip = PolicyDictionary.Elevated.FromAbout(i.About);
			 	if (ip != null) {
					TrackedJob.InMainThread(() => {
						MessageBox.Show("You have taken the entry down the wrong page, or this has been done in error, or the question is out of date. If you are certain the answer could benefit from supporting proof then choose Point to Proof.", "Confirm your answer", () => {
							BusinessActivityMonitor.Proposed = ip.Take;
							BusinessActivityMonitor.Shift = true;
						});
					});
					return;
				} else if (i.About.Split('/').All(k=>k.StartsWith("N") && k.Skip(1).All(char.IsDigit))) {
					// The segments are nested in path order, outermost first. For "N1/N2/N3" the
					// reversed list is N3, N2, N1, and the loop builds N1 containing N2 containing
					// N3.
					var xumt = i.About.Split('/').Select(k => new XElement(k)).Reverse().ToList();
					var rch = xumt.First();
					foreach (var lix in xumt.Skip(1)) {
						lix.Add(rch);
						rch = lix;
					}
					var dna = Repository.InProcess.Get<TorraVio.dna>("dna");
					if (dna != null) {
						XElement hold = new XElement("dna", new XAttribute("version", dna.Version), rch);
						bool inmain = i.Context.IsMainFolder;
						// The context is read lazily in the background job. Adorners are not
						// cleared on this path.
						TrackedJob.SchedBackground(()=>SetDNAValues(hold, inmain, ()=>i.Context));
						return;// success is later...
					}
				}
			}
			// Every path that falls through to here clears the adorners.
			ClearAdorners();
		}
		#region -- CreateAttachment --
		/// <summary>
		/// Create a new attachment. If the flags ask for it, an event object is created to describe the attachment.
		/// </summary>
		/// <param name="cx">
		/// Data context the attachment belongs to. It must be part of a data container with a permanent storage id.
		/// </param>
		/// <param name="byto">
		/// Raw data of the attachment
		/// </param>
		/// <param name="fndesc">
		/// Description of the attachment on file (characters suitable for use in file names)
		/// </param>
		/// <param name="fnext">
		/// File extension to be used by the attachment
		/// </param>
		/// <param name="modtime">
		/// Time that the attachment material was last modified.
		/// </param>
		/// <param name="distrib">
		/// Distribution of the attachment to other contexts.
		/// </param>
		/// <param name="f">
		/// Operating flags. For instance, this determines whether an event object should be created, whether the call only tests
		/// the preconditions and whether the upload runs asynchronously.
		/// </param>
		/// <param name="completioncallback">
		/// Receives the result of an asynchronous upload.
		/// </param>
		/// <param name="explanation">
		/// Explanation stored with the event. Maximum length is 100.
		/// </param>
		/// <param name="formnumber">
		/// If zero, the event is created without any form number specified. If nonzero, this is the form number stored with the event.
		/// </param>
		/// <param name="type">If omitted or zero-length, this is the string 'Attachment'. Maximum length is 32. This is
		/// collected with the event referring to this attachment.
		/// </param>
		/// <returns>
		/// An exception object if the operation failed; null for a test-only or asynchronous call; otherwise the event object, or the
		/// attachment's GUID if no event was created.
		/// </returns>
		private object CreateAttachment(CTDataProviderBase cx, byte[] byto, string fndesc, string fnext, DateTime modtime, XElement distrib,  CreateAttachmentFlags f, Action<object> completioncallback, string explanation, int formnumber, string type ) {
			// Failures are returned as AttachmentException objects, not thrown, and they are
			// checked in a fixed order.
			if (string.IsNullOrEmpty(type))
				type = "Attachment";
			if (cx == null) return new AttachmentException("An attachment cannot be created for a null data context", AttachmentError.NullContext);
			if (cx.MyContainer == null) return new AttachmentException("An attachment cannot be created for a data context that is not part of a data container", AttachmentError.NoContainer);
			// A key of 0 means the container has no permanent storage id.
			var c = cx.MyContainer.GetKey<long>();
			if (c == 0) return new AttachmentException("The data container does not have a permanent storage id for linkage to attachments", AttachmentError.UnpersistedContainer);

			if (byto == null || byto.Length == 0) {
				return new AttachmentException("The attachment data cannot be empty", AttachmentError.EmptyData);
			}
			if (string.IsNullOrEmpty(fndesc)) return new AttachmentException("The attachment description cannot be empty", AttachmentError.EmptyDescription);
			if (string.IsNullOrEmpty(fnext)) return new AttachmentException("The attachment extension/filetype cannot be empty", AttachmentError.EmptyExtension);
			if (!string.IsNullOrEmpty(explanation) && explanation.Length > 100) return new AttachmentException("The attachment explanation length exceeds the maximum of 100 characters", AttachmentError.ExplanationTooLong);
			if (type.Length > 32) return new AttachmentException("The attachment type cannot exceed 32 characters", AttachmentError.TypeTooLong);

			var addevent = (f & CreateAttachmentFlags.MakeEventObject) != 0;
			ITran localeventtype = null;
			if (addevent) {
				// The local event type is checked before the test-only return, so a test-only call
				// passes only if every precondition, including this lookup, holds.
				localeventtype = cx.LookupTran("48.$$");
				if (localeventtype == null) return new AttachmentException("The object type for a local event is unknown", AttachmentError.UnknownLocalEventType);
			}

			if ((f & CreateAttachmentFlags.TestOnly) != 0) return null;

			var useguid = Guid.NewGuid();
			CTDataProviderBase resulte = null;
			//setup the event local version (but don't store)
			Action makelocalevent = () => { };
			if (addevent) makelocalevent = () => {
				var whoby = cx.GetValueOf("presentationDS:UserName");				
				resulte = cx.MyContainer.CreateOne(localeventtype);
				resulte.SetValueOf("$$150", type); //type of attachment to lookup
				resulte.SetValueOf("$$146", whoby);
				resulte.SetValueOf("$$148", modtime);
				resulte.SetValueOf("$$147", explanation);//value
				resulte.SetValueOf("$$137", useguid.ToString("N"));
				resulte.SetValueOf("$$151", cx);
				if (formnumber!=0) resulte.SetValueOf("$$149", formnumber);

				
			};
			// The modification time is converted to a long once and used for both the upload and
			// the local record.
			long decomod = CommonExtensions.LongTime.ToLongTime(modtime);
			var inserted = new AttachmentManager.Attachment(0, fndesc, AttachmentSource) { 
				Context = cx, 
				ContentLength = byto.Length, 
				Extension = fnext, 
				TimeStamp = decomod, 
				UUID = useguid
			};
			if ((f & CreateAttachmentFlags.Asynchronous) == 0) {
				try {
					// Convert.ToInt32 throws an OverflowException for a container key beyond the
					// Int32 range; the catch returns that exception, as it does for other
					// failures.
					var j = MyAgentDataAdapter.PostAttachment(useguid, byto, fndesc, fnext, decomod, Convert.ToInt32(c), Guid.Empty, distrib);
					if (!j) return new AttachmentException("The attachment could not be created", AttachmentError.ServiceFailed);
					makelocalevent();
					inserted.Event = resulte;
					AttachmentSource.InsertAttachment(inserted);

					//return the result.
					if (resulte == null) return useguid;
					return resulte;
				} catch (Exception ex) {
					return ex;
				}
			}
			// A missing callback becomes a no-op, so the completion code below can always call it.
			if (completioncallback == null) completioncallback = ign => { };
			var callouter = MyAgentDataAdapter;
			// The callback gets, in turn, an exception for a failed post or a failed local insert,
			// otherwise the event object, or the GUID when no event was made.
			var scope = new AsyncScope<bool>(b => {
				if (!b) {
					completioncallback(new AttachmentException("The attachment could not be created", AttachmentError.ServiceFailed));
				} else {
					try {
						makelocalevent();
						inserted.Event = resulte;
						AttachmentSource.InsertAttachment(inserted);
					} catch (Exception ex) {
						completioncallback(ex);
						return;
					}
					if (resulte != null) completioncallback(resulte); else completioncallback(useguid);
				}
			}) {
				RetryCount = 1,
				Critical = ErrorManagement.AbortRetryIgnore,
				InMainThread = a => TrackedJob.SchedBackground(a)
			};
			callouter.BeginPostAttachment(scope,
				useguid,
				byto,
				fndesc,
				fnext,
				decomod,
				Convert.ToInt32(c),
				Guid.Empty,
				distrib);
			// An asynchronous call reports only through the callback.
			return null;
		}
		#endregion
		private bool Issue_Attach(Issue i) {
			if (i==null) return false;
			if (!i.NeedsAttach) return false;
			if (i.MissingAttachment) {
				// A one-byte buffer and placeholder names only satisfy validation; TestOnly stops
				// before anything is uploaded.
				var showsucers = CreateAttachment(i.Context, new byte[1], "filename", "ext", DateTime.Now, null, CreateAttachmentFlags.TestOnly, null, null, 0, null);
				if (showsucers != null) {
					// Only the missing-storage failure leads anywhere; other failures return false
					// with no message.
					if (showsucers is AttachmentException aex && aex.code == AttachmentError.UnpersistedContainer) {					
						using (new MTWaits()) {
							var dbf = DBForAll?.MyContainer;
							// Attaching is refused when there is no container, when it cannot be
							// saved, or when it is test-only.
							if (!(dbf != null && !dbf.IsUnsaveable()) || dbf.TestOnly) {
								MessageBox.Show("This folder cannot be saved to permanent storage, so you will not be able to make attachments to it.");
								return false;
							}
						}
						// The prompt's follow-up action calls this method again for the same
						// issue.
						PrePost("You must assign the folder to permanent storage before you can make any attachments to it", () => Issue_Attach(i), null);
					}
					return false;
				}

				var ofd = new System.Windows.Forms.OpenFileDialog();
				ofd.AddExtension = false;
				ofd.Filter = "All Files (*.*)|*.*";
				ofd.CheckPathExists = true;
				ofd.CheckFileExists = true;
				ofd.AutoUpgradeEnabled = true;
				ofd.SupportMultiDottedExtensions = true;
				ofd.Title = "Attachment: " + i.FullComment;
				ofd.ValidateNames = true;
				ofd.Multiselect = false;

				var pgyres = ofd.SafeShowDialog();
				if (pgyres != System.Windows.Forms.DialogResult.OK) return false; //answer was not OK
				var attfile = ofd.FileName;
				// An empty file name returns false.
				if (string.IsNullOrEmpty(attfile)) return false; //tainted answer
				var fi = new FileInfo(attfile);
				// Zero-length files are rejected here, before they reach CreateAttachment's
				// empty-data check.
				if (fi.Length < 1) {
					MessageBox.Show("Zero-length files will not be attached");
					return false;
				}
				byte[] x = null;

				try {
					x = System.IO.File.ReadAllBytes(attfile);
				} catch (Exception ex) {
					ShowException(ex);
					return false;
				}
				// The distribution element carries the issue's About value.
				XElement distrib = new XElement("none");
				distrib.SetAttributeValue("about", i.About);
				var fnm = Path.GetFileNameWithoutExtension(attfile);
				// Path.GetExtension keeps the leading dot, so "report.pdf" gives "report" and
				// ".pdf"; ExtractAttachment strips the dot when it picks a type.
				var ext = Path.GetExtension(attfile);
				var modtime = fi.LastWriteTime;
				// A GUID result is stored on the issue, and any other result is shown as a
				// message.
				CreateAttachment(i.Context, x, fnm, ext, modtime, distrib, CreateAttachmentFlags.Asynchronous, finaluuid => {
					if (finaluuid != null && finaluuid is Guid) {
						i.Attachment = (Guid)finaluuid;
					} else {
						var e = finaluuid as Exception;
						if (e == null) {
							if (finaluuid == null) e = new Exception("Unable to attach the file to this folder"); else e = new Exception("CreateAttachment returned an unexpected type: " + finaluuid.GetType().Name);
						}
						MessageBox.Show(e.Message);
					}
				}, null, 0, null);
				// True means that the upload started, not that it finished.
				return true;

			}

			// The issue already has its attachment, so it is opened.
			LoadAttachment(i.Attachment);
			return true;

		}
		private object ExtractAttachment(Guid g) {
			// An unknown GUID is returned as an Exception object, not thrown.
			var rch = AttachmentSource.AllAttachments.FirstOrDefault(a => a.UUID == g);
			if (rch == null) return new Exception("Attachment " + g + " is not recognized");
			// A local copy is reused when present; otherwise the bytes are fetched and written to
			// a new local copy.
			string attempt = LocalHost.PeekLocalUri(g, true);
			byte[] temp = null;
			if (attempt == null) {
				temp = MyAgentDataAdapter.RetrieveAttachment(g);
				attempt = LocalHost.CreateLocalUri(temp, rch.Extension, g, true);
			}

		   
			// The extension, a leading dot aside, decides the return type: parsed XML for "XML", text for "TXT", and raw
			// bytes for anything else or for no extension.
			if (string.IsNullOrEmpty(rch.Extension)) return File.ReadAllBytes(attempt);
			if (rch.Extension.TrimStart('.').ToUpper() == "XML") {
				return XElement.Load(attempt);
			}
			if (rch.Extension.TrimStart('.').ToUpper() == "TXT") {
				return File.ReadAllText(attempt);
			}
			return File.ReadAllBytes(attempt);
		}
	}
}
