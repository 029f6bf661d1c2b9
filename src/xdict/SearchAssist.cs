/*
 * Indexes a XAML-like control tree and answers lookups by control name with a new "e" element that
 * summarizes that control. The constructor must run first. It tags each named element except Grid
 * and Vis with a PgOrder position in document order, groups those elements by Name value, and
 * collects the numbers used in "GlobN" string resource keys and in Global attributes. Find builds
 * the summary from copied attributes, a computed layout box, a chain of linked Fit controls, and
 * script, formatter, concealer and input-script text, resolving resource references against the
 * same document. FindExpanded runs Find and rewrites script text through Walker.Contextualize,
 * which can call back into Find for other names.
 */
using CT;
using DoScript;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace xdict
{
	using Math = System.Math;
	public class SearchAssist
	{
		/// <summary>
		/// Element name of string resources declared in the System CLR namespace; the companion
		/// XKey below is the x:Key attribute name.
		/// </summary>
		public static XName SysString = XName.Get("String", "clr-namespace:System;assembly=mscorlib");
		
		public static XName XKey = XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml");
		
		public XElement doc;
		
		/// <summary>
		/// Maps each Name value to every indexed element carrying it; an array longer than one is
		/// reported by Find as a duplicate.
		/// </summary>
		public Dictionary<string, XElement[]> namegroups;
		/// <summary>
		/// Holds each N from String resources keyed "GlobN"; 0 is removed because unparsable
		/// suffixes also become 0.
		/// </summary>
		public HashSet<int> globalresources;
		public HashSet<int> globalrefs;
		
		public string BackgroundPath {get; private set;}
		
		/// <summary>
		/// Returns 0 for null, empty or non-numeric text, so callers use 0 as "none"; for example
		/// "12" gives 12 and "X" gives 0.
		/// </summary>
		public static int ExtractInt32(string s) {
			if (String.IsNullOrEmpty(s)) return 0;
			int v;
			if (!(int.TryParse(s,out v))) return 0;
			return v;
		}
		
		public const string STRING = "String";
		
		public const string xmlNS = "http://www.w3.org/XML/1998/namespace";
		
		/// <summary>
		/// Annotation that stores a 1-based position among named controls.
		/// </summary>
		public class PgOrder {
			public int Position;
			public PgOrder(int i) {
				Position = i;
			}
		}
		
		public SearchAssist(XElement d)
		{
			doc = d;
			

			// set order proprety, and collect
			var named = doc.Descendants().Attributes().Where(a => a.Name.LocalName == "Name").ToList();
			// Attributes are matched by local name, so both Name and x:Name count; elements
			// rejected by ValidControl are dropped before numbering.
			named.RemoveAll(pn => !ValidControl(pn.Parent));
			
			int po = 0;
			foreach (XAttribute pn in named) {
				// Earlier PgOrder annotations are removed first so an element keeps only one
				// position when the same tree is indexed again.
				pn.Parent.RemoveAnnotations<PgOrder>();
				// Pre-increment makes the first named control position 1.
				pn.Parent.AddAnnotation(new PgOrder(++po));
			}
			
			namegroups = named.GroupBy(xa => xa.Value).ToDictionary(gr => gr.Key,gr => gr.ToList().Select(gri => gri.Parent).ToArray());

			// Substring(4) drops the "Glob" prefix; for example the key "Glob7" adds 7.
			globalresources = new HashSet<int>(doc.Descendants(SysString).Attributes(XKey)
			                                  .Where(a => a.Value.StartsWith("Glob")).Select(a => ExtractInt32(a.Value.Substring(4))));
			globalresources.Remove(0);
			
			globalrefs = new HashSet<int>(doc.Descendants().Attributes("Global").Select(g => ExtractInt32(g.Value)));
			globalrefs.Remove(0);
			
			BackgroundPath = GetBackgroundPath(doc);

		}
		
		/// <summary>
		/// Takes the Url of the first XpsBackground element, or returns null if there is none; a
		/// Url with the fixed prefix has the rest passed to CT.Values.StaticResource, and any other
		/// Url is returned unchanged.
		/// </summary>
		public static string GetBackgroundPath(XElement d) {
			var bg = d.Descendants().Where(j => j.Name.LocalName == "XpsBackground").Attributes("Url").FirstOrDefault();
			if (bg == null) return null;
			string s = bg.Value;
			if (s.StartsWith("http://updates.example/focus/")) {
				s = CT.Values.StaticResource(null,s.Substring("http://updates.example/focus/".Length));
				
			}
			return s;
		}

		
		/// <summary>
		/// Grid and Vis elements are never indexed, so Find cannot return them by name.
		/// </summary>
		internal static bool ValidControl(XElement n) {
			switch(n.Name.LocalName) {
				case "Grid":
				case "Vis":
				return false;
				default: return true;
			}
		}
		
		private static bool IsStringLocalName(XElement te) {
			return te.Name.LocalName == STRING;
		}
		
		public static string LocateSystemStringResourceByKey(XElement xaml, string key) {
			// Only the first ".Resources" container in document order is searched, and only its
			// direct String children.
			var res = xaml.Descendants().FirstOrDefault(n => n.Name.LocalName.EndsWith(".Resources"));
			if (res == null) return key;
			var sr = res.Elements().Where(IsStringLocalName).
				Attributes().FirstOrDefault(n => n.Name.LocalName == "Key" && n.Value == key);
			if (sr != null) return sr.Parent.Value;
			// When no resource matches, the key itself is returned as the text.
			return key;
		}

		/// <summary>
		/// Unlike the string lookup, this searches every ".Resources" container and returns the
		/// first child of the matching DataTemplate, or null.
		/// </summary>
		public static XElement LocateSystemTemplateResourceByKey(XElement xaml, string key) {
			var res = xaml.Descendants().Where(n => n.Name.LocalName.EndsWith(".Resources")).ToList();
			if (!res.Any()) return null;
			
			var sr = res.Elements().Where(te => te.Name.LocalName == "DataTemplate").
				Attributes().FirstOrDefault(n => n.Name.LocalName == "Key" && n.Value == key);
			if (sr != null) return  sr.Parent.Elements().FirstOrDefault();
			
			return null;
		}
		
		public static double[] GetMargin(string v) {
			// A single value is repeated to all four sides, so "5" gives {5,5,5,5}; text with
			// commas, or a single value that does not parse, goes through the split path.
			if (!v.Contains(',')) {
				double d = 0;
				if (double.TryParse(v,out d))
				  return new double[] { d, d, d, d};
			}
			return v.Split(',').Select(c => Convert.ToDouble(c)).ToArray();
		}
		
		/// <summary>
		/// Non-numeric sizes such as "Auto" give null, so ComputeBox treats them as unset and lets
		/// alignment stretch or center.
		/// </summary>
		public static double? ToDoubleAuto(string s) {
			if (String.IsNullOrEmpty(s)) return null;
			double d;
			if (double.TryParse(s,out d))
				return d;
			return null;
		}
		
		/// <summary>
		/// Yields either four values or an empty array, which callers read as "no box"; two or
		/// three values, or any unparsable part, give empty.
		/// </summary>
		private double[] parsethickness(string s) {
			double[] region;
			if (String.IsNullOrEmpty(s)) region = new double[0];
			else {
				try {
					var coords = s.Split(',').Select(si => Convert.ToDouble(si)).ToArray();
					if (coords.Length == 1) {
					  region = new double[] { coords[0],coords[0],coords[0],coords[0]};
					}
					else if (coords.Length == 4) {
						region = coords;
					}
					else region = new double[0];
				}
				catch {
					//Bad thickness input
					region = new double[0];
				}

			}
			return region;
		}
		
		/// <summary>
		/// Caches an empty box so later ComputeBox calls return it without recomputing.
		/// </summary>
		internal double[] ZeroBox(XElement nelem)  {
			double[] region = new double[0];
			nelem.RemoveAnnotations<double[]>();
			nelem.AddAnnotation(region);
			return region;
		}
		
		/// <summary>
		/// Computes [left, top, right, bottom] in root coordinates by recursing to the parent box
		/// and narrowing it by margin, size and alignment; every result, empty or not, is cached as
		/// a double[] annotation on the element.
		/// </summary>
		internal double[] ComputeBox(XElement nelem) {
			var alreadyComputed = nelem.Annotation<double[]>();
			if (alreadyComputed != null) return alreadyComputed;
			
			var vattr = nelem.Attribute("Visibility");
			if (vattr != null && (vattr.Value == "Collapsed" || vattr.Value == "Hidden"))
			    return ZeroBox(nelem);
			
			var wattr = nelem.Attribute("Width");
			var hattr = nelem.Attribute("Height");
			
			
			// A root gets "0,0,W,H"; a width such as "Auto" makes parsethickness fail, so the
			// cached root box is empty.
			if (nelem.Parent == null) {
                                // its a root! width and height must be defined
				if (wattr == null || hattr == null) return ZeroBox(nelem);
				alreadyComputed = parsethickness("0,0,"+wattr.Value + "," + hattr.Value);
				nelem.AddAnnotation(alreadyComputed);
				return alreadyComputed;
			}
			
			var parentBounds = ComputeBox(nelem.Parent);
			
			// An empty parent box leaves every descendant empty, and a Grid.Column child is also
			// given no box.
			if (parentBounds.Length < 4) return ZeroBox(nelem);
			if (nelem.Attribute("Grid.Column") != null) return ZeroBox(nelem);

			
			// 'S' is the default, which the size branches below treat as centering inside the
			// available space.
			char ValAlign = 'S';  // vertical
			char HorzAlign = 'S'; // horizontal
			
			switch(nelem.Name.LocalName) {
				case "ScrollViewer":
				case "StackPanel":
				case "WrapPanel":
				case "Border":
					if (nelem.Attributes("BorderThickness")
						.Any(bth => bth.Value.Trim(',',' ','0','.').Length > 0))
						return ZeroBox(nelem);
					
					break;
				case "DockPanel":
				case "VirtualizingStackPanel":
				case "Canvas":
					return ZeroBox(nelem);
					
				case "Grid":
					break; // assume stretch
					
				// Output controls default to left alignment unless HorizontalAlignment overrides
				// it.
				case "Output":
					HorzAlign = 'L';
					break;
			}
                        // Compute Margin
			double[] myMargin = new double[] {0,0,0,0};
			var mAttr = nelem.Attribute("Margin");
			if (mAttr != null)
				myMargin = parsethickness(mAttr.Value);
			
                        // Compute Width, Height, Alignment
			double? nv,nh;
			nv = nh = null;
			
			if (hattr != null) nv = ToDoubleAuto(hattr.Value);
			if (wattr != null) nh = ToDoubleAuto(wattr.Value);
			
			var nha = nelem.Attribute("HorizontalAlignment");
			// Only the first letter is compared, so "Left" is 'L', "Right" is 'R', and "Center" or
			// "Stretch" fall into the centering branch.
			if (nha != null) HorzAlign = nha.Value[0];
			
			var nva = nelem.Attribute("VerticalAlignment");
			if (nva != null) ValAlign = nva.Value[0];
			
			// Copies the parent box so the parent's cached array is not changed.
			var region = parentBounds.Clone() as double[];
			
			
			
			region[0] += myMargin[0];
			region[1] += myMargin[1];
			
			// a bit offset from the parnet bounds
			region[2] -= myMargin[2];
			region[3] -= myMargin[3];
			
			// Example: parent 0,0,200,100 with Margin 10 gives 10,10,190,90; Width 50 centered
			// gives delta (190-10-50)/2 = 65, so left 75 and right 125.
			if (nh.HasValue) {
				if (HorzAlign == 'L')
					region[2] = region[0] + nh.Value;
				else if (HorzAlign == 'R')
					region[0] = region[2]- nh.Value;
				else {
					var delta = (region[2] - region[0]- nh.Value) / 2;
					region[0] += delta;
					region[2] -= delta;
				}
			}
				
			
			if (nv.HasValue) {
				if (ValAlign == 'T')
					region[3] = region[1] + nv.Value;
				else if (ValAlign == 'B')
					region[1] = region[3] - nv.Value;
				else {
					var delta = (region[3] - region[1]- nv.Value) / 2;
					region[1] += delta;
					region[3] -= delta;
				}
			}	
			
			// Rounds each edge to one decimal, away from zero; for example 12.25 becomes 12.3.
			for(int i = 0; i < region.Length;i++) {
				region[i] = Math.Round(region[i], 1, MidpointRounding.AwayFromZero);
			}
			nelem.AddAnnotation(region);
			return region;
		}
		
		
		/// <summary>
		/// Returns the attribute value, resolving a "{StaticResource Key}" or "{DynamicResource
		/// Key}" form through the string resources; without the attribute, it returns the text of a
		/// property element such as "X.Script", or null if there is none.
		/// </summary>
		private string LocateElementOrAttribute(XElement elem, string name)
		{
			string retval = null;
			if (elem == null) return null;
			var atr = elem.Attribute(name);
			
			if (atr != null) {
				retval = atr.Value;
				if ((retval.StartsWith("{StaticResource ") || retval.StartsWith("{DynamicResource ")) && retval.EndsWith("}")) {
					var elems = retval.Split(new char[] {'{', ' ', '}'},StringSplitOptions.RemoveEmptyEntries);
					if (elems.Length > 1)
						retval = LocateSystemStringResourceByKey(doc, elems[1]);
				}
			}
			else {
				var t = elem.Elements().FirstOrDefault(te => te.Name.LocalName.EndsWith("."+name));
				if (t != null) retval = t.Value;
			}
			return retval;
		}
		
		/// <summary>
		/// Returns the first comma-separated part after "ElementName"; for example "{Binding
		/// ElementName=Fit3, Path=T}" gives "Fit3", and null is returned when StartText or
		/// ElementName is absent.
		/// </summary>
		static string PreviousFit(XElement fit) {
			// have "StartText={StaticResource ElementEndValue}"  or "{StaticResource StartText}" comma sep options
			var stxt = fit.Attribute("StartText");
			if (stxt == null) return null;
			string s = stxt.Value;
			if (s == null) return null;
			                             
			int i = s.IndexOf("ElementName");
			if (i < 0) return null;
			string prev = s.Substring(i+"ElementName".Length).TrimStart('=',' ').TrimEnd('}',' ');
			prev =  prev.Split(',')[0].TrimEnd();
			
			return prev;
		}
		
		/// <summary>
		/// Every path returns a non-null "e" element, which is empty for unknown names or bad
		/// ordinals; glob reports the global ordinal used, and fm and pg appear only in generated
		/// text.
		/// </summary>
		public XElement Find(string name,int fm, int pg,out int glob) {
			glob = 0;
			XElement e = new XElement("e");  // will be returned
			XElement[] grp;

			if (name.StartsWith("r(") && name.EndsWith(")")) {
				// Trim strips the wrapper letters and parentheses from both ends, so "r(3)" leaves
				// "3".
				name = name.Trim('r','(',')');
                                // this indicates global resource output with ss:Key=Glob1 (1 is ordinal) visible on page
				int i = 0;
				if (!int.TryParse(name, out i) ||  i <= 0)
					return e;
				
				glob = i;
				string keywant = "Glob"+glob;
				string resource =doc.Descendants(SysString).Attributes(XName.Get("Key","http://schemas.microsoft.com/winfx/2006/xaml")).
					Where(g => g.Value == keywant).Select(g=> g.Parent.Value).FirstOrDefault();
				
				if (!string.IsNullOrEmpty(resource)) { // should never be empty
					var fakeoutput = new XElement("script",
					                              new XAttribute(CT.Values.xmlspace, "preserve"),
					                              new XCData(resource) );
					e.Add(fakeoutput);
					// For example fm 2, pg 5 and "r(3)" give the Prompt "Global 2/5/g3".
					e.SetAttributeValue("Prompt", "Global " + fm+"/"+pg+"/g"+i);
				}
				return e;
			}
			else if (name.StartsWith("g(") && name.EndsWith(")")) {
                                // in this case we print the ordinals of all controls that modify the global specified by ordinal i
				name = name.Trim('g','(',')');
				int i = 0;
				if (!int.TryParse(name, out i) ||  i <= 0)
					return e;
				glob = i;
				// The comparison uses the trimmed text rather than the parsed number, so "g(03)"
				// matches only Global="03".
				var scripts = doc.Descendants().Attributes("Global").Where(g => g.Value == name)
				               .Select(g => g.Parent).Attributes().Where(n => n.Name.LocalName == "Name")
				               .Select(t => t.Value).ToArray();
				if (scripts.Length > 0) e.Value = string.Join(",",scripts);
				return e;
			}
			else if (name == "$wordingoptions") {
				// Lists the names of all elements that carry wo="True".
				var scripts = doc.Descendants().Attributes("wo").Where(wo => wo.Value == "True")
				               .Select(g => g.Parent).Attributes().Where(n => n.Name.LocalName == "Name")
				               .Select(t => t.Value).ToArray();
				if (scripts.Length > 0) e.Value = string.Join(",",scripts);
				return e;
			}
			else if (!namegroups.TryGetValue(name,out grp) || grp == null || grp.Length < 1)
				return e;  // control requested not in XDocument
			
			else if (grp.Length > 1) {
				//error condition
				e.SetAttributeValue("error","ordinal repeated more than once");
				// Duplicate names return only an error marker and a script that returns a message,
				// with no box or attributes.
				e.Add(new XElement("script",
				                   new XAttribute(XName.Get("space", xmlNS), "preserve"), new XCData("Return('Duplicate ordinal')") ));
				return e;
			}
			
			var elem = grp.First();
			// Carries namespace declarations named upload or upload.* onto the result.
			var xx = elem.Attributes().Where(atr => atr.IsNamespaceDeclaration && (atr.Name.LocalName == "upload" || atr.Name.LocalName.StartsWith("upload."))).ToList();
			if (xx.Count > 0) {
				e.Add(xx);
			}
			
			// Listed attributes are copied by local name without their namespace.
			e.Add(elem.Attributes().Where(a => copiedattribs.Contains(a.Name.LocalName)).Select(oldattr=> new XAttribute(oldattr.Name.LocalName,oldattr.Value)));

                                        
			var po = elem.Annotation<PgOrder>();
			if (po != null) e.SetAttributeValue("po",po.Position);

			if (elem.Name.LocalName == "Blue")
				e.SetAttributeValue("canedit","True");
			
			if (elem.Name.LocalName == "Output") {
				if (elem.Ancestors().Any(ancestor => ancestor.Name.LocalName == "DataTemplate"))
					e.SetAttributeValue("intemplate","True");
			}
			else {
				string ctype = elem.Name.LocalName;
				e.SetAttributeValue("controltype",ctype);
				if (ctype == "Fit") {
					e.Add(elem.Attributes().Where(a => fitattribs.Contains(a.Name.LocalName)).Select(oldattr=> new XAttribute(oldattr.Name.LocalName,oldattr.Value)));
					// AncestorsAndSelf starts at the control, so the nearest value wins and is
					// written over any copy made above.
					foreach(var a in ancestorattribs)
					{
					  
						var anc = elem.AncestorsAndSelf().Attributes().Where(aa => aa.Name.LocalName == a).FirstOrDefault();
						if (anc != null) e.SetAttributeValue(a, anc.Value);
					    
					}
					#region wrapfill
					// A_B maps each Fit to the Fit named in its StartText, which is its
					// predecessor; B_A maps the other way, and when two Fits name the same
					// predecessor the later one in document order wins.
					var A_B = new Dictionary<string,string>();
					var B_A = new Dictionary<string,string>();
					
					foreach (var eles in elem.Ancestors().Last().Descendants(elem.Name)) {
						var name2 = eles.Attributes().Where(an => an.Name.LocalName == "Name")
							.Select(an => an.Value).FirstOrDefault();
						if (string.IsNullOrWhiteSpace(name2)) continue;
						
						var pdispat =PreviousFit(eles);
						if (pdispat == null) continue;
						
						A_B[name2] = pdispat;
						B_A[pdispat] = name2;
					}
					
					var wrapfill = new List<string>();
					wrapfill.Add(name);
					
					// Extends the chain backwards, then forwards, at most 20 steps each, so a
					// cycle cannot loop forever; the result is, for example, "Fit1,Fit2,Fit3"
					// around the requested name.
					for (int i = 20;i > 0;i--) {
						string next = null;
						if (!A_B.TryGetValue(wrapfill[0],out next)) {
							break;
						}
						wrapfill.Insert(0,next);
						
					}
					for (int i = 20;i > 0;i--) {
						string next = null;
						if (!B_A.TryGetValue(wrapfill.Last(),out next)) {
							break;
						}
						wrapfill.Add(next);
						
					}
					e.SetAttributeValue("wrapfill",string.Join(",",wrapfill));
					#endregion
				}
			}
			
			// Any failure while computing the box is ignored and the box attribute is simply left
			// out.
			try{
				var comp = ComputeBox(elem);
				if (comp != null && comp.Length == 4) {
					e.SetAttributeValue("box", string.Join(",",comp.Select(mbx => mbx.ToString()).ToArray()));
				}
			}
			catch {}
			
			// Wrap and Left are dropped as defaults so only non-default values remain.
			if (e.Attribute("TextWrapping") != null && e.Attribute("TextWrapping").Value == "Wrap")
			    e.SetAttributeValue("TextWrapping", null); //default case
			if (e.Attribute("TextAlignment") != null && e.Attribute("TextAlignment").Value == "Left")
			    e.SetAttributeValue("TextAlignment", null);  //default
			if (e.Attribute("Global") != null) {
				string gv = e.Attribute("Global").Value;
				// A valid Global value becomes the glob output; an invalid one is removed and glob
				// is reset to 0.
				if (!int.TryParse(gv, out glob) || glob <= 0) {
					e.SetAttributeValue("Global", null);  // null this out, bogus
					glob = 0;
				}
			}
			string script = null;
			// A control bound to a global uses the "GlobN" resource text as its script instead of
			// its own Script.
			if (glob == 0) {
				script = LocateElementOrAttribute(elem, "Script");
			}
			else {
				script = LocateSystemStringResourceByKey(doc,"Glob"+glob);
			}
			
			if (!string.IsNullOrEmpty(script)) {
				var xscript = new XElement("script",
				                           new XAttribute(XName.Get("space", xmlNS), "preserve"),
				                           new XCData(script) );
				e.Add(xscript);
			}
			
			var formatter = LocateElementOrAttribute(elem, "Formatter");
			if (!string.IsNullOrEmpty(formatter)) {
				var xscript = new XElement("formatter",
				                           new XAttribute(XName.Get("space", xmlNS), "preserve"),
				                           new XCData(formatter) );
				e.Add(xscript);
			}
			
			var concealer = LocateElementOrAttribute(elem, "Concealer");
			if (!string.IsNullOrEmpty(concealer)) {
				var xscript = new XElement("concealer",
				                           new XAttribute(XName.Get("space", xmlNS), "preserve"),
				                           new XCData(concealer) );
				e.Add(xscript);
			}
			
			
			// InputScript text is emitted as a "click" element, which FindExpanded also expands.
			script = LocateElementOrAttribute(elem, "InputScript");
			if (!string.IsNullOrEmpty(script)) {
				var inputscript = new XElement("click",
				                               new XAttribute(XName.Get("space", xmlNS), "preserve"),
				                               new XCData(script) );
				
				e.Add(inputscript);
			}
			
			return e;
		}
		/// <summary>
		/// Placeholder that throws until host code assigns a real delegate.
		/// </summary>
		public static Func<string,string> GetXpsBackgroundSignature = (ign) => { throw new InvalidOperationException("GetXpsBackgroundSignature must be implemented"); };


		/// <summary>
		/// Extra attributes copied only for Fit controls.
		/// </summary>
		internal static HashSet<string> fitattribs = new HashSet<string> { "LineHeight", "OverflowMsg" };
		/// <summary>
		/// Font attributes that Fit controls inherit from the nearest element that sets them.
		/// </summary>
		internal static List<string> ancestorattribs = new List<string> { "FontSize", "FontFamily","FontWeight", "FontStyle" };
		internal static HashSet<string> copiedattribs = new HashSet<string> { "MyType", "Prompt", "ItemStream", "Global",
			"TextAlignment" , "TextWrapping", "FontSize", "FontFamily",
			"Compliance.DataName", "wo", "TabIndex",
			"Upload.Skip", "Upload.Inline", "Upload.Attribute", "Upload.BeginElement", 
			"Upload.EndElement", "Upload.Position", "Upload.Required", "Upload.Schema" };

		/// <summary>
		/// Builds on Find and then expands the "script" and "click" parts in turn, writing a part
		/// back only if expansion changed it.
		/// </summary>
		public XElement FindExpanded(string name, int fm, int pg,out int glob)
		{
			XElement e = Find(name, fm, pg, out glob);
                        
			if (e == null) return e;
			var scriptparts = new string[]{"script","click"};
			for(int i = 0; i < scriptparts.Length;i++) {
				var sub = scriptparts[i];
				// evaluation of just the script
				var scriptelem = e.Element(sub);
				if (scriptelem == null) continue;
                       
				// Callback for Walker.Contextualize: it looks up another control by name and
				// returns that control's text for the same part, or an empty string.
				Func<string,string>  inContext  = nam =>  {
					int gx;
					var elem = Find(nam,fm,pg, out gx);
					if (elem == null) return string.Empty;
					var e3 = elem.Element(sub);
					if (e3 == null) return string.Empty;
					return e3.Value;
				};
				
				string expanded = Walker.Contextualize(scriptelem.Value, fm, pg, name, inContext);
				if (string.Equals(expanded, scriptelem.Value)) continue;
				
				scriptelem.Value = expanded;
			}
			return e;
		}
	}
}
