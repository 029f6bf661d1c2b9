using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using Newtonsoft.Json.Linq;

namespace CT.Net
{
	/// <summary>
	/// Thrown (or handed to OnError) when a request was cancelled through its ReplyHandler.
	/// </summary>
	public class CancelException : Exception
	{
		public CancelException() : base("The web request was cancelled") { }
	}

	/// <summary>
	/// The caller's handle on a request running in the background.
	/// </summary>
	public class ReplyHandler
	{
		readonly WebManager man;
		public ReplyHandler(WebManager m) { man = m; }
		public void Cancel() { man.Cancel(); }
	}

	/// <summary>
	/// One HTTP request through System.Net: GET, or POST when data is appended, or the given Verb.
	/// Parameters go into the query string, the appended data into the body. Each form (callback,
	/// out/ref exception, OrThrow, TaskAsync) runs the same attempt loop: RetryCount automatic
	/// retries, then AskUserToRetry (callback forms only), then OnError.
	/// </summary>
	public class WebManager : IDisposable
	{
		public delegate void ARIProvider(string action, Exception err, Action retry, Action<Exception> ignore);

		/// <summary>Called with the description when a request starts and when it ends.</summary>
		public static Action<string> OnStart;
		public static Action<string> OnEnd;
		/// <summary>Called on every failed attempt: the error, whether a retry can follow, the manager.</summary>
		public static Action<Exception, bool, WebManager> OnEveryError;

		public string Description;
		public string Url { get; set; }
		public string Verb { get; set; }
		public uint RetryCount { get; set; }
		public ARIProvider AskUserToRetry { get; set; }
		public TimeSpan TimeOut { get; set; } = TimeSpan.FromSeconds(100);
		public RequestCacheLevel CacheLevel { get; set; } = RequestCacheLevel.BypassCache;
		/// <summary>Seconds a cached reply stays good; negative leaves it to the cache level.</summary>
		public int MaxAge { get; set; } = -1;
		public Action<Action> InMainThread { get; set; }
		public Action<Exception> OnError { get; set; }
		public bool QuietError { get; set; }
		/// <summary>"code description" of the last reply, e.g. "200 OK".</summary>
		public string Status { get; private set; }
		/// <summary>When set, the reply body is decrypted with it.</summary>
		public SymmetricAlgorithm PrivateAlg { get; set; }

		readonly List<KeyValuePair<string, string>> parms = new List<KeyValuePair<string, string>>();
		readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
		MemoryStream body;
		string mime;
		volatile bool cancelled;
		volatile HttpWebRequest current;

		public WebManager() : this("Web request") { }
		public WebManager(string description) { Description = description; }

