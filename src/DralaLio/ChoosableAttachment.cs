using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CT;
using BriveRex;
using FormClass;

namespace DralaLio
{
	/// <summary>
	/// One form of a print package as a choice: whether it is selected, which version of it
	/// prints (the next image to make, or one of its stored images), how many copies, and how its
	/// pages lay out on the package's printer (paper, sides, filler pages, scale, watermark).
	/// </summary>
	public class ChoosableAttachment : PropertyNotifier
	{
		static ConditionalWeakTable<PackageDetails, Dictionary<IFormInContext, ChoosableAttachment>> known
			= new ConditionalWeakTable<PackageDetails, Dictionary<IFormInContext, ChoosableAttachment>>();

		/// <summary>
		/// The one choice for this form in this package; n is its place in the package's list.
		/// Null for no form or a form with no definition.
		/// </summary>
		public static ChoosableAttachment FindOrCreate(IFormInContext ifc, PackageDetails pack, int n)
		{
			if (ifc == null || pack == null || ifc.Form == null) return null;
			var d = known.GetOrCreateValue(pack);
			ChoosableAttachment ca;
			lock (d)
			{
				if (!d.TryGetValue(ifc, out ca)) d[ifc] = ca = new ChoosableAttachment(ifc, pack);
			}
			ca.OrigOrder = n;
			return ca;
		}

		IFormInContext live;
		PackageDetails pack;
		EnhancedSyncContext mysynch;

		ChoosableAttachment(IFormInContext ifc, PackageDetails pd)
		{
			live = ifc;
			pack = pd;
			mysynch = pd.SyncContext;
			pull_availableversions.generate = compute_availableversions;
			pull_availableversions.MainThreadNotify = () => _Raise("AvailableVersions");
			pullf_ver2print.MainThreadNotify = () => { _Raise("VersionToPrint"); _Raise("PaperType"); };
			pullf_doccopies.MainThreadNotify = () => _Raise("DocCopies");
			pullf_printselected.MainThreadNotify = MarkDirty.DoNothing;
			pull_printselected.generate = compute_printselected;
			pull_printselected.MainThreadNotify = () => _Raise("PrintSelected");
			pull_xpsready.generate = compute_xpsready;
			pull_xpsready.MainThreadNotify = () => _Raise("XpsReady");
			pull_effectivesides.generate = compute_effectivesides;
			pull_effectivesides.MainThreadNotify = MarkDirty.DoNothing;
			pull_scale.generate = compute_scale;
			pull_scale.MainThreadNotify = () => _Raise("Scale");
			pull_watermark.generate = compute_watermark;
			pull_watermark.MainThreadNotify = () => _Raise("Watermark");
			pull_hascertink.generate = m => Version(m)?.HasCertInk;
			pull_hascertink.MainThreadNotify = MarkDirty.DoNothing;
		}

		public Form Form { get { return live.Form; } }
		public int Number { get { return live.NumberAsForm; } }
		public int OrigOrder { get; private set; }

		#region versions
		internal PullCollection<IFormInContext> pull_availableversions = new PullCollection<IFormInContext>();
		/// <summary>
		/// A live form offers the image it can make next (a correction when it already has
		/// images), then its stored images; a stored image offers only itself.
		/// </summary>
		IEnumerable<IFormInContext> compute_availableversions(IMarkDirty m)
		{
			var l = new List<IFormInContext>();
			if (live.IsAttachment) { l.Add(live); return l; }
			var imgs = (live.Pull(m, "MyAttachments") as IEnumerable<IFormInContext>) ?? new IFormInContext[0];
			if (live.Pull(m, "CanMakeImage") as bool? == true)
			{
				var fu = FutureVersion.NewReuse(m, live);
				fu.correction = imgs.Any();
				fu.waive = live.Pull(m, "NeedWaiver") as List<Issue>;
				l.Add(fu);
			}
			l.AddRange(imgs);
			return l;
		}
		public ObservableCollection<IFormInContext> AvailableVersions
		{
			get { return pull_availableversions.collection as ObservableCollection<IFormInContext>; }
		}

		public PullField<IFormInContext> pullf_ver2print = new PullField<IFormInContext>();
		IFormInContext Version(IMarkDirty m)
		{
			return pullf_ver2print.Get(m) ?? pull_availableversions.Get(m).FirstOrDefault();
		}
		/// <summary>The chosen version, or the first one offered while none is chosen.</summary>
		public IFormInContext VersionToPrint
		{
			get { return Version(null); }
			set
			{
				if (pullf_ver2print.Look == value) return;
				livepgin = null;
				pullf_ver2print.Set(value);
			}
		}
		/// <summary>The image made for this choice during the job takes the place of the version.</summary>
		public IFormInContext DynamicVersionToPrint
		{
			set { VersionToPrint = value; pull_xpsready.SetDirty(); }
		}
		/// <summary>Holds the version shown now, so the list the user opens no longer moves it.</summary>
		public void StopGetVersionToPrint()
		{
			if (pullf_ver2print.Look == null) pullf_ver2print.Set(VersionToPrint);
		}
		public object Xps { get { return VersionToPrint?.Xps; } }
		public string Error { get { return VersionToPrint?.Error; } }

		CTPaginator _livepgin;
		/// <summary>Pages of a version that is not a stored image come from the live form.</summary>
		public CTPaginator livepgin
		{
			get
			{
				var v = VersionToPrint;
				if (_livepgin == null && v != null && !v.IsAttachment && !(v is FutureVersion))
					_livepgin = new CTPaginator(mysynch) { FormToPrint = v };
				return _livepgin;
			}
			set { _livepgin = value; }
		}

