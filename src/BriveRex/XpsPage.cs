using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using CT;
using Deadlock;

namespace BriveRex
{
	/// <summary>
	/// One loaded XPS document, shared by every page that shows the same address; LastUse
	/// is refreshed by Refer so the least used one goes first when the table is full.
	/// </summary>
	public class DocInstance
	{
		internal XpsDocument xps;
		internal Package package;
		internal byte[] content;
		internal DateTime LastUse = DateTime.Now;
		internal PullField<int> version = new PullField<int>(0);
		public int PageCount { get; internal set; }
		public double PageWidth { get; internal set; } = 816.0;
		public double PageHeight { get; internal set; } = 1056.0;
		public void Refer() { LastUse = DateTime.Now; }
		public byte[] ContentHash()
		{
			using (var sha = SHA1.Create()) return sha.ComputeHash(content ?? new byte[0]);
		}
	}

	/// <summary>
	/// Reads XPS documents by address (web or file) or from given bytes into memory packages, keeps at most
	/// MaxTotalXps of them and hands out XpsDoc wrappers.
	/// </summary>
	public static class XPSReader2
	{
		public const int MaxTotalXps = 50;
		internal static Dictionary<Uri, DocInstance> docs = new Dictionary<Uri, DocInstance>();
		static Dictionary<Uri, PullField<int>> flushes = new Dictionary<Uri, PullField<int>>();

		/// <summary>
		/// The caller depends on the address: FlushDocument makes it read again.
		/// </summary>
		public static XpsDoc GetDoc(Uri u, IMarkDirty m)
		{
			PullField<int> f;
			lock (docs)
				if (!flushes.TryGetValue(u, out f)) flushes[u] = f = new PullField<int>(0);
			f.Get(m);
			return Load(u);
		}

		public static XpsDoc GetDoc(Uri u, TimeSpan wait)
		{
			var t = System.Threading.Tasks.Task.Run(() => Load(u));
			if (!t.Wait(wait)) throw new TimeoutException("XPS document " + u + " did not load in " + wait);
			return t.Result;
		}

		/// <summary>The document of these bytes (a stored image), kept under the address u.</summary>
		public static XpsDoc GetDoc(Uri u, byte[] data) { return Load(u, data); }

		public static void FlushDocument(Uri u)
		{
			DocInstance d; PullField<int> f;
			lock (docs)
			{
				if (docs.TryGetValue(u, out d)) Drop(u, d);
				flushes.TryGetValue(u, out f);
			}
			if (f != null) f.Set(f.Look + 1);
		}

		static void Drop(Uri u, DocInstance d)
		{
			docs.Remove(u);
			PackageStore.RemovePackage(u);
			try { d.xps.Close(); } catch { }
		}

		/// <summary>
		/// Page count and first page size read from the package's XML parts (no WPF objects, so it
		/// runs on any thread).
		/// </summary>
		static void Measure(DocInstance d)
		{
			var parts = d.package.GetParts().ToList();
			Func<string, XElement> first = ct =>
			{
				var part = parts.FirstOrDefault(p => p.ContentType == ct);
				if (part == null) return null;
				using (var st = part.GetStream()) return XElement.Load(st);
			};
			var fd = first("application/vnd.ms-package.xps-fixeddocument+xml");
			if (fd != null) d.PageCount = fd.Elements().Count(e => e.Name.LocalName == "PageContent");
			var fp = first("application/vnd.ms-package.xps-fixedpage+xml");
			double w, h;
			if (fp != null && double.TryParse((string)fp.Attribute("Width"), NumberStyles.Float, CultureInfo.InvariantCulture, out w)
				&& double.TryParse((string)fp.Attribute("Height"), NumberStyles.Float, CultureInfo.InvariantCulture, out h))
			{ d.PageWidth = w; d.PageHeight = h; }
		}

		static XpsDoc Load(Uri u, byte[] data = null)
		{
			DocInstance d;
			lock (docs)
				if (docs.TryGetValue(u, out d)) { d.Refer(); return new XpsDoc(d.xps); }
			if (data == null && u.IsFile) data = File.ReadAllBytes(u.LocalPath);
			else if (data == null) using (var wc = new WebClient()) data = wc.DownloadData(u);
			var pack = Package.Open(new MemoryStream(data), FileMode.Open, FileAccess.Read);
			d = new DocInstance { package = pack, content = data };
			lock (docs)
			{
				DocInstance had;
				if (docs.TryGetValue(u, out had)) { pack.Close(); had.Refer(); return new XpsDoc(had.xps); }
				while (docs.Count >= MaxTotalXps)
				{
					var old = docs.OrderBy(a => a.Value.LastUse).First();
					Drop(old.Key, old.Value);
				}
				PackageStore.AddPackage(u, pack);
				d.xps = new XpsDocument(pack, CompressionOption.NotCompressed, u.AbsoluteUri);
				Measure(d);
				docs[u] = d;
			}
			return new XpsDoc(d.xps);
		}
	}

	/// <summary>
	/// Shows one page of the XPS document at Url (or, when Url is empty, at AltUrl); load
	/// failures go to ErrorHandler.
	/// </summary>
	public class XpsPage : DocumentPageView, IDependencyShadow, IContextBound
	{
		public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(XpsPage), new PropertyMetadata(null, DependencyShadow.Shadow));
		public static readonly DependencyProperty AltUrlProperty = DependencyProperty.Register("AltUrl", typeof(string), typeof(XpsPage), new PropertyMetadata(null, DependencyShadow.Shadow));
		public string Url { get { return (string)GetValue(UrlProperty); } set { SetValue(UrlProperty, value); } }
		public string AltUrl { get { return (string)GetValue(AltUrlProperty); } set { SetValue(AltUrlProperty, value); } }

		public DependencyShadow general_dependencies { get; private set; }
		public EnhancedSyncContext mysynch { get; private set; }
		internal PullProperty<string> pull_alturl = new PullProperty<string>();
		internal PullProperty<string> pull_effectiveurl = new PullProperty<string>();
		DocMan main;

		public XpsPage()
		{
			mysynch = EnhancedSyncContext.Cur();
			general_dependencies = new DependencyShadow(this);
			pull_alturl.generate = m => general_dependencies.GetValue<string>(m, AltUrlProperty);
			pull_effectiveurl.generate = m =>
			{
				var u = general_dependencies.GetValue<string>(m, UrlProperty);
				return string.IsNullOrEmpty(u) ? pull_alturl.Get(m) : u;
			};
			main = new DocMan(this, false);
			main.pull_paginator.MainThreadNotify = () => DocumentPaginator = main.pull_paginator.Get(null);
			Loaded += (s, e) => DocumentPaginator = main.pull_paginator.Get(null);
		}

		internal void ErrorHandler(Exception ex)
		{
			ErrorManagement.ReportException(ex);
		}
	}
}
