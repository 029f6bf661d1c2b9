/*
 * Wraps plain text into lines of given pixel widths and measures strings with System.Drawing
 * fonts. LayoutMaster turns a JSON layout into a list of LayoutSequence runs, each holding a
 * width, a line count and a font. Its Breakup walks those runs in order, passes each run's
 * overflow on to the next, and collects the placed lines and any leftover in a WrappedFillResult.
 * Inside one run, text is split at hard line breaks, Divideable finds break points, and
 * LinearSplit binary-searches for the widest prefix that fits. The file also parses a small XML
 * markup into paragraphs of styled runs and link groups, handles hover colouring for those links,
 * and counts the visible lines of a WPF TextBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BriveRex
{
	using Math = System.Math;
	[DoScript.Extension]
	public static class TextWrapped
	{
		/// <summary>
		/// Works out how many whole lines fit in the box, on the box's dispatcher through
		/// ImmediateSend with a 60-second TimeSpan, and casts the lambda's result to int.
		/// </summary>
		public static int GetLines(System.Windows.Controls.TextBox b)
		{
			if (b == null || b.Dispatcher == null) return 0;
			return
				(int)CommonExtensions.DispatcherExtensions.ImmediateSend(b.Dispatcher, TimeSpan.FromSeconds(60), new Func<int>(() =>
				{
					double lh = (double)b.GetValue(System.Windows.Controls.TextBlock.LineHeightProperty);
					// A LineHeight below 1 gives the fixed count 1000000 instead of a computed
					// one.
					if (lh < 1) return 1000000;
					System.Windows.LineStackingStrategy lss = (System.Windows.LineStackingStrategy)b.GetValue(System.Windows.Controls.TextBlock.LineStackingStrategyProperty);
					// Only BlockLineHeight gives a count from the height; for example,
					// ActualHeight 100 and LineHeight 18 give Floor(5.56) = 5.
					if (lss == System.Windows.LineStackingStrategy.BlockLineHeight)
					{
						return Convert.ToInt32(Math.Floor(b.ActualHeight / lh));
					}
					return 1000000;
				}));
		}
		/// <summary>
		/// Takes the text as the first argument and a JSON layout string as the second. Failures
		/// come back as Exception values and are not thrown.
		/// </summary>
		[DoScript.BuiltInAttribute]
		public static object WrappedFill(object env, params object[] actuals)
		{
			BriveRex.TextWrapped.WrappedFillResult result = new BriveRex.TextWrapped.WrappedFillResult();
			if (actuals.Length < 1) return result;
			string s = Policy.Cast.ToString(actuals[0]);
			if (string.IsNullOrEmpty(s)) return result;
			// With no layout argument, the text string itself is returned unwrapped, not a
			// WrappedFillResult.
			if (actuals.Length < 2)
			{
				result.Leftover = s;
				return s;
			}
			string layout = Policy.Cast.ToString(actuals[1]);
			if (string.IsNullOrWhiteSpace(layout)) return new Exception("No layout information was provided.");
			// Disposing the master also disposes the fonts it cached while measuring.
			using (BriveRex.TextWrapped.LayoutMaster master = new BriveRex.TextWrapped.LayoutMaster())
			{
				Exception e = master.Load(layout);
				if (e != null) return new Exception("Error in Layout: " + e.Message);
				return master.Breakup(s);
			}
		}
		/// <summary>
		/// Fills at most seq.linesconsumed wrapped lines. When the text does not fit, the list ends
		/// with one extra entry holding all the unplaced text, and LayoutMaster.Breakup passes that
		/// entry on to the next run.
		/// </summary>
		public static List<string> Breakup(string s, BriveRex.TextWrapped.LayoutSequence seq)
		{
			List<string> res = new List<string>();
			if (string.IsNullOrEmpty(s)) return res;
			int linesneeded = seq.linesconsumed;
			// Splits on "\r\n" first so that a CRLF counts as a single break, then on any lone CR
			// or LF.
			List<string> hards = s.Split(new string[] { "\r\n" }, StringSplitOptions.None).SelectMany(j => j.Split(new char[] { '\r', '\n' })).ToList();
			foreach (string h in hards)
			{
				// Once the quota is full, the next hard line is kept whole and becomes the
				// overflow entry.
				if (res.Count == linesneeded)
				{
					res.Add(h);
					continue;
				}
				else if (res.Count > linesneeded)
				{
					// Every later hard line is joined back onto the overflow entry, so that entry
					// keeps the original breaks.
					res[res.Count - 1] += "\r\n" + h; // we went over
					continue;
				}
				else
				{
					// Wrap may return one entry more than the lines it is allowed, holding its
					// unwrapped remainder, so res can pass linesneeded by one.
					List<string> stmp = Wrap(h, seq, linesneeded - res.Count);
					res.AddRange(stmp);
				}
			}
			return res;
		}
		/// <summary>
		/// A line may break before any of these characters.
		/// </summary>
		static char[] dividers = new[] { ' ', '\t', '+', '$', '(', '[', '{', '\\' };
		/// <summary>
		/// A line may break after any of these characters.
		/// </summary>
		static char[] suffixdividers = new[] { '!', ')', '%', '-', '?', '/', '}', '|', ']' };
		/// <summary>
		/// Returns the sorted candidate break offsets, from 0 up to s.Length. For "ab (cd)", the
		/// space at 2 and '(' at 3 give 2 and 3, and ')' at 6 gives 7, so the result is [0,2,3,7].
		/// The divider search starts at index 1, so a leading divider does not repeat offset 0.
		/// </summary>
		private static int[] Divideable(string s)
		{
			if (string.IsNullOrEmpty(s)) return new int[0];
			// A single character can only be taken whole.
			if (s.Length == 1) return new int[] { 0, 1 };
			List<int> res = new List<int>();
			res.Add(0);
			int k = 0;
			while (true)
			{
				k = s.IndexOfAny(dividers, k + 1);
				if (k < 0) break;
				res.Add(k);
			}
			k = -1;
			while (true)
			{
				k = s.IndexOfAny(suffixdividers, k + 1);
				if (k < 0) break;
				res.Add(k + 1);
			}
			res.Sort();
			// Adds the end offset only when no suffix divider already supplied it as the last
			// character.
			if (res.Last() < s.Length) res.Add(s.Length);
			return res.ToArray();
		}
		private static int LinearSplit(string s, int[] splitpoints, BriveRex.TextWrapped.LayoutSequence f)
		{
			return LinearSplit(s, splitpoints, f, f.width);
		}
		/// <summary>
		/// Binary-searches for the longest prefix that still fits, with lowerindex always on a
		/// fitting point and upperindex on a too-wide one. It assumes the measured width grows with
		/// prefix length. For [0,2,3,7] where only up to 3 fits, the search moves 0..3, then 1..3,
		/// then 2..3, and returns 3.
		/// </summary>
		private static int LinearSplit(string s, int[] splitpoints, BriveRex.TextWrapped.LayoutSelection factors, double width)
		{
			if (splitpoints == null || splitpoints.Length < 1) return -1;
			// One- and two-point arrays are returned without measuring. From Wrap's second pass
			// this turns [0,1] into a forced cut of one character.
			if (splitpoints.Length == 1) return splitpoints[0];
			if (splitpoints[0] == 0 && splitpoints.Length == 2) return splitpoints[1];

			// do a binary search of sorts
			int lowerindex = 0;
			int upperindex = splitpoints.Length - 1;
			System.Drawing.Graphics g = factors.parent.g;
			while (true)
			{
				if (lowerindex == upperindex - 1) return splitpoints[lowerindex];
				int middleindex = (lowerindex + upperindex)/2;
				int guess = splitpoints[middleindex];
				System.Drawing.SizeF sizef = g.MeasureString(s.Substring(0, guess), factors.Font);
				double guesssize = sizef.Width;
				// An exact match ends the search at once.
				if (guesssize == width) return guess;
				if (guesssize > width)
					upperindex = middleindex;
				else
					lowerindex = middleindex;
			}
		}
		/// <summary>
		/// Each recursion level emits one line and lowers maxlines. At zero the whole rest is
		/// returned as one entry, which Breakup treats as overflow.
		/// </summary>
		private static List<string> Wrap(string s, BriveRex.TextWrapped.LayoutSequence factors, int maxlines)
		{
			List<string> res = new List<string>();
			double width = factors.width;
			// Empty text, no lines left, or a width of about zero returns the text unchanged.
			if (s.Length == 0 || maxlines <= 0 || width < 0.001)
			{
				res.Add(s);
				return res;
			}
			System.Drawing.Font f = factors.Font;

			var sizef = factors.parent.g.MeasureString(s, f);
			if (sizef.Width <= width)
			{
				res.Add(s);
				return res;
			}
			int[] splitpoints = Divideable(s);
			// Fewer than 3 points means only the start and the end, with no inner break.
			if (splitpoints.Length < 3)
			{
				// check to see if someone put a space or punctuation in the middle
				// if not, every character position becomes a possible break
				splitpoints = new int[s.Length + 1];
				for (int k = 0; k <= s.Length; k++) splitpoints[k] = k;
			}
			int size = LinearSplit(s, splitpoints, factors);
			// Zero means even the first natural break is too wide. The search is redone over every
			// character offset up to that first break, so a long word is cut inside.
			if (size <= 0)
			{
				// the first piece alone is too wide, so it is cut at a character position
				splitpoints = new int[splitpoints[1] + 1];
				for (int k = 0; k < splitpoints.Length; k++) splitpoints[k] = k;
				size = LinearSplit(s, splitpoints, factors);
			}
			// Whitespace at the break is trimmed from both the emitted line and the remainder.
			res.Add(s.Substring(0, size).TrimEnd());
			s = s.Substring(size).TrimStart();
			return res.Concat(Wrap(s, factors, maxlines - 1)).ToList();
		}
		/// <summary>
		/// Font settings for a run of text. The parent gives it the Graphics and the font cache it
		/// needs.
		/// </summary>
		public class LayoutSelection
		{
			public bool italic, bold;
			public string fontfamily = null;
			public float fontsize = 0;
			public string fontcolor = null;
			public bool underline = false;

			/// <summary>
			/// Ignores fontcolor and underline, so as a cache key, selections that differ only in
			/// those share one Font.
			/// </summary>
			public override bool Equals(object obj)
			{
				LayoutSelection s = obj as LayoutSelection;
				if (s == null) return false;
				return s.italic == italic && s.bold == bold && s.fontsize == fontsize && string.Equals(s.fontfamily, this.fontfamily);
			}
			/// <summary>
			/// Hashes the same four fields that Equals compares, which keeps the font cache
			/// consistent.
			/// </summary>
			public override int GetHashCode()
			{
				int res = 0;
				if (italic) res += 17;
				if (bold) res += 39;
				if (fontsize != 0) res += fontsize.GetHashCode();
				if (fontfamily != null) res += fontfamily.GetHashCode();
				return res;
			}
			private System.Drawing.Font myfont = null;
			/// <summary>
			/// Creates the font lazily through the parent's cache. Without a parent it stays null.
			/// </summary>
			public System.Drawing.Font Font { get { CreateFont(); return myfont; } }
			private void CreateFont()
			{
				if (myfont != null) return;
				if (parent == null) return;
				myfont = parent.CreateFontFor(this);
			}
			public LayoutFactors parent = null;
			public LayoutSelection()
			{
			}
			/// <summary>
			/// A null copy leaves every default in place.
			/// </summary>
			public LayoutSelection(LayoutSelection copy)
			{
				if (copy == null) return;
				this.bold = copy.bold;
				this.fontcolor = copy.fontcolor;
				this.fontfamily = copy.fontfamily;
				this.fontsize = copy.fontsize;
				this.italic = copy.italic;
				this.underline = copy.underline;
				this.parent = copy.parent;
			}

			/// <summary>
			/// Reads only the exact lowercase keys below and ignores any other key. fontsize is
			/// read as a decimal and narrowed to float.
			/// </summary>
			public void LoadFrom(Dictionary<string, object> d)
			{
				if (d == null || !d.Any()) return;
				foreach (var kvp in d)
				{
					switch (kvp.Key)
					{
						case "italic":
							this.italic = Policy.Cast.GetBoolean(kvp.Value);
							break;
						case "bold":
							this.bold = Policy.Cast.GetBoolean(kvp.Value);
							break;
						case "underline":
							this.underline = Policy.Cast.GetBoolean(kvp.Value);
							break;
						case "fontfamily":
							this.fontfamily = Policy.Cast.ToString(kvp.Value);
							break;
						case "fontsize":
							this.fontsize = (float)Policy.Cast.ToDecimal(kvp.Value);
							break;
						case "fontcolor":
							this.fontcolor = Policy.Cast.ToString(kvp.Value);
							break;
					}
				}
			}
		}
		/// <summary>
		/// One run of consecutive lines that share a pixel width and a font. linesconsumed is how
		/// many lines the run holds.
		/// </summary>
		public class LayoutSequence : TextWrapped.LayoutSelection
		{
			public double width;
			public int linesconsumed;
			public LayoutSequence() : base() { }
			public LayoutSequence(LayoutSelection fr) : base(fr) { }
		}
		/// <summary>
		/// Owns the measuring Graphics and the font cache. The root selection serves as its own
		/// parent.
		/// </summary>
		public class LayoutFactors : TextWrapped.LayoutSelection, IDisposable
		{
			internal System.Drawing.Graphics g;
			private System.Collections.Generic.Dictionary<LayoutSelection, System.Drawing.Font> cached = new Dictionary<LayoutSelection, System.Drawing.Font>();
			/// <summary>
			/// The small bitmap exists only to create a Graphics for MeasureString.
			/// </summary>
			private System.Drawing.Bitmap b = new System.Drawing.Bitmap(8, 8);
			public LayoutFactors()
			{
				GraphicalInit();
			}
			private void GraphicalInit()
			{
				this.parent = this;
				g = System.Drawing.Graphics.FromImage(b);
				// Pixel units let measured widths be compared directly with the layout's pixel
				// widths and the pixel-sized fonts.
				g.PageUnit = System.Drawing.GraphicsUnit.Pixel;
			}
			/// <summary>
			/// Copies font settings from a WPF element on its dispatcher. italic and bold are only
			/// ever switched on, never cleared.
			/// </summary>
			public void InitUnused(System.Windows.FrameworkElement bx)
			{
				if (bx == null || bx.Dispatcher == null) return;
				CommonExtensions.DispatcherExtensions.ImmediateSend(bx.Dispatcher, TimeSpan.FromSeconds(60), new Action(() =>
				 {
					 var fontstyle = System.Windows.Controls.TextBlock.GetFontStyle(bx);
					 if (fontstyle == FontStyles.Italic) italic = true;
					 // Any weight whose name contains "Bold" counts as bold.
					 if (System.Windows.Controls.TextBlock.GetFontWeight(bx).ToString().Contains("Bold")) bold = true;
					 fontsize = (float)System.Windows.Controls.TextBlock.GetFontSize(bx);
					 fontfamily = System.Windows.Controls.TextBlock.GetFontFamily(bx).ToString();
				 }));
			}
			/// <summary>
			/// Returns the cached font for an equal selection, or builds one in pixel units and
			/// caches it.
			/// </summary>
			internal System.Drawing.Font CreateFontFor(LayoutSelection sel)
			{
				if (sel == null) return null;
				System.Drawing.Font res;
				if (cached.TryGetValue(sel, out res)) return res;
				System.Drawing.FontStyle style = SysFonts.Regular;
				// Bold replaces Regular; Italic is OR-ed in, so both can be set.
				if (sel.bold) style = SysFonts.Bold;
				if (sel.italic) style |= SysFonts.Italic;
				res = new System.Drawing.Font(sel.fontfamily, sel.fontsize, style, System.Drawing.GraphicsUnit.Pixel);
				cached[sel] = res;
				return res;
			}
			public void Dispose()
			{
				// These are the same instances that selections hand out through Font, so those
				// fonts are disposed as well.
				foreach (System.Drawing.Font f in cached.Values) f.Dispose();
				cached.Clear();
			}
		}
		public class LayoutMaster : LayoutFactors
		{
			public System.Collections.Generic.List<LayoutSequence> sequence = new List<LayoutSequence>();
			public LayoutMaster() { }

			/// <summary>
			/// Reads top-level font settings, then groups the "lines" array into runs. Numbers are
			/// widths, and objects change the font for the lines after them. For
			/// [300,300,{"bold":true},300,250], this gives (300 wide, 2 lines, base font), (300, 1,
			/// bold) and (250, 1, bold).
			/// </summary>
			public System.Exception Load(string layout)
			{
				// The parser may return an Exception, which is passed back as it is.
				object o = CTJSON.JSONParsing.Parse(layout);
				if (o == null) return new Exception("No layout given.");
				System.Exception e = o as System.Exception;
				if (e != null) return e;
				Dictionary<string, object> d = o as System.Collections.Generic.Dictionary<string, object>;
				if (d == null) return new Exception("Expecting a JSON object, not a " + o.GetType().Name);
				this.LoadFrom(d);
				if (string.IsNullOrWhiteSpace(this.fontfamily)) return new Exception("'fontfamily' is a required property.");
				// A missing fontsize stays 0 and fails this check.
				if (this.fontsize < 2) return new Exception("'fontsize' not defined or too small");
				if (!d.ContainsKey("lines")) return new Exception("A member with name 'lines' should specify an array of line widths and font changes");
				object[] ls = d["lines"] as object[];
				if (ls == null) return new Exception("The member 'lines' is not declared as an array.");
				// An empty array is valid and gives no runs, so Breakup returns all the text as
				// Leftover.
				if (!ls.Any()) return null;
				// The start value of -1 makes the first width always begin a new run.
				decimal curdef = -1;
				int lind = 0;
				LayoutSelection cursel = this;
				foreach (object l in ls)
				{
					if (l == null) return new Exception("The 'lines' array cannot contain a null value.");
					if (l is decimal)
					{
						decimal ddef = (decimal)l;
						if (ddef < 10) return new Exception("A line width must not be less than 10 pixels.");
						if (ddef != curdef)
						{
							// A change of width closes the open run, if it holds any lines, under
							// the font that was active.
							if (lind > 0)
							{
								LayoutSequence seq = new LayoutSequence(cursel) { linesconsumed = lind, width = (double)curdef, parent = this };
								sequence.Add(seq);
							}
							lind = 0;
							curdef = ddef;
						}
						lind++;
					}
					else if (l is Dictionary<string, object>)
					{
						// A style object closes the open run even when the next width is the same.
						if (lind > 0)
						{
							sequence.Add(new LayoutSequence(cursel) { linesconsumed = lind, width = (double)curdef, parent = this });
							lind = 0;
						}
						// The new selection copies the current one, so style changes build on each
						// other.
						LayoutSelection sub = new LayoutSelection(cursel);
						sub.LoadFrom(l as Dictionary<string, object>);
						cursel = sub;
					}
					else
						return new Exception("The 'lines' array should not contain an item of type " + l.GetType().Name);
				}
				if (lind > 0) sequence.Add(new LayoutSequence(cursel) { linesconsumed = lind, width = (double)curdef, parent = this });
				return null;
			}
			/// <summary>
			/// Fills each run in order and passes the previous run's overflow on as the text for
			/// the next. Whatever is left after the last run becomes Leftover.
			/// </summary>
			public WrappedFillResult Breakup(string master)
			{
				WrappedFillResult res = new WrappedFillResult() { };
				if (!string.IsNullOrEmpty(master))
				{
					foreach (LayoutSequence seq in sequence)
					{
						List<string> ls = BriveRex.TextWrapped.Breakup(master, seq);
						res.lines.AddRange(ls.Take(seq.linesconsumed));
						// A list no longer than the quota, or an empty last entry, means
						// everything was placed, so filling stops.
						if (ls.Count > seq.linesconsumed && !string.IsNullOrEmpty(ls.Last()))
						{
							master = ls.Last();
						}
						else
						{
							master = null;
							break;
						}
					}
					res.Leftover = master;
				}
				return res;
			}

		}
		/// <summary>
		/// Holds the placed lines and any unplaced text. Overflowed is "yes" only when Leftover has
		/// text.
		/// </summary>
		public class WrappedFillResult
		{
			public string Overflowed
			{
				get
				{
					if (!string.IsNullOrEmpty(this.Leftover)) return "yes";
					return null;
				}
			}
			public string Leftover { get; internal set; }
			/// <summary>
			/// Joins a slice of lines with CRLF. For lines [a,b,c], Lines(1,5) gives "b\r\nc",
			/// while a start of 3 or more, or a count of 0 or less, gives null.
			/// </summary>
			public string Lines(int start, int count)
			{
				if (start < 0) start = 0;
				if (start >= lines.Count) return null;
				if (count <= 0) return null;
				return string.Join("\r\n", lines.Skip(start).Take(count));
			}
			internal List<string> lines = new List<string>();
		}
		#region document/layout objects
		public interface IPgraphItem { } // Measurable or Actor
		/// <summary>
		/// A stretch of text, with the selection that was active when its first text was read.
		/// </summary>
		public class Measurable : BriveRex.TextWrapped.IPgraphItem
		{
			public LayoutSelection apply;
			public string parcel = string.Empty;
			public Measurable() { }
		}
		/// <summary>
		/// A link group made of text runs, with a target value, a hover colour and a kind.
		/// </summary>
		public class Actor : List<Measurable>, BriveRex.TextWrapped.IPgraphItem
		{
			public string value;
			public string color;
			public enum ActorType { None, Email, Phone };
			public ActorType type = ActorType.None;
			private System.Windows.Media.Brush onenter = null;
			public void React(object o, System.Windows.Navigation.RequestNavigateEventArgs e)
			{
				// Only shows a message naming the link's kind and value.
				System.Windows.MessageBox.Show($"This spot wants to launch type {type} with value '{value}'.");
			}
			/// <summary>
			/// Works out the hover brush on the first entry and reuses it afterwards. If the colour
			/// string cannot be converted, the brush stays dark red.
			/// </summary>
			public void Enter(object o, System.Windows.Input.MouseEventArgs e)
			{
				var tb = o as System.Windows.Documents.Hyperlink;
				if (tb == null) return;
				if (onenter == null)
				{
					onenter = SysBrush.DarkRed;
					try
					{
						System.Windows.Media.BrushConverter conv = new System.Windows.Media.BrushConverter();
						onenter = SysBrush.ToBrush(conv.ConvertFrom(this.color));
					}
					catch { }
				}
				RecursiveInlines(tb, i =>
				{
					// Keeps each inline's current foreground in its Tag so that Leave can restore
					// it.
					i.Tag = i.Foreground;
					i.Foreground = onenter;
				});
			}
			public void Leave(object o, System.Windows.Input.MouseEventArgs e)
			{
				var tb = o as System.Windows.Documents.Hyperlink;
				if (tb == null) return;

				// Restores colours only after Enter has set a hover brush.
				if (onenter == null) return;

				RecursiveInlines(tb, i => i.Foreground = SysBrush.ToBrush(i.Tag));
			}
		}
		public class PGraph : List<IPgraphItem> { }
		public class MarkupException : Exception
		{
			public MarkupException(string s) : base(s) { }
		}
		/// <summary>
		/// Applies the action to the inline first, then to every nested inline of a Span, in
		/// document order.
		/// </summary>
		private static void RecursiveInlines(System.Windows.Documents.Inline s, Action<System.Windows.Documents.Inline> doit)
		{
			doit(s);
			System.Windows.Documents.Span sp = s as System.Windows.Documents.Span;
			if (sp == null) return;
			foreach (System.Windows.Documents.Inline i in sp.Inlines) RecursiveInlines(i, doit);
		}
		#endregion
		private static float? ExtractSize(string s)
		{
			if (string.IsNullOrEmpty(s)) return null;
			float res;
			// Parses with the current culture. Text that cannot be parsed gives null.
			if (float.TryParse(s, out res)) return res;
			return null;
		}
		/// <summary>
		/// Builds paragraphs of text runs and link groups from markup. Style elements push the
		/// current selection and end tags pop it. For
		/// "&lt;markup&gt;a&lt;bold&gt;b&lt;/bold&gt;&lt;newline/&gt;c&lt;/markup&gt;" the result
		/// is [[a, b (bold)], [c]].
		/// </summary>
		public static List<PGraph> ParseMarkup(string s, BriveRex.TextWrapped.LayoutFactors f)
		{
			Stack<LayoutSelection> selections = new Stack<LayoutSelection>();
			LayoutSelection cursel = new LayoutSelection(f);

			List<PGraph> res = null;
			PGraph curg = null;
			Actor cura = null;
			Measurable curm = null;

			// Closes the open run into the current link or paragraph, then makes newvalue the open
			// run. When no run is open, it does nothing and newvalue is dropped.
			Action<Measurable> add = newvalue =>
			 {
				 if (curm != null)
				 {
					 if (cura != null) cura.Add(curm);
					 else
					 {
						 if (curg == null)
						 {
							 curg = new BriveRex.TextWrapped.PGraph();
						 }
						 curg.Add(curm);
					 }

					 curm = newvalue;
				 }
			 };

			using (System.IO.StringReader sr = new StringReader(s))
			{
				System.Xml.XmlReader xr = System.Xml.XmlReader.Create(sr);
				while (xr.Read())
				{
					if (xr.IsStartElement())
					{
						// The first start element must be <markup>; it only creates the result
						// list.
						if (res == null)
						{
							if (xr.Name != "markup") throw new Exception("Top level element must be <markup>");
							res = new List<PGraph>();
							continue;
						}
						if (xr.IsEmptyElement)
						{
							// <newline/> closes the open run and any open link, then ends the
							// paragraph.
							if (xr.Name == "newline")
							{
								if (curg == null) curg = new PGraph();
								add(new Measurable());
								if (cura != null)
								{
									curg.Add(cura);
									cura = null;
								}
								res.Add(curg);
								curg = null;
								continue;
							}
							// something special... or unrecognized
							throw new MarkupException("Invalid empty element: " + xr.Name);
						}

						if (xr.Name == "italic")
						{
							// The selection is pushed even when italic is already on, so every end
							// tag has something to pop.
							selections.Push(cursel);
							if (!cursel.italic)
							{
								cursel = new LayoutSelection(cursel) { italic = true };
								add(null); // change marker for apply selection
							}
						}
						else if (xr.Name == "underline")
						{
							selections.Push(cursel);
							if (!cursel.underline)
							{
								cursel = new LayoutSelection(cursel) { underline = true };
								add(null); // change marker for apply selection
							}
						}
						else if (xr.Name == "bold")
						{
							selections.Push(cursel);
							if (!cursel.bold)
							{
								cursel = new LayoutSelection(cursel) { bold = true };
								add(null); // change marker for apply selection
							}
						}
						else if (xr.Name == "font")
						{
							float? ff = ExtractSize(xr.GetAttribute("size"));
							string fcolor = xr.GetAttribute("color");
							string family = xr.GetAttribute("family");

							selections.Push(cursel);
							// Only attributes that are present and that differ from the current
							// selection count as a change.
							bool changecolor = fcolor != null && !string.Equals(fcolor, cursel.fontcolor);
							bool changesize = ff != null && ff != cursel.fontsize;
							bool changefamily = family != null && !string.Equals(family, cursel.fontfamily);

							if (changesize || changefamily || changecolor)
							{
								cursel = new LayoutSelection(cursel);
								if (changesize) cursel.fontsize = ff.Value;
								if (changefamily) cursel.fontfamily = family;
								if (changecolor) cursel.fontcolor = fcolor;
								add(null); // change marker for apply selection
							}
						}
						else if (xr.Name == "a")
						{
							// A link that is already open blocks another one.
							if (cura != null) throw new BriveRex.TextWrapped.MarkupException("You can't nest one <a> element inside of another");
							Actor a = new Actor() { value = xr.GetAttribute("value"), color = xr.GetAttribute("color") };
							string type = xr.GetAttribute("type");
							if (type == null)
							{ }
							else if (type == "email") a.type = Actor.ActorType.Email;
							else if (type == "phone") a.type = Actor.ActorType.Phone;
							else throw new BriveRex.TextWrapped.MarkupException("Unknown <a> element type (not 'phone' or 'email'): " + type);
							// Closing the run before the link begins keeps earlier text out of the
							// link.
							add(null);
							cura = a;
						}
						else
							throw new MarkupException("Unrecognized markup: " + xr.Name);
						continue;
					}
					if (xr.NodeType == System.Xml.XmlNodeType.SignificantWhitespace || xr.NodeType == System.Xml.XmlNodeType.Whitespace || xr.NodeType == System.Xml.XmlNodeType.Text ||
							xr.NodeType == System.Xml.XmlNodeType.CDATA)
					{
						if (curm == null)
						{
							curm = new Measurable() { parcel = xr.Value };
						}
						else curm.parcel += xr.Value;
						// The selection is captured at the run's first text. Style changes close
						// the run before cursel changes, so this copy stays right for the run.
						if (curm.apply == null) curm.apply = new LayoutSelection(cursel);
						continue;
					}
					if (xr.NodeType == System.Xml.XmlNodeType.EndElement)
					{
						// </a> closes the open run into the link, then adds the link to the
						// paragraph.
						if (xr.Name == "a")
						{
							if (curm != null) add(null);
							if (cura != null)
							{
								if (curg == null) curg = new PGraph();
								curg.Add(cura);
								cura = null;
							}
							continue;
						}
						// Any other end tag restores the outer selection and closes the run only
						// if one of the six settings differs.
						if (selections.Any())
						{
							LayoutSelection old = selections.Pop();
							var changecolor = !string.Equals(old.fontcolor, cursel.fontcolor);
							var changeunder = old.underline != cursel.underline;
							var changesize = old.fontsize != cursel.fontsize;
							var changeweight = old.bold != cursel.bold;
							var changeitalic = old.italic != cursel.italic;
							var changefamily = !string.Equals(old.fontfamily, cursel.fontfamily);

							cursel = old;
							if (changesize || changeweight || changeitalic || changefamily || changeunder || changecolor)
							{
								add(null); // change selection
							}
						}
						else if (xr.Name == "markup")
							continue;
						else
							throw new Exception("mismatched begin/end element count");
						continue;
					}
					// ignore all unknown items			
				}
			}
			// make sure the trailing is added
			add(null);
			// A trailing paragraph needs the root list; input with no elements at all returns
			// null.
			if (curg != null)
			{
				if (res == null) throw new Exception("Missing top level <markup> element");
				res.Add(curg);
			}
			return res;
		}
	}
}
