using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FocusCollection
{
	/// <summary>
	/// Focus settings read from focus elements: &lt;focus setting path profileposition [OptOut]&gt;
	/// with &lt;choice value/&gt; (or, with OptOut="True", &lt;notchoice value/&gt;) children, as in the
	/// target's focussettings.xml (the master) and in each form's definition.
	/// </summary>
	public class FocusCollection : List<FocusSetting>
	{
		/// <summary>The master settings, whose choices an OptOut focus stands for, less its notchoices.</summary>
		public FocusCollection Master { get; set; }

		/// <summary>When set, an OptOut State focus stands for these states, less its notchoices.</summary>
		public List<string> AllStates { get; set; }

		public FocusSetting this[string setting]
		{
			get { return this.FirstOrDefault(fs => fs.Setting == setting); }
		}

		public bool this[string setting, string match]
		{
			get
			{
				var fs = this[setting];
				return fs != null && fs.Matches.Contains(match);
			}
			set
			{
				var fs = this[setting];
				if (!value)
				{
					if (fs != null) fs.Matches.Remove(match);
					return;
				}
				if (fs == null) Add(fs = new FocusSetting { Setting = setting });
				fs.AddChoice(match);
			}
		}

		public void Populate(XElement x)
		{
			Populate(x, true, false);
		}

		/// <summary>
		/// expandoptout: an OptOut focus takes the master's (for State, AllStates') choices less its
		/// notchoices. details: each choice keeps its main flag and the focus elements it holds,
		/// which narrow the other settings it may go with.
		/// </summary>
		public void Populate(XElement x, bool expandoptout, bool details)
		{
			if (x == null) return;
			foreach (XElement f in x.Elements("focus"))
			{
				string name = (string)f.Attribute("setting");
				if (name == null) continue;
				var fs = this[name];
				if (fs == null) Add(fs = new FocusSetting { Setting = name });
				fs.Path = (string)f.Attribute("path") ?? fs.Path;
				int pos;
				if (int.TryParse((string)f.Attribute("profileposition"), out pos)) fs.Position = pos;
				fs.OptOut = f.Attributes("OptOut").Any(a => a.Value == "True");
				fs.Excluded = f.Elements("notchoice").Attributes("value").Select(a => a.Value).ToList();
				if (fs.OptOut && expandoptout)
				{
					IEnumerable<string> all = (name == "State" && AllStates != null) ? AllStates : Master?[name]?.Matches;
					if (all == null) fs.MatchUnspecified = true;
					else foreach (string m in all.Where(a => !fs.Excluded.Contains(a))) fs.AddChoice(m);
				}
				foreach (XElement c in f.Elements("choice"))
				{
					string v = (string)c.Attribute("value");
					if (v == null) continue;
					fs.AddChoice(v);
					if (!details) continue;
					var ch = fs[v];
					ch.IsMain = c.Attributes("main").Any(a => a.Value == "True");
					if (c.Elements("focus").Any())
					{
						ch.Requires = new FocusCollection();
						ch.Requires.Populate(c, false, false);
					}
				}
			}
		}
	}

	public class FocusSetting
	{
		public string Setting { get; set; }
		public string Path { get; set; }
		/// <summary>profileposition: the place of the setting in a dotted profile; 0 when it has none.</summary>
		public int Position { get; set; }
		public List<string> Matches { get; set; } = new List<string>();
		/// <summary>Whether content with no focus of this setting counts as matching.</summary>
		public bool MatchUnspecified { get; set; }
		internal bool OptOut;
		internal List<string> Excluded = new List<string>();
		readonly Dictionary<string, FocusChoice> choices = new Dictionary<string, FocusChoice>();

		public void AddChoice(string match)
		{
			if (!Matches.Contains(match)) Matches.Add(match);
			if (!choices.ContainsKey(match)) choices[match] = new FocusChoice { Match = match };
		}

		public FocusChoice this[string match]
		{
			get
			{
				FocusChoice c;
				return choices.TryGetValue(match, out c) ? c : null;
			}
		}

		internal bool Permits(string match)
		{
			return OptOut ? !Excluded.Contains(match) : Matches.Contains(match);
		}

		public XElement toxml()
		{
			return new XElement("focus", new XAttribute("setting", Setting),
				Matches.Select(m => new XElement("choice", new XAttribute("value", m))));
		}
	}

	public class FocusChoice
	{
		public string Match { get; set; }
		public bool IsMain { get; set; }
		internal FocusCollection Requires;

		/// <summary>
		/// False when the profile has a setting that this choice narrows and one of its matches is
		/// not let through; settings the profile doesn't have pass.
		/// </summary>
		public bool Allowed(FocusCollection profile)
		{
			if (Requires == null || profile == null) return true;
			foreach (FocusSetting req in Requires)
			{
				var t = profile[req.Setting];
				if (t != null && !t.Matches.All(req.Permits)) return false;
			}
			return true;
		}
	}

	public static class TestFocusSetting
	{
		/// <summary>Tests a form's content against one setting's matches.</summary>
		public class FocusWhere
		{
			readonly FocusSetting fs;
			public FocusWhere(FocusSetting setting)
			{
				fs = setting;
			}

			/// <summary>
			/// True when the content's focus of the setting allows one of the matches (with OptOut:
			/// one not among its notchoices); content without that focus gives MatchUnspecified.
			/// </summary>
			public bool Predicate(XElement content)
			{
				var f = content?.Elements("focus").FirstOrDefault(e => (string)e.Attribute("setting") == fs.Setting);
				if (f == null) return fs.MatchUnspecified;
				if (f.Attributes("OptOut").Any(a => a.Value == "True"))
					return fs.Matches.Any(m => !f.Elements("notchoice").Attributes("value").Any(a => a.Value == m));
				return fs.Matches.Any(m => f.Elements("choice").Attributes("value").Any(a => a.Value == m));
			}
		}
	}
}
