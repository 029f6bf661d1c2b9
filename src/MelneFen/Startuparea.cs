/*
 * Reads the query string of the activation URI of a network-deployed app and turns it into a
 * cached name/value collection of startup parameters. It also adds "target" and "login" entries
 * taken from AppDomain data. GetAppDeploymentQuery returns Defaultstartup when there is no
 * deployment, the app isn't network deployed, there is no activation URI, or an exception occurs.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using CommonExtensions;
using System.Deployment.Application;

namespace MelneFen
{
	public class Startuparea
	{
		/// <summary>
		/// Fallback query used whenever no activation query can be read; when it is null, no query
		/// pairs are parsed.
		/// </summary>
		public static string Defaultstartup = null;
		internal static string GetAppDeploymentQuery()
		{
			ApplicationDeployment ad = null;
			ad = UpdateManager.Updater.SafeDeployment;
			if (ad == null)
				return Defaultstartup;

			// Any exception from the deployment checks is swallowed, so callers get the fallback
			// instead.
			try
			{
				if (!ApplicationDeployment.IsNetworkDeployed)
				{
					return Defaultstartup;
				}

				if (ad.ActivationUri == null)
				{
					return Defaultstartup;
				}

				// Uri.Query keeps its leading '?', which GetStartupParams strips.
				return ad.ActivationUri.Query;
			}
			catch
			{
			}
			return Defaultstartup;
		}

		private NameValueCollection mystartupparams = null;
		public NameValueCollection GetStartupParams()
		{
			// Built once per instance, so later changes to Defaultstartup or AppDomain data are
			// not seen by the same instance.
			if (mystartupparams != null)
				return mystartupparams;

			mystartupparams = new NameValueCollection();

			char[] equal = new char[] { '=' };
			string[] q = null;

			string query = GetAppDeploymentQuery();
			if (query != null)
			{
				query = query.TrimStart('?');
				q = query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
				// Splitting with a count of 2 keeps any '=' inside the value, so "a=b=c" gives
				// name "a" and value "b=c"; pieces such as "x" or "=v" are dropped.
				var args = from r in q.Select(r => r.Split(equal, 2))
						   where r.Length == 2 && !string.IsNullOrEmpty(r[0])
						   select r;
				foreach (string[] b in args)
				{
					string fname = b[0].UrlDecode();
					string fvalue = b[1].UrlDecode();
					// Set replaces an existing entry, so a repeated name keeps its last value.
					mystartupparams.Set(fname, fvalue);
				}
			}

			// AppDomain data overrides any "target" from the query; the username is stored as
			// "login" only when it is non-empty.
			var target = AppDomain.CurrentDomain.GetData("target") as string;
			if (target != null)
				mystartupparams.Set("target", target);

			var username = AppDomain.CurrentDomain.GetData("username") as string;
			if (!string.IsNullOrEmpty(username))
				mystartupparams.Set("login", username);

			return mystartupparams;
		}
	}
}
