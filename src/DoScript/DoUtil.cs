using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using BriveRex;

namespace DoScript
{
	/// <summary>
	/// Small parsers the built-ins share.
	/// </summary>
	public static class DoUtil
	{
		/// <summary>
		/// CreateObject's field spec, MakeSpec's entries joined: each entry "sym=value" after its length
		/// ("6CT5=Cy6CT6=Ng"). Symbol names to values, in order. An entry without '=' gives an empty
		/// value; a repeated symbol keeps its last value.
		/// </summary>
		public static Dictionary<string, string> ParseSpec(string spec)
		{
			var ans = new Dictionary<string, string>();
			var rest = spec ?? string.Empty;
			while (rest.Length > 0)
			{
				int digits = rest.TakeWhile(char.IsDigit).Count(), len;
				if (digits == 0 || !int.TryParse(rest.Substring(0, digits), out len) || len > rest.Length - digits)
					throw new FormatException("Bad spec entry: " + rest);
				var pair = rest.Substring(digits, len);
				rest = rest.Substring(digits + len);
				var kv = pair.Split(new[] { '=' }, 2);
				var key = kv[0].Trim();
				if (key.Length == 0) throw new FormatException("Empty symbol name in spec: " + pair);
				ans[key] = kv.Length > 1 ? kv[1] : string.Empty;
			}
			return ans;
		}
	}
}

namespace BriveRex
{
	/// <summary>
	/// Path questions the scripts (GetAuditRecords, TestPath) and input points ask of any data object.
	/// </summary>
	public static class ProviderPathExtensions
	{
		/// <summary>
		/// The container journal's entries for the field at path (entries &lt;e q="OBn/symbol" .../&gt;, as
		/// DataCore writes them), oldest first.
		/// </summary>
		public static IAudit[] GetAuditRecords(this CTDataProviderBase b, IHandle h, string path)
		{
			var si = b.SymbolFor(h, path);
			var journ = b.MyContainer?.Journal(h as IMarkDirty);
			if (si == null || journ == null || string.IsNullOrEmpty(b.SafeSerial)) return new IAudit[0];
			var find = b.SafeSerial + "/" + si;
			lock (journ)
				return journ.Descendants("e").Where(e => (string)e.Attribute("q") == find).Select(e => (IAudit)new Audit(e)).ToArray();
		}

		/// <summary>
		/// Null when path parses from b (and, with tran, every object it reaches is of that type); else
		/// the Exception telling why not.
		/// </summary>
		public static Exception TestPath(this CTDataProviderBase b, IHandle h, string path, ITran tran = null)
		{
			var pp = new CTDataProviderBase.PathParser(b) { h = h };
			pp.Parse(path);
			if (pp.errors != null) return new Exception(pp.errors);
			if (tran == null) return null;
			var v = b.GetValueOf(h, path);
			if (v is Exception) return (Exception)v;
			var ends = b.ConvertToList(v);
			if (ends == null) return new Exception("Path does not end in objects: " + path);
			var bad = ends.FirstOrDefault(o => o != null && o.MyType != tran);
			return bad == null ? null : new Exception("Path ends in " + bad.MyType + ", not " + tran);
		}
	}
}

namespace CTData
{
	public static class AddressExtensions
	{
		/// <summary>
		/// Whether a contact address ("channel!address" or a bare email) is usable: an email address
		/// must parse as one; another channel's address must not be empty.
		/// </summary>
		public static bool TryParseAddress(this string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return false;
			var t = s.Split(new[] { '!' }, 2);
			var addr = t[t.Length - 1].Trim();
			if (t.Length == 2 && t[0] != "email") return addr.Length > 0;
			try { return new System.Net.Mail.MailAddress(addr).Address == addr; }
			catch (FormatException) { return false; }
		}
	}
}

namespace CT
{
	public static class AssemblyTypes
	{
		/// <summary>
		/// The assembly's types that load: where some can't (Mono without WPF), the rest, so the
		/// registration scans (built-ins, data spaces) still find theirs.
		/// </summary>
		public static Type[] LoadableTypes(this System.Reflection.Assembly a)
		{
			Type[] all;
			try { all = a.GetTypes(); }
			catch (System.Reflection.ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
			return all.Where(AttributesLoad).ToArray();
		}

		/// <summary>Whether the type's own attributes load (a WPF attribute doesn't under Mono).</summary>
		static bool AttributesLoad(Type t)
		{
			try { t.GetCustomAttributes(false); return true; }
			catch (TypeLoadException) { return false; }
			catch (System.IO.FileNotFoundException) { return false; }
		}

		/// <summary>A member's attributes of type T; none where the member's own types can't load (Mono without WPF).</summary>
		public static List<T> LoadableAttributes<T>(this System.Reflection.MemberInfo m)
		{
			try { return m.GetCustomAttributes(typeof(T), false).OfType<T>().ToList(); }
			catch (TypeLoadException) { return new List<T>(); }
			catch (System.IO.FileNotFoundException) { return new List<T>(); }
		}
	}
}
