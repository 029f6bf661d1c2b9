/*
 * Holds the service and resource locations the client uses and the helpers that build URLs from
 * them. Service roots come from the ServicePath setting through EditPoint. Static resources map to
 * a flat layout under the static root: the folder part collapses into one segment, with slashes,
 * backslashes, spaces and underscores turned into hyphens, and the whole relative path is
 * lower-cased. XPS locations under the resource, product or agent-service roots are re-based into
 * that same layout. The file also declares small interfaces, the PullState enumeration and shared
 * XML namespace names.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Deadlock;
using System.IO.Compression;
using CommonExtensions;
using CT.Properties;

namespace CT
{
    public enum PullState
    {
        NoCompute,
        Compute,
        ResetWhileCompute,
    }
    public interface IContextBound
    {
        EnhancedSyncContext mysynch { get;}
    }

    public interface IPullContext
    {
        bool IsDying { get;set;}
    }

    public interface IKeyed
    {
        object Key { get;}
    }

    public interface IHatResolver
    {
        void GetHats(int id, Action<string> onresult);
    }


    public static class Values
    {
		internal const string servicedirdefault = "appservice.example";
		public const string FocusDir = "http://www.productsite.example/";
        const string AgentServicesDir = "http://services.vaulthost.example/";
		public const string ResourceDir = "http://update.vendor.example/app/";
        public static Uri ArchiveDir = new Uri("http://services.vaulthost.example/agentdata.aspx");

		public const string AzureBaseUri = "http://tooltips.example/ToolTipService.svc/";
		public const string AzureBlobUri = "http://trialblob.example/";
		public const string AzureMobileDorladex = "https://mobileservice.example/";
		public const string BankBoxBase = "https://vaultapi.example/";
		public const string FolderServiceDir = "http://folders.example/";
		public static Uri SnapShotUri = new Uri("/Documents/1/DataSnapshot.xml", UriKind.Relative);
		public static Uri CertificationsUri = new Uri("/Documents/1/CertSigned.xml", UriKind.Relative);
		public static Uri AuditUri = new Uri("/Documents/1/Audit.xml", UriKind.Relative);
		public const string StaticDir = "http://static.example/";

        /// <summary>
        /// Reads ServicePath on every access, so a changed setting takes effect at once; trailing
        /// slashes or backslashes are trimmed and exactly one slash is appended.
        /// </summary>
        public static string PubAspx
        {
            get
            {
				string svpath = EditPoint.ServicePath;
				return "http://" + svpath.TrimEnd('/','\\') + "/";
            }
        }
        public static string SecureAspx
        {
            get
            {
				string svpath = EditPoint.ServicePath;
				return "https://" + svpath.TrimEnd('/', '\\') + "/";
            }
        }


		/// <summary>
		/// A null append leaves only the base; leading separators are stripped so the base's
		/// trailing slash is not doubled.
		/// </summary>
		public static string BankBoxPath(string append)
		{
			return BankBoxBase + append?.TrimStart('/', '\\');
		}

		public static string BankBoxApi
		{
			get
			{
				return BankBoxPath("api/");
			}
		}

        public static string PublicWebCall(string serviceentrypoint)
        {
            return PubAspx + serviceentrypoint;
        }
        public static string SecureWebCall(string serviceentrypoint)
        {
            return SecureAspx + serviceentrypoint;
        }

        public static string AgentTLSServiceAspx { get { return SecureWebCall("agentdata.aspx"); } }


		// static resources are organized into folders
		// the target is the server root, which gets an eventual flattening
		public static string StaticResource(string target, string path)
		{
			// Example with a null target: path images/logos/a.png has folder part images/logos,
			// which becomes images-logos, giving the static root plus images-logos/a.png.
			target = target ?? string.Empty;
			string usetarget = null;
			string pathpart = Path.GetDirectoryName(path);
			if (string.IsNullOrEmpty(pathpart))
				usetarget = target;
			else
				usetarget = Path.Combine(target, pathpart);
			// Only the folder part is hyphenated; the file name keeps its underscores and spaces
			// but is lower-cased with the rest.
			usetarget = usetarget.Replace('/', '-').Replace(' ', '-').Replace('\\', '-').Replace('_', '-');
			return StaticDir + (Path.Combine(usetarget, Path.GetFileName(path))).Replace('\\', '/').ToLower();
		}

		public static string LogoFor(string company)
		{
			if (string.IsNullOrEmpty(company))
				company = "defaultlogo";
			return StaticResource(null, "images/logos/" + company + ".png");
		}

		/// <summary>
		/// Returns the input unchanged, and not lower-cased, when there is no folder part or the
		/// folder part holds none of the characters that StaticResource replaces.
		/// </summary>
		static string _Flatten (string s)
		{
			if (s == null)
				return s;
			string pathpart = Path.GetDirectoryName(s);
			if (string.IsNullOrEmpty(pathpart))
				return s;
			if (pathpart.IndexOfAny(new char[] { '/', ' ', '\\', '_' }) < 0)
				return s;
			pathpart = pathpart.Replace('/', '-').Replace(' ', '-').Replace('\\', '-').Replace('_', '-');
			return (Path.Combine(pathpart, Path.GetFileName(s))).Replace('\\', '/').ToLower();
		}

		public static string FlattenAsNeeded (string wholepath)
		{
			if (wholepath == null)
				return null;
			string relpart = null;
			if(wholepath.StartsWith(StaticDir,StringComparison.CurrentCultureIgnoreCase))
				relpart = wholepath.Substring(StaticDir.Length);
			else if(wholepath.StartsWith(AzureBlobUri,StringComparison.CurrentCultureIgnoreCase))
				relpart = wholepath.Substring(AzureBlobUri.Length);
			else
				return wholepath;
			// A relative part with fewer than two slashes and no space, backslash or underscore
			// counts as already flat, so images-logos/a.png is returned as given, while
			// images/logos/a.png becomes images-logos/a.png under the static root, even when it
			// started under the blob root.
			if (relpart.Count(c=>c=='/') < 2 && relpart.IndexOfAny(new char[] { ' ', '\\', '_' }) < 0)
				return wholepath;
			return StaticDir + _Flatten(relpart);
		}

		/// <summary>
		/// For target T, f 12 and p 3 this gives the static root plus t-xaml/12.p3.xaml.
		/// </summary>
		public static string XamlPath(string target, int f, int p)
		{
			return StaticResource(target, "xaml/" + f + ".p" + p + ".xaml");
		}

		/// <summary>
		/// Strips whichever root prefixes the URL and re-bases the rest under the static root; the
		/// resource and product prefix tests are case-sensitive, the agent-service test is not, and
		/// any other URL returns unchanged.
		/// </summary>
		public static string XpsPath(string modurl)
		{
			if (modurl.StartsWith(ResourceDir))
			{
				string reduc = modurl.Substring(ResourceDir.Length);
				return StaticResource(null, reduc);
			}
			if(modurl.StartsWith(FocusDir))
			{
				string reduc = modurl.Substring(FocusDir.Length);
				return StaticResource(null, reduc);
			}
			if (FromProtectedDir(modurl))
			{
				string kk = WithinProtectedDir(modurl); // must return Xps output
				return StaticResource(null, kk);
			}
			return modurl;
		}

		public static string XpsPath(string targ, int num)
		{
			return StaticResource(targ, "xps/" + num + ".xps");
		}

		/// <summary>
		/// True only for URLs under the agent-service root that do not contain agentdata.aspx
		/// anywhere, compared case-insensitively.
		/// </summary>
		public static bool FromProtectedDir(string s)
        {
			if (s == null)
				return false;
            if (!s.StartsWith(AgentServicesDir, StringComparison.CurrentCultureIgnoreCase))
                return false;
            if (s.ToLower().Contains("agentdata.aspx"))
                return false;
            return true;
        }

        /// <summary>
        /// Returns the part after the agent-service root, or null when the input is null or lies
        /// outside it.
        /// </summary>
        public static string WithinProtectedDir(string s)
        {
			if (s == null)
				return null;
            if (s.StartsWith(AgentServicesDir, StringComparison.CurrentCultureIgnoreCase))
                return s.Substring(AgentServicesDir.Length);
            return null;
        }

		public static EditSettings EditPoint = new EditSettings();

		public class EditSettings : PropertyNotifier
		{
			/// <summary>
			/// A stored empty or non-string value returns the setting's declared default directly,
			/// even if that is null; the built-in host is used only when reading the settings
			/// throws.
			/// </summary>
			public string ServicePath
			{
				get { 
					string s = null;
					try
					{
						s = Settings.Default["ServicePath"] as string;
						if (string.IsNullOrEmpty(s))
							return Settings.Default.Properties["ServicePath"]?.DefaultValue?.ToString();
					}
					catch
					{ }
					if(string.IsNullOrEmpty(s))
						s=servicedirdefault;
					return s;
				}
				// Storage failures are swallowed, so the change notification is raised even when
				// the value was not saved.
				set
                {
					try
					{
                    	Settings.Default["ServicePath"] = value;
                    	Settings.Default.Save();
					}
					catch
					{}
					_Raise("ServicePath");
				}
			}
		}

		/// <summary>
		/// Page sizes at 96 pixels per inch: 8.5 inches gives 816, 11 gives 1056 and 14 gives 1344.
		/// </summary>
		public class Pixels
		{
			public const int width8andahalf = 816;
			public const int length11 = 1056;
			public const int length14 = 1344;
		}

        public static Guid SkippedFormGuid = new Guid("01010000010105BB01010000010106BB");

		/// <summary>
		/// Name of the xml:space attribute, which lives in the reserved XML namespace.
		/// </summary>
		public static XName xmlspace = XName.Get("space", "http://www.w3.org/XML/1998/namespace");

		public const string xamlns = "http://schemas.microsoft.com/winfx/2006/xaml";

		public const string presentationns = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

		public const string sysns = "clr-namespace:System;assembly=mscorlib";

		public const string xmlnsNS = "http://www.w3.org/2000/xmlns/";
	}
}
