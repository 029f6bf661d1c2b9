using System;
using System.Collections.Generic; 
using System.Linq;
using System.Xml.Linq;
using Norbelor;
using CT;
using CTData;
using BriveRex;
using TorraVio;
using System.Collections;
using CTJSON;
using Newtonsoft.Json;
using Policy;
#if Shell
using xdict;
#endif

namespace ExtendedDataSpace
{
    [Provider]
    public class DnaDS : CTDataProviderWrapper
    {
		const string hglass = "\u23F3";

        public DnaDS(CTDataProviderBase b) : base(b) { }
        [DataSpace("dna")]
        public static CTDataProviderBase mkit(CTDataProviderBase from,CTDataProviderBase orig)
        {
            if (orig == null) return null;
            return new DnaDS(orig);
        }

        [ForLookup("dna")]
        public static ISymbol mk2(IHandle h, string sym, ILookupTran tsuppl)
        {
            if (tsuppl == null) return null;
            if (string.IsNullOrWhiteSpace(sym)) return null;
            if (!sym.StartsWith("choice")) return null;
            string[] r = sym.Split('.');
            if (r.Length != 2) return null;
            if (r[1] == "tostream") return null;
            return new ContainerDS.Sym(tsuppl.Target) { nm = r[1] };
        }

        public override ISymbol LookupSymbol(IHandle h, string path)
        {
            return SymbolFor(h, path);
        }
        public override ISymbol SymbolFor(IHandle ignored, string path)
        {
            return mk2(ignored, path,wrapped);
        }

