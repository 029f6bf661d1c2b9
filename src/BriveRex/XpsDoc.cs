/*
 * Wraps an XpsDocument so callers get null, zero, empty or default values instead of exceptions
 * when the document is missing. Page count, page size and content hash come from a DocInstance
 * looked up by the document Uri in the shared XPSReader2.docs dictionary. Pages and XML parts are
 * read directly from the wrapped document and its package, and both of those reads lock on the
 * wrapped document.
 */
using System;
using System.Linq;
using CT;
using CT.Net;
using System.Windows.Xps.Packaging;
using System.Windows.Documents;
using System.Windows;
using System.IO;
using System.IO.Packaging;
using System.Xml.Linq;
using System.Windows.Markup;

namespace BriveRex
{
	/// <summary>
	/// A relatively simple wrapper around an XpsDocument that pushes some known operations out into program-friendly dependable calls.
	/// </summary>
	public class XpsDoc
	{
		/// <summary>
		/// May be null, so every member checks it and falls back rather than throwing.
		/// </summary>
		private XpsDocument equiv;
		public XpsDoc(XpsDocument wrapped)
		{
			equiv = wrapped;
		}

		public Uri Uri
		{
			get
			{
				if (equiv == null) return null;
				return equiv.Uri;
			}
		}

		public string Description
		{
			get
			{
				if (equiv == null) return string.Empty;
				return equiv.CoreDocumentProperties.Description;
			}
		}

		public string Signature
		{
			get
			{
				// The core properties' modified time serves as a text signature, or null when the
				// document, its properties or the time are absent.
				if ((equiv != null) && (equiv.CoreDocumentProperties != null)) 
				{
					if (equiv.CoreDocumentProperties.Modified.HasValue) return equiv.CoreDocumentProperties.Modified.Value.ToString();
					return null;
				}
				return null;
			}
		}

		public FixedDocumentSequence GetFixedDocumentSequence()
		{
			if (equiv == null) return null;
			// When an instance is registered for this Uri, Refer is called on it before the
			// sequence is returned.
			var data = myinstance();
			if (data != null) data.Refer(); 

			lock (equiv)
			{
				return equiv.GetFixedDocumentSequence();
			}
		}

		static private PageContent ClonePage(PageContent p)
		{
			// The new PageContent gets the same source and base Uri, and its page root is then
			// forced to load, so the page is separate from the one the document caches.
			var pc = new PageContent();
			pc.Source = p.Source;
			((IUriContext)pc).BaseUri = ((IUriContext)p).BaseUri;
			pc.GetPageRoot(true);
			return pc;
		}

		public FixedPage GetPage(int pindex)
		{
			if (pindex < 0) return null;
			var fds = GetFixedDocumentSequence();
			if (fds == null) return null;

			// Only the first document reference is used, and an out-of-range index gives null:
			// index 3 on a three-page document fails the Count check.
			var dr = fds.References.FirstOrDefault();
			if (dr == null) return null;

			// get fixed document
			var fd = dr.GetDocument(true);
			if (fd == null) return null;
			if (!fd.Pages.Any()) return null;
			if (fd.Pages.Count <= pindex) return null;

			var toget = fd.Pages[pindex]; if (toget == null) return null;

			// fix it up. this is not the same if I just get if off the xps document.
			var clone = ClonePage(toget); if (clone == null) return null;
			var realpage = clone.GetPageRoot(true);
			var res = new FixedPage();
			res.Width = realpage.Width;
			res.Height = realpage.Height;
			// The children are copied to a list and cleared from the loaded page first, because a
			// WPF element can have only one parent and adding it to res while still attached would
			// throw.
			var nits = realpage.Children.OfType<UIElement>().ToList();
			realpage.Children.Clear();
			foreach (var nit in nits)
				res.Children.Add(nit);
			return res;
		}

		private DocInstance myinstance()
		{
			var rl = Uri;
			if (rl == null) return null;
			DocInstance data = null;
			// The shared dictionary is locked during the lookup, and a Uri with no entry yields
			// null.
			lock (XPSReader2.docs)
			{
				if (!XPSReader2.docs.TryGetValue(rl, out data)) data = null;
			}
			return data;
		}

		public int PageCount
		{
			get
			{
				var ins = myinstance();
				if (ins == null) return 0;
				return ins.PageCount;
			}
		}

		public double PageWidth
		{
			get
			{
				var ins = myinstance();
				// This fallback size is used when no instance is registered, and PageHeight falls
				// back the same way.
				if (ins == null) return 816.0;
				return ins.PageWidth;
			}
		}

		public double PageHeight
		{
			get
			{
				var ins = myinstance();
				if (ins == null) return 1056.0;
				return ins.PageHeight;
			}
		}

		/// <summary>
		/// Returns only a hash of the content. The XPS sometimes gets modified, so we can only keep the hash, we have to lose the actual content.
		/// </summary>
		public byte[] ContentHash
		{
			get
			{
				var ins = myinstance();
				if (ins == null) return new byte[0];
				return ins.ContentHash();
			}
		}

		internal Package GetMyPackage()
		{
			if (equiv == null) return null;
			var fullu = equiv.Uri;
			if (fullu == null) return null;
			return PackageStore.GetPackage(fullu);
		}

        public XElement GetCertifications()
        {
            return GetPart(Values.CertificationsUri);
        }

        public XElement GetSimpleDataSnapshot()
        {
            return GetPart(Values.SnapShotUri);
        }

		internal XElement GetPart(Uri relativeuri)
		{
            if (equiv == null) return null; PackagePart pkp = null;
            // The part is looked up under the document lock, but its stream is read after the lock
            // is released, and a missing part or any failure to get or parse it gives null.
            lock (equiv)
            {
                Package p = GetMyPackage();
                if (p == null) return null;
                if (!p.PartExists(relativeuri)) return null;
                try
                {
                    pkp = p.GetPart(relativeuri);
                }
                catch
                {
                    return null;
                }
            }
			try
			{
				using (var ms = pkp.GetStream())
				{
					using (var sr = new StreamReader(ms))
					{
						return XElement.Load(sr);
					}
				}
			}
			catch
			{
				return null;
			}

		}
	}
}
