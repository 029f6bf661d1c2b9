using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

using CT.Net;

namespace MeldeTro
{
	/// <summary>
	/// Client half of a MeldeTro service. CallMethod sends the contract method by name
	/// (parameter "method") with the values under the contract's parameter names, as the server's
	/// HandlerArg reads them: FavorHeader arguments as header CT-PARAM-&lt;name&gt;, private or big
	/// ones in the form-encoded body, the rest in the query string; null values are left out.
	/// The names come from the WebMethod in the client's interfaces, else from the client's own
	/// method of that name. Authenticated calls carry user (un), password (the login token) and
	/// sessioninfo. The reply is read as the method's return type.
	/// </summary>
	public class CTWebClient
	{
		public string URL;
		public string BounceOffURL;
		public string un;
		public string pw;
		public string AuthenticationToken { get; private set; }
		public event Action OnAuthenticationChanged;

		/// <summary>The per-process session id sent as sessioninfo (the App sets it).</summary>
		public static Func<string> GetUniformSessionId = () => processid;
		static readonly string processid = Guid.NewGuid().ToString("N");

		public string GetSession() { return GetUniformSessionId?.Invoke(); }

		/// <summary>
		/// While set, calls go without sessioninfo: they act for the account, not for this session
		/// (undoing a check-out another session of the user holds).
		/// </summary>
		public bool SuppressSessionId { get; set; }

		protected void _OnLogin(string token, Exception ex)
		{
			AuthenticationToken = ex == null ? token : null;
			OnAuthenticationChanged?.Invoke();
		}

		MethodInfo Contract(string name, int count)
		{
			foreach (Type i in GetType().GetInterfaces())
			{
				MethodInfo m = i.GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length >= count && x.GetCustomAttribute<WebMethodAttribute>() != null);
				if (m != null) return m;
			}
			MethodInfo own = GetType().GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == count);
			if (own == null) throw new ArgumentException("No contract method " + name + " with " + count + " argument(s) on " + GetType().Name);
			return own;
		}

		static string Format(object v)
		{
			if (v == null) return null;
			if (v is XElement) return ((XElement)v).ToString(SaveOptions.DisableFormatting);
			if (v is Guid) return ((Guid)v).ToString("N");
			if (v is byte[]) return Convert.ToBase64String((byte[])v);
			if (v is DateTime) return ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		MethodInfo Prepare(WebManager wm, string name, object[] args)
		{
			args = args ?? new object[0];
			MethodInfo m = Contract(name, args.Length);
			WebMethodAttribute wma = m.GetCustomAttribute<WebMethodAttribute>();
			// a scope used again (IssueExportManager's one fetch a folder) carries this call's values only
			wm.ClearRequest();
			wm.Url = URL;
			wm.SetParam("method", name);
			if (wma == null || wma.Authenticated)
			{
				if (un != null) wm.SetHeader("CT-PARAM-" + Labels.UserParam, un);
				if ((AuthenticationToken ?? pw) != null) wm.SetHeader("CT-PARAM-" + Labels.PasswordParam, AuthenticationToken ?? pw);
				if (!SuppressSessionId && GetSession() != null) wm.SetParam(Labels.SessionParam, GetSession());
			}
			var inbody = new List<string>();
			ParameterInfo[] pi = m.GetParameters();
			for (int i = 0; i < args.Length; i++)
			{
				string v = Format(args[i]);
				if (v == null) continue;
				ParameterInfo p = pi[i];
				bool priv = p.GetCustomAttribute<KeepPrivateAttribute>() != null || (wma != null && wma.KeepPrivate && p.GetCustomAttribute<KeepPublicAttribute>() == null);
				if (p.GetCustomAttribute<FavorHeaderAttribute>() != null)
					wm.SetHeader("CT-PARAM-" + p.Name, v);
				else if (priv || p.GetCustomAttribute<GetsBigAttribute>() != null)
					inbody.Add(Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(v));
				else
					wm.SetParam(p.Name, v);
			}
			if (inbody.Any())
				wm.AppendData(string.Join("&", inbody), "application/x-www-form-urlencoded");
			return m;
		}

		static object Read(byte[] b, Type t)
		{
			if (t == typeof(byte[]) || t == typeof(WebAttachment)) return b;
			string s = System.Text.Encoding.UTF8.GetString(b ?? new byte[0]).TrimStart('\uFEFF');
			if (t == typeof(XElement)) return string.IsNullOrWhiteSpace(s) ? null : XElement.Parse(s);
			if (t == typeof(string) || t == typeof(void) || t == typeof(object)) return s;
			if (string.IsNullOrWhiteSpace(s)) return null;
			return Convert.ChangeType(s.Trim(), Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
		}

		public object CallMethod(string name, params object[] args)
		{
			var wm = new WebManager("Calling " + name);
			MethodInfo m = Prepare(wm, name, args);
			return Read(wm.FetchBytesOrThrow(), m.ReturnType);
		}

		public async Task<object> CallMethodTaskAsync(string name, params object[] args)
		{
			var wm = new WebManager("Calling " + name);
			MethodInfo m = Prepare(wm, name, args);
			return Read(await wm.FetchBytesTaskAsync(), m.ReturnType);
		}

		/// <summary>
		/// The scope is the request (an AsyncScope is a WebManager): its settings stand, its
		/// OnException gets the errors, its CallBack the reply.
		/// </summary>
		public ReplyHandler CallMethodAsync(IAsyncScope scope, string name, params object[] args)
		{
			var wm = (WebManager)scope;
			MethodInfo m = Prepare(wm, name, args);
			return wm.FetchBytes(b =>
			{
				object r;
				try { r = Read(b, m.ReturnType); } catch (Exception ex) { r = ex; }
				scope.CallBack(r);
			});
		}
	}
}
