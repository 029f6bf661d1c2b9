// Part of the local replacement server: REST.aspx, the folder service (contract 016
// FocusFolderService.IFocusFolder, client MeldeTro.FocusFolderClient), reached through the server's
// proxy side. Only Reload and SendNote are offered here (the client's other calls throw before they
// send). Reload takes a request to reload a restartable resource when its authentication is the
// base64 SHA1 of the shared secret, the resource, the nonce and the expiration ("s"), the expiration
// is still ahead and the nonce is new; the resources taken are what the service pushes to its
// listening connections. SendNote keeps each note for its session. Kept in memory.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using MeldeTro;

namespace MelneFenServer
{
	public class FolderService
	{
		/// <summary>The secret the clients hash with (FocusFolderClient.AskReload's).</summary>
		public string ReloadSecret = "<RELOAD_SHARED_SECRET>";
		/// <summary>The resources whose reload was taken, in order.</summary>
		public readonly List<string> Reloads = new List<string>();
		/// <summary>The notes sent, by session, in order.</summary>
		public readonly Dictionary<Guid, List<string>> Notes = new Dictionary<Guid, List<string>>();
		readonly HashSet<Guid> nonces = new HashSet<Guid>();

		public string Reload(string resourceid, Guid nonce, DateTime nonceExpiration, string authentication)
		{
			string expected;
			using (var sha = SHA1.Create())
				expected = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(ReloadSecret + resourceid + nonce.ToString() + nonceExpiration.ToString("s"))));
			if (authentication != expected) throw new ServiceException("Reload refused: bad authentication");
			if (nonceExpiration.ToUniversalTime() < DateTime.UtcNow) throw new ServiceException("Reload refused: the request has expired");
			lock (Reloads)
			{
				if (!nonces.Add(nonce)) throw new ServiceException("Reload refused: the nonce was used before");
				Reloads.Add(resourceid);
			}
			return "OK";
		}

		public string SendNote(Guid session, string msg)
		{
			lock (Notes)
			{
				if (!Notes.TryGetValue(session, out var list)) Notes[session] = list = new List<string>();
				list.Add(msg);
			}
			return "OK";
		}
	}
}
