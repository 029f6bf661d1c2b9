/*
 * Holds an XML document (dh) plus a snapshot of it (origdh), and tracks whether it has been
 * altered, whether a save is running, and whether saving or exiting is allowed, through pull
 * fields whose changes raise property notifications. Prep subscribes to XML change events so that
 * edits to dh mark the source altered. DoSave sets InSave around _DoSave. In incremental mode
 * _DoSave diffs each Scope's u elements against the snapshot, drops unchanged ones and adds delete
 * markers for removed ones, then hands the result to OnSave or posts it with a signature to a web
 * call. Window closing goes through OnClosing and ProcessClosing, which offer to save unsaved
 * changes and may cancel the close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT;
using CT.Net;
using static CT.XmlChanges;
using BriveRex;

namespace CTData
{
	public class DHDataSource : PropertyNotifier
	{
		/// <summary>
		/// Copy of dh as loaded or last saved; incremental saves compare against it, and it is
		/// replaced only after a save succeeds.
		/// </summary>
		protected XElement origdh;
		public XElement dh { get; private set; }
		public CTDataProviderBase b { get; private set; }
		public Func<XElement, bool> OnSave { get; set; }
		private PullField<bool> pullf_insave = new PullField<bool>();
		private PullField<bool> pullf_altered = new PullField<bool>();
		private PullProperty<bool> pull_cansave = new PullProperty<bool>();
		private PullProperty<bool> pull_canexit = new PullProperty<bool>();

		public DHDataSource(XElement xi, CTDataProviderBase bi = null)
		{
			// Wires the pull callbacks before dh is assigned or any property is read.
			Pulls();
			dh = xi;
			if (dh != null)
				origdh = new XElement(dh);
			b = bi;
		}
		public virtual string kindOfDataSource { get { return null; } }
		public bool InSave
		{
			get { return pullf_insave.Get(null); }
			set { pullf_insave.Set(value); }
		}
		private void CheckInSave()
		{
			_Raise("InSave");
		}
		protected virtual void OnAltered() { }
		public bool Altered
		{
			get { return pullf_altered.Get(null); }
			set
			{
				pullf_altered.Set(value);
				if (value)
					OnAltered();
			}
		}
		private void CheckAltered()
		{
			_Raise("Altered");
		}
		/// <summary>
		/// Reads the altered flag through Look instead of Get; the closing logic uses it to decide
		/// right away whether to prompt.
		/// </summary>
		public bool AlteredSync { get { return pullf_altered.Look; } }
		protected virtual bool HasErrorsToFix(IMarkDirty m)
		{
			return false;
		}
		/// <summary>
		/// Saving is refused while a save runs, when nothing is altered, or when a subclass reports
		/// errors; m is passed along to each read.
		/// </summary>
		private bool compute_cansave(IMarkDirty m)
		{
			if (pullf_insave.Get(m))
				return false;
			if (!pullf_altered.Get(m))
				return false;
			if (HasErrorsToFix(m))
				return false;
			return true;
		}
		public bool CanSave { get { return pull_cansave.Get(null); } }
		private void CheckCanSave()
		{
			_Raise("CanSave");
		}
		public async Task<bool> CanSaveAsync()
		{
			// Evaluates the can-save pull with a two-second time limit.
			return await new SyncEvalPull<bool>(pull_cansave.Get).Get(TimeSpan.FromSeconds(2));
		}
		private bool compute_canexit(IMarkDirty m)
		{
			if (pullf_insave.Get(m))
				return false;
			return true;
		}
		public bool CanExit { get { return pull_canexit.Get(null); } }
		public void CheckCanExit()
		{
			_Raise("CanExit");
		}
		private void Pulls()
		{
			// Each notify delegate raises the matching property name; the two computed properties
			// get their generate functions here.
			pullf_altered.MainThreadNotify = delegate { CheckAltered(); };
			pullf_insave.MainThreadNotify = delegate { CheckInSave(); };
			pull_canexit.generate = compute_canexit;
			pull_canexit.MainThreadNotify = delegate { CheckCanExit(); };
			pull_cansave.generate = compute_cansave;
			pull_cansave.MainThreadNotify = delegate { CheckCanSave(); };
		}
		public virtual void Prep()
		{
			// Prep must run for edits to dh to set Altered, which also calls OnAltered.
			XmlChanges.EventManager.AddWeakListener(dh, new XmlChangeEventHandler(dh_Changed));
		}
		void dh_Changed(object sender, XmlChangeArgs e)
		{
			Altered = true;
		}
		string SignHash(string tohash)
		{
			// HMAC-SHA256 over the UTF-8 bytes of the payload, returned as Base64 and sent as a
			// request header.
			byte[] messageBytes = Encoding.UTF8.GetBytes(tohash);
			using (System.Security.Cryptography.HMACSHA256 sha256 = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes("SIGNING_KEY_PLACEHOLDER")))
			{
				byte[] p = sha256.ComputeHash(messageBytes);
				return Convert.ToBase64String(p);
			}
		}
		public async Task<bool> DoSave()
		{
			// InSave is cleared in finally, so a failing or throwing save still lets CanSave and
			// CanExit recover.
			InSave = true;
			try
			{
				return await _DoSave();
			}
			finally
			{
				InSave = false;
			}
		}
		/// <summary>
		/// When true, only changed and deleted u elements are posted with method Update; when
		/// false, the whole document is posted with SetScopedData.
		/// </summary>
		protected virtual bool Incremental { get { return true; } }
		/// <summary>
		/// Takes the text after "New version:" (12 characters) when the marker is present;
		/// otherwise the whole reply is tested. Only text that parses as Base64 counts as a
		/// version.
		/// </summary>
		private string VersionIn(string s)
		{
			if (s == null)
				return null;
			var ind = s.IndexOf("New version:");
			var test = s;
			if (ind >= 0)
				test = s.Substring(ind + 12);
			try
			{
				// Throws on text that isn't Base64, which the catch turns into null; for example,
				// "OK New version:QUJD" yields "QUJD".
				Convert.FromBase64String(test);
				return test;
			}
			catch
			{
				return null;
			}

		}
		/// <summary>
		/// Counts must match, and every key of a must be found in b with an equal value; nested
		/// string dictionaries are compared recursively, and anything else is compared with
		/// object.Equals.
		/// </summary>
		static bool SameDict<K, V>(Dictionary<K, V> a, Dictionary<K, V> b)
		{
			if (a.Count != b.Count)
				return false;
			foreach (var i in a)
			{
				var avalue = i.Value;
				V bvalue;
				if (!b.TryGetValue(i.Key, out bvalue))
					return false;
				if (avalue is Dictionary<string, string>)
				{
					if (SameDict((Dictionary<string,string>)(object)avalue, bvalue as Dictionary<string,string>))
						continue;
				}
				else if (object.Equals(avalue, bvalue))
					continue;
				return false;
			}
			return true;
		}
		/// <summary>
		/// Treats two Scope elements as the same key when their whenset strings match, so each
		/// scope in the edited copy pairs with the snapshot scope that has the same when
		/// conditions.
		/// </summary>
		public class CompareWhen : IEqualityComparer<XElement>
		{
			public static CompareWhen C = new CompareWhen();
			public bool Equals(XElement x, XElement y)
			{
				return whenset(x) == whenset(y);
			}

			public int GetHashCode(XElement obj)
			{
				return whenset(obj).GetHashCode();
			}
		}
		public static string whenset(XElement sc)
		{
			if (sc == null || sc.Name.LocalName != "Scope")
				return string.Empty;
			// Example: when elements q="b" v="2", q="a" v="1" and q="c" v="" give "a=1,b=2".
			// Entries with an empty or missing v are dropped, and the rest are sorted
			// case-sensitively by q.
			var sel2 = sc.Elements("when").Attributes("q").ToList();
			sel2.RemoveAll(t => string.IsNullOrEmpty((from vi in t.Parent.Attributes("v") select vi.Value).FirstOrDefault()));
			sel2.Sort(delegate(XAttribute q1, XAttribute q2) { return string.Compare(q1.Value, q2.Value, false); });
			var result = from q in sel2
						 select q.Value + "=" + q.Parent.Attribute("v").Value;
			return string.Join(",", result.ToArray());
		}
		/// <summary>
		/// Identity selector used as the key selector for ToDictionary.
		/// </summary>
		public static XElement self(XElement i) { return i; }
		async Task<bool> _DoSave()
		{
			Exception woops;
			try
			{
				XElement dhpost;
				if (Incremental)
				{
					// Works on a copy, so trimming unchanged items never touches dh.
					dhpost = new XElement(dh);
					// ToDictionary throws on two scopes with the same when set, on a repeated q
					// within a scope, or on a u without q; the catch below shows that error as a
					// message.
					var dict1 = (from sc in dhpost.Elements("Scope") select sc)
						.ToDictionary(
							self,
							sc => sc.Elements("u").ToDictionary(ue => ue.Attribute("q").Value),
							CompareWhen.C);

					var dict2 = (from sc in origdh.Elements("Scope") select sc)
						.ToDictionary(
							self,
							sc => sc.Elements("u").ToDictionary(ue => ue.Attribute("q").Value),
							CompareWhen.C);
					if (SameDict(dict1, dict2))
					{
						Message.Show("No changes found");
						pullf_altered.Set(false);
						return true;
					}
					// If a snapshot scope has no match in the copy, a copy of it with every u
					// emptied and marked delete is added. Otherwise unchanged u elements are
					// removed and missing ones are added back as delete markers.
					foreach (var scopinst in origdh.Elements("Scope"))
					{
						Dictionary<string, XElement> newvals;
						if (!dict1.TryGetValue(scopinst, out newvals))
						{
							var copscop = new XElement(scopinst);
							copscop.Elements("u").ToList().ForEach(delegate(XElement eachu)
							{
								eachu.Value = string.Empty;
								eachu.SetAttributeValue("delete", "True");
							});
							dhpost.Add(copscop);
						}
						else
						{
							var origvals = dict2[scopinst];
							foreach (var ori in origvals)
							{
								var oldi = ori.Value;
								XElement newi;
								if (newvals.TryGetValue(ori.Key, out newi))
								{
									if (newi.Value == oldi.Value)
									{
										// After this pass only new or edited u elements remain in
										// the post.
										newi.Remove();
										newvals.Remove(ori.Key);
									}
								}
								else
								{
									XElement affectscope;
									// The delete marker goes to the parent of a remaining u, or
									// else to the post's Scope with the same when set.
									if (newvals.Any())
										affectscope = newvals.First().Value.Parent;
									else
										affectscope = dhpost.Elements("Scope").FirstOrDefault(j => CompareWhen.C.Equals(j, scopinst));
									var kill = new XElement(oldi);
									kill.Value = string.Empty;
									kill.SetAttributeValue("delete", "True");
									affectscope.Add(kill);
									newi = null;
								}
							}
							newvals = null;
						}
					}
				}
				else
					dhpost = new XElement(dh);
				dhpost.SetAttributeValue(Values.xmlspace, "preserve");
				if (OnSave != null)
				{
					// When OnSave is set, it replaces the web post; only a true result refreshes
					// the snapshot and clears Altered.
					if (OnSave(dhpost))
					{
						origdh = new XElement(dh);
						Altered = false;
						return true;
					}
					return false;
				}
				var payload = dhpost.ToString();
				var wm = new WebManager {Url = Values.SecureWebCall("datahws2.aspx")};
				if (Incremental)
				{
					wm.SetParam("method", "Update");
					wm.AppendData("data=" + payload);
				}
				else
				{
					wm.SetParam("method", "SetScopedData");
					wm.AppendData("changeto="+payload);
				}
				// The signature covers the exact payload string that follows the data= or
				// changeto= prefix.
				wm.SetHeader("RENLEZA-PARAM-signature", SignHash(payload));
				var sult = await wm.FetchTaskAsync();
				string newver = null;
				// A blank reply, a reply starting with ERROR, or one without a Base64 version each
				// become an exception, which is shown before false is returned.
				if (string.IsNullOrEmpty(sult))
					woops = new Exception("Blank result returned from update attempt.");
				else if (sult.StartsWith("ERROR"))
					woops = new Exception(sult);
				else if ((newver = VersionIn(sult)) != null)
				{
					// The version is written to dh before the snapshot is retaken, so the snapshot
					// includes it.
					dh.SetAttributeValue("version", newver);
					origdh = new XElement(dh);
					Altered = false;
					return true;
				}
				else
					woops = new Exception("New version id not in reply: " + sult);
			}
			catch (Exception e2)
			{
				woops = e2;
			}
			Message.Show(woops.Message);
			return false;
		}
		/// <summary>
		/// Set just before the deferred win.Close, so the Closing event that Close raises passes
		/// straight through once.
		/// </summary>
		private bool closeConfirmed;
		public async void OnClosing(object sender, CancelEventArgs e)
		{
			if (closeConfirmed)
			{
				closeConfirmed = false;
				return;
			}
			var win = sender as System.Windows.Window;
			// With no window, no unsaved changes, or a save already running, ProcessClosing runs
			// directly against e.
			if (win == null || !AlteredSync || pullf_insave.Look)
			{
				await ProcessClosing(sender, e);
				return;
			}
			// Hold the window open while the prompts and save run, then close it if allowed.
			e.Cancel = true;
			var args = new CancelEventArgs();
			await ProcessClosing(sender, args);
			if (!args.Cancel)
			{
				// Close can't be called while this Closing event is still running.
				await Task.Yield();
				closeConfirmed = true;
				win.Close();
			}
		}
		public async Task ProcessClosing(object sender, CancelEventArgs e)
		{
			// Starts by allowing the close; each path that should keep the window open sets
			// Cancel.
			e.Cancel = false;
			var fwork = sender as System.Windows.FrameworkElement;
			// An element that isn't loaded closes without prompts.
			if (fwork != null)
				if (!fwork.IsLoaded)
					return;
			if (pullf_insave.Look)
				return;
			// A non-blank kindOfDataSource is worked into the prompts; for example, "Orders" gives
			// "unsaved changes to Orders".
			var enhanced = kindOfDataSource;
			if (string.IsNullOrWhiteSpace(enhanced))
				enhanced = string.Empty;
			else
				enhanced = " to " + enhanced;
			if (!AlteredSync)
				return;
			// When saving isn't possible, Yes goes back by cancelling the close, and No closes
			// without saving.
			if (!await CanSaveAsync())
			{
				if (Message.Show("You have unsaved changes" + enhanced + ", and errors that need attention.\r\nGo back and review these?", "Reminder", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
					return;
				else
				{
					e.Cancel = true;
					return;
				}
			}
			var hey = Message.Show("You have unsaved changes" + enhanced + ". Save these first?", "Reminder", System.Windows.MessageBoxButton.YesNoCancel);
			if (hey == System.Windows.MessageBoxResult.No)
				return;
			if (hey == System.Windows.MessageBoxResult.Cancel)
			{
				e.Cancel = true;
				return;
			}
			// A failed save keeps the window open; _DoSave has already shown the error.
			if (!await DoSave())
			{
				e.Cancel = true;
				return;
			}
		}
	}
}