        internal XElement GetNode(out bool notready, string n, IHandle cb = null,dna dna=null,dnaopinionlookup dnaop=null,bool opiniononly=false)
        {
            string[] id = n.Split(new char[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries);
            int ii = 0;
            notready = false;
            if (!int.TryParse(id.FirstOrDefault(), out ii) || ii < 0) return null;
            if (ii == 0)
            {
                return new XElement("zero");
            }
            string []dcrum=id.Skip(1).ToArray(); //trim drum
            if (opiniononly && dnaop == null) return null;
            dna.OnLoaded.Add(cb);
            if (!dna.Loaded)
            {
                notready = true;
                return null;
            }
            if (cb != null)
                dna.OnLoaded.Remove(new System.Action[] { cb.Changed,cb.FastChanged, cb.Ready });
            var est = dna.Lookup(ii);
            if (est == null) return null;
            if (dnaop == null) return est;
            var op = dnaop.GetOpinion(cb, wrapped, ii, dcrum);
            if (opiniononly) return op;
            if (op == null) return est;
            XElement ret = new XElement(est);
            foreach (XAttribute x in op.Attributes())
            {
                if (x.Name.LocalName == "id")
                    continue;
                if (x.Name.NamespaceName == "remove")
					ret.SetAttributeValue(x.Name.LocalName, null);
				else
					ret.SetAttributeValue(x.Name, x.Value);
			}
            if (op.HasElements)
            {
                if (!ret.HasElements) ret.Value = string.Empty;
                foreach (var chi in op.Elements())
                {
                    ret.Elements().Where(e => e.Name.LocalName == chi.Name.LocalName).Remove();
                    if (chi.Name.NamespaceName != "remove")
						ret.Add(new XElement(chi));
				}
            }
            else
            {
                if (!ret.HasElements)
                {
                    var j = op.Nodes().ToList();
                    ret.ReplaceNodes(j);

                }
            }
            return ret;
        }
        public override object SetValueOf(string path, object val, SetFlags flgsin)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (wrapped == null) return null;
            if (0 != (flgsin & (SetFlags.LockMine | SetFlags.UnlockMine))) return new Exception(path + ": Lock/unlock flags not valid with this symbol");
            if (0 != (flgsin & SetFlags.AllowSuspicious) || (val is Anticipation)) return new Exception(path + ": Anticipated data is not supported");
            Repository s = wrapped.Session;
            if (s == null) return null;
            Repository targ = s.Get<Repository>("TargetInfo");
            if (targ == null) return null;
            dna dna = targ.Get<dna>("dna");
            if (dna == null) return null;
            if (path.StartsWith("trigger"))
            {
                string ss = path.Substring(7);
                bool notready = false;
                XElement est = GetNode(out notready, ss,null,dna,null,false);
                if (notready || est == null)
                    return null;
                string thnm = est.Value;
                if (string.IsNullOrWhiteSpace(thnm))
                    return null;
                string q = null;
                string r = null;

                if (val != null)
                {
                    string v = val.ToString();
                    if (v.StartsWith("<"))
                    {
                        try
                        {
                            XElement pv = XElement.Parse(v);
                            q = pv.Attributes("oldvalue").Select(j => j.Value).FirstOrDefault();
                            r = pv.Attributes("newvalue").Select(j => j.Value).FirstOrDefault();

                        }
                        catch { }
                    }
                    else
                        if (v.StartsWith("{"))
                    {
                        try
                        {
                            // its Json
                            oldnew lk = JsonConvert.DeserializeObject(v,typeof(oldnew)) as oldnew;
                            q = lk.oldvalue;
                            r=lk.newvalue;
                        }
                        catch { }
                    }
                }
                
                return Cast.ToString(wrapped.ExecuteScript("dna trigger script", thnm, r, q));
            }
            if (path.StartsWith("choice"))
            {
                bool fln = false;
                path = path.Substring(6);
                // path format: id.property
                string filt = null;
                if (path.EndsWith(".tostream"))
                {
                    fln = true;
                    path = path.Remove(path.Length - 9);
                }
                else
                {
                    int x = path.IndexOf('.');
                    if (x > 0)
                    {
                        filt = path.Substring(x + 1);
                        path = path.Substring(0, x);
                    }
                }

                Hashtable cps = new Hashtable();
                cps["DB"] = wrapped;
                cps["TargetRepository"] = targ;
                cps["Session"] = s;
                dnaopinionlookup dnaop = OpinionSupport.GetDnaOpinions(null, cps);
                bool notready = false;
                XElement cho = GetNode(out notready, path, null,dna,dnaop, true);
                if (notready) return null;
                XElement base1 = GetNode(out notready, path, null,dna,null, false);
                if (notready) return null;
                if (base1 == null) return null;
                bool isnew = cho == null;
                var pass1 = Investigate(cho, "choices"); // get current choice  from the opinion
				var xm1 = _GetShovas(pass1);
				var sho = xm1 ?? (new CommonExtensions.Shova[] {});
				var pass2 = Investigate(base1, "choices"); // get parent choice
				var shov = _GetShovas(pass2);
                if (shov == null) return null;
                if (!shov.Any()) return null;

                if (val is DefaultClass && isnew)
                {
                    // nothing to do
                    return shov;
                }
                bool dispme = val is ConcealClass;
                var cntt = Cast.ToString(val);
                if (val is DefaultClass && filt == null)
                {
                    ScrubOpinion(cho, "choices");
                    return shov;
                }
                if (dispme && filt == null)
                    return null;

                if (fln)
                {
                    FormattedString pass = new FormattedString();
                    pass.format = FormattedString.Format.Literal;
                    pass.brief = cntt;
                    var shovab = _GetShovas(pass);
                    if (shovab == null || !shovab.Any())
					{
						return null;
					}
                    else
                    {
                        if (isnew)
                        {
                            dnaop.AddUnscopedOpinion(new XElement("op", new XAttribute("id", path), new XAttribute("choices", cntt)));
                        }
                        else
                        {
                            ScrubOpinion(cho, "choices");
                            cho.SetAttributeValue("choices", cntt);
                        }
                        return shovab;
                    }
                }
                if (filt != null)
                {
                    var sho1 = sho.FirstOrDefault(itm => itm.ShowValue == filt);
                    if (sho1 == null)
                    {
                        if (dispme)
                            return sho;
                        if (val is DefaultClass)
                        {
							var shov2 = shov.FirstOrDefault(j => j.ShowValue == filt);
							if (shov2 == null)
							{
								return sho;
							}
							else
							{
								sho = sho.Concat(new[] { shov2 }).ToArray();
							}
                        }
                        else
						{
							sho = sho.Concat(new[] { new CommonExtensions.Shova { ShowValue = filt, DataValue = cntt } }).ToArray();
						}
                    }
                    else
                    {
                        if (dispme)
                        {
                            sho = sho.Except(new[] { sho1 }).ToArray();
                        }
                        else if (val is DefaultClass)
                        {
                            var shov3 = shov.FirstOrDefault(itm => itm.ShowValue == filt);
                            if (shov3 == null)
                            {
                                sho = sho.Except(new[] { sho1 }).ToArray();
                            }
                            else
                            {
                                if (shov3.DataValue == sho1.DataValue)
                                {
                                    return sho;
                                }
                                sho1.DataValue = shov3.DataValue;
                            }
                        }
                        else
                        {
                            if (sho1.DataValue == cntt)
                            {
                                return sho;
                            }
                            sho1.DataValue = cntt;
                        }
                    }
                    string cs = CommonExtensions.Shova.BuildStream(sho);
                    if (isnew)
                        dnaop.AddUnscopedOpinion(new XElement("op", new XAttribute("id", path), new XAttribute("choices", cs)));
                    else
                    {
                        ScrubOpinion(cho, "choices");
                        cho.SetAttributeValue("choices", cs);
                    }
                    return sho;
                }
                return null;
            }
            return base.SetValueOf(path, val,flgsin);
        }
        static IEnumerable<string> gathernames(RoleCh c)
        {
            if (c == null) yield break;
            yield return c.simplename;
            yield return c.ShowName;
            if (c.aliases != null)
            {
                foreach (var k in c.aliases)
                    yield return k;
            }
        }

