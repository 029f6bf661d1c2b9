// Part of the local replacement server: the agentdata.aspx service (IAgentData), in memory.
// Methods carry the contract's names and parameter order (MeldeTroHost binds them by name);
// what the clients' jobs need is here: login tokens, users and roles, folders (query, info,
// fetch, checkout, check-in, undo, post, rename, temp save), profile, attachments and their
// parts (a package attachment is a zip: a part is an entry), totals, aliases and messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using MeldeTro;
using Newtonsoft.Json.Linq;

namespace MelneFenServer
{
	public class AgentDataService : IAuthenticator
	{
		public class Account { public int id; public string login, password; public int company; public List<string> roles = new List<string>(); public XElement profile = new XElement("profile"); }
		public class StoredFolder
		{
			public int id; public Guid uuid; public string name, target, status = "normal", checkedOutBySession, nextaction;
			public int checkedOutBy, customer, provider; public bool seed, viable = true;
			public DateTime createdon = DateTime.UtcNow, lastmodified = DateTime.UtcNow;
			public XElement data, recovery, totals; public string ids = string.Empty;
		}
		public class Attachment { public Guid key; public byte[] data; public string title, extension; public long timestamp; public int folderid; }

		readonly object sync = new object();
		public readonly List<Account> Accounts = new List<Account>();
		public readonly List<StoredFolder> Folders = new List<StoredFolder>();
		readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
		readonly Dictionary<Guid, Attachment> attachments = new Dictionary<Guid, Attachment>();
		readonly Dictionary<string, int> aliases = new Dictionary<string, int>();
		readonly Dictionary<string, List<string>> messages = new Dictionary<string, List<string>>();

		[ThreadStatic] static Account me;
		[ThreadStatic] static string mysession;

		public Account AddUser(string login, string password, int company, params string[] roles)
		{
			lock (sync)
			{
				var a = new Account { id = Accounts.Count + 1, login = login, password = password, company = company };
				a.roles.AddRange(roles);
				Accounts.Add(a);
				return a;
			}
		}

		public string LoginOfToken(string token) { lock (sync) return token != null && tokens.TryGetValue(token, out var l) ? l : null; }

		// IAuthenticator: the password of an authenticated call is the token OLogin gave.
		public bool Authenticate(string user, string password, bool useRetries)
		{
			me = null; mysession = null;
			if (LoginOfToken(password) != user) return false;
			lock (sync) me = Accounts.FirstOrDefault(a => a.login == user);
			return me != null;
		}
		public bool ChangeAuthentication(string newpassword) { if (me == null) return false; me.password = newpassword; return true; }
		/// <summary>ChangePassword: the signed-in account's own password, as ChangeAuthentication sets it.</summary>
		public bool ChangePassword(string newpassword) { lock (sync) return ChangeAuthentication(newpassword); }
		public string LastAuthenticationError { get { return me == null ? "permission denied" : null; } }
		public object AuthenticationIdentity { get { return me; } }
		public void SetSession(string sessionid) { mysession = sessionid; }

		static XElement UserX(Account a)
		{
			return new XElement("user", new XAttribute("id", a.id), new XAttribute("username", a.login), new XAttribute("name", a.login), new XAttribute("email", a.login),
				new XAttribute("companyid", a.company), new XAttribute("role", a.roles.FirstOrDefault() ?? string.Empty));
		}

		public XElement OLogin(string username, string password)
		{
			Account a;
			lock (sync) a = Accounts.FirstOrDefault(x => x.login == username && x.password == password);
			if (a == null) throw new ServiceException("Login refused: unknown login name or wrong password");
			string token = Guid.NewGuid().ToString("N");
			lock (sync) tokens[token] = a.login;
			var x2 = UserX(a);
			x2.Name = "login";
			x2.SetAttributeValue("token", token);
			return x2;
		}
		public XElement Login2(string username, string password) { return OLogin(username, password); }
		public string RefreshToken() { string t = Guid.NewGuid().ToString("N"); lock (sync) tokens[t] = me.login; return t; }

