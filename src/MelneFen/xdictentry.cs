/*
 * Wraps one XML attribute of a dictionary element as a document spot that can be bound to input,
 * and supplies a command handler that lists the recorded sources of a node path. xdictentry keeps
 * the attribute's parent element and parses the attribute value into a target name and a
 * form-page-ordinal. Its string properties read attributes of that element, most interface members
 * return fixed empty values, and Pull exposes the script element's text. FindSources maps node
 * paths to source lists and shows a match in a floating text box.
 */
using CT;
using BriveRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace MelneFen
{
	public partial class AgentView
	{
		public class xdictentry : IDocSpot, IBindToInput, IPullPropertySource
		{
			public XElement E { get; set; }
			public FormPageOrd FPO { get; set; }
			public string Target { get; set; }
			public int? Page { get { return FPO?.p; } }
			public string Ord { get { return FPO?.ord; } }

			/// <summary>
			/// The value has the form target:location and is split at the first colon only. For
			/// "abc:xyz:1", Target is "abc" and "xyz:1" goes to FormPageOrd. Context is set before
			/// any early return, and a value with no colon leaves FPO null.
			/// </summary>
			public xdictentry(XAttribute e, CTDataProviderBase b)
			{
				Context = b;
				E = e?.Parent;
				if (E == null)
					return;
				var ordinal = e.Value;
				if (string.IsNullOrWhiteSpace(ordinal))
					return;
				var bits = ordinal.Split(new[] { ':' }, 2);
				Target = bits[0];
				var v = bits.Skip(1).FirstOrDefault();
				if (string.IsNullOrWhiteSpace(v))
					return;
				var fpo = new FormPageOrd(v, 0, 0);
				// FPO stays null unless the parsed result carries an ordinal, so a non-null FPO
				// means Ord is set.
				if (fpo.ord == null)
					return;
				FPO = fpo;
			}

			public bool ValidControl
			{
				get
				{
					var o = FPO?.ord;
					if (string.IsNullOrWhiteSpace(o))
						return false;
					// Blank ordinals, and ordinals opening with r( or g(, are not treated as
					// controls.
					if (o.StartsWith("r(") || o.StartsWith("g("))
						return false;
					return true;
				}
			}

			/// <summary>
			/// Each attribute getter returns the first attribute of that name on the element, or
			/// null when it is absent or E is null.
			/// </summary>
			public string Prompt
			{
				get { return E?.Attributes("Prompt")?.Select(t => t.Value)?.FirstOrDefault(); }
			}
			public string MyType
			{
				get { return E?.Attributes("MyType")?.Select(t => t.Value)?.FirstOrDefault(); }
			}
			public string Global
			{
				get { return E?.Attributes("Global")?.Select(t => t.Value)?.FirstOrDefault(); }
			}
			public string TextAlignment
			{
				get { return E?.Attributes("TextAlignment")?.Select(t => t.Value)?.FirstOrDefault(); }
			}
			public string box
			{
				get { return E?.Attributes("box")?.Select(t => t.Value)?.FirstOrDefault(); }
			}

			public string script
			{
				get { return E?.Elements("script")?.Select(t => t.Value)?.FirstOrDefault(); }
			}
			#region implement IDocSpot

			public bool IsBlue { get { return false; } }
			public FrameworkElement ContextMenuAnchor { get { return null; } }
			public System.Windows.Controls.MenuItem IssueMenu { get { return null; } set { } }
			public string DataName { get { return null; } }
			BriveRex.Output.BlueCast IDocSpot.MyType
			{
				get
				{
					string my = MyType;
					BriveRex.Output.BlueCast res;
					// A missing or unrecognised MyType falls back to the enum's default value.
					if (!Enum.TryParse(my, out res))
						res = default(BriveRex.Output.BlueCast);
					return res;
				}
			}
			public string ItemStream { get { return null; } }
			public double ActualWidth { get { return 0; } }
			public double ActualHeight { get { return 0; } }
			public int TIndex { get { return 0; } }
			public bool IsVisible { get { return false; } }
			public bool ConcealMe { get { return false; } }
			public string TotalIssues { get { return null; } }
			public System.Windows.Controls.TextBox LiveTextBox { get { return null; } }
			/// <summary>
			/// Form and page read as 0 when no location was parsed.
			/// </summary>
			public int FormNumber { get { return FPO?.f ?? 0; } }
			public int PageNumber { get { return Page ?? 0; } }
			public string Ordinal { get { return Ord; } }
			public FormPageOrd MainFPO { get { return FPO; } }
			#endregion implement IDocSpot
			#region implement IBindToInput
			public CTDataProviderBase Context { get; set; }
			/// <summary>
			/// A missing Global counts as 0; text that is not an integer makes Convert.ToInt32
			/// throw FormatException.
			/// </summary>
			int IBindToInput.Global { get { return Convert.ToInt32(Global ?? "0"); } }

			public HashSet<string> Physms { get { return null; } }
			public XElement BoundToGlobal { get { return null; } set { } }
			public XElement BoundToFPO { get { return null; } set { } }
			public XElement BoundToDNA { get { return null; } set { } }
			public XElement BoundOutline { get { return null; } set { } }
			public event Action OnGotGlobal;
			public bool Affected { get; set; }
			#endregion implement IBindToInput

			public void EndAffected(object token)
			{
			}

			public object Pull(IMarkDirty m, string propertyname)
			{
				// NetScript is the only property served here, and any other name yields null.
				if (propertyname == "NetScript")
					return script;
				return null;
			}
			public static void AskDna(object sender, RoutedEventArgs e)
			{
				// Finds the entry through the sender's DataContext and does nothing when that is
				// not an xdictentry.
				var xde = (sender as FrameworkElement)?.DataContext as xdictentry;
				xde?.askdna();
			}
			public void askdna()
			{
				// DNA input is requested only when the constructor parsed a location.
				if (FPO == null)
					return;
				else
					IDocSpotExtender.DnaInputFromDocSpot(this);
			}
		}

		public class FindSources : Dictionary<string, List<string>>
		{
			/// <summary>
			/// Ignores a blank or non-string parameter and shows a message for an unknown path. For
			/// "a/b" with sources x and y, the text ends "Source(s):\r\n x\r\ny".
			/// </summary>
			internal void Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
			{
				string parm = e.Parameter as string;
				if (string.IsNullOrWhiteSpace(parm))
					return;
				List<string> s;
				if (!TryGetValue(parm, out s))
				{
					Message.Show("No sources found for " + parm);
					return;
				}
				var m = string.Format("Node path: {0}\r\nSource(s):\r\n {1}", parm, string.Join("\r\n", s));
				var tb = new System.Windows.Controls.TextBox { MinWidth = 200, MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Text = m };
				ErrorManager.ShowFloater(tb, null, null, null);
			}
		}

	}
}
