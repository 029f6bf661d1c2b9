using System;
using System.Linq;
using System.Xml.Linq;
using CT;
using CommonExtensions;
using FormClass;
using BriveRex;

namespace AttachmentManager
{
	/// <summary>
	/// One file stored on the server for a folder (an image of a finished form, a posted file).
	/// The AttachmentManager builds them from the folder's "attach:all" list and from local
	/// insertions; a FormInContext claims those of its form and shows the newest as its current
	/// image (AsAttachment), the others as history. Revoked marks a superseded one.
	/// </summary>
	public class Attachment : FormManager.AnnotationProvider, IFormInContext
	{
		/// <summary>Set by the host: whether this attachment is the one on show.</summary>
		public static Func<IMarkDirty, Attachment, bool> IsFeaturedAttachment = (m, a) => false;

		AttachmentManager manager;
		Form form;

		public Attachment(int desirednumber, string title, AttachmentManager am)
		{
			DesiredNumber = desirednumber;
			Description = title;
			manager = am;
			pullf_claimedby.MainThreadNotify = () => { _Raise("LiveParent"); };
			pullf_snapshot.MainThreadNotify = () => { _Raise("Snapshot"); };
			pull_modifydate.generate = m => TimeStamp > 0 ? TimeStamp.FromLong() : (DateTime?)null;
			pull_signshot.generate = compute_signshot;
			pull_trouble.generate = m => Status == "NeedSig" ? TroubleCode.Warning : TroubleCode.None;
		}

		public Attachment(Form f, string title, AttachmentManager am) : this(f == null ? 0 : f.Number, title, am)
		{
			form = f;
		}

		internal void SetManager(AttachmentManager am) { manager = am; }

		/// <summary>The form number the attachment was made for (0: none).</summary>
		public int DesiredNumber { get; private set; }
		public int OnForm { get { return DesiredNumber; } }
		public int NumberAsForm { get { return DesiredNumber; } }
		public Guid UUID { get; set; }
		public int ContentLength { get; set; }
		public string Extension { get; set; }
		public long TimeStamp { get; set; }
		/// <summary>The server's status of the image, e.g. "NeedSig" (signatures to collect) or "Signed".</summary>
		public string Status { get; set; }
		public CTDataProviderBase Context { get; set; }
		/// <summary>The folder's completion record of the attachment (48.$$), if any.</summary>
		public CTDataProviderBase Event { get; set; }
		public string Description { get; private set; }

		/// <summary>The form (FormInContext) that shows this attachment as its image or history.</summary>
		public PullField<IFormInContext> pullf_claimedby = new PullField<IFormInContext>();
		internal IFormInContext claimedby { get { return pullf_claimedby.Look; } set { pullf_claimedby.Set(value); } }
		public IFormInContext LiveParent { get { return pullf_claimedby.Get(null); } }

		bool revoked;
		public bool Revoked
		{
			get { return revoked; }
			set { if (revoked == value) return; revoked = value; _Raise("Revoked"); }
		}

		public Form Form
		{
			get
			{
				if (form != null || DesiredNumber <= 0 || Context == null) return form;
				var fd = Repository.InProcess.Get<FormsDictionaryT>("FormsDict");
				return form = fd == null ? null : fd.TryLookup(Context.Target, DesiredNumber);
			}
		}

		internal PullProperty<DateTime?> pull_modifydate = new PullProperty<DateTime?>();
		public DateTime? ModifyDate { get { return pull_modifydate.Get(); } }

		/// <summary>The data snapshot of the stored document, set once the document is read, where its package holds one.</summary>
		public PullField<XElement> pullf_snapshot = new PullField<XElement>();
		public XElement Snapshot { get { return pullf_snapshot.Get(null); } }

		/// <summary>The signature part of the snapshot (its sign elements), edited through the signing screen.</summary>
		public PullProperty<XElement> pull_signshot = new PullProperty<XElement>();
		XElement compute_signshot(IMarkDirty m)
		{
			var s = pullf_snapshot.Get(m);
			if (s == null) { GetXps(); return null; }
			return new XElement("signatures", s.Descendants("sign"));
		}

		public bool? HasSig { get { return Status == null ? (bool?)null : (Status == "NeedSig" || Status == "Signed"); } }
		/// <summary>Whether the image's signature spots are to be laid over its pages (known at once, as HasSig).</summary>
		public bool? HasCertInk { get { return HasSig == true; } }