		Account ById(int id) { lock (sync) return Accounts.FirstOrDefault(a => a.id == id); }
		public XElement GetUserInfo(int userid) { var a = ById(userid); if (a == null) throw new ServiceException("No such account: " + userid); return UserX(a); }
		public XElement GetMyUserInfo() { return UserX(me); }
		public XElement GetUsers(string userids)
		{
			var want = userids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
			lock (sync)
				return new XElement("users", Accounts.Where(a => want.Contains(a.id.ToString()) || want.Contains("\"" + a.login + "\"")).Select(UserX));
		}
		public XElement GetCoWorkers() { lock (sync) return new XElement("users", Accounts.Where(a => a.company == me.company).Select(UserX)); }
		/// <summary>Roles as "company,role" lines, optionally for one company.</summary>
		public string GetHats(string accountid, string company, string token)
		{
			Account a;
			lock (sync) a = Accounts.FirstOrDefault(x => x.id.ToString() == accountid || x.login == accountid) ?? (token != null ? Accounts.FirstOrDefault(x => x.login == LoginOfToken(token)) : null);
			if (a == null) throw new ServiceException("No such account: " + accountid);
			return string.Join("\n", a.roles.Select(r => a.company + "," + r).Where(h => company == null || h.StartsWith(company + ",")));
		}
		public string GetRoleHolders(string company, string role)
		{
			lock (sync) return string.Join(" ", Accounts.Where(a => a.company.ToString() == company && a.roles.Contains(role)).Select(a => a.id));
		}
		public int VerifyAccount(string loginname, string company) { lock (sync) return Accounts.Where(a => a.login == loginname).Select(a => a.id).FirstOrDefault(); }
		public int CreateAccount(string loginname, string company, string token)
		{
			if (VerifyAccount(loginname, company) > 0) throw new ServiceException("The account exists already: " + loginname);
			return AddUser(loginname, Guid.NewGuid().ToString("N").Substring(0, 10), int.Parse(company)).id;
		}
		public bool SendReminder(string loginname, string application) { return VerifyAccount(loginname, null) > 0; }

		// Folders

		StoredFolder Find(Guid uuid)
		{
			lock (sync)
			{
				var f = Folders.FirstOrDefault(x => x.uuid == uuid && x.status != "purged");
				if (f == null) throw new ServiceException("No such folder: " + uuid.ToString("N"));
				return f;
			}
		}

		static XElement Info(StoredFolder f)
		{
			var x = new XElement("folder", new XAttribute("appid", f.id), new XAttribute("uuid", f.uuid.ToString("N")), new XAttribute("name", f.name ?? string.Empty),
				new XAttribute("seed", f.seed ? "True" : "False"), new XAttribute("status", f.status), new XAttribute("checkedOutBy", f.checkedOutBy),
				new XAttribute("customer", f.customer), new XAttribute("provider", f.provider), new XAttribute("target", f.target ?? string.Empty),
				new XAttribute("createdon", f.createdon.ToString("o")), new XAttribute("lastmodified", f.lastmodified.ToString("o")),
				new XAttribute("contentLength", f.data == null ? 0 : f.data.ToString().Length), new XAttribute("folderviable", f.viable ? "True" : "False"));
			if (f.checkedOutBySession != null) x.SetAttributeValue("checkedOutBySession", f.checkedOutBySession);
			if (f.nextaction != null) x.SetAttributeValue("nextaction", f.nextaction);
			return x;
		}

