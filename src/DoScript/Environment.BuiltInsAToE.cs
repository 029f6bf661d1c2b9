/*
 * Script built-ins named A through E, each taking the script's argument array and usually
 * reporting problems as a returned value (an error string, an Exception object or an empty string)
 * rather than by throwing. They read arguments through the shared converters GetString, GetDecimal
 * and GetDate. Data-bound functions first cast Context to CTDataProviderBase and use its container
 * and symbol lookups. Functions that call back into the script go through CallProto or a child
 * Environment. Business-day variants mark Allhandles indeterminate when the calendar service
 * cannot yet answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using CTData;
using CT;
using BriveRex;
using CommonExtensions;
using Newtonsoft.Json.Linq;

namespace DoScript
{
	using Math = System.Math;
 //==============================================================================
 public partial class Environment : Dictionary<string,object>, IDoEnvironment
 {

	[BuiltIn]
	public object ToPseudo(params object[] actuals)
	{
		if (actuals.Length < 1) return null;
		var x = actuals[0];
		if (x == null) return null;
		// An XDocument is handled through its root. Any other value is parsed from its text, and a
		// parse failure comes back as the exception object.
		if (x is XElement) return ToPseudo1(x as XElement);
		if (x is XDocument) return ToPseudo1((x as XDocument).Root);
		try
		{ 
			var e = XElement.Parse(x.ToString());
			return ToPseudo1(e);
		}
		catch (Exception e) { return e; }
	}

	private object ToPseudo1(XElement e)
	{
		var ctd = Context as CTDataProviderBase;
		if (ctd == null || ctd.MyContainer == null) return null;
		// Only direct obj children that carry a DD40 attribute are used. Selecting the attribute
		// and then its Parent yields the elements themselves, in document order.
		var objs = e.Elements("obj").Attributes("DD40").Select(c => c.Parent).ToList();
		if (!objs.Any()) return null;
		// One pseudo object is allocated per matching element, and index i pairs each element with
		// its object.
		var p = ctd.MyContainer.AllocatePseudoObjects(objs.Count).ToList();
		var id40 = ctd.LookupSymbol("$$40");
		for (int i = 0; i < p.Count; i++)
		{
			var x = objs[i];
			var o = p[i];
			// The DD40 text is stored as pseudo data under the $$40 symbol. Every attribute,
			// including DD40 itself, is then also set as a named value.
			o.SetPseudoData(id40, new StringOp(x.Attribute("DD40").Value));
			foreach (var q in x.Attributes())
			{
				o.SetValueOf(q.Name.LocalName, q.Value);
			}
		}
		return p;
	}

	public bool _IsFunction(string s)
	{
		if (s == null) return false;
		// CallProto with no arguments returns the function's kind, and Policy.Cast turns that into
		// a boolean.
		return Policy.Cast.GetBoolean(CallProto(s, null));
	}

	/// <summary>Converts a JSON token into script values: lists, environments or plain values.</summary>
	public static object JsonToDoObj(JToken j)
	{
		if (j == null) return null;
		var jv = j as JValue;
		// Plain JSON values are unwrapped to their .NET value. Arrays become JSList, objects
		// become Environment keyed by property name, and any other token is returned unchanged.
		if (jv != null) return jv.Value;
		var ja = j as JArray;
		if (ja != null)
		{
			var list = new JSList();
			foreach (var item in ja)
				list.Add(JsonToDoObj(item));
			return list;
		}
		var jo = j as JObject;
		if (jo != null)
		{
			var env = new Environment();
			foreach (var prop in jo.Properties())
				env.Add(prop.Name, JsonToDoObj(prop.Value));
			return env;
		}
		return j;
	}

	[BuiltIn(UseName = "Add")]
	public object FAdd(object[] actuals)
	{
		// With no arguments the sum stays 0, so Add() returns 0.
		decimal sum = 0m;
		foreach (object a in actuals)
			sum += GetDecimal(a);
		return sum;
	}

	[BuiltIn]
	public object AddDays(object[] actuals)
	{
		if (actuals.Length < 2)
			return string.Empty;
		DateTime date = GetDate(actuals[0]);
		decimal amount = GetDecimal(actuals[1]);
		// The day count is floored, so 2.7 gives 2 and -1.5 gives -2.
		int days = Convert.ToInt32(Math.Floor(amount));
		if (date.Year <= DateOp.minimumYear) return string.Empty;
		if (actuals.Length > 2)
		{
			var jj = GetString(actuals[2]);
			object search = null;
			// A "b" flag uses the company calendar and returns a null or Exception company value
			// unchanged. An "f" flag, checked only when "b" is absent, uses a fixed calendar key.
			// Any other flag falls through to plain date arithmetic.
			if (jj.Contains("b")) { search = GetCompany(); if (search == null || search is Exception) return search; }
			else if (jj.Contains("f")) search = "00000020";
			if (search != null)
			{
				var q = BizDays.Manager.BusinessDayAfter(fullhandle, search.ToString(), date, days);
				// A null answer means business-day data is incomplete, so the handles are flagged
				// indeterminate and null is returned for a later recalculation.
				if (q == null)
					((IMarkDirty)Allhandles).Indeterminate = true;
				return q;
			}
		}
		Op result = new DateOp(date);
		result.Add(new NumericOp(amount));
		return result;
	}

	[BuiltIn]
	public object AddEventHandler(object[] actuals)
	{
		if (actuals.Length < 3)
			return "args";
		var target = actuals[0];
		if (target == null)
			return "Object required";
		var eventName = GetString(actuals[1]);
		if (string.IsNullOrEmpty(eventName))
			return "Event required";
		SgmlBlock handler = actuals[2] as SgmlBlock;
		if (handler == null)
			return "Delegate function required";
		// The handler must be a user-defined script function, as reported by its kind from
		// CallProto.
		var kind = CallProto(handler.name, null);
		if (!object.Equals(kind, "user"))
			return "Delegate must be a user function";
		EventInfo info = target.GetType().GetEvent(eventName);
		if (info == null)
			return "No such event on object of type " + target.GetType().Name + ": " + eventName;
		Delegate del = handler.BestDelegateMatch(info.EventHandlerType);
		if (del == null)
			return "Could not cast user function " + handler.name + " to a handler of type " + info.EventHandlerType.Name;
		// Removing before adding means a repeated call with an equal delegate leaves one
		// subscription, not two.
		info.RemoveEventHandler(target, del);
		info.AddEventHandler(target, del);
		return "OK";
	}

	[BuiltIn]
	public object AddMonths(object[] actuals)
	{
		if (actuals.Length < 2)
			return string.Empty;
		DateTime date = GetDate(actuals[0]);
		if (date.Year <= DateOp.minimumYear) return string.Empty;
		decimal months = GetDecimal(actuals[1]);
		months = decimal.Floor(months);
		// This range check keeps Convert.ToInt32 from overflowing. The floor already happened, so
		// 1.9 months becomes 1.
		if (months < int.MinValue || months > int.MaxValue)
			return string.Empty;
		int count = Convert.ToInt32(months);
		// One cursor is shared by the month step and the half-month step, so the half-month
		// adjustment continues from the state the month step left.
		var cursor = new DateCursor();
		date = CursoredDate.AddMonths(date, cursor, count);
		if (actuals.Length > 2)
		{
			decimal half = GetDecimal(actuals[2]);
			// Only the sign of the third argument matters: negative steps back half a month,
			// positive steps forward, and zero leaves the date alone.
			if (half < 0) date = CursoredDate.SubtractHalfMonth(date, cursor);
			else if (half > 0) date = CursoredDate.AddHalfMonth(date, cursor);
		}
		return new DateOp(date);
	}

	[BuiltIn]
	public object AddSeconds(object[] actuals)
	{
		if (actuals.Length < 2)
			return string.Empty;
		DateTime date = GetDate(actuals[0]);
		if (date.Year <= DateOp.minimumYear) return string.Empty;
		decimal seconds = GetDecimal(actuals[1]);
		seconds = decimal.Floor(seconds);
		// This keeps Convert.ToInt32 within range. The floored value becomes whole seconds in the
		// TimeSpan.
		if (seconds < int.MinValue || seconds > int.MaxValue)
			return string.Empty;
		int count = Convert.ToInt32(seconds);
		date = date.Add(new TimeSpan(0, 0, count));
		return new DateOp(date);
	}

	[BuiltIn]
	public object AllTrue(object[] actuals)
	{
		if (actuals.Length < 1)
			return "args";
		foreach (object a in actuals)
		{
			// Only the exact string "yes" counts as true, so "Yes" or "1" makes the result "no".
			if (GetString(a) != "yes") return "no";
		}
		return "yes";
	}

	[BuiltIn]
	public object AnyTrue(object[] actuals)
	{
		if (actuals.Length < 1)
			return "args";
		foreach (object a in actuals)
		{
			if (GetString(a) == "yes") return "yes";
		}
		return "no";
	}

	[BuiltIn]
	public object ASCII(object[] actuals)
	{
		// Values outside 1 to 127 are dropped before flooring, so 72.9 becomes 'H' while 0.5 and
		// 127.5 are skipped. For example, 72 and 105 give "Hi".
		var codes = actuals.Select(a => GetDecimal(a)).Where(b => b >= 1 && b <= 127);
		var chars = codes.Select(c => Convert.ToChar(Convert.ToByte(decimal.Floor(c)))).ToArray();
		var sb = new StringBuilder();
		sb.Append(chars);
		return sb.ToString();
	}

	[BuiltIn]
	public object Cell(object[] actuals)
	{
		if (actuals.Length < 1)
			return string.Empty;
		int form = MyForm;
		int page = MyPage;
		string proto = null;
		var spec = GetString(actuals[0]);
		// The spec is resolved against the current form and page. A form or page of zero or less
		// means no constraint when the local test below is made.
		var ord = new FormPageOrd(spec, form, page, proto);
		if (ord.Empty)
			return string.Empty;
		var control = getMyControl();
		// The on-screen control is consulted only for a non-proto cell on this form and page, when
		// running asynchronously on the main thread with a control available.
		bool local = !ord.IsProto
			&& (form <= 0 || ord.f == form)
			&& (page <= 0 || ord.p == page)
			&& !Synchronous && TrackedJob.IsInMainThread()
			&& control != null;
		if (local)
		{
			var found = Extenders.Extension.FindControlOutput(Allhandles, control, ord, this);
			// A bool result means the control lookup did not settle the value, so execution falls
			// through to the stored output. Null and any other value are returned directly.
			if (found == null || !(found is bool)) return found;
		}
		// The fallback reads the value through GetV, using the "output:" prefix and the ord text.
		actuals = new object[] { "output:" + ord };
		return GetV(actuals);
	}

	//------------------------------------------------------------------------------------
	[BuiltIn]
	public object Concat(object[] actuals)
	{
		string s = string.Empty;
		foreach (object a in actuals)
			s += GetString(a);
		return s;
	}

	/// <summary>
	/// Interprets the given script in this environment, and defines a name for
	/// errors like "instance of [name]".
	/// </summary>
	/// <param name="actuals"></param>
	/// <returns></returns>
	[BuiltIn]
	public object Construct(object[] actuals)
	{
		if (actuals.Length < 1)
			return string.Empty;
		SgmlBlock blk = actuals[0] as SgmlBlock;
		if (blk != null)
			Identity = "instance of " + blk.name;

		string script = GetString(actuals[0]);
		if (string.IsNullOrEmpty(script))
			return string.Empty;
		return EvaluateScript(script, 's');
	}

	[BuiltIn]
	public object CreateManaged(object[] actuals)
	{
		if (actuals.Length < 1)
			return new Exception("No class name given");
		var className = GetString(actuals[0]);
		if (className == null)
			return new Exception("No class name given");
		className = className.Trim();
		if (className.Length == 0)
			return new Exception("No class name given");
		// Text starting with "{" is parsed as a JSON object. Text starting with "[" is parsed as a
		// JSON array, except the exact text "[]", which the switch turns into an empty JSList.
		// Parse errors are returned.
		if (className.StartsWith("{"))
		{
			try
			{
				var job = JObject.Parse(className);
				return JsonToDoObj(job);
			}
			catch (Exception err)
			{
				return err;
			}
		}
		else if (className.StartsWith("[") && !string.Equals(className,"[]"))
		{
			try
			{
				var jar = JArray.Parse(className);
				return JsonToDoObj(jar);
			}
			catch (Exception err)
			{
				return err;
			}
		}
		else switch (className)
		{
			case "[]": return new JSList();
			case "true": return true;
			case "false": return false;
			case "null": return null;
			case "DateTime": return DateTime.Now;
			case "Uri":
				string url = actuals.Length > 1 ? GetString(actuals[1]) : "http://www.google.com";
				return new Uri(url);
			case "XElement":
				var sname = actuals.Length > 1 ? GetString(actuals[1]) : "x";
				// A second argument containing '<' is parsed as XML markup. Otherwise it is used
				// as an element name.
				if (sname.Contains('<')) return XElement.Parse(sname);
				return new XElement(sname);

			case "XAML":
				if (actuals.Length < 2) return null;
				var xam = GetString(actuals[1]);
				if (string.IsNullOrEmpty(xam)) return null;
				var window = Repository.InProcess.GetValue(null,"MainWindow");
				if (window == null) return null;
				var x = new Func<object>(() => {
					using (var reader = new StringReader(xam))
					{
						return XamlReader.Load(XmlReader.Create(reader));
					}
				});
				// The XAML is parsed through the main window with GetInContextAffine, not directly
				// on the calling thread.
				return EventTargets.GetInContextAffine(window,x);
			case "WebHandler":
				return new WebHandler(this);
		}

		// Names not handled above go to the registered-class factory, together with the current
		// Context.
		return CreateManagedRegistered(className,Context);
	}

	[BuiltIn]
	public object CreateObject(object[] actuals)
	{
		if (actuals.Length < 3)
			return "args";
		// badarg names the argument being checked, so an exception thrown during that check
		// reports the argument. When badarg is null, the exception message is reported instead.
		string badarg = "arg1";
		try
		{
			var a1 = GetString(actuals[0]);
			ushort type = 0;
			if (!ushort.TryParse(a1,out type))
				return badarg;
			// The type must parse as a ushort in the range 1 to 64000, and the second argument
			// must be exactly two characters. For example, "12" and "AB" give the type key
			// "12.AB".
			if (type < 1 || type > 64000)
				return badarg;
			badarg = "arg2";
			var a2 = GetString(actuals[1]);
			if (a2.Length != 2)
				return badarg;
			var flags = SetFlags.None;
			badarg = "arg4";
			if (actuals.Length > 3)
			{
				var a3 = GetString(actuals[3]);
				// "c" takes precedence over "w". With neither flag, the call returns an empty
				// string instead of the new object.
				if (a3.Contains("c")) flags = SetFlags.Clone;
				else if (a3.Contains("w")) flags = SetFlags.AutoPopulate;
			}
			badarg = null;
			var ctd = Context as CTDataProviderBase;
			if (ctd == null || ctd.MyContainer == null)
				return "No context for object creation";
			var s = type.ToString() + "." + a2;
			ITran tran = ctd.LookupTran(s) as Tran;
			if (tran == null)
				return "Unknown object type: " + s;

			badarg = "arg3";
			var spec = DoUtil.ParseSpec(GetString(actuals[2]));
			badarg = null;
			// Every key is validated before anything is created, so one bad value means no object
			// is made. Empty values pass validation and are still set in the loop below.
			foreach (var key in spec.Keys)
			{
				var q = ctd.LookupSymbol(key);
				if (q == null)
					return key + " is not a valid symbol";
				if (!q.CanEdit)
					return key + " is not editable";
				var value = spec[key];
				if (value.Length == 0)
					continue;
				if (q.isdate)
				{
					DateTime d;
					if (!DateTime.TryParseExact(value,DataStandards.DateFormat,null,DateTimeStyles.None,out d))
						return "Invalid date value: " + value;
				}
				else if (q.isnumeric)
				{
					if (value.Length > q.CharLimit) return "too many characters in value: " + q;
					decimal n;
					if (!decimal.TryParse(value,out n))
						return "Invalid numeric value: " + value;
					// A rounding that changes the number shows it has more fractional digits than
					// the symbol allows. For example, 1.234 with a limit of 2 becomes 1.23 and is
					// rejected.
					var n2 = n.RoundRightOfDecimal(q.FractionLimit);
					if (n2 != n) return "too many decimal places: " + q;
				}
				else if (q.islist)
				{
					var l = ctd.MyContainer.Deserialize(value);
					if (l == null) return "Invalid list value: " + value;
					// A limit of 8000 or more for lists, or 64000 or more for strings, is treated
					// as having no length limit.
					if (q.CharLimit < 8000 && l.Count() > q.CharLimit)
						return "list value has too many items: " + q;
				}
				else if (q.isstring)
				{
					if (q.CharLimit < 64000 && value.Length > q.CharLimit)
						return "string has too many characters: " + q;
				}
			}

			var newobj = ctd.MyContainer.CreateOne(tran);
			if (newobj != null)
			{
				foreach (var kv in spec)
				{
					newobj.SetValueOf(kv.Key,kv.Value,flags);
				}
			}

			if (flags == SetFlags.None)
				return string.Empty;
			return newobj;

		}
		catch (Exception error)
		{
			if (string.IsNullOrEmpty(badarg)) return error.Message;
			else return badarg;
		}
	}

	[BuiltIn]
	public object CreateVariation(object[] actuals)
	{
		var ctd = Context as CTDataProviderBase;
		if (ctd == null || ctd.MyContainer == null)
		{
			ErrorManagement.WriteToLog("Attempt to CreateVariation on null or containerless context\r\n");
			return null;
		}
		string link = null;
		string description = null;
		IDataContainer vcons = null;
		if (actuals.Length != 0)
		{
			link = description = GetString(actuals[0]);
			if (!string.IsNullOrEmpty(link))
			{
				link = "variation_" + link;
				// A named variation is stored on the container under "variation_" plus the name,
				// so later calls with the same name get the same container.
				vcons = ctd.MyContainer.GetAssoc(null,link) as IDataContainer;
			}
		}
		if (vcons == null)
		{
			vcons = ctd.MyContainer.CloneContainer(CloneType.VariationContainer,description);
			if (vcons == null)
			{
				ErrorManagement.WriteToLog("Attempt to clone data container failed\r\n");
				return null;
			}
			if (link != null)
			{
				// The lookup is repeated under the lock. If another caller stored a container
				// first, that container is used and the new clone is discarded.
				lock (ctd.MyContainer)
				{
					var got = ctd.MyContainer.GetAssoc(null,link) as IDataContainer;
					if (got != null)
						vcons = got;
					else ctd.MyContainer.SetAssoc(link,vcons);
				}
			}
		}
		// The current context is serialized and then deserialized inside the variation, which
		// returns the matching object there. The variation's main folder is returned when there is
		// nothing to map.
		var spec = ctd.SafeSerial;
		if (string.IsNullOrEmpty(spec))
			return vcons.MainFolder;
		var specimen = vcons.Deserialize(spec);
		if (specimen == null || specimen.Length < 1 || specimen[0] == null)
			return vcons.MainFolder;
		return specimen[0];
	}

	[BuiltIn]
	public object CurDate(object[] actuals)
	{
		var vint = new DateOp(DateTime.Now);
		// The current date is returned as a string, not as a DateOp.
		return vint.AsString();
	}

	[BuiltIn]
	public object DateFormat(object[] actuals)
	{
		// Exactly two arguments are required. The session, when the context has one, is passed to
		// the formatter and may be null.
		if (actuals.Length != 2)
			return string.Empty;
		var format = GetString(actuals[1]);
		if (string.IsNullOrEmpty(format))
			return string.Empty;
		var d = GetDate(actuals[0]);
		if (d.Year <= DateOp.minimumYear) return string.Empty;
		CTDataProviderBase cparent = Context as CTDataProviderBase;
		var lib = cparent?.Session;
		return StringFunctions.DateFmt(format,d,lib);
	}

	[BuiltIn]
	public object DaysBetween(object[] actuals)
	{
		if (actuals.Length < 2)
			return string.Empty;
		DateTime date1 = GetDate(actuals[0]);
		DateTime date2 = GetDate(actuals[1]);
		if (actuals.Length > 2)
		{
			var jj = GetString(actuals[2]);
			object search = null;
			if (jj.Contains("b")) { search = GetCompany(); if (search == null || search is Exception) return search; }
			else if (jj.Contains("f")) search = "00000020";
			if (search != null)
			{
				var q = BizDays.Manager.BusinessDaysBetween(fullhandle, search.ToString(), date1, date2);
				if (q == null)
					((IMarkDirty)Allhandles).Indeterminate = true;
				return q;
			}
		}
		var earlier = new DateOp(date1);
		var later = new DateOp(date2);
		var days = DateOp.DaysBetween(earlier,later);
		// The absolute value makes the order of the two dates irrelevant for the plain count.
		// Business-day counts above return the calendar service's value as is.
		days = Math.Abs(days);
		return days;
	}

	// example: Eastern Standard Time --> EST, and DST if you got it --> EDT
	private static string TryAbbrev(string s)
	{
		if (string.IsNullOrWhiteSpace(s)) return string.Empty;
		// Text without a space is returned unchanged.
		if (!s.Any(j => j == ' ')) return s;
		return new string(s.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries).Select(t => char.ToUpper(t.First())).ToArray());
	}

	[BuiltIn]
	public object GetLocalTimeZone(object[] actuals)
	{
		var dt = DateTime.Now;
		// ps is the reference time passed to the DST rules. A blank or unparsable second argument
		// replaces it with the fixed 1980 value.
		var ps = DateTime.Now;
		if (actuals.Length != 0)
			dt = GetDate(actuals[0]).ToLocalTime();

		if (actuals.Length > 1)
		{
			var a = GetString(actuals[1]);
			if (string.IsNullOrWhiteSpace(a))
				ps = new DateTime(1980,1,1,12,0,0); // noon on January 1, 1980
			else if (!DateTime.TryParse(a,out ps))
				ps = new DateTime(1980,1,1,12,0,0);
		}

		var geo = GeoTimeRegion.Unknown;
		if (actuals.Length > 2)
		{
			var arg = GetString(actuals[2]);
			// A blank region leaves geo as Unknown. Unknown names that are not listed
			// abbreviations return an Exception.
			if (string.IsNullOrWhiteSpace(arg)) { }
			else if (!Enum.TryParse(arg,out geo))
			{
				switch (arg)
				{ // also accept the common abbreviations
					case "EST":
					case "EDT": geo = GeoTimeRegion.Eastern; break;
					case "CST":
					case "CDT": geo = GeoTimeRegion.Central; break;
					case "MST":
					case "MDT": geo = GeoTimeRegion.Mountain; break;
					case "PST":
					case "PDT": geo = GeoTimeRegion.Pacific; break;
					default: return new Exception("The provided geographical region '" + arg + "' is not understood.");
				}
			}
		}

		if (dt.Year < 1986)
		{
			// we've decided our time zone data can't go back that far
			return new Exception("Time zone info is not available prior to the year 1986");
		}
		else if (geo == GeoTimeRegion.Arizona)
		{
			// MST and no DST
			return "MST";
		}
		else if (geo == GeoTimeRegion.Hawaii)
		{
			// HAST and no DST
			return "HAST";
		}
		else if (geo == GeoTimeRegion.Unknown)
		{
			// For an unknown region the machine's own time zone names are abbreviated through
			// TryAbbrev.
			if (dt.IsDaylightSavingTime()) return TryAbbrev(TimeZone.CurrentTimeZone.DaylightName);
			else return TryAbbrev(TimeZone.CurrentTimeZone.StandardName);
		}
		else
		{
			string no_dst = null;
			if (geo == GeoTimeRegion.Alaska) no_dst = "AKST";
			else if (geo == GeoTimeRegion.Central) no_dst = "CST";
			else if (geo == GeoTimeRegion.Eastern) no_dst = "EST";
			else if (geo == GeoTimeRegion.Mountain) no_dst = "MST";
			else if (geo == GeoTimeRegion.Pacific) no_dst = "PST";
			// The daylight name comes from the standard one, for example "PST" becomes "PDT" and
			// "AKST" becomes "AKDT".
			var yes_dst = no_dst.Replace("S","D");

			if (dt.Year < 2007)
			{
				//first Sunday in April to last Sunday in October
				var start = new DSTRule { Month = 4 };
				var end = new DSTRule { Month = 10, whichsunday = -1 };
				// The daylight name is chosen when the start rule is already past and the end rule
				// is not, as DSTRule.IsAfter judges it with ps.
				if (start.IsAfter(dt,ps) && !end.IsAfter(dt,ps)) return yes_dst;
				return no_dst;
			}
			else
			{
				//second Sunday in March
				//first Sunday in November
				var start = new DSTRule { Month = 3, whichsunday = 2 };
				var end = new DSTRule { Month = 11, whichsunday = 1 };
				if (start.IsAfter(dt,ps) && !end.IsAfter(dt,ps)) return yes_dst;
				return no_dst;
			}
		}
	}

	/// <summary>
	/// Evaluates a symbol's formula, calling the OnDebugMath delegate before each instruction.
	/// </summary>
	[BuiltIn]
	public object DebugFormula(object[] actuals)
	{
		if (OnDebugMath == null)
		{
			// LetMePeek is installed as the hook only when none is already set, and it stays set
			// after this call.
			OnDebugMath = LetMePeek;
		}

		if (actuals.Length < 1)
			return "args";
		var s = GetString(actuals[0]);
		var q = Resolver.OnLookupQuestion(null,s);
		if (q == null)
			return "invalid symbol: " + s;
		if (!q.defined)
			return "symbol not calculated: " + s;
		if (q.owner == null || q.formula == null || q.formula.bytecode == null)
			return "formula cannot be evaluated: " + s;
		var x = new Evaluator(q.formula);
		x.dictresolver = Resolver;
		x.OnExecuteInstruction = OnDebugMath;
		x.context = Context;
		if (actuals.Length > 1)
		{
			// An optional second argument replaces the evaluation context. A non-null result is an
			// error value that is returned as is.
			var ex = TranslateAltContext(actuals[1],TranslationOptions.None,ref x.context);
			if (ex != null) return ex;
		}
		x.about = null;
		try {
			var v = x.Evaluate();
			// The result is passed to the symbol's Conform before being returned. Exceptions from
			// evaluation are returned as values.
			q.Conform(v, true);
			return v;
		}
		catch (Exception y)
		{
			return y;
		}
	}

	[BuiltIn]
	public object DictTest(object[] actuals)
	{
		if (actuals.Length < 3)
			return "usage";

		// The verb is the middle argument. Both verbs look up the first argument as a tran, but
		// the third argument is a symbol for Contains and a tran for DerivedFrom.
		var verb = GetString(actuals[1]);
		CTDataProviderBase cparent = Context as CTDataProviderBase;
		if (cparent == null)
			return "No dictionary context";

		switch (verb)
		{
			case "Contains":
				{
					var container = cparent.LookupTran(GetString(actuals[0]));
					if (container == null)
						return "Unknown tran: " + actuals[0];
					var element = cparent.LookupSymbol(GetString(actuals[2]));
					if (element == null)
						return "Unknown questions: " + actuals[2];
					var val = container.MayContain(element);
					return val.ToString();
				}
			case "DerivedFrom":
				{
					var question = cparent.LookupTran(GetString(actuals[0]));
					if (question == null)
						return "Unknown tran: " + actuals[0];
					var value = cparent.LookupTran(GetString(actuals[2]));
					if (value == null)
						return "Unknown second tran: " + actuals[2];
					var val = question.DerivedFrom(value);
					return val.ToString();
				}
			default:
				return "unknown verb: " + verb;
		}
	}

	[BuiltIn]
	public object Distinct(object[] actuals)
	{
		if (actuals.Length < 1) return null;
		var actual1 = actuals[0] as IEnumerable;
		// A non-enumerable first argument returns null.
		if (actual1 == null) return actual1;
		var lst = actual1.OfType<object>().ToList();
		if (!lst.Any()) return lst;
		if (actuals.Length < 2) return lst.Distinct().ToList();

		var abc = new EqualByKey();
		SgmlBlock deleg = actuals[1] as SgmlBlock;
		if (deleg != null)
		{
			// With a function block, each item's key is the result of calling that function on the
			// item.
			abc.getkey = ob => CallProto(deleg.name,new object[]{ob});
		}
		else
		{
			var callcode = GetString(actuals[1]);
			// An empty script gives the first item only.
			if (string.IsNullOrEmpty(callcode)) return lst.Take(1).ToList();
			abc.getkey = ob => {
				var identity = string.IsNullOrEmpty(Identity) ? "where delegate" : "where delegate within " + Identity;
				// Each key is computed in a fresh child environment that receives the item as
				// arg1. Its Identity names the delegate for error messages.
				var env = new Environment(this){ Identity = identity };
				env["arg1"] = ob;
				return env.EvaluateScript(callcode, 'i');
			};
		}
		return lst.Distinct(abc).ToList();
	}

	/// <summary>Get the quotient of receiver and argument.  Truncates to integer.</summary>
	/// <returns>An integer</returns>
	[BuiltIn]
	public object Div(object[] actuals)
	{
		if (actuals.Length != 2)
			return string.Empty;

		decimal vleft = GetDecimal(actuals[0]);
		decimal vright = GetDecimal(actuals[1]);
		// Both operands are floored first, so 7.9 div 2.5 is 7 / 2 = 3.5, floored to 3. A zero on
		// either side gives an empty string.
		vleft = decimal.Floor(vleft);
		vright = decimal.Floor(vright);

		if (vleft == decimal.Zero || vright == decimal.Zero)
			return string.Empty;

		vleft = vleft / vright;

		return decimal.Floor(vleft);
	}

	/// <summary>Get the quotient of receiver and argument.</summary>
	/// <returns>An decimal value</returns>
	[BuiltIn]
	public object Divide(object[] actuals)
	{
		if (actuals.Length < 2)
			return decimal.Zero;

		decimal vright = GetDecimal(actuals[1]);			
		if (vright == decimal.Zero)
			return vright; // kind of an error
		
		decimal vleft = GetDecimal(actuals[0]);
		vleft /= vright;
		return vleft;
	}

	/// <summary>Returns the input without the given number of characters at its end</summary>
	[BuiltIn]
	public object Drop(object[] actuals)
	{
		if (actuals.Length < 2)
			return "args";
		if (actuals[0] == null)
			return (actuals[0]);
		var first = GetString(actuals[0]);
		var second = 0.0m;
		// A second argument that fails to convert leaves the count at 0, which returns the whole
		// string.
		try { second = GetDecimal(actuals[1]); second = decimal.Floor(second); } catch { }
		if (second >= first.Length)
			return string.Empty;
		if (second <= 0)
			return first;
		// The kept length is the string length minus the count, for example "hello" dropping 2
		// keeps 3 characters, "hel".
		second = first.Length - second;
		return first.Substring(0,Convert.ToInt32(second));
	}

	/// <summary> Returns an english language string appropriate for the argument</summary>
	[BuiltIn]
	public object English(object[] actuals)
	{
		if (actuals.Length < 1 || actuals[0] == null)
			return string.Empty;
		var n = GetDecimal(actuals[0]);
		var dd = 0;
		if (actuals.Length > 1 && actuals[1] != null)
		{
			var d = GetDecimal(actuals[1]);
			// The second argument is converted to an int with Convert.ToInt32 and passed to Spell.
			dd = Convert.ToInt32(d);
		}
		return StringFunctions.Spell(n, dd);
	}

	[BuiltIn]
	public object Equal(object[] actuals)
	{
		if (actuals.Length < 2)
			return "args";
		if (actuals.Length > 2)
		{
			// A third argument chooses numeric or date comparison. If it names neither, the string
			// comparison below is used.
			TypeExtraction(actuals[2],out var numeric,out var date);
			if (numeric)
			{
				var left = GetDecimal(actuals[0]);
				var right = GetDecimal(actuals[1]);
				return YesNo(left == right);
			}
			if (date)
			{
				var left = GetDate(actuals[0]);
				var right = GetDate(actuals[1]);
				return YesNo(left == right);
			}
		}
		// Without a type, comparison is by exact string, so "1.0" and "1" are not equal.
		return YesNo(GetString(actuals[0]) == GetString(actuals[1]));
	}
 }
}