        internal bool CheckRole(IHandle cb,FormattedString fs)
        {
            if (fs == null || fs.Usable==false) return true;
            var roles = fs.brief;
            if (string.IsNullOrWhiteSpace(roles)) return true;
           var ret = wrapped.GetValueOf(cb, "presentationDS:ActiveRoles") as List<RoleCh>;
            if (ret == null) return false; // should show nothing
            if (ret.Any(j => j.IsAdmin)) return true;
            if(roles=="employee")
                return ret.Any(j => j.employee);
            HashSet<string> roleset = new HashSet<string>(roles.Split(',').Select(t => t.Trim()).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct());
            if (ret.SelectMany(gathernames).Any(s => roleset.Contains(s))) return true;
            return false;
        }
        public FormattedString InvestigateExact(XElement node, string what)
        {
            FormattedString ret = new FormattedString();
            if (node == null) return ret;
            XElement attr2 = new[] { node }.Where(j => j.Name.LocalName == what).FirstOrDefault();
            ProcessBlockElem(attr2, ret);
            return ret;
        }

        public bool IsInvestigateTarget(string s)
        {
            return itarg.Contains(s);
        }

        public FormattedString Investigate(XElement node, string what)
        {
            FormattedString ret = new FormattedString();
            if (node == null) return ret;
            XAttribute attr1 = node.Attribute(what);
            if (attr1 == null && IsInvestigateTarget(node.Name.LocalName))
                attr1 = node.Parent?.Attribute(what);

            XElement attr2 = new[] { node }.Concat(node.Elements()).Where(j => j.Name.LocalName == what).FirstOrDefault();
            if (attr1?.Value != null && !string.IsNullOrWhiteSpace(attr1.Value))
            {
                ret.brief = attr1.Value;
                ret.format = FormattedString.Format.Literal;
            }
            ProcessBlockElem(attr2, ret);
            return ret;
        }

