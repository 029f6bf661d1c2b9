/*
 * Loads an input-points XML definition for a target and indexes its entries into dictionaries. Get
 * either loads a test alternate path directly, as a background job when called on the main thread,
 * or fetches the resource through WebManager into FinishStringGet. Every path ends in FinishGet or
 * GetError. Both set IsLoaded to true, so IsLoaded means the attempt has finished, not that it
 * succeeded. After a failure ip is null and every dictionary is empty. Subclasses hook in through
 * _FinishGet and _GetError, and the owning indict is told through RaiseOnLoaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CT;
using CT.Net;
using System.Collections.Generic;

namespace Policy
{
	public class BareInputPoints : CT.PropertyNotifier
	{
		public BasePolicyDict indict;
		/// <summary>
		/// Every element name is resolved in this namespace through IPName.
		/// </summary>
		public const string ipns = "http://schemas.jaldavel.com/2011/inputpoints";
		public XDocument ip = null;
		/// <summary>
		/// blocks is keyed by the name attribute, while paths and lists are keyed by spec. The
		/// string dictionaries hold element text.
		/// </summary>
		public Dictionary<string, XElement> blocks = new Dictionary<string, XElement>();
		public Dictionary<string, XElement> paths = new Dictionary<string, XElement>();
		public Dictionary<string, XElement> lists = new Dictionary<string, XElement>();
		public Dictionary<string, string> strings = new Dictionary<string, string>();
		public Dictionary<string, string> rules = new Dictionary<string, string>();
		public Dictionary<string, string> scripts = new Dictionary<string, string>();
		public Dictionary<string, string> triggers = new Dictionary<string, string>();
		public BareInputPoints()
		{
			Pulls();
		}
		private void Pulls()
		{
			pullf_isloaded.MainThreadNotify = RaiseIsLoaded;
		}
		PullField<bool> pullf_isloaded = new PullField<bool>();
		public string Source = null;

		public virtual XElement TopNodeDriver
		{
			get
			{
				return null;
			}
		}

		protected void SetDoc(XDocument d)
		{
			this.ip = d;
			// Removing old annotations first leaves the document with exactly one back-reference
			// to this owner.
			ip.RemoveAnnotations<BareInputPoints>();
			ip.AddAnnotation(this);
		}

		public static XName IPName(string s)
		{
			return XName.Get(s, ipns);
		}

		/// <summary>
		/// For "blocks" this returns the &lt;block&gt; children of the &lt;blocks&gt; elements.
		/// TrimEnd strips every trailing s, so plural names must end in exactly one.
		/// </summary>
		public static IEnumerable<XElement> etypes(XDocument top, string plural)
		{
			return top.Root.Elements(IPName(plural)).Elements(IPName(plural.TrimEnd('s')));
		}

		private static XmlReaderSettings NoDtdSettings()
		{
			// DTDs are ignored and there is no resolver, so external references are not loaded.
			return new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
		}

		internal void FinishGet(XDocument loaded)
		{
			try
			{
				SetDoc(loaded);
				// A duplicate key, a missing attribute or a missing root throws here. GetError
				// then clears every dictionary, including any already replaced.
				this.blocks = etypes(ip, "blocks").ToDictionary(x => x.Attribute("name").Value, x => x);
				this.paths = etypes(ip, "paths").ToDictionary(x => x.Attribute("spec").Value, x => x);
				this.lists = etypes(ip, "lists").ToDictionary(X => X.Attribute("spec").Value, X => X);
				this.strings = etypes(ip, "strings").ToDictionary(x => x.Attribute("name").Value, x => x.Value);
				this.rules = etypes(ip, "rules").ToDictionary(x => x.Attribute("name").Value, x => x.Value);
				this.scripts = etypes(ip, "scripts").ToDictionary(x => x.Attribute("name").Value, x => x.Value);
				this.triggers = etypes(ip, "triggers").ToDictionary(x => x.Attribute("name").Value, x => x.Value);
				_FinishGet();
				// This is set after _FinishGet, so subclass state is ready before the load
				// notifications go out.
				IsLoaded = true;
			}
			catch (Exception e)
			{
				GetError(e.Message);
			}
		}

		protected void GetError(string msg)
		{
			this.ip = null;
			blocks.Clear();
			paths.Clear();
			lists.Clear();
			scripts.Clear();
			rules.Clear();
			strings.Clear();
			triggers.Clear();
			_GetError(msg);
			// This is set even on failure, so anything waiting for the load always gets a
			// completion.
			IsLoaded = true;
		}

		protected virtual void _GetError(string smg)
		{
			ErrorManagement.WriteToLog("Error loading Input points: " + smg + "\r\n");
		}

		protected virtual void _FinishGet()
		{
		}

		public bool IsLoaded
		{
			get
			{
				return pullf_isloaded.Get();
			}
			protected set
			{
				// IPRaiseOnLoaded runs only when the value changes to true. This class only ever
				// assigns true, so when a reused instance loads again, OnLoaded is not raised a
				// second time.
				if (pullf_isloaded.Look == value)
					return;
				pullf_isloaded.Set(value);
				if (value) IPRaiseOnLoaded();
			}
		}

		private void RaiseIsLoaded()
		{
			_Raise("IsLoaded");
		}

		private void IPRaiseOnLoaded()
		{
			if (indict != null)
				indict.RaiseOnLoaded();
		}

		internal void _FinishGetSourceDirectly()
		{
			var ss = Source;
			if (string.IsNullOrEmpty(ss)) throw new Exception("Source path for Input points is EMPTY");
			Uri uu;
			// Relative paths and file URIs are read through a StreamReader that detects the
			// encoding. Absolute non-file URIs are given to XmlReader directly.
			if (!Uri.TryCreate(ss, UriKind.Absolute, out uu) || uu.IsFile)
				using (var sr = new StreamReader(ss, true))
				using (var xr = XmlReader.Create(sr, NoDtdSettings()))
					FinishGet(XDocument.Load(xr));
			else
				using (var xr = XmlReader.Create(ss, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true }))
					FinishGet(XDocument.Load(xr));
		}

		/// <summary>
		/// Turns exceptions into GetError, because the background job has no caller to catch them.
		/// </summary>
		internal void FinishGetSourceDirectly()
		{
			try
			{
				_FinishGetSourceDirectly();
			}
			catch (Exception e)
			{
				GetError(e.Message);
			}
		}

		public void Get(string target)
		{
			try
			{
				var u = Values.StaticResource(target, "inputpoints.xml");
				var o = TestSupport.TestAlternate(u);
				if (o != null)
				{
					Source = o;
					// On the main thread the load runs as a job. On other threads it runs inline,
					// and exceptions reach the catch below.
					if (TrackedJob.IsInMainThread())
						TrackedJob.RunAsync(FinishGetSourceDirectly);
					else _FinishGetSourceDirectly();
					return;
				}
				var n = new WebManager("Fetching input points definition file") { Url = u, RetryCount = 1 };
				n.OnError = ex => GetError(ex.Message);
				// Source is set before the fetch, so Restart can read it as soon as Get returns.
				Source = u;
				n.Fetch(FinishStringGet);
			}
			catch (Exception e)
			{
				GetError(e.Message);
			}
		}

		internal void FinishStringGet(string s)
		{
			try
			{
				// FinishGet handles its own errors, so this catch covers reader creation and
				// parsing.
				using (var xr = XmlReader.Create(new StringReader(s), NoDtdSettings()))
					FinishGet(XDocument.Load(xr));
			}
			catch (Exception e)
			{
				GetError(e.Message);
			}
		}
	}
}