		public XElement GetFolderInfo(string folderids)
		{
			var keys = folderids.Split(new[] { ' ', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			lock (sync)
				return new XElement("folders", Folders.Where(f => keys.Contains(f.id.ToString()) || keys.Contains(f.uuid.ToString("N"))).Select(Info));
		}

		bool Mine(StoredFolder f) { return f.checkedOutBy == me.id && f.checkedOutBySession == mysession; }

		public XElement FetchSeed(Guid uuid) { var f = Find(uuid); if (!f.seed) throw new ServiceException("Not a seed folder"); return f.data; }
		public XElement Fetch(Guid uuid) { return Find(uuid).data; }
		public XElement Checkout(Guid uuid)
		{
			var f = Find(uuid);
			lock (sync)
			{
				if (f.checkedOutBy != 0 && !Mine(f)) throw new ServiceException("The folder is checked out by someone else");
				f.checkedOutBy = me.id; f.checkedOutBySession = mysession; f.status = "checkedout";
			}
			return f.data;
		}
		/// <summary>Takes the checkout whoever holds it; the reply carries the recovery data when there is some.</summary>
		public XElement TakeOver(Guid uuid)
		{
			var f = Find(uuid);
			lock (sync) { f.checkedOutBy = me.id; f.checkedOutBySession = mysession; f.status = "checkedout"; }
			return f.recovery ?? f.data;
		}
		/// <summary>Without a session id (the drawer's undo sends none) the account's own check-out is undone, whichever session holds it.</summary>
		public bool UndoCheckout(Guid uuid)
		{
			var f = Find(uuid);
			lock (sync)
			{
				if (!Mine(f) && !(mysession == null && f.checkedOutBy == me.id)) return false;
				f.checkedOutBy = 0; f.checkedOutBySession = null; f.recovery = null; f.status = "normal";
			}
			return true;
		}
		public bool RenameFolder(Guid uuid, string newfoldername)
		{
			var f = Find(uuid);
			lock (sync) { if (!Mine(f)) return false; f.name = newfoldername; f.lastmodified = DateTime.UtcNow; }
			return true;
		}
		public bool PurgeFolder(Guid uuid, string token) { var f = Find(uuid); if (f.customer != me.id) return false; lock (sync) f.status = "purged"; return true; }

		public int PostNew(XElement folderdata, string label, bool seed = false, bool andcheckout = false)
		{
			Guid g;
			if (folderdata.Name != "cvagent" || !Guid.TryParse((string)folderdata.Attribute("uuid"), out g)) throw new ServiceException("Folder data must be a <cvagent uuid=...> element");
			lock (sync)
			{
				if (Folders.Any(f => f.uuid == g)) throw new ServiceException("A folder with this uuid exists already");
				var f = new StoredFolder { id = Folders.Count + 1, uuid = g, name = label, seed = seed, data = folderdata, customer = me.id, provider = me.company, target = (string)folderdata.Attribute("target") };
				if (andcheckout) { f.checkedOutBy = me.id; f.checkedOutBySession = mysession; f.status = "checkedout"; }
				Folders.Add(f);
				return f.id;
			}
		}
		public int PostNewStayIn(XElement folderdata, string label) { return PostNew(folderdata, label, false, true); }

		StoredFolder CheckedOut(XElement folderdata)
		{
			var f = Find(Guid.Parse((string)folderdata.Attribute("uuid")));
			if (!Mine(f)) throw new ServiceException("The folder is not checked out by this session");
			return f;
		}
		public bool TempSave(XElement folderdata) { var f = CheckedOut(folderdata); lock (sync) f.recovery = folderdata; return true; }
		public bool UpdateFolder(XElement folderdata)
		{
			var f = CheckedOut(folderdata);
			lock (sync) { f.data = folderdata; f.recovery = null; f.checkedOutBy = 0; f.checkedOutBySession = null; f.status = "normal"; f.lastmodified = DateTime.UtcNow; }
			return true;
		}

		/// <summary>The program stores its default target, "loan", as none (Folder.target): a folder without one is in "loan".</summary>
		static bool InTarget(StoredFolder f, string target) { return target == null || (string.IsNullOrEmpty(f.target) ? "loan" : f.target) == target; }
		bool Visible(StoredFolder f, bool admin) { return f.provider == me.company && (admin || f.customer == me.id || f.ids.Split(' ', ',').Contains(me.id.ToString())); }

		/// <summary>JSON {admin, target, seed, createdAfter} (the drawer) or {date, meta, who} (a report: who the target,
		/// date the creation minimum): the ids of the matching folders, space separated.</summary>
		public string Query(string folderquery)
		{
			var q = JObject.Parse(folderquery);
			bool admin = (bool?)q["admin"] ?? false, seed = (bool?)q["seed"] ?? false;
			string target = (string)q["target"] ?? (string)q["who"];
			DateTime after = ((DateTime?)q["createdAfter"] ?? (DateTime?)q["date"] ?? DateTime.MinValue).ToUniversalTime();
			lock (sync)
				return string.Join(" ", Folders.Where(f => f.status != "purged" && f.status != "deleted" && Visible(f, admin) && f.seed == seed && InTarget(f, target) && f.createdon >= after).Select(f => f.id));
		}
		public string QueryFolders(string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged)
		{
			return QueryFoldersInTarget(null, companyid, admin, createdafter, actionafter, normal, deleted, purged);
		}
		public string QueryFoldersInTarget(string target, string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged)
		{
			lock (sync)
				return string.Join(" ", Folders.Where(f => Visible(f, admin) && InTarget(f, target) && (string.IsNullOrEmpty(companyid) || f.provider.ToString() == companyid)
					&& f.createdon >= createdafter && f.lastmodified >= actionafter
					&& (f.status == "purged" ? purged : f.status == "deleted" ? deleted : normal)).Select(f => f.id));
		}

		// Profile: fragments kept by element name and name attribute.

		public string GetProfile(string element, string name)
		{
			lock (sync)
				return me.profile.Elements(element).FirstOrDefault(e => name == null || (string)e.Attribute("name") == name)?.ToString() ?? string.Empty;
		}
		public bool SetProfile(XElement frag)
		{
			lock (sync)
			{
				me.profile.Elements(frag.Name).Where(e => (string)e.Attribute("name") == (string)frag.Attribute("name")).Remove();
				me.profile.Add(frag);
			}
			return true;
		}

		// Attachments

		public bool PostAttachment(Guid key, byte[] data, string title, string extension, long timestamp, int folderid, Guid alternateuuid, XElement distrib)
		{
			lock (sync) attachments[key] = new Attachment { key = key, data = data, title = title, extension = extension, timestamp = timestamp, folderid = folderid };
			return true;
		}
		Attachment Att(Guid id) { lock (sync) return attachments.TryGetValue(id, out var a) ? a : throw new ServiceException("No such attachment: " + id.ToString("N")); }
		public byte[] RetrieveAttachment(Guid id) { return Att(id).data; }
		public XElement GetExternalAttachments(string folderid)
		{
			lock (sync)
				return new XElement("attachments", attachments.Values.Where(a => a.folderid.ToString() == folderid).Select(a => new XElement("attachment",
					new XAttribute("id", a.key.ToString("N")), new XAttribute("title", a.title ?? string.Empty), new XAttribute("extension", a.extension ?? string.Empty), new XAttribute("timestamp", a.timestamp))));
		}
		public byte[] RetrievePart(Guid id, string uri)
		{
			using (var zip = new ZipArchive(new MemoryStream(Att(id).data), ZipArchiveMode.Read))
			{
				var e = zip.GetEntry(uri.TrimStart('/')) ?? throw new ServiceException("No such part: " + uri);
				using (var s = e.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
			}
		}
		public bool UpdatePart(Guid key, string relativeuri, byte[] data, string mime, long newtimestamp, string status)
		{
			var a = Att(key);
			lock (sync)
			{
				var ms = new MemoryStream();
				ms.Write(a.data, 0, a.data.Length);
				using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
				{
					zip.GetEntry(relativeuri.TrimStart('/'))?.Delete();
					using (var s = zip.CreateEntry(relativeuri.TrimStart('/')).Open()) s.Write(data, 0, data.Length);
				}
				a.data = ms.ToArray(); a.timestamp = newtimestamp;
			}
			return true;
		}

		// Totals, assignments, aliases, messages

		public bool SetTotals(Guid id, XElement totals) { var f = Find(id); lock (sync) f.totals = totals; return true; }
		public XElement GatherTotals(string idlist)
		{
			var keys = idlist.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			lock (sync)
				return new XElement("totals", Folders.Where(f => f.totals != null && (keys.Contains(f.id.ToString()) || keys.Contains(f.uuid.ToString("N")))).Select(f => new XElement("folder", new XAttribute("uuid", f.uuid.ToString("N")), f.totals)));
		}
		public bool AssignIds(Guid folderid, string accountids) { var f = Find(folderid); lock (sync) f.ids = accountids ?? string.Empty; return true; }
		public string AssignAlias(string otherkey, int appid, string authen) { lock (sync) aliases[otherkey] = appid; return "OK"; }
		public int LookupAlias(string otherkey) { lock (sync) return aliases.TryGetValue(otherkey, out var id) ? id : 0; }
		public string LookupUUIDAlias(string otherkey) { int id = LookupAlias(otherkey); lock (sync) return Folders.Where(f => f.id == id).Select(f => f.uuid.ToString("N")).FirstOrDefault(); }
		public bool SendMessage(string tosession, string message)
		{
			lock (sync) { if (!messages.TryGetValue(tosession, out var l)) messages[tosession] = l = new List<string>(); l.Add(message); }
			return true;
		}
		public XElement GetMessages()
		{
			lock (sync)
			{
				var l = mysession != null && messages.TryGetValue(mysession, out var got) ? got : new List<string>();
				if (mysession != null) messages.Remove(mysession);
				return new XElement("messages", l.Select(m => new XElement("message", m)));
			}
		}
	}
}
