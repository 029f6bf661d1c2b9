/*
 * Holds the editing state for one document spot's dna binding. It loads the binding as XML text,
 * lets the user protect, clear, recompute or edit it, and posts it back. Every load, recompute,
 * save error and protect toggle writes through the Serialization setter, which re-derives
 * Protected from the root's protect attribute and raises both properties. showlevel picks which
 * level is loaded and level picks where a save goes; changing the shown level also moves the save
 * level and reloads. Recompute and SaveDna do their work through TrackedJob.RunAsync, clearing
 * NotWorking while the job runs and setting it back when the job ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Xml.Linq;

using CTData;
using CT;
using MelneFenView;
using TorraVio;
using BriveRex;
using MeldeTro;
using System.Windows.Controls.Primitives;

namespace MelneFen
{
	/// <summary>
	/// Gives the error callback of a dna.WebServerHandle a place to store the exception, so
	/// LoadCurrent can test it after GetDnaBinding returns.
	/// </summary>
	public class WebManagerClosure
	{
		public Exception captured=null;
		public void Capture(Exception ex)
		{
			captured=ex;
		}
	}
	public class DnaEditContext : PropertyNotifier
	{
		dna _loaded=null;
		public IDocSpot sps { get; internal set; }
		public dna getloadeddna(IHandle h)
		{
			// The resource is fetched only while no dna is cached; once one is held, later calls
			// ignore h and return it, and a null result is fetched again on the next call.
			_loaded=_loaded??Repository.InProcess.Get<dna>(h,"dna");
			return _loaded;
		}
		public dna loadeddna { get { return getloadeddna(null); } set { _loaded = value; } }
		public string Target { get; private set; }
		byte level=0;
		byte showlevel=0;
		/// <summary>
		/// level 0, 1 and 2 mean neither, beta and alpha; clearing either flag resets level to 0,
		/// so clearing BetaSave also ends an alpha save.
		/// </summary>
		public bool BetaSave { get { return level==1; } set { if(value) level=1; else level=0; raiseall(); } }
		public bool AlphaSave { get { return level==2; } set { if(value) level=2; else level=0; raiseall(); } }
		public bool ShowBeta { get { return showlevel==1; } set { if(value) showlevel=1; else showlevel=0; React(); } }
		public bool ShowAlpha { get { return showlevel==2; } set { if(value) showlevel=2; else showlevel=0; React(); } }
		/// <summary>
		/// Makes saves go to the level being shown, then reloads so the text comes from that level.
		/// </summary>
		void React()
		{
			level=showlevel;
			raiseall();
			LoadCurrent();
		}
		int timeallowed = 15;
		public int TimeAllowed { get { return timeallowed; } set {
			// Clamps to 2..30, so 1 becomes 2 and 45 becomes 30; Recompute passes the value to
			// dna.GetInputs.
			if(value<2) value=2; else if(value>30) value=30;
			timeallowed=value; _Raise("TimeAllowed"); } }
		FrameworkElement tframe=null;
		public FrameworkElement testframe { get { return tframe; } set { tframe=value; _Raise("testframe"); } }
		public void TestError(string msg)
		{
			Test(new TextBlock{ Text=msg, Foreground=Brushes.Red });
		}
		/// <summary>
		/// Wraps the element in a panel with a Close button and publishes it through testframe;
		/// Close sets testframe back to null.
		/// </summary>
		public void Test(FrameworkElement e)
		{
			StackPanel sp = new StackPanel();
			sp.Children.Add(e);
			Button closer = new Button{ Content="Close", MaxWidth=100 };
			closer.Click += closer_Click;
			sp.Children.Add(closer);
			testframe=sp;
		}
		void closer_Click(object sender, RoutedEventArgs e)
		{
			testframe=null;
		}
		/// <summary>
		/// Only records the target; no dna is loaded and sps stays null, so SaveDna and Recompute
		/// return at once.
		/// </summary>
		public DnaEditContext(string t) { Target=t; }
		public DnaEditContext(IDocSpot ids) { sps=ids; LoadCurrent(); }
		void LoadCurrent()
		{
			// The handle wraps this method itself and is passed to the repository reads below.
			Handle h = new Handle(LoadCurrent);
			dna d = getloadeddna(h);
			// Each failure leaves an XML comment as the text, so the editor shows why nothing was
			// loaded.
			if(d==null) {
				Serialization="<!-- No dna resource loaded -->";
				return;
			}
			if(d.TargetRepository==null) {
				Serialization="<!-- dna's target cannot be determined -->";
				return;
			}
			Target=d.TargetRepository.Get<string>(h,"Target");
			if(string.IsNullOrEmpty(Target)) {
				Serialization="<!-- dna's target is blank -->";
				return;
			}
			// Without a spot there is no form, page and ordinal to look up, so the text is left as
			// it was.
			if(sps==null) return;
			dna.Markers m=null;
			var cli2=new WebManagerClosure();
			dna.WebServerHandle wsh = new dna.WebServerHandle();
			// Errors reach the closure instead of being thrown; a captured exception wins over any
			// markers returned.
			wsh.OnError = cli2.Capture;
			m = d.GetDnaBinding(wsh, showlevel, sps.FormNumber, sps.PageNumber, sps.Ordinal);
			if(cli2.captured!=null) {
				Serialization="<!-- No input binding retrieved: EXCEPTION: "+cli2.captured.Message+" -->";
				return;
			}
			// A missing binding is shown as an empty Markers element, not as an error.
			if(m==null)
				m=new dna.Markers();
			Serialization=m.Serialize().ToString();
		}
		string ser=null;
		public string Serialization {
			get { return ser; }
			set {
				// Equal text returns early and raises nothing.
				if(string.Equals(ser,value)) return;
				ser=value;
				prot=false;
				// Protected becomes true only when the root has protect equal to the exact text
				// True; text that does not parse, such as an error comment, leaves it false.
				try {
					if(ser!=null &&
						XElement.Parse(ser)
						?.Attributes("protect")
						.FirstOrDefault(k=>k.Value=="True")!=null)
						prot=true;
				}
				catch {}
				_Raise("Serialization");
				_Raise("Protected");
			}
		}
		bool prot=false;
		public bool Protected {
			get { return prot; }
			set {
				if(prot==value) return;
				// Protecting blank text starts a new root that carries the attribute.
				if(value && string.IsNullOrWhiteSpace(ser)) {
					Serialization="<dna protect='True' />";
					return;
				}
				try {
					var xs=XElement.Parse(ser);
					// A null value removes the attribute, so unprotecting drops it instead of
					// writing False.
					xs.SetAttributeValue("protect",value?"True":null);
					Serialization=xs.ToString();
				}
				catch {
					// When the text cannot be parsed, prot is kept and Protected is raised anyway,
					// so bound controls read back the old value.
					_Raise("Protected");
				}
			}
		}
		public void ClearDna()
		{
			Serialization="<dna/>";
		}
		/// <summary>
		/// True while idle; set to false while a save or recompute job runs.
		/// </summary>
		bool nw=true;
		public bool NotWorking { get { return nw; } set { nw=value; _Raise("NotWorking"); } }
		public void SaveDna()
		{
			if(sps==null || loadeddna==null) return;
			string str=Serialization;
			XElement xx=null;
			// Blank text is saved as an empty dna element.
			if(string.IsNullOrEmpty(str) || str.Trim().Length==0)
				xx=new XElement("dna");
			else {
				try {
					xx=XElement.Parse(str);
				}
				catch(Exception x) {
					// Bad XML is not posted, and neither is a wrong root below; the reason is put
					// in front of the user's text so nothing typed is lost.
					Serialization="<!-- Invalid XML: "+x.Message+"-->\r\n"+str;
					return;
				}
			}
			if(xx.Name.LocalName!="dna") {
				Serialization="<!-- Top element must be 'dna' -->\r\n"+str;
				return;
			}
			xx.SetAttributeValue("version",loadeddna.Version);
			// The payload is wrapped as binding with form, page and key attributes; for example
			// form 3, page 2, ordinal 5 gives binding form=3 page=2 key=5 around the dna element.
			XElement xb=new XElement("binding",
				new XAttribute("form",sps.FormNumber),
				new XAttribute("page",sps.PageNumber),
				new XAttribute("key",sps.Ordinal),
				xx
			);
			Action<Exception> exhandler=exx=>{
				Serialization="<!-- error posting to cloud: "+exx.Message+" -->\r\n"+Serialization;
			};
			FormPageOrd fpo = new FormPageOrd(null,sps.FormNumber,sps.PageNumber,sps.Ordinal);
			List<XElement> items = new List<XElement>{ xb };
			TabIndexClient cli=new TabIndexClient();
			NotWorking=false;
			Action k=()=>{
				// Only a successful Bind updates the in-memory dna and asks for a reload of
				// Target:dna:binding= followed by the FormPageOrd text; either way NotWorking is
				// restored at the end.
				if(cli.Bind(level,Target,items,exhandler)) {
					loadeddna.UpdateDnaBinding(level,sps.FormNumber,sps.PageNumber,sps.Ordinal,xx);
					new FocusFolderClient().AskReload(Target+":dna:binding="+fpo);
					Message.Show("Posted successfully");
				}
				else Message.Show("Post failed. Changes not saved.");
				NotWorking=true;
			};
			TrackedJob.RunAsync(k);
		}
		void OnMsg(string str, bool final)
		{
			// Final messages are skipped; interim ones show progress in the editor while Recompute
			// runs, and its result then replaces them.
			if(final) return;
			Serialization=str;
		}
		public void Recompute(bool detailed=false)
		{
			// Protected bindings are only edited by hand.
			if(Protected) {
				MessageBox.Show("A protected binding may not be recomputed. It can only be maintained manually.\r\nTo allow automatic (re)computing, remove the protection first.");
				return;
			}
			if(sps==null) return;
			if(loadeddna==null) return;
			CTDataProviderBase ctx = sps.Context;
			ITran startFromType = ctx==null ? null : ctx.MyType;
			// Clearing the text first also resets Protected, which is already false at this point.
			Serialization=null;
			NotWorking=false;
			Action k=()=>{
				string script = sps.Pull(null,"NetScript") as string ?? string.Empty;
				if(!string.IsNullOrWhiteSpace(script)) {
					FormPageOrd fpo = sps.MainFPO;
					// The NetScript text is tied to the spot's main form, page and ordinal only
					// when a non-empty FormPageOrd is available.
					if(fpo != null && !fpo.Empty)
						script=DoScript.Walker.Contextualize(script,fpo.f,fpo.p,fpo.ord,null);
				}
				string val;
				try {
					List<dna.Wrap> dbl=dna.GetInputs(script,startFromType,loadeddna,OnMsg,true,false,detailed,timeallowed);
					dna.Markers res = loadeddna.Serialize(dbl);
					XElement xv = res.Serialize();
					val=xv.ToString();
				}
				catch(Exception x) {
					// A failure shows the exception message above an empty dna element.
					val="<!-- EXCEPTION: "+x.Message+" -->\r\n<dna/>";
				}
				Serialization=val;
				NotWorking=true;
			};
			TrackedJob.RunAsync(k);
		}
	}
}