		#region the stored document
		/// <summary>The stored image as a BriveRex.XpsDoc, loaded through XPSReader2.</summary>
		PullField<object> pullf_xps = new PullField<object>();
		public object Xps { get { return pullf_xps.Look; } }
		public bool XpsReady { get { return Xps != null; } }
		volatile bool getting;
		/// <summary>
		/// Reads the stored bytes from the image cache (PackageReader), or fetches them through the session's web client
		/// and stores them in the cache, in the background; a call while the image is being read starts no other read.
		/// </summary>
		public void GetXps()
		{
			if (XpsReady || getting || manager == null || UUID == Guid.Empty) return;
			getting = true;
			TrackedJob.RunAsync(() =>
			{
				try
				{
					var b = PackageReader.PeekWebBankBoxData(UUID, TimeStamp);
					var wc = b != null ? null : manager.pull_webclient.Get((IMarkDirty)null);
					if (b == null && wc == null) return;
					if (b == null) PackageReader.PreStoreWebBankBoxData(UUID, TimeStamp, b = wc.RetrieveAttachment(UUID));
					using (var p = System.IO.Packaging.Package.Open(new System.IO.MemoryStream(b), System.IO.FileMode.Open, System.IO.FileAccess.Read))
						if (p.PartExists(Values.SnapShotUri)) // an older image or a posted file holds none
							using (var ss = p.GetPart(Values.SnapShotUri).GetStream()) pullf_snapshot.Set(XElement.Load(ss));
					pullf_xps.Set(XPSReader2.GetDoc(new Uri("memorystream://" + UUID.ToString("N") + ".xps"), b));
					pullf_error.Set(null);
				}
				catch (Exception ex) { pullf_error.Set(ex.Message); }
				finally { getting = false; }
				_Raise("Xps"); _Raise("XpsReady");
			});
		}
		PullField<string> pullf_error = new PullField<string>();
		public string Error { get { return pullf_error.Get(null); } }
		public bool HasError { get { return Error != null; } }
		#endregion

		#region as a finished form: an attachment is never prepared or corrected itself
		public bool PrepareCorrect() { return false; }
		public event Action<IFormInContext, Exception> FinishedPrepareCorrect { add { } remove { } }
		public Exception LastPrepareCorrectError { get; set; }
		public int NumPages { get { return Form == null ? 1 : Form.pull_pages.Get(null); } }
		public int MaxPage { get { return NumPages; } }
		public int[] PaperSize { get { return null; } }
		public WorkFlowState _State { get { return Revoked ? WorkFlowState.Shredded : WorkFlowState.Finished; } }
		public bool BlockedByPre { get { return false; } }
		public string UsePages { get { return null; } }
		public bool IsAttachment { get { return true; } }
		public bool HaveAttachments { get { return false; } }
		public IFormInContext AsAttachment { get { return this; } }
		public int IndexInHistory(IFormInContext g)
		{
			var p = LiveParent;
			return p == null ? -1 : p.IndexInHistory(g);
		}
		/// <summary>Signatures still to collect on the image call for attention (Warning).</summary>
		public PullProperty<TroubleCode> pull_trouble = new PullProperty<TroubleCode>();
		public TroubleCode Trouble { get { return pull_trouble.Get(); } }
		public string Watermark { get { return GetWatermark(null); } }
		public string ExplainWatermark { get { return Revoked ? "A later image of this form replaces this one." : null; } }
		public string GetWatermark(IMarkDirty m) { return Revoked ? "Superseded" : null; }
		public string Permissions { get { return LiveParent == null ? null : LiveParent.Permissions; } }
		public bool PreparePermission { get { return false; } }
		public bool QuickPreparePermission { get { return false; } }
		public bool CanPrepare { get { return false; } }
		public bool CanCorrect { get { return false; } }
		public bool CanHaveCorrections { get { return false; } }
		public string AsPrintChoice { get { return Description; } }
		#endregion

		public object Pull(IMarkDirty m, string name)
		{
			switch (name)
			{
				case "HasSig": return HasSig;
				case "XpsReady": if (pullf_xps.Get(m) == null) GetXps(); return XpsReady;
				case "Snapshot": return pullf_snapshot.Get(m);
				case "SignShot": return pull_signshot.Get(m);
				case "ModifyDate": return pull_modifydate.Get(m);
				case "LiveParent": return pullf_claimedby.Get(m);
				case "Featured": return IsFeaturedAttachment(m, this);
				case "Description": return Description;
				case "Context": return Context;
				case "Form": return Form;
				case "Revoked": return Revoked;
				case "Status": return Status;
				default: return null;
			}
		}
	}
}