		public PullProperty<bool> pull_xpsready = new PullProperty<bool>();
		/// <summary>A stored image is ready once its XPS is loaded (asked for here); a live form is always ready.</summary>
		bool compute_xpsready(IMarkDirty m)
		{
			var v = Version(m);
			if (v == null || v is FutureVersion) return false;
			if (!v.IsAttachment) return true;
			return v.Pull(m, "XpsReady") as bool? == true;
		}
		public bool XpsReady { get { return pull_xpsready.Get(null); } }
		#endregion

		#region selection and copies
		PullField<bool?> pullf_printselected = new PullField<bool?>();
		public PullProperty<bool?> pull_printselected = new PullProperty<bool?>();
		/// <summary>A form printed on its own is selected until unticked; one whose printing is stopped never is.</summary>
		bool? compute_printselected(IMarkDirty m)
		{
			if (live.Pull(m, "StopPrint") as bool? == true) return false;
			var s = pullf_printselected.Get(m);
			if (s == null && pack.pullf_singular.Get(m) != null) return true;
			return s;
		}
		public bool? PrintSelected
		{
			get { return pull_printselected.Get(null); }
			set { pullf_printselected.Set(value); pull_printselected.SetDirty(); }
		}

		public PullField<int> pullf_doccopies = new PullField<int>(1);
		public int DocCopies { get { return pullf_doccopies.Get(null); } }
		#endregion

		#region layout
		/// <summary>Pages of the version: the loaded XPS's count for an image; -1 while unknown.</summary>
		public int ActualPages
		{
			get
			{
				var v = VersionToPrint;
				if (v == null || !XpsReady) return -1;
				var x = v.Xps as XpsDoc;
				if (v.IsAttachment) return x == null ? -1 : x.PageCount;
				return v.NumPages;
			}
		}

		/// <summary>Two-sided printing of an odd page count adds a blank page, so each copy starts on its own sheet.</summary>
		public int PagesToPrint
		{
			get
			{
				int n = ActualPages;
				if (n <= 0) return 0;
				if ((n & 1) == 1 && pull_effectivesides.Get(ForceWait.Handle) != Duplexing.OneSided) n++;
				return n;
			}
		}
		public int DocPagesToPrint { get { return PagesToPrint * DocCopies; } }
		public bool IsFillerPage(int page) { return page >= ActualPages; }
		public int PhysicalPage(int page) { return page; }

		public PullProperty<Duplexing> pull_effectivesides = new PullProperty<Duplexing>();
		/// <summary>The printer's sides setting; a single page is always one-sided.</summary>
		Duplexing compute_effectivesides(IMarkDirty m)
		{
			var v = Version(m);
			if (v == null || v.NumPages <= 1) return Duplexing.OneSided;
			var p = pack.pull_currentprinter.Get(m);
			if (p == null) return Duplexing.OneSided;
			return p.pull_usesides.Get(m) ?? Duplexing.OneSided;
		}

		/// <summary>The version's paper: Legal when taller than 11 inches, else Letter.</summary>
		public PageMediaSize PaperSize
		{
			get
			{
				var v = VersionToPrint;
				var ps = v == null ? null : v.PaperSize;
				double w = 816, h = 1056;
				var x = v == null ? null : v.Xps as XpsDoc;
				if (x != null) { w = x.PageWidth; h = x.PageHeight; }
				else if (ps != null && ps.Length >= 2) { w = ps[0]; h = ps[1]; }
				return new PageMediaSize(h > 1056 ? PageMediaSizeName.NorthAmericaLegal : PageMediaSizeName.NorthAmericaLetter, w, h);
			}
		}
		public string PaperType
		{
			get { return VersionToPrint == null ? null : WorkingPrinter.PaperChoice.ShowValue(PaperSize.PageMediaSizeName); }
		}

		public PullProperty<double> pull_scale = new PullProperty<double>();
		/// <summary>
		/// Percent the pages shrink to fit the printer's paper: 100 when they fit or paper is
		/// mixed; a Legal page on Letter paper gives 78.
		/// </summary>
		double compute_scale(IMarkDirty m)
		{
			var p = pack.pull_currentprinter.Get(m);
			var v = Version(m);
			if (p == null || v == null || p.UsePaper == "Mixed") return 100d;
			var pm = p.pull_pagemediasize.Get(m);
			var ps = v.PaperSize;
			if (pm == null || !pm.Width.HasValue || !pm.Height.HasValue || ps == null || ps.Length < 2) return 100d;
			double s = System.Math.Min(pm.Width.Value / ps[0], pm.Height.Value / ps[1]);
			return s >= 1 ? 100d : System.Math.Floor(s * 100);
		}
		public double Scale { get { return pull_scale.Get(null); } }

		public PullProperty<string> pull_watermark = new PullProperty<string>();
		string compute_watermark(IMarkDirty m) { return Version(m)?.GetWatermark(m); }
		public string Watermark { get { return pull_watermark.Get(null); } }
		#endregion

		#region signatures
		public PullProperty<bool?> pull_hascertink = new PullProperty<bool?>();
		public bool? HasCertInk { get { return pull_hascertink.Get(null); } }
		/// <summary>The signature spots of the version, for certificate ink drawn over its pages.</summary>
		public XElement compute_signshot(IMarkDirty m)
		{
			return Version(m)?.Pull(m, "SignShot") as XElement;
		}
		#endregion
	}
}
