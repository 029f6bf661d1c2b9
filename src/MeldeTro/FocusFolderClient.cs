/*
 * Talks to the folder service's REST endpoint through the inherited CTWebClient, forwarding Reload
 * and SendNote by method name to CallMethod, or to CallMethodAsync with a callback scope.
 * AskReload builds the Reload authentication token itself and sends the asynchronous request
 * without waiting for the answer. The constructor sets the URL that these inherited calls use.
 */
using CT.Net;
using FocusFolderService;
using System;
using System.Xml.Linq;

namespace MeldeTro
{
	public class FocusFolderClient : CTWebClient, IFocusFolder
	{
		public FocusFolderClient ()
		{
			// Set once at construction, before any call goes through the base client.
			URL = @"http://folders.example/REST.aspx";
		}

		public string StartSession(Guid folder, string username, string pwd)
		{
			throw new NotImplementedException();
		}

		public string NewFolder (string target, string company)
		{
			throw new NotImplementedException();
		}

		public string EndSession(Guid session)
		{
			throw new NotImplementedException();
		}

		public XElement GetSessionStatus(Guid session)
		{
			throw new NotImplementedException();
		}

		public XElement GetSessions()
		{
			throw new NotImplementedException();
		}

		public string Execute(Guid session, string script)
		{
			throw new NotImplementedException();
		}

		public string GetValueOfPath(Guid session, string path)
		{
			throw new NotImplementedException();
		}

		public string SetValueOfPath(Guid session, string path, string value)
		{
			throw new NotImplementedException();
		}

		public XElement GetRoles(Guid session)
		{
			throw new NotImplementedException();
		}

		public XElement ChangeRoles(Guid session, string added, string removed)
		{
			throw new NotImplementedException();
		}

		public XElement GetDNA(string target,int form,int page,string key)
		{
			throw new NotImplementedException();
		}

		public DateTime PeekTime()
		{
			throw new NotImplementedException();
		}
		public string Reload (string resourceid,Guid nonce,DateTime nonceExpiration,string authentication)
		// auth = base64 encoded SHA1 hash of the shared secret + resource + nonce.ToString() + expiration.ToString("s");
		{
			// The reply is cast with as, so a result that is not a string comes back as null
			// instead of throwing.
			return CallMethod ("Reload", resourceid, nonce, nonceExpiration, authentication) as string;
		}
		public ReplyHandler BeginReload (AsyncScope<string> han,string resourceid,Guid nonce,DateTime nonceExpiration,string authentication)
		{
			return CallMethodAsync (han, "Reload", resourceid, nonce, nonceExpiration, authentication);
		}
		public void AskReload (string resource)
		{
			// The token lives 30 seconds in UTC, and the same expiration value is both hashed and
			// sent, so the two stay identical.
			var expiration = DateTime.UtcNow.AddSeconds (30);
			var nonce = Guid.NewGuid ();
			// The hashed text joins the secret, the resource id, the nonce in default Guid format
			// and the expiration in sortable "s" format, which is the recipe given in the comment
			// on Reload.
			var secret = "<RELOAD_SHARED_SECRET>" + resource + nonce.ToString () + expiration.ToString ("s");
			var encoder = System.Security.Cryptography.SHA1.Create ();
			var encoded = Convert.ToBase64String (encoder.ComputeHash (System.Text.Encoding.UTF8.GetBytes (secret)));
			// The callback ignores the reply and the returned ReplyHandler is dropped, so
			// AskReload returns before the server answers.
			BeginReload (new AsyncScope<string> (str => {}), resource, nonce, expiration, encoded);
		}
		public string SendNote (Guid session, string msg)
		{
			// Same cast as Reload: a result that is not a string becomes null.
			return CallMethod ("SendNote", session, msg) as string;
		}
		public ReplyHandler BeginSendNote (AsyncScope<string> handle, Guid session, string msg)
		{
			return CallMethodAsync (handle, "SendNote", session, msg);
		}

		public System.Xml.Linq.XElement GetConnectionInfo (Guid session)
		{
			throw new NotImplementedException();
		}
		public System.Xml.Linq.XElement GetAllConnections ()
		{
			throw new NotImplementedException();
		}
	}
}
