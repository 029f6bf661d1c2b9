// Stand-in for Internet Explorer over COM (the SHDocVw and mshtml interop of a host program that can't
// be had here). Only what the program uses: the interfaces of 022's Full_Code.cs (its embedded interop
// copies, which a referenced assembly can't hand on, so that file is a repeat of these) plus IWebBrowser
// and the InternetExplorer coclass: a browser that navigates (GET, or POST with the post data and
// headers given), keeps the page as a document whose forms and fields can be looked up by name, raises
// DocumentComplete when a page is in and OnQuit on Quit. Nothing is shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using mshtml;

namespace mshtml
{
	public interface IHTMLDocument3
	{
		IHTMLElementCollection getElementsByName(string v);
	}

	public interface IHTMLElementCollection : IEnumerable
	{
		object item([Optional] object name, [Optional] object index);
	}

	public interface IHTMLElement
	{
		object getAttribute(string strAttributeName, int lFlags = 0);
	}

	public interface IHTMLFormElement : IEnumerable
	{
		object item([Optional] object name, [Optional] object index);
	}
}

namespace SHDocVw
{
	public interface IWebBrowser
	{
		/// <summary>The page shown (an IHTMLDocument3), null before the first page is in.</summary>
		object Document { get; }
	}

	/// <summary>COM-imported as in the interop, so Navigate's ref arguments may be left out.</summary>
	[ComImport, Guid("0002DF05-0000-0000-C000-000000000046")]
	public interface IWebBrowserApp : IWebBrowser
	{
		void Navigate(string URL, [Optional] ref object Flags, [Optional] ref object TargetFrameName, [Optional] ref object PostData, [Optional] ref object Headers);
		string Name { get; }
		bool Visible { get; set; }
	}

	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_OnQuitEventHandler();

	public class InternetExplorer : IWebBrowserApp
	{
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_OnQuitEventHandler OnQuit;

		public object Document { get; private set; }
		public string Name { get { return "Internet Explorer"; } }
		public bool Visible { get; set; }

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			byte[] body = PostData as byte[] ?? (PostData is string ? Encoding.ASCII.GetBytes((string)PostData) : null);
			string headers = Headers as string;
			Task.Run(() => Load(URL, body, headers));
		}

		void Load(string url, byte[] body, string headers)
		{
			string page;
			try
			{
				var rq = WebRequest.Create(url);
				foreach (string h in (headers ?? string.Empty).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
				{
					int c = h.IndexOf(':');
					if (c <= 0) continue;
					string n = h.Substring(0, c).Trim(), v = h.Substring(c + 1).Trim();
					if (n.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) rq.ContentType = v; else rq.Headers[n] = v;
				}
				if (body != null)
				{
					rq.Method = "POST";
					if (rq.ContentType == null) rq.ContentType = "application/x-www-form-urlencoded";
					using (var s = rq.GetRequestStream()) s.Write(body, 0, body.Length);
				}
				using (var rs = rq.GetResponse())
				using (var sr = new StreamReader(rs.GetResponseStream()))
					page = sr.ReadToEnd();
			}
			catch (WebException ex)
			{
				page = ex.Message; // the error page: no forms
			}
			Document = new Page(page);
			object u = url;
			DocumentComplete?.Invoke(this, ref u);
		}

		public void Quit()
		{
			OnQuit?.Invoke();
		}

		/// <summary>A loaded page: its forms, each with its input, select and textarea fields.</summary>
		class Page : IHTMLDocument3
		{
			readonly List<Form> forms = new List<Form>();

			public Page(string html)
			{
				foreach (Match f in Regex.Matches(html ?? string.Empty, @"<form\b([^>]*)>(.*?)</form>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
				{
					var form = new Form(Attr(f.Groups[1].Value, "name"));
					foreach (Match i in Regex.Matches(f.Groups[2].Value, @"<(input|select)\b([^>]*)>|<textarea\b([^>]*)>(.*?)</textarea>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
					{
						if (i.Groups[3].Success)
							form.Fields.Add(new Field(Attr(i.Groups[3].Value, "name"), WebUtility.HtmlDecode(i.Groups[4].Value)));
						else
							form.Fields.Add(new Field(Attr(i.Groups[2].Value, "name"), Attr(i.Groups[2].Value, "value")));
					}
					forms.Add(form);
				}
			}

			static string Attr(string tag, string name)
			{
				var m = Regex.Match(tag, @"\b" + name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
				if (!m.Success) return null;
				return WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
			}

			public IHTMLElementCollection getElementsByName(string v)
			{
				return new Elements(forms.Where(f => f.Name == v).Cast<object>()
					.Concat(forms.SelectMany(f => f.Fields).Where(e => e.Name == v)));
			}
		}

		class Elements : IHTMLElementCollection
		{
			readonly List<object> items;
			public Elements(IEnumerable<object> e) { items = e.ToList(); }
			public object item(object name, object index)
			{
				if (name is int) return (int)name < items.Count ? items[(int)name] : null;
				return null;
			}
			public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
		}

		class Form : IHTMLFormElement
		{
			public readonly string Name;
			public readonly List<Field> Fields = new List<Field>();
			public Form(string name) { Name = name; }
			/// <summary>By name: the field of that name (the index picks one of several); by number: the field there.</summary>
			public object item(object name, object index)
			{
				if (name is int) return (int)name < Fields.Count ? Fields[(int)name] : null;
				var named = Fields.Where(f => f.Name == name as string).ToList();
				int at = index is int ? (int)index : 0;
				return at < named.Count ? named[at] : null;
			}
			public IEnumerator GetEnumerator() { return Fields.GetEnumerator(); }
			public override string ToString()
			{
				return "<form name=\"" + Name + "\">" + string.Concat(Fields.Select(f => "<input name=\"" + f.Name + "\"/>")) + "</form>";
			}
		}

		class Field : IHTMLElement
		{
			public readonly string Name;
			readonly string value;
			public Field(string name, string v) { Name = name; value = v; }
			public object getAttribute(string strAttributeName, int lFlags = 0)
			{
				if (strAttributeName == "name") return Name;
				if (strAttributeName == "value") return value;
				return null;
			}
		}
	}
}
