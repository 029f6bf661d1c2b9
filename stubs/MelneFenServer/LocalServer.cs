// Local replacement of the program's server (the real one can't be had): one small HTTP host on
// 127.0.0.1 only, plain HTTP and TLS (test certificate) on the same port, that tests start and
// stop. The MeldeTro pages (agentdata.aspx, xdict.aspx, focussupport.aspx, datahws2.aspx, REST.aspx) go
// through MeldeTro's own server half (MeldeTroHost); /MelneFen/issue is the todo REST address;
// any other GET answers a file under Root. It also acts as an HTTP proxy (absolute request
// targets and CONNECT), so fixed outside addresses (vaultapi.example, static.example) can be
// pointed here through WebRequest.DefaultWebProxy. Everything is kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelneFenServer
{
	public class Request
	{
		public string Method, Path, Query;
		public NameValueCollection Headers = new NameValueCollection();
		public byte[] Body = new byte[0];
		public bool Secure;
	}

	public class Reply
	{
		public int Code = 200;
		public string Type = "text/plain; charset=utf-8";
		public byte[] Body = new byte[0];
		public static Reply Text(string s, string type = "text/plain; charset=utf-8", int code = 200) { return new Reply { Code = code, Type = type, Body = Encoding.UTF8.GetBytes(s ?? string.Empty) }; }
		/// <summary>An error as the services send it: the serialized exception as JSON.</summary>
		public static Reply Error(Exception ex, int code = 500) { return Text(JsonConvert.SerializeObject(ex), "application/json", code); }
	}

	public class LocalServer : IDisposable
	{
		public int Port { get; private set; }
		public string Root;
		public readonly AgentDataService AgentData = new AgentDataService();
		public readonly CifService Cif = new CifService();
		public readonly InputMapService InputMaps = new InputMapService();
		public readonly ToolTipStore ToolTips = new ToolTipStore();
		public readonly FolderService Folders = new FolderService();
		public readonly BindingStore Bindings = new BindingStore();
		public readonly Dictionary<string, MeldeTroHost> Pages = new Dictionary<string, MeldeTroHost>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Todos posted to /MelneFen/issue, by folder: the login that posted and the foldertodo.</summary>
		readonly Dictionary<Guid, Tuple<string, JObject>> todos = new Dictionary<Guid, Tuple<string, JObject>>();

		TcpListener listener;
		readonly X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(TestCertificate.Pfx), TestCertificate.Password);

		/// <summary>ServicePath value for the clients: 127.0.0.1:port.</summary>
		public string ServicePath { get { return "127.0.0.1:" + Port; } }
		/// <summary>The certificate the https side shows (for the tests' trust check).</summary>
		public X509Certificate2 Certificate { get { return cert; } }

		public static LocalServer Start(string root, int port = 0)
		{
			var s = new LocalServer { Root = root };
			s.Pages["agentdata.aspx"] = new MeldeTroHost(typeof(AgentData.IAgentData), s.AgentData);
			s.Pages["xdict.aspx"] = new MeldeTroHost(typeof(xdict.IXDict), new XDictService(s));
			s.Pages["focussupport.aspx"] = new MeldeTroHost(Type.GetType("FocusSupportWS.IFocusSupportWS, MelneFen", true), new FocusSupportService(s));
			s.Pages["datahws2.aspx"] = new MeldeTroHost(typeof(BriveRex.IDataH), new DataHService(s), typeof(IDataHEdits));
			s.Pages["REST.aspx"] = new MeldeTroHost(Type.GetType("FocusFolderService.IFocusFolder, MelneFen", true), s.Folders);
			s.listener = new TcpListener(IPAddress.Loopback, port);
			s.listener.Start();
			s.Port = ((IPEndPoint)s.listener.LocalEndpoint).Port;
			Task.Run(s.AcceptLoop);
			return s;
		}

		public void Stop() { listener?.Stop(); }
		public void Dispose() { Stop(); }

		async Task AcceptLoop()
		{
			while (true)
			{
				TcpClient c;
				try { c = await listener.AcceptTcpClientAsync(); } catch { return; }
				_ = Task.Run(() => { using (c) try { Serve(c); } catch { } });
			}
		}

		void Serve(TcpClient c)
		{
			Stream s = c.GetStream();
			bool secure = false;
			while (true)
			{
				var first = new byte[1];
				if (!secure && c.Client.Receive(first, SocketFlags.Peek) == 1 && first[0] == 0x16)
				{
					var ssl = new SslStream(s);
					ssl.AuthenticateAsServer(cert, false, System.Security.Authentication.SslProtocols.Tls12, false);
					s = ssl; secure = true;
				}
				Request r = Read(s);
				if (r == null) return;
				r.Secure = secure;
				if (r.Method == "CONNECT")
				{
					Write(s, "HTTP/1.1 200 Connection established\r\n\r\n");
					continue;
				}
				Reply a;
				try { a = Handle(r); } catch (Exception ex) { a = Reply.Error(ex); }
				Write(s, "HTTP/1.1 " + a.Code + " " + ((HttpStatusCode)a.Code) + "\r\nContent-Type: " + a.Type + "\r\nContent-Length: " + a.Body.Length + "\r\nConnection: close\r\n\r\n");
				if (r.Method != "HEAD") s.Write(a.Body, 0, a.Body.Length);
				s.Flush();
				return;
			}
		}

		static void Write(Stream s, string text) { var b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); s.Flush(); }

		static string Line(Stream s)
		{
			var sb = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
			return b < 0 && sb.Length == 0 ? null : sb.ToString();
		}

		static Request Read(Stream s)
		{
			string first = Line(s);
			if (string.IsNullOrEmpty(first)) return null;
			string[] parts = first.Split(' ');
			var r = new Request { Method = parts[0] };
			string target = parts[1];
			// A proxied request names the whole address; only its path and query matter here.
			if (target.StartsWith("http://") || target.StartsWith("https://")) target = new Uri(target).PathAndQuery;
			int q = target.IndexOf('?');
			r.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
			r.Query = q < 0 ? string.Empty : target.Substring(q + 1);
			string h;
			while (!string.IsNullOrEmpty(h = Line(s)))
			{
				int colon = h.IndexOf(':');
				if (colon > 0) r.Headers.Add(h.Substring(0, colon).Trim(), h.Substring(colon + 1).Trim());
			}
			int len;
			if (int.TryParse(r.Headers["Content-Length"], out len) && len > 0)
			{
				r.Body = new byte[len];
				for (int got = 0, n; got < len; got += n)
					if ((n = s.Read(r.Body, got, len - got)) <= 0) break;
			}
			return r;
		}

		Reply Handle(Request r)
		{
			string page = r.Path.Split('/').Last();
			MeldeTroHost host;
			if (Pages.TryGetValue(page, out host)) return host.Handle(r);
			if (r.Path.Contains("/cif/")) return Cif.Handle(r);
			if (r.Path.TrimEnd('/').EndsWith("/MelneFen/issue", StringComparison.OrdinalIgnoreCase)) return Todos(r);
			if (CreditBureau.Serves(r)) return CreditBureau.Answer(Root, r);
			if (LoanProspector.Serves(r)) return LoanProspector.Answer(r);
			if (BindingStore.Serves(r)) return Bindings.Handle(Root, r);
			if (DataModelServices.Serves(r)) return DataModelServices.Answer(Root, r);
			if (InputMapService.Serves(r)) return InputMaps.Handle(r);
			if (ToolTipStore.Serves(r)) return ToolTips.Handle(r);
			if (r.Method != "GET" && r.Method != "HEAD") return Reply.Text("not found", code: 404);
			string file = Path.GetFullPath(Path.Combine(Root ?? ".", r.Path.TrimStart('/')));
			if (Root == null || !file.StartsWith(Path.GetFullPath(Root)) || !File.Exists(file)) return Reply.Text("not found", code: 404);
			return new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(file) };
		}

		/// <summary>
		/// The todo address, for the login of the Bearer token (from OLogin). POST takes a folder's
		/// todo (foldertodo JSON: folder, target, company, issues) and keeps it in place of that
		/// folder's earlier one; GET answers, as XML folder/issue, the todos the login posted or
		/// whose issues notify it (email!login).
		/// </summary>
		Reply Todos(Request r)
		{
			string auth = r.Headers["Authorization"] ?? string.Empty;
			string login = auth.StartsWith("Bearer ") ? AgentData.LoginOfToken(auth.Substring(7)) : null;
			if (login == null) return Reply.Error(new UnauthorizedAccessException("A valid bearer token is required"), 401);
			lock (todos)
			{
				if (r.Method == "POST")
				{
					var sent = JObject.Parse(Encoding.UTF8.GetString(r.Body));
					todos[(Guid)sent["folder"]] = Tuple.Create(login, sent);
					return Reply.Text(new JObject { ["folder"] = sent["folder"], ["issues"] = (sent["issues"] as JArray)?.Count ?? 0 }.ToString(), "application/json");
				}
				var mine = todos.Where(t => t.Value.Item1 == login || t.Value.Item2.SelectTokens("issues[*].notify[*]").Any(n => (string)n == "email!" + login));
				return Reply.Text(new XElement("todos", mine.Select(t => new XElement("folder", new XAttribute("uuid", t.Key.ToString("N")),
					(t.Value.Item2["issues"] ?? new JArray()).Select(i => new XElement("issue", new XAttribute("description", (string)i["description"] ?? string.Empty),
						new XAttribute("comment", (string)i["comment"] ?? string.Empty), new XAttribute("satisfied", ((bool?)i["satisfied"] ?? false) ? "true" : "false"),
						i["noticed"] == null || i["noticed"].Type == JTokenType.Null ? null : new XAttribute("noticed", (DateTime)i["noticed"])))))).ToString(), "text/xml; charset=utf-8");
			}
		}
	}
}