		public string FullUrl
		{
			get
			{
				if (!parms.Any()) return Url;
				string q = string.Join("&", parms.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
				return Url + (Url.Contains("?") ? "&" : "?") + q;
			}
		}

		public void SetParam(string name, string value)
		{
			parms.RemoveAll(p => p.Key == name);
			parms.Add(new KeyValuePair<string, string>(name, value));
		}

		public void SetHeader(string name, string value)
		{
			headers.RemoveAll(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
			headers.Add(new KeyValuePair<string, string>(name, value));
		}

		/// <summary>Drops the parameters and body of the request sent before, so the manager carries a new one.</summary>
		internal void ClearRequest() { parms.Clear(); body = null; mime = null; }

		public void AppendData(string data) { AppendData(data, mime ?? "application/x-www-form-urlencoded"); }
		public void AppendData(string data, string mimetype)
		{
			AppendData(Encoding.UTF8.GetBytes(data ?? string.Empty));
			mime = mimetype;
		}
		public void AppendData(byte[] data)
		{
			if (body == null) body = new MemoryStream();
			body.Write(data, 0, data.Length);
			if (mime == null) mime = "application/octet-stream";
		}

		internal void Cancel()
		{
			cancelled = true;
			current?.Abort();
		}

		public void Dispose()
		{
			Cancel();
			body?.Dispose();
		}

		byte[] Once()
		{
			if (cancelled) throw new CancelException();
			var req = (HttpWebRequest)WebRequest.Create(FullUrl);
			req.Method = Verb ?? (body != null ? "POST" : "GET");
			req.Timeout = req.ReadWriteTimeout = (int)TimeOut.TotalMilliseconds;
			if (CacheLevel == RequestCacheLevel.CacheIfAvailable && MaxAge >= 0)
				req.CachePolicy = new HttpRequestCachePolicy(HttpCacheAgeControl.MaxAge, TimeSpan.FromSeconds(MaxAge));
			else
				req.CachePolicy = new RequestCachePolicy(CacheLevel);
			foreach (var h in headers)
			{
				if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) req.ContentType = h.Value;
				else if (string.Equals(h.Key, "Accept", StringComparison.OrdinalIgnoreCase)) req.Accept = h.Value;
				else if (string.Equals(h.Key, "User-Agent", StringComparison.OrdinalIgnoreCase)) req.UserAgent = h.Value;
				else req.Headers[h.Key] = h.Value;
			}
			current = req;
			try
			{
				if (body != null && req.Method != "GET" && req.Method != "HEAD")
				{
					if (req.ContentType == null) req.ContentType = mime;
					byte[] b = body.ToArray();
					req.ContentLength = b.Length;
					using (Stream s = req.GetRequestStream())
						s.Write(b, 0, b.Length);
				}
				using (var resp = (HttpWebResponse)req.GetResponse())
				{
					Status = (int)resp.StatusCode + " " + resp.StatusDescription;
					return ReadAll(resp);
				}
			}
			catch (WebException wex) when (wex.Status == WebExceptionStatus.RequestCanceled || cancelled)
			{
				throw new CancelException();
			}
			catch (WebException wex) when (wex.Response is HttpWebResponse)
			{
				// A service error body (a serialized exception, {"ClassName":..., "Message":...})
				// becomes the message of the WebException.
				var resp = (HttpWebResponse)wex.Response;
				Status = (int)resp.StatusCode + " " + resp.StatusDescription;
				string text = Text(ReadAll(resp));
				string msg = null;
				try { msg = (string)JObject.Parse(text)["Message"]; } catch { }
				if (string.IsNullOrEmpty(msg)) throw;
				throw new WebException(msg, wex, wex.Status, wex.Response);
			}
			finally { current = null; }
		}

		static byte[] ReadAll(WebResponse resp)
		{
			using (Stream s = resp.GetResponseStream())
			using (var ms = new MemoryStream())
			{
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// The attempt loop: the first try plus RetryCount retries; the last error is thrown.
		/// </summary>
		byte[] Run()
		{
			OnStart?.Invoke(Description);
			try
			{
				for (uint attempt = 0; ; attempt++)
				{
					try
					{
						byte[] got = Once();
						if (PrivateAlg != null)
							using (var dec = PrivateAlg.CreateDecryptor())
								got = dec.TransformFinalBlock(got, 0, got.Length);
						return got;
					}
					catch (CancelException) { throw; }
					catch (Exception ex)
					{
						bool more = attempt < RetryCount;
						OnEveryError?.Invoke(ex, more || AskUserToRetry != null, this);
						if (!more) throw;
					}
				}
			}
			finally { OnEnd?.Invoke(Description); }
		}

		static string Text(byte[] b)
		{
			if (b == null) return null;
			using (var sr = new StreamReader(new MemoryStream(b), Encoding.UTF8, true))
				return sr.ReadToEnd();
		}

		static XElement Xml(byte[] b)
		{
			string s = Text(b);
			return string.IsNullOrWhiteSpace(s) ? null : XElement.Parse(s);
		}

		void Main(Action a)
		{
			if (InMainThread != null) InMainThread(a);
			else a();
		}

		void Fail(Exception ex)
		{
			OnError?.Invoke(ex);
		}

		/// <summary>
		/// Runs the request in the background and hands the reply (or the error) to the main
		/// thread. A cancelled request never delivers its reply.
		/// </summary>
		ReplyHandler Go(Action<byte[]> cb)
		{
			Task.Run(() =>
			{
				byte[] got = null; Exception err = null;
				try { got = Run(); } catch (Exception ex) { err = ex; }
				if (cancelled) err = new CancelException();
				if (err != null && !(err is CancelException) && AskUserToRetry != null)
				{
					Main(() => AskUserToRetry(Description, err, () => Go(cb), Fail));
					return;
				}
				Main(() =>
				{
					if (err != null) { Fail(err); return; }
					try { cb(got); } catch (Exception ex) { Fail(ex); }
				});
			});
			return new ReplyHandler(this);
		}

		public ReplyHandler Fetch(Action<string> cb) { return Go(b => cb(Text(b))); }
		public ReplyHandler FetchXml(Action<XElement> cb) { return Go(b => cb(Xml(b))); }
		public ReplyHandler FetchBytes(Action<byte[]> cb) { return Go(cb); }

		public string FetchOrThrow() { return Text(Run()); }
		public XElement FetchXmlOrThrow() { return Xml(Run()); }
		public byte[] FetchBytesOrThrow() { return Run(); }

		public string Fetch(out Exception ex) { return Catch(FetchOrThrow, out ex); }
		public XElement FetchXml(out Exception ex) { return Catch(FetchXmlOrThrow, out ex); }
		public byte[] FetchBytes(out Exception ex) { return Catch(FetchBytesOrThrow, out ex); }

		static T Catch<T>(Func<T> f, out Exception ex)
		{
			ex = null;
			try { return f(); }
			catch (Exception e) { ex = e; return default(T); }
		}

		public Task<string> FetchTaskAsync() { return Task.Run(() => FetchOrThrow()); }
		public Task<XElement> FetchXmlTaskAsync() { return Task.Run(() => FetchXmlOrThrow()); }
		public Task<byte[]> FetchBytesTaskAsync() { return Task.Run(() => FetchBytesOrThrow()); }
	}

	/// <summary>
	/// The ref-exception forms (an instance method can't differ from the out form by ref alone).
	/// </summary>
	public static class WebManagerRefForms
	{
		public static string Fetch(this WebManager wm, ref Exception ex) { string r = wm.Fetch(out Exception e); ex = e; return r; }
		public static XElement FetchXml(this WebManager wm, ref Exception ex) { XElement r = wm.FetchXml(out Exception e); ex = e; return r; }
		public static byte[] FetchBytes(this WebManager wm, ref Exception ex) { byte[] r = wm.FetchBytes(out Exception e); ex = e; return r; }
		/// <summary>quiet marks the errors as not worth reporting (QuietError).</summary>
		public static string Fetch(this WebManager wm, bool quiet, ref Exception ex) { wm.QuietError = quiet; return wm.Fetch(ref ex); }
	}
}
