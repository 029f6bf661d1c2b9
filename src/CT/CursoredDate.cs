/*
 * Steps dates by month and half month while remembering a preferred mid-month and end-month day,
 * so repeated steps return to the same days after passing through short months. FocusSettingSource
 * loads the focussettings.xml for a repository's Target, from a test file or over the web. It
 * derives step lists, setting paths, sort positions and a standard setting order from that XML and
 * publishes them through pull fields and repository generators. FPOCompare compares FormPageOrd
 * values with or without their index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CT
{
	using Math = System.Math;
	public class DateCursor
	{
		/// <summary>
		/// Zero means the day is not yet known; both fields are days of the month.
		/// </summary>
		public int midmonth;
		public int endmonth;
		public DateCursor()
		{
		}
		public DateCursor(DateCursor c)
		{
			midmonth = c.midmonth;
			endmonth = c.endmonth;
		}
		public void Reset()
		{
			midmonth = endmonth = 0;
		}

		/// <summary>
		/// The first call records today as endmonth. Once both halves are known, it returns the
		/// nearer one by integer midpoint: with 16/31, day 25 &gt; 23 gives 31 and day 20 gives 16.
		/// </summary>
		public int ClosestEndMonth(int today)
		{
			if (endmonth == 0)
			{
				endmonth = today;
				return today;
			}
			else if (midmonth == 0)
				return endmonth;
			else if (today > (midmonth + endmonth) / 2)
				return endmonth;
			else
				return midmonth;
		}
		public bool InFirstHalf(int today)
		{
			RememberHalves(today);
			return today <= (midmonth + endmonth) / 2;
		}
		/// <summary>
		/// Fills the halves only once, 15 days apart, reusing an endmonth already learned. Seed 31
		/// gives 16/31, seed 10 gives 10/25, and seed 16 gives 16/31.
		/// </summary>
		public void RememberHalves(int init)
		{
			if (midmonth != 0)
				return;
			if (endmonth != 0)
				midmonth = endmonth;
			else
				midmonth = endmonth = init;
			if (midmonth > 16)
				midmonth -= 15;
			else
				endmonth += 15;
		}
		public override string ToString()
		{
			if (midmonth == 0 && endmonth == 0)
				return string.Empty;
			else if (midmonth == 0)
				return "(" + endmonth + ")";
			return "(" + midmonth + "/" + endmonth + ")";
		}
	}
	public class CursoredDate : DateCursor, IComparable<DateTime>, IComparable<CursoredDate>
	{
		DateTime core;
		public CursoredDate()
		{
		}
		public CursoredDate(int yr, int mo, int dy)
		{
			core = new DateTime(yr, mo, dy, 9, 0, 0, DateTimeKind.Local);
		}
		// copy
		public CursoredDate(CursoredDate a)
			: base(a)
		{
			core = a.core;
		}
		// (cast)
		public CursoredDate(DateTime dm)
		{
			core = dm;
		}
		public DateTime Core
		{
			get { return core; }
		}
		public void AddDays(int n)
		{
			// An arbitrary day shift discards the remembered days, so the next month or half-month
			// step learns them again from the new day.
			Reset();
			core = core.AddDays(n);
		}
		/// <summary>
		/// This mutates c, because ClosestEndMonth may record endmonth. The day is pulled back to
		/// at most 28 so that AddMonths lands in the intended month, and SetDayOfMonth then
		/// restores the remembered day. For example, Jan 31 becomes Jan 28, then Feb 28, clamped to
		/// 28. The next step from Feb 28 still targets 31, so it gives Mar 31.
		/// </summary>
		public static DateTime AddMonths (DateTime core, DateCursor c, int n)
		{
			if (n == 0)
				return core;
			if (c == null)
				return core.AddMonths(n);
			int cEMO = c.ClosestEndMonth(core.Day);
      int cDayAfterFirst = core.Day - 28;
      if (cDayAfterFirst > 0)
        core = core.AddDays(-cDayAfterFirst);
      return SetDayOfMonth(core.AddMonths(n),cEMO);
		}
		public void AddMonths(int n)
		{
			core = AddMonths(core, this, n);
		}
		/// <summary>
		/// The target day is clamped to the month length, so the offset never leaves the month: Apr
		/// 10 with emo 31 becomes Apr 30. An emo of zero or less leaves the date unchanged.
		/// </summary>
		public static DateTime SetDayOfMonth(DateTime a, int emo)
		{
			if (emo <= 0 || a.Day == emo)
				return a;
			var tdm = DateTime.DaysInMonth(a.Year, a.Month);
			var actual = Math.Min(emo, tdm);
			var offset = actual - a.Day;
			if (offset == 0)
				return a;
			return a.AddDays(offset);
		}
		/// <summary>
		/// Without a cursor it adds a flat 15 days. Otherwise a first-half date moves to this
		/// month's endmonth, and a second-half date moves to next month's midmonth: with 15/30, Jan
		/// 15 goes to Jan 30 and Jan 30 goes to Feb 15.
		/// </summary>
		public static DateTime AddHalfMonth(DateTime core, DateCursor c)
		{
			if (c == null)
				return core.AddDays(15);
			if (c.InFirstHalf(core.Day))
				return SetDayOfMonth(core, c.endmonth);
			else
				return SetDayOfMonth(core, c.midmonth).AddMonths(1);

		}
		public void AddHalfMonth()
		{
			core = AddHalfMonth(core, this);
		}
		/// <summary>
		/// This mirrors AddHalfMonth. With 15/30, Mar 15 goes to Feb 15 and is clamped to Feb 28,
		/// while Mar 30 goes to Mar 15.
		/// </summary>
		public static DateTime SubtractHalfMonth(DateTime core, DateCursor c)
		{
			if (c == null)
				return core.AddDays(-15);
			if (c.InFirstHalf(core.Day))
				return SetDayOfMonth(core.AddMonths(-1), c.endmonth);
			else
				return SetDayOfMonth(core, c.midmonth);
		}
		public void SubtractHalfMonth()
		{
			core = SubtractHalfMonth(core, this);
		}
		public static int DaysBetween(CursoredDate a, CursoredDate b)
		{
			// The result is a minus b in days, positive when a is later; rounding absorbs
			// time-of-day differences between the two dates.
			return Convert.ToInt32(Math.Round((a.Core - b.Core).TotalDays));
		}
		public override string ToString()
		{
			// The cursor text is appended, for example "(16/31)", or nothing when the cursor is
			// unset.
			return core.ToString()+base.ToString();
		}
		public int CompareTo(DateTime other)
		{
			return DateTime.Compare(core, other);
		}
		public int CompareTo(CursoredDate other)
		{
			return DateTime.Compare(core, other.core);
		}
	}
	public class FocusSettingSource
	{
		/// <summary>
		/// Returns the repository's shared instance, creating it on first request under the
		/// "FocusSettingSource" key.
		/// </summary>
		static public FocusSettingSource FromRepository(Repository r)
		{
			return r.GetOrCreate<FocusSettingSource>(null, "FocusSettingSource", () => new FocusSettingSource(r));
		}
		private string Target = null;
		private Repository Scope = null;
		/// <summary>
		/// GetAllSteps treats a null value here as settings not yet loaded.
		/// </summary>
		public PullField<System.Xml.Linq.XElement> pullf_focussettings = new PullField<System.Xml.Linq.XElement>();
		public List<string> steps = new List<string>();
		public Dictionary<string, int> definedsteps = new Dictionary<string, int>();
		public List<System.Xml.Linq.XAttribute> primarysettings = new List<System.Xml.Linq.XAttribute>();
		public List<System.Xml.Linq.XAttribute> primarysettingsplusstate = new List<System.Xml.Linq.XAttribute>();
		public Dictionary<string, string> allowedsettings = new Dictionary<string, string>();
		public Dictionary<string, int> mastersorter = new Dictionary<string, int>();
		public PullField<List<string>> pullf_stdorder = new PullField<List<string>>(new List<string>());
		protected FocusSettingSource(Repository initialscope)
		{
			if (initialscope == null)
				throw new Exception("A Repository for the FocusSettingSource must be provided");
			Scope = initialscope;
			Pulls();
			Start();
		}
		private void Pulls()
		{
			pullf_focussettings.MainThreadNotify = MarkDirty.DoNothing;
			pullf_stdorder.MainThreadNotify = MarkDirty.DoNothing;

			if (Scope == null)
				return;
			// Lets other code pull the loaded XML and the step list from the repository by name.
			Scope.SetGenerator<System.Xml.Linq.XElement>("FocusSettingsXml", pullf_focussettings.Get);
			Scope.SetGenerator<IEnumerable<string>>("AllSteps", GetAllSteps);
		}

		private void Start()
		{
			// Every callback of this handle re-enters Start, so a change to Target reported
			// through it repeats the load.
			var masterHandle = new Handle(Start, Start) { FastChanged = Start };
			var target = Scope.Get<string>(masterHandle, "Target");
			// Without a target nothing is loaded and the derived tables keep their previous
			// contents.
			if (String.IsNullOrEmpty(target))
				return;
			Target = target;

			var webman = new CT.Net.WebManager("Looking up focus settings")
			{
				RetryCount = 2,
				AskUserToRetry = ErrorManagement.AbortOrRetry
			};
			webman.Url = Values.StaticResource(target, "focussettings.xml");
			var path = webman.Url;
			var alt = TestSupport.TestAlternate(webman.Url);
			// A test alternate is loaded locally. Load failures are logged and replaced by an
			// <error> element so that ReactXml still runs; because that element has no focus
			// children, the tables it yields are empty.
			if (alt != null)
			{			
				XElement holder = null;
				try
				{
					holder = XElement.Load(alt);
				}
				catch (Exception e)
				{
					ErrorManagement.WriteToLog("Error reading focus settings from: " + alt + "\r\n");
					ErrorManagement.ReportException(e);
					holder = new XElement("error", "Error parsing " + alt + ": " + e.Message);
				}
				TrackedJob.RunAsync(() => ReactXml(holder));
			}
			else
				webman.Fetch(str =>
				{
					XElement holder = null;

					// Over the web, parse failures also become an <error> element, but they are
					// not logged.
					str = CommonExtensions.StringExtensions.RemoveUTF8(str);

					try
					{
						holder = XElement.Parse(str);
					}
					catch (Exception e)
					{
						holder = new XElement("error", "Error parsing " + path + ": " + e.Message);
					}
					ReactXml(holder);
				});
		}

		/// <summary>
		/// The order matters: definedsteps needs steps, the plus-state list needs primarysettings,
		/// and allowedsettings needs the plus-state list. The XML is published last, so readers see
		/// it only after every table is rebuilt.
		/// </summary>
		private void ReactXml(XElement holder)
		{
			compute_steps(holder);
			compute_definedsteps(steps);
			compute_primarysettings(holder);
			compute_primaryplus(holder);
			compute_allowedsettings(primarysettingsplusstate);
			compute_mastersorter(primarysettings);
			compute_stdorder(primarysettings);
			pullf_focussettings.Set(holder);
		}

		IEnumerable<string> GetAllSteps(IMarkDirty m)
		{
			var xml = pullf_focussettings.Get(m);
			return xml==null ? m.Indet(steps) : steps;
		}

		private void compute_steps(XElement fsu)
		{
			if (fsu == null)
				return;
			// Takes the choice values of each focus whose setting is "Task", in document order:
			// choices A and B give [A, B].
			steps = fsu.Elements("focus").Attributes("setting").Where(a => a.Value == "Task").Select(c => c.Parent).Elements("choice").Attributes("value").Select(a => a.Value).ToList();
		}
		private void compute_definedsteps(List<string> ling)
		{
			var ds = new Dictionary<string, int>();
			for (var i = 0; i < ling.Count; i++)
				ds[ling[i]] = i;
			definedsteps = ds;
		}
		private void compute_primarysettings(XElement fsu)
		{
			// Takes the setting attribute of each focus that has a profileposition, sorted
			// numerically by that position. A non-numeric position throws FormatException.
			primarysettings = fsu.Elements("focus").Attributes("profileposition").OrderBy(bv => Convert.ToInt32(bv.Value)).Select(a => a.Parent).Attributes("setting").ToList();
		}
		private void compute_primaryplus(XElement fsu)
		{
			var state = fsu.Elements("focus").Attributes("setting").FirstOrDefault(a => a.Value == "State");
			if (state == null)
				primarysettingsplusstate = primarysettings;
			else
				primarysettingsplusstate = primarysettings.Concat(new[] { state }).ToList();
		}
		private void compute_allowedsettings(List<System.Xml.Linq.XAttribute> nodes)
		{
			nodes = nodes.Where(x => x.Parent.Attribute("path") != null).ToList();
			// Maps each setting to its path, and adds "<setting>Wr" for any pathwr. Only entries
			// with a path count, and a repeated setting value makes ToDictionary throw.
			var anmap = nodes.ToDictionary(x => x.Value, x => x.Parent.Attribute("path").Value);
			foreach (var n in nodes)
			{
				var wr = n.Parent.Attribute("pathwr");
				if (wr != null)
					anmap[n.Value + "Wr"] = wr.Value;
			}
			allowedsettings = anmap;
		}
		public string GetPathForSetting(string setting)
		{
			if (setting == null)
				return null;
			if (allowedsettings == null)
				return null;
			string res;
			if (!allowedsettings.TryGetValue(setting, out res))
				return null;
			return res;
		}
		private void compute_mastersorter(List<System.Xml.Linq.XAttribute> nodes)
		{
			var sorter = new Dictionary<string, int>();
			foreach (var s in nodes)
			{
				// Builds keys "setting:choice" holding the choice position: Color with choices Red
				// and Blue gives Color:Red=0 and Color:Blue=1.
				var prefix = s.Value + ":";
				var vals = s.Parent.Elements("choice").Attributes("value").Select(v => v.Value).ToList();
				var p = 0;
				foreach (var v in vals)
					sorter[prefix + v] = p++;
			}
			mastersorter = sorter;
		}
		public List<string> stdorder
		{
			get {
				return pullf_stdorder.Look;
			}
			protected set {
				pullf_stdorder.Set(value);
			}
		}
		private void compute_stdorder(List<System.Xml.Linq.XAttribute> nodes)
		{
			stdorder = nodes.Select(stng => stng.Value).ToList();
		}
		public string Standardize(System.Collections.Specialized.NameValueCollection nvc)
		{
			// Joins State and then the standard order with dots, so State=NY and Task=X give
			// "NY.X". A missing key contributes an empty segment.
			var order = new[] { "State" }.Concat(stdorder);
			return string.Join(".", order.Select(c => nvc[c]));
		}
	}
	public class FPOCompare : IEqualityComparer<FormPageOrd>
	{
		bool useindex;
		public FPOCompare()
		{
			useindex = true;
		}
		public FPOCompare(bool u)
		{
			useindex = u;
		}
		public bool Equals(FormPageOrd x, FormPageOrd y)
		{
			// Catches the same instance or two nulls before the null checks.
			if (x == y)
				return true;
			if (x == null || y == null)
				return false;
			if (!useindex)
				return x.SameAsIgnIndex(y);
			return x.SameAs(y);
		}
		public int GetHashCode(FormPageOrd obj)
		{
			if (obj == null)
				return 0;
			if (useindex)
				return obj.hashcode();
			// Without the index, every ord starting with "$" hashes alike, matching
			// SameAsIgnIndex, which treats such ords as equal.
			int hashp = obj.f + obj.p;
			var ord = obj.ord;
			if (ord != null)
			{
				if (ord.StartsWith("$"))
					hashp += "$".GetHashCode();
				else
					hashp += ord.GetHashCode();
			}
			return hashp;
		}
	}
}