        private void ProcessBlockElem(XElement blockelem,FormattedString ret)
        {
            if (blockelem == null) return;
            if (ret == null) return;
            string chil = blockelem.Value;
            if (string.IsNullOrWhiteSpace(chil))
                return;
            ret.block = chil;
            ret.format = FormattedString.Format.Unknown;
            XAttribute attr3 = blockelem.Attribute("format");
            switch (attr3?.Value)
            {
                case "json":
                    ret.format = FormattedString.Format.JSON;

                    break;
                case "script":
                    ret.format = FormattedString.Format.Script;
                    break;
                case "lines":
                    ret.format = FormattedString.Format.Lines;
                    break;
                default:
                    break;

            }

        }

        public class FormattedString
        {
            public enum Format : int
            {
                Unknown,
                Literal,
                Script,
                JSON,
                Lines
            }
            public string block;
            public string brief;
            public string briefqmark
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(brief))
                        return "?";
                    return brief;
                }
            }
            public bool Usable
            {
                get
                {
                    return brief!=null ||block!=null;
                }
            }
            public Format format = Format.Unknown;
        }

        private static CommonExtensions.Shova MakeShova(Dictionary<string,object> dd)
        {
            var ret = new CommonExtensions.Shova();
            ret.DataValue = dd["DataValue"] as string;
            if (dd.ContainsKey("ShowValue"))
                ret.ShowValue = dd["ShowValue"] as string;
            else
                ret.ShowValue = ret.DataValue;
            return ret;
        }

        public static CommonExtensions.Shova[] _GetShovas(FormattedString pass1)
        {
            CommonExtensions.Shova[] sho;
            // opinion
            if (!pass1.Usable)
                return null;
            string b = (pass1.brief ?? ((pass1.format == FormattedString.Format.Unknown) ? pass1.block : null));
			if (b != null)
			{
				sho = CommonExtensions.Shova.GetSimple(b);
			}
			else
			{
				if (pass1.format == FormattedString.Format.Lines)
				{
					CommonExtensions.Shova[] bc = (from s in pass1.block.Split(new[] { '\r', '\n', }) select s.Trim()).Where(k => !string.IsNullOrEmpty(k)).Select(t => new CommonExtensions.Shova { DataValue = t, ShowValue = t }).ToArray();
					sho = bc;
				}
				else
					if (pass1.format == FormattedString.Format.JSON)
				{
					// its Json
					try
					{
						object x = JSONParsing.Parse(pass1.block);
						if (x == null)
							return null;
						if (x is IEnumerable)
						{
							var yia = (x as IEnumerable).OfType<string>().ToArray();

							if (yia.Any())
							{
								return yia.Select(c => new CommonExtensions.Shova { DataValue = c, ShowValue = c }).ToArray();
							}
							else
							{
								return (x as IEnumerable).OfType<Dictionary<string, object>>().Where(dd => dd.ContainsKey("DataValue") && !string.IsNullOrEmpty(dd["DataValue"] as string)).Select(MakeShova).ToArray();
							}
						}
					}
					catch { }
					sho = null;
				}
				else
					sho = null;
			}
            return sho;
        }

        public override object GetValueOf(IHandle cb, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (wrapped == null) return null;
            if (path.StartsWith("ancestor"))
            {
                return null;
            }
            Repository s = wrapped.Session;
            if (s == null) return null;
            Repository targ = s.Get<Repository>(cb, "TargetInfo");
            if (targ == null) return null;
            dna dna = targ.Get<dna>(cb, "dna");
            if (dna == null) return null;
            if (path == "defs")
            {
                return dna;
            }
            if (path == "location")
            {
                // this returns the abolute path to it
                var XO = wrapped as Norbelor.ObjNode;
                var segments = new List<string>();
                var x = wrapped.MyContainer;
                for (int w = 50; w > 0; --w)
                { // self and all ancestors
                    var t0 = XO;
                    if (t0 == null) break;
                    var wia = t0.createinfo;
                    if (wia == null || wia.Useless) break;
                    var segment = wia.tag;
                    if (wia.othercriteria != null)
                        segment = segment + string.Join(string.Empty, wia.othercriteria.Select(tx => "[" + tx + "]").ToArray());
                    if (wia.N >= 0)
                        segment = segment + "[position()='" + wia.N + "']";
                    segments.Insert(0, segment);
                    var v = wia.source;
                    var yi = x.Deserialize(v).FirstOrDefault() as ObjNode;
                    XO = yi;

                }
                string pit = string.Join(string.Empty, segments);
                if (string.IsNullOrWhiteSpace(pit)) return string.Empty;
                string pathScript = "<path>" + pit + "</path> Return(GetV(path))";
                var apps = dna.QuickDNA(pathScript, dna.Main, false);
                var nt5 = dna.Serialize(apps);
                if (nt5 == null || !nt5.Any()) return string.Empty;
                var yf2 = allpaths(nt5);
                var rtg = yf2.OrderBy(j => j.Length).LastOrDefault();
                if (rtg == null || !rtg.Any()) return string.Empty;
                return string.Join("/", rtg.Select(j => "N" + j.id + (j.filt ?? string.Empty)).ToArray());
            }
            Hashtable cps = new Hashtable();
            cps["DB"] = wrapped;
            cps["TargetRepository"] = targ;
            cps["Session"] = s;
            dnaopinionlookup dnaop = OpinionSupport.GetDnaOpinions(cb, cps);
            if (path == "opinion")
                return dnaop;
            if (path.StartsWith("prompt"))
            {
                string ss = path.Substring(6);
                bool notready = false;
                XElement est = GetNode(out notready, ss, cb, dna, dnaop, false);
                if (notready)
                    return ((IMarkDirty)cb).Indet<object>(hglass);
                if (est == null)
                    return "New Item";
                FormattedString fs = InvestigateExact(est, "o");
                if (!fs.Usable)
                    fs = InvestigateExact(est, "itemheader");
                if (!fs.Usable)
                    fs = Investigate(est, "prompt");
                if (!fs.Usable)
                    fs = Investigate(est, "header");
                if (!fs.Usable)
                {
                    fs = new FormattedString();
                    fs.brief = "no attributes/elements named prompt,header,o, or itemheader found";
                    fs.format = FormattedString.Format.Literal;
                }
                if (fs.block == null)
                    return fs.briefqmark;
                object res = wrapped.ExecuteScriptAsync("dna prompt/header script", cb, fs.block);
                if (res == null || res is Exception)
                    return fs.briefqmark;
                string st = Cast.ToString(res);
                if (string.IsNullOrWhiteSpace(st))
                    return fs.briefqmark;
                return st;
            }
            if (path.StartsWith("vis"))
            {
                string ss = path.Substring(3);
                bool notready = false;
                XElement est = GetNode(out notready, ss, cb, dna, dnaop, false);
                if (notready)
                    return ((IMarkDirty)cb).Indet<object>("1");
                if (est == null)
                    return null;
                FormattedString fs = Investigate(est, "role");
                if (!CheckRole(cb, fs))
                    return null;
                fs = InvestigateExact(est, "o");
                if (!fs.Usable)
                    fs = Investigate(est, "prompt");
                if (!fs.Usable)
                    fs = Investigate(est, "header");
                if (fs.block == null)
                    return "1";
                object res = wrapped.ExecuteScriptAsync("dna vis script", cb, fs.block);
                if (res is ConcealClass)
                    return null;
                return "1";
            }
            if (path.StartsWith("tip"))
            {
                string ss = path.Substring(3);
                bool notready = false;
                XElement est = GetNode(out notready, ss, cb, dna, dnaop, false);
                if (notready)
                    return null;
                if (est == null)
                    return null;
                FormattedString fs = Investigate(est, "tip");
                if (!fs.Usable)
                    return null;
                if (fs.block != null)
                {
                    if (fs.format != FormattedString.Format.Script)
                        return fs.block;
                    object res = wrapped.ExecuteScriptAsync("dna tip script", cb, fs.block);
                    if (res != null && !(res is Exception))
                    {
                        string st = Cast.ToString(res);
                        if (!string.IsNullOrWhiteSpace(st))
                            return st;
                    }
                }
                return fs.brief;
            }
            if (path.StartsWith("role"))
            {
                string ss = path.Substring(4);
                bool notready = false;
                XElement est = GetNode(out notready, ss, cb, dna, dnaop, false);
                if (notready)
                    return ((IMarkDirty)cb).Indet<object>("1");
                if (est == null)
                    return null;
                FormattedString fs = Investigate(est, "role");
                if (CheckRole(cb, fs))
                    return "1";
                return null;
            }
            if (path.StartsWith("choice"))
            {
                bool fln = false;
                path = path.Substring(6);
                string filt = null;
                if (path.EndsWith(".tostream"))
                {
                    fln = true;
                    path = path.Remove(path.Length - 9);
                }
                else
                {
                    int x = path.IndexOf('.');
                    if (x > 0)
                    {
                        filt = path.Substring(x + 1);
                        path = path.Substring(0, x);
                    }
                }
                bool notready = false;
                XElement est = GetNode(out notready, path, cb, dna, dnaop, false);
                if (notready)
                    return ((IMarkDirty)cb).Indet<object>(null);
                if (est == null)
                    return null;
                var pass = Investigate(est, "choices");
                var shov = _GetShovas(pass);
                if (shov == null) return null;
                if (!shov.Any()) return null;
                if (fln)
                    return CommonExtensions.Shova.BuildStream(shov);
                if (filt != null)
                {
                    shov = shov.Where(itm => itm.ShowValue == filt).ToArray();
                    if (!shov.Any()) return null;
                    return shov[0].DataValue;
                }
                return shov;
            }
            if (path.StartsWith("condition."))
                return new Exception("Condition notation is no longer supported in dna markup");
            return new Exception("The dna namespace does not support this path:" + path);
        }

        private static IEnumerable<TorraVio.dna.Marker[]> allpaths(List<dna.Marker> m)
        {
            if (m == null || !m.Any())
                yield break;
            foreach (var h in m)
            {
                var c = h;
                if (h.children == null || !h.children.Any())
                {
                    yield return new[] { c };
                }
                else
                {
                    foreach (var h2 in allpaths(h.children))
                    {
                        yield return new[] { c }.Concat(h2).ToArray();
                    }
                }

            }
        }

        private static HashSet<string> itarg = new HashSet<string>(new string[] { "choices", "prompt", "header", "tip", "role" });
        private static void ScrubOpinion(XElement node, string about)
        {
            if (node == null) return;
            if (about == null) return;
            var atl = new List<XObject>();
            {
                if (node.Name.LocalName == about)
                {
                    atl.Add(node);
                    if (node.Parent != null)
                        atl.AddRange(node.Parent.Attributes(about));
                }
                else if (node.Parent?.Attribute(about) != null)
                {
                    atl.Add(node.Parent.Attribute(about));
                    atl.AddRange(node.Parent.Elements().Where(x => x.Name.LocalName == about));
                }
                else
                {
                    var attr = node.Attribute(about);
                    if (attr != null)
                        atl.Add(attr);
                    atl.AddRange(node.Elements().Where(x => x.Name.LocalName == about));
                }
            }
            atl.OfType<XAttribute>().Remove();
            atl.OfType<XElement>().Remove();
        }

		public class oldnew
		{
			public string oldvalue
			{
				get; set;
			}
			public string newvalue
			{
				get; set;
			}
		}
	}
}
