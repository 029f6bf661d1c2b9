/*
 * Gives a WPF output element its computed script, displayed text, brush, font and readiness state,
 * using chained pull properties that are evaluated lazily against a mark-dirty handle. The
 * constructor registers the owner's dependency properties in its general_dependencies shadow and
 * then calls Pulls, which attaches a generator, a main-thread notifier and an owner to each pull.
 * Values flow from the data context (after any displacement) and the Script or Global property,
 * through the XML opinion for this page and ordinal, into the net script, the script result, the
 * capture text and finally the text for the current show mode. NowReady, HowReady and Ask report
 * readiness through IAmDirty, and WhenReadyId later sends the element's name to any registered
 * callbacks. When the owner finishes initializing, its font size and weight are replaced by
 * one-way bindings to EffectiveFontSize and EffectiveFontWeight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using System.ComponentModel;

using CT;

namespace BriveRex
{
    /// <summary>
    /// Font and brush changes are announced through this object's own _Raise, while the other
    /// changes are announced on the owner through RaisePropertyChanged.
    /// </summary>
    public class OutputBase : PropertyNotifier
    {
        /// <summary>
        /// Within this class it is only assigned, in compute_scriptresult's catch, and it is not
        /// reset, so once it is set Ask reports it as an error instead of checking readiness.
        /// </summary>
        public Exception myex; // a place where you can put errors
		private IOutputExpressor iowner = null;
		/// <summary>
		/// The same object as iowner, typed for WPF calls such as events, bindings and SetValue.
		/// </summary>
		private FrameworkElement iframe = null;
		/// <summary>
		/// Captured from the owner's own FontSize when the owner is initialized;
		/// compute_effectivefontsize reads it.
		/// </summary>
		private PullField<double> pullf_basesize = new PullField<double>(0);
		private PullProperty<double> pull_effectivefontsize = new PullProperty<double>(13.333);
		private PullField<FontWeight> pullf_baseweight = new PullField<FontWeight>(FontWeights.Normal);
		private PullProperty<FontWeight> pull_effectivefontweight = new PullProperty<FontWeight>(); // normal or light
		/// <summary>
		/// Set through Affected; while true, NormalBrush is LightBlue unless the element is
		/// printing.
		/// </summary>
		private PullField<bool> pullf_affected = new PullField<bool>();
		private PullProperty<Brush> pull_normalbrush = new PullProperty<Brush>();
		public Brush BaseDeveloperBrush = Brushes.Transparent;
		/// <summary>
		/// Names traced while the net script runs; a non-empty set together with mouse-over changes
		/// NormalBrush.
		/// </summary>
		public PullProperty<HashSet<string>> pull_physms = new PullProperty<HashSet<string>>();
		/// <summary>
		/// Collects callbacks from NowReady and Ask; FireId fires them with GetMyName's result.
		/// </summary>
		private OneShotEvent<string> WhenReadyId = new OneShotEvent<string>();
internal PullProperty<string> pull_script = new PullProperty<string>();
public PullProperty<string> pull_fullordinal = new PullProperty<string>(); // like 1-2-5
		private PullProperty<string> pull_ordinal = new PullProperty<string>(); // our local ordinal within page (may be null)
		private PullDefaultProperty<FormPageOrd> pull_mainfpo = new PullDefaultProperty<FormPageOrd>();
		private PullProperty<XElement> pull_myopinion = new PullProperty<XElement>();
public PullProperty<string> pull_netscript = new PullProperty<string>();
internal PullProperty<bool> pull_concealme = new PullProperty<bool>();
		/// <summary>
		/// Derived from the opinion XML or from pullf_concealer; ConcealMe runs it as a script.
		/// </summary>
		private PullProperty<string> pull_concealer = new PullProperty<string>();
		/// <summary>
		/// Backing value for the Concealer property, used when the opinion has no concealer
		/// element.
		/// </summary>
		private PullField<string> pullf_concealer = new PullField<string>();
/// <summary>
/// Holds the context actually used, which can differ from the DataContext when a displacement
/// applies.
/// </summary>
internal PullWeakRef<CTDataProviderBase> pull_context = new PullWeakRef<CTDataProviderBase>();
public PullProperty<string> pull_scriptresult = new PullProperty<string>();
internal PullProperty<string> pull_capturetext = new PullProperty<string>();
		/// <summary>
		/// Source for pull_devdisplay and pull_finaltext.
		/// </summary>
		private PullProperty<Output.ShowMode> pull_showoff = new PullProperty<Output.ShowMode>();
public PullProperty<bool> pull_devdisplay = new PullProperty<bool>();
public PullProperty<string> pull_finaltext = new PullProperty<string>();
		/// <summary>
		/// Updated by the MouseEnter and MouseLeave handlers and read only by compute_normalbrush.
		/// </summary>
		private PullField<bool> pullf_mouseover = new PullField<bool>();

        /// The owner should be a FrameworkElement, although we do not demand it type.  It must have these DependencyProperties:
		/// ScriptProperty
		/// NameProperty
		/// IsInDesignModeProperty
		/// FormNumberProperty
		/// PageNumberProperty
		/// FormProperty
		/// IsPrintingProperty
		/// SubOrdinalProperty
		/// NestedUnderProperty
		/// DataOnlyProperty
		/// DisplacementProperty
		/// BaseSizeProperty
		/// ShowOffProperty
		/// GlobalProperty
		/// DataNameProperty
        /// and these methods: void SetValue(DependencyProperty, object), object GetValue(DependencyProperty);
		public OutputBase(IOutputExpressor owner)
		{
            iowner = owner;
			iframe = owner as FrameworkElement;
			// This check runs before any handler is attached, so a rejected owner is left with no
			// subscriptions.
			if (iframe == null) throw new Exception("The owner of an OutputBase must be a FrameworkElement");
			iframe.MouseEnter += new System.Windows.Input.MouseEventHandler(iframe_MouseEnter);
			iframe.MouseLeave += new System.Windows.Input.MouseEventHandler(iframe_MouseLeave);
			iframe.Initialized += new EventHandler(iframe_Initialized);
			// copy declared dependencies into private constructs, because WPF ones do not take the threading safety
			// that I wish
			foreach (var d in new DependencyProperty[]{ /* these are in usage order */
				ScriptProperty,
				FrameworkElement.NameProperty,
				DesignerProperties.IsInDesignModeProperty,
				FormId.FormNumberProperty, FormId.PageNumberProperty, FormId.FormProperty, FormId.IsPrintingProperty,
				FormId.SubOrdinalProperty, FormId.NestedUnderProperty, FormId.DataOnlyProperty, Input.DisplacementProperty,
				Output.BaseSizeProperty, Output.ShowOffProperty, Output.GlobalProperty, Compliance.DataNameProperty }) iowner.general_dependencies.Register(d);
			// Runs after every dependency is registered, and Pulls comes last, so any later pull
			// reads a shadow that is complete.
			iowner.general_dependencies.ShadowDataContext();
			Pulls();
		}

		/// <summary>
		/// Runs only once, because it unsubscribes itself first.
		/// </summary>
		private void iframe_Initialized(object sender, EventArgs e)
		{
			iframe.Initialized -= new EventHandler(iframe_Initialized);

			if (FormId.GetDataOnly(iframe))
			{         // the special advantage of DataOnly forms, to bind themselves to anybody's data, is just encapsulated here.
				// A DataOnly element that is neither a sub-ordinal nor nested is removed when the
				// owner can simulate; compute_capturetext returns null for the same case.
				if (iowner.CanSimulate && !FormId.GetSubOrdinal(iframe).GetValueOrDefault() && string.IsNullOrEmpty(FormId.GetNestedUnder(iframe)))
				{
					iframe.RemoveFromParent(); // bring output down into nothingness
					return;
				}
			}

			// The base size and weight must be read before SetBinding, because afterwards these
			// properties would report the bound effective values.
			pullf_basesize.Set((double)iframe.GetValue(iowner.FontSizeProperty));
			pullf_baseweight.Set((FontWeight)iframe.GetValue(iowner.FontWeightProperty));
			// These are one-way bindings to this object, refreshed when _Raise fires for
			// EffectiveFontSize or EffectiveFontWeight.
			iframe.SetBinding(iowner.FontSizeProperty, new Binding("EffectiveFontSize") { Source = this, Mode = BindingMode.OneWay });
			iframe.SetBinding(iowner.FontWeightProperty, new Binding("EffectiveFontWeight") { Source = this, Mode = BindingMode.OneWay });
		}

        #region EffectiveFontSize
		public static double TinyDancer = 10;
		/// <summary>
		/// In a developer display mode it returns TinyDancer; otherwise it returns the base size,
		/// raised to at least 0.001, so a base of 0 gives 0.001 and a base of 12 gives 12.
		/// </summary>
		private double compute_effectivefontsize(IMarkDirty m)
		{
			if (pull_devdisplay.Get(m)) return TinyDancer;
			var v = pullf_basesize.Get(m);
			if (v < 0.001) v = 0.001; // don't like zero
			return v;
		}
		/// <summary>
		/// Passes a null handle, so this reads the pull outside any tracked evaluation.
		/// </summary>
		public double EffectiveFontSize { get { return pull_effectivefontsize.Get(null); } }
		private void CheckEffectiveFontSize()
		{
			_Raise("EffectiveFontSize");
		}
        #endregion

        #region EffectiveFontWeight
        /// <summary>
        /// Developer display modes force Light; otherwise the owner's original weight is used.
        /// </summary>
        private FontWeight compute_effectivefontweight(IMarkDirty m)
		{
			if (pull_devdisplay.Get(m)) return FontWeights.Light;
			return pullf_baseweight.Get(m);
		}
		private void CheckEffectiveFontWeight()
		{
			_Raise("EffectiveFontWeight");
		}
		public FontWeight EffectiveFontWeight { get { return pull_effectivefontweight.Get(null); } }
        #endregion

        /// <summary>
        /// The notifier is DoNothing, but compute_normalbrush reads the field with its handle, so
        /// the brush can still follow mouse-over changes.
        /// </summary>
        private void iframe_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			pullf_mouseover.Set(false);
		}

		private void iframe_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			pullf_mouseover.Set(true);
		}

		private void CheckAffected()
		{
			iowner.RaisePropertyChanged("Affected");
		}
		/// <summary>
		/// Equal values return early, so no set and no Affected notification happen.
		/// </summary>
		public bool Affected
		{
			get { return pullf_affected.Get(null); }
			set
			{
				if (Affected == value) return;
				pullf_affected.Set(value);
			}
		}

		private void CheckNormalBrush()
		{
			_Raise("NormalBrush");
		}

		/// <summary>
		/// The checks run in order of precedence, and the first match wins. Printing gives
		/// Transparent; Affected gives LightBlue; a trouble code needs a non-empty MainFPO and a
		/// context; mouse-over with traced names gives LightGreen for a Panel and Pink otherwise; a
		/// chosen developer role whose simplename contains "Forms" gives BaseDeveloperBrush;
		/// anything else is Transparent.
		/// </summary>
		private Brush compute_normalbrush(IMarkDirty m)
		{
			if (iowner.general_dependencies.GetValue<bool>(m, FormId.IsPrintingProperty)) return Brushes.Transparent;
			if (pullf_affected.Get(m)) return Brushes.LightBlue;
			var fm = this.pull_mainfpo.Get(m);
			var ctx = pull_context.Get(m);
			// Uses the in-process repository unless a context supplies its own session.
			var session = Repository.InProcess;
			if (ctx != null) session = ctx.Session ?? Repository.InProcess;
			if (!fm.Empty && ctx != null)
			{
				// The trouble source is looked up on the context's container, and a null container
				// simply skips the trouble-code check.
				var ts = ctx.MyContainer?.GetAssoc(m.GetHandle(), "TroubleSource") as TroubleCodeProvider;
				if (ts != null)
				{
					switch (ts.Interrogate(m, ctx, fm))
					{
						// Trouble codes not listed here fall through to the mouse-over and role
						// checks.
						case TroubleCode.OrdinalAlreadyAssigned: return Brushes.LightYellow;
						case TroubleCode.OrdinalNoncontig:
						// Noncontiguous and out-of-order ordinals share one brush from
						// Output.MTBrush.
						case TroubleCode.OrdinalOutOfOrder: return Output.MTBrush(new byte[] {0x66,0xFF,0x80,0x80});
						case TroubleCode.OrdinalInductionMissing: return Output.MTBrush(new byte[] {0x66, 0xB4, 0x80, 0x80});
					}
				}
			}
			var msover = pullf_mouseover.Get(m);
			var msm = pull_physms.Get(m);
			if (msover && msm != null && msm.Any()) return iframe is System.Windows.Controls.Panel ? Brushes.LightGreen : Brushes.Pink;
			// Roles are read from the session under the key "RoleCh".
			var roles = session.Get<RolesPresentation>(m.GetHandle(), "RoleCh");
			if (roles != null && roles.GetChosen(m).Any(xx => xx.IsDeveloper && xx.simplename.Contains("Forms")))
			{ // this is a cheat for the moment, until a broader choice can be offered the developer.
				return BaseDeveloperBrush;
			}

			return Brushes.Transparent;
		}
		public Brush NormalBrush { get { return pull_normalbrush.Get(null); } }

		/// <summary>
		/// Runs the net script only to collect the names traced on a MultiTraceHandle and discards
		/// the script's return value. It returns null when there is no usable context or no script.
		/// </summary>
		private HashSet<string> compute_physms(IMarkDirty m)
		{
			var ctx = pull_context.Get(m);
			if (ctx == null || ctx is Nothing) return null;
			var sc = pull_netscript.Get(m);
			if (string.IsNullOrEmpty(sc)) return null;
			var tr = new MultiTraceHandle(m.GetHandle());
			// sometimes other things talk to ourself from within an ExecuteScriptAsync command
			// produced by the FormDisplay object.

			ctx.ExecuteScriptAsync(new ComplexCaller() { control = iowner, Identity = "OutputBase script, " + MainFPO}, tr, sc);

			return tr.traced;
		}
		/// <summary>
		/// compute_script turns a positive Global into a generated script, for example 7 gives
		/// Return(GetV('g:7')).
		/// </summary>
		public int Global
		{
			get { return iowner.general_dependencies.GetValue<int>(null, Output.GlobalProperty); }
			set
			{
				// The comparison and the write happen together inside one MTWaits scope.
				using (new MTWaits())
				{
					if (value == Global) return;
					var d = iowner as DependencyObject;
					if (d != null) d.SetValue(Output.GlobalProperty, value);
				}
			}
		}

		/// <summary>
		/// Returns a new list on every call, holding myex or nothing at all.
		/// </summary>
		public List<Exception> Failures
		{
			get
			{
				List<Exception> answer = new List<Exception>();
				if (myex != null) answer.Add(myex);
				return answer;
			}
		}

		/// <summary>
		/// Used as the readiness callback, so it runs when the owner's dirty evaluation settles,
		/// and it then fires WhenReadyId with this element's name.
		/// </summary>
		private void FireId() // we can't do the normal machinations, because we're multithreaded.
		{
			if (WhenReadyId.GC() == 0) return;
			var id = GetMyName();
			WhenReadyId.Fire(id);
		}

		/// <summary>
		/// Takes the name from the shadowed NameProperty, then from the element's Name on its
		/// dispatcher, then from the hash code. For example, a name "Total" on a type Label gives
		/// "Total - Label - OutputBase".
		/// </summary>
		private string GetMyName()
		{
			string nam = null;
			var i = iowner; // by rule, NameProperty cannot be directly bound to data, and never will be.
			if (i != null) nam = i.general_dependencies.GetValue<string>(null, FrameworkElement.NameProperty);
			if (string.IsNullOrWhiteSpace(nam)) // FieldElements do not have names, for instance.  Maybe they should.
			{
				var fwork = iowner as FrameworkElement;
				// Dispatcher.Invoke blocks the calling thread until the UI thread has read Name.
				if (fwork != null) nam = fwork.Dispatcher.Invoke(() => fwork.Name); // because multithreading
				if (string.IsNullOrWhiteSpace(nam)) nam = iowner.GetHashCode().ToString();
			}
			nam = nam + " - " + iowner.GetType().Name + " - OutputBase";
			return nam;
		}
		
		/// To avoid needing to interrogate the Report, and discover the Report's scripting side-effects, when we are constructing
		/// the Report, we should promise to tell the Report how we are doing, by this call back:
		/// If 1 is returned, then we had no dirtiness, and will never care again.
		/// If 0 is returned, our notready is incremented, and when we are ready, aid will be sent my name.
		public uint NowReady(Action<string> aid, out uint notready)
		{
			// With no callback, nothing is registered and HowReady receives a do-nothing action.
			if (aid == null) return HowReady(null,out notready);
			// atomicity here
			WhenReadyId.Add(aid);
			return HowReady(FireId, out notready);
		}

		/// <summary>
		/// An indeterminate evaluation counts as dirty. A clean owner returns 1 with notready 0,
		/// and any other result returns 0 with notready 1.
		/// </summary>
		public uint HowReady(Action a, out uint notready)
		{
			if (a == null) a = MarkDirty.DoNothing;
			var she = new SyncEvalHandle(a);
			bool isd = iowner.IAmDirty(she);
			if (she.Indeterminate) isd = true;
			if (!isd)
			{
				notready = 0;
				return 1;
			}
			notready = 1;
			return 0;
		}

		/// The result returned should be a string.
		public void Ask(IInterrogationResult r)
		{
			// Recorded errors are checked first. After that, OnStatusChanged is registered in
			// every case, so it can also be fired later by FireId.
			string id = GetMyName();
			if (myex != null) { r.RecordErrors(id, One.Item(myex)); return; }
			WhenReadyId.Add(r.OnStatusChanged);
			var a = new Action(FireId);
			var she = new SyncEvalHandle(a);
			bool isd = iowner.IAmDirty(she);
			// An empty WhyNotReady falls back to a fixed reason string.
			if (she.Indeterminate) r.RecordNotReady(id, "IAmDirty is indeterminate.");
			else if (isd) { string wny = iowner.WhyNotReady(); if (string.IsNullOrWhiteSpace(wny)) wny = "IAmDirty is true."; r.RecordNotReady(id, wny); }
			else
			{
				var txt = iowner.CaptureText;
				r.RecordReady(id, txt);
			}
		}

		/// <summary>
		/// The property is registered on UIElement with DependencyShadow.Shadow as its change
		/// callback, which copies changes into the shadow.
		/// </summary>
		public static readonly DependencyProperty ScriptProperty = DependencyProperty.Register("Script", typeof(string), typeof(UIElement), new PropertyMetadata(null, DependencyShadow.Shadow));

		/// The value of this should be set directly by binding
        public string Script { get { return iowner.general_dependencies.GetValue<string>(null, ScriptProperty); } set { iframe.SetValue(ScriptProperty, value); } }

        /// This is the script that will actually be used.
        public string ScriptUsed
        {
            // While Global is above zero this returns the generated global script, whatever was
            // written to Script.
            get { return pull_script.Get(null); }
            set
            {
                using (new MTWaits())
                {
                    if (ScriptUsed == value) return;
                    Script = value;
                    // Development tools are told about the change only when the value actually
                    // differs.
                    CTDev.CTDevSupport.OnDevelopmentAction(iframe, "ScriptUsed", value);
                }
            }
        }
		private void CheckScript()
		{
			iowner.RaisePropertyChanged("ScriptUsed");
		}

		/// <summary>
		/// A positive Global takes priority over the Script property.
		/// </summary>
		private string compute_script(IMarkDirty m)
		{
			var manualal = iowner.general_dependencies.GetValue<int>(m, Output.GlobalProperty);
			if (manualal > 0) return "Return(GetV('g:" + manualal + "'))";
			return iowner.general_dependencies.GetValue<string>(m, ScriptProperty);
		}

		/// <summary>
		/// The local ordinal only decides whether the result is null; the value itself comes from
		/// FormId.OrdinalOf, in the form 1-2-5.
		/// </summary>
		private string compute_fullordinal(IMarkDirty m)
		{
			var fn = pull_ordinal.Get(m);
			if (string.IsNullOrEmpty(fn)) return null;
			return FormId.OrdinalOf(iframe);
		}

		/// <summary>
		/// The element's Name is used as its local ordinal.
		/// </summary>
		private string compute_ordinal(IMarkDirty m)
		{    // although both of these can be bound by hand to a broader collect, currently I want to assume they come from a single collection through the dataprovider.
			             // by rule, NameProperty cannot be directly bound to data, and never will be.
			return iowner.general_dependencies.GetValue<string>(m, FrameworkElement.NameProperty);
		}

		private void CheckOrdinal()
		{
			iowner.RaisePropertyChanged("Ordinal");
		}

		public string Ordinal
		{
			get { return pull_ordinal.Get(null); }
		}

		/// <summary>
		/// Combines the form number, page number and local ordinal; the first argument is passed as
		/// null.
		/// </summary>
		private FormPageOrd compute_mainfpo(IMarkDirty m)
		{
			var fo = iowner.general_dependencies.GetValue<int>(m, FormId.FormNumberProperty);
			var or = pull_ordinal.Get(m);
			var pg = iowner.general_dependencies.GetValue<int>(m, FormId.PageNumberProperty);
			return new FormPageOrd(null, fo, pg, or);
		}

		private void CheckMainFPO()
		{
			iowner.RaisePropertyChanged("MainFPO");
		}

		public FormPageOrd MainFPO { get { return this.pull_mainfpo.Get(null); } }

		/// <summary>
		/// A fixed false.
		/// </summary>
		public bool IsBlue { get { return false; } }
        /// <summary>
        /// Compute my opinion of what MyOpinion block that I should have.
        /// </summary>
        /// <param name="m">Pull identity Identity</param>
        /// <returns>my opinion</returns>
		private XElement compute_myopinion(IMarkDirty m)
		{
			var f = iowner.general_dependencies.GetValue<IPullPropertySource>(m, FormId.FormProperty);
			if (f == null) return null;
			var j4 = f.Pull(m, "Opinions") as XElement;
			if (j4 == null) return null;
			var pn = iowner.general_dependencies.GetValue<int>(m, FormId.PageNumberProperty);
			if (pn < 1) return null;
			var pg = j4.Elements("pg").Attributes("p").Where(pa => pa.Value == pn.ToString()).Select(pa => pa.Parent).FirstOrDefault();
			if (pg == null) return null;
			var ord = pull_fullordinal.Get(m);
			if (string.IsNullOrEmpty(ord)) return null;
			return pg.Elements("c").Attributes("ord").Where(od => od.Value == ord).Select(p => p.Parent).FirstOrDefault();
		}

		private void CheckMyOpinion()
		{
			iowner.RaisePropertyChanged("MyOpinion");
		}
		public XElement MyOpinion { get { return pull_myopinion.Get(null); } }

		/// Compute the script we actually use, probably from our database opinion
		private string compute_netscript(IMarkDirty m)
		{
			// The first script element in the opinion overrides the script from Script or Global.
			string answer = null;
			var op = pull_myopinion.Get(m);
			if (op != null && op.Elements("script").Any()) { answer = op.Elements("script").First().Value; }
			else answer = pull_script.Get(m);
			return answer;
		}

		/// <summary>
		/// Runs the concealer script on the current context and conceals only when the result,
		/// turned into a string, is exactly "yes".
		/// </summary>
		private bool compute_concealme(IMarkDirty m)
		{
			var ccs = pull_concealer.Get(m);
			if (string.IsNullOrEmpty(ccs)) return false;
			var ccc = pull_context.Get(m);
			if (ccc == null || ccc is Nothing) return false;
			var cccr = Policy.Cast.ToString(ccc.ExecuteScriptAsync(new ComplexCaller() { control = iowner, Identity = "Concealer script, " + MainFPO}, m.GetHandle(), ccs)); // nobody is listening.
			return cccr == "yes";
		}

		private void CheckConcealMe()
		{
			iowner.RaisePropertyChanged("ConcealMe");
		}

		public bool ConcealMe { get { return pull_concealme.Get(null); } }

		/// <summary>
		/// The opinion's first concealer element takes precedence over the value set through
		/// Concealer.
		/// </summary>
		private string compute_concealer(IMarkDirty m)
		{
			var myo = pull_myopinion.Get(m);
			if (myo != null && myo.Elements("concealer").Any())
			{
				return myo.Elements("concealer").First().Value;
			}
			else return pullf_concealer.Get(m);
		}

		private void CheckConcealer()
		{
			iowner.RaisePropertyChanged("Concealer");
		}

		/// <summary>
		/// The getter returns only the directly set value, not the concealer taken from the
		/// opinion; the setter skips equal values and reports actual changes to development tools.
		/// </summary>
		public string Concealer { get { return pullf_concealer.Get(null); } set { if (string.Equals(pullf_concealer.Look, value)) return; pullf_concealer.Set(value); CTDev.CTDevSupport.OnDevelopmentAction(iframe,"Concealer", value); } }

		/// My formal data context is the real one; it is not usually the one I use against that context.
		/// Just in case our datacontext is a general purpose object -- not a CTData object -- handle
		/// that quietly too.
		CTDataProviderBase BaseContext { get { return iowner.general_dependencies.GetValue<CTDataProviderBase>(null, FrameworkElement.DataContextProperty); } }
		/// <summary>
		/// This is the displaced context, which can be a MissingContext or a NoData wrapper.
		/// </summary>
		public CTDataProviderBase Context { get { return pull_context.Get(null); } }
		private void CheckContext()
		{
			iowner.RaisePropertyChanged("Context");
		}

		/// <summary>
		/// With no data context this returns a MissingContext. A displacement path has its trailing
		/// slashes trimmed, for example "items/" becomes "items", is evaluated on the base context
		/// and converted to a list, and the first entry is used. A null list or an empty one gives
		/// a NoData wrapper around the original context.
		/// </summary>
		private CTDataProviderBase compute_context(IMarkDirty m)
		{
			var basecontext = iowner.general_dependencies.GetValue<CTDataProviderBase>(m, FrameworkElement.DataContextProperty);
			if (basecontext == null) { return new MissingContext(); }
			var displacer = basecontext;
			string disp = iowner.general_dependencies.GetValue<string>(m, Input.DisplacementProperty);
			if (!string.IsNullOrEmpty(disp))
			{
				disp = disp.TrimEnd('/');
				var h = m.GetHandle();
				var rr = basecontext.ConvertToList(basecontext.GetValueOf(h, disp));
				if (rr == null) basecontext = null;
				else basecontext = rr.FirstOrDefault();
			}
			return basecontext ?? new NoData(displacer);
		}

		/// <summary>
		/// A null context or an empty script gives null, and a Nothing context gives
		/// Output.questionable_context. An indeterminate handle keeps the previous result, and any
		/// exception is stored in myex with null returned.
		/// </summary>
		private string compute_scriptresult(IMarkDirty m)
		{
			string answer = null;
			CTDataProviderBase ctx = pull_context.Get(m);
			if (ctx == null) return answer;
			if (ctx is Nothing) return Output.questionable_context;
			var ns = pull_netscript.Get(m);
			if (string.IsNullOrEmpty(ns)) return answer;
			var mi = m.GetHandle();
			try
			{
				var ee = ctx.ExecuteScriptAsync(new ComplexCaller() { control = iowner, Identity = "OutputBase script, " + MainFPO}, mi, ns);
				if (mi != null && mi.Indeterminate) return pull_scriptresult.Current;
				if (ee == null) return null;
				return ee.ToString();
			}
			catch (Exception ex)
			{
				myex = ex;
				return null;
			}
		}

		/// <summary>
		/// The DataOnly rule matches the removal test in iframe_Initialized.
		/// </summary>
		private string compute_capturetext(IMarkDirty m)
		{
			if (iowner.general_dependencies.GetValue<bool>(m, FormId.DataOnlyProperty))
			{
				if (!iowner.general_dependencies.GetValue<bool?>(m, FormId.SubOrdinalProperty).GetValueOrDefault() && string.IsNullOrEmpty(iowner.general_dependencies.GetValue<string>(m, FormId.NestedUnderProperty))) { return null; }
			}
			return pull_scriptresult.Get(m);
		}

		private void CheckCaptureText()
		{
			iowner.RaisePropertyChanged("CaptureText");
		}

		/// Caution: This should not force evaluation, or we can't use it in MarkSecurity, which we must do to honor the discovery
		/// of IsDeveloper -- at least, not without evaluation constraints.  It needs to stay a simple PullProperty so it can be safely
		/// overridden.
		public string CaptureText
		{
			// Reads with ForceWait.Handle instead of a null handle.
			get { return pull_capturetext.Get(ForceWait.Handle); }
		}

		private Output.ShowMode compute_showoff(IMarkDirty m)
		{
			return iowner.general_dependencies.GetValue<Output.ShowMode>(m, Output.ShowOffProperty);
		}

		/// <summary>
		/// Global, Compliance, Ordinal, TabOrder and SettingTabs count as developer display, which
		/// switches the font to TinyDancer size and Light weight. Live, Normal and any mode not
		/// listed do not.
		/// </summary>
		private bool compute_devdisplay(IMarkDirty m)
		{
			var so = pull_showoff.Get(m);
			switch (so)
			{
				case Output.ShowMode.Live: return false;
				case Output.ShowMode.Normal: return false;
				case Output.ShowMode.Global: return true;
				case Output.ShowMode.Compliance: return true;
				case Output.ShowMode.Ordinal: return true;
				case Output.ShowMode.TabOrder: return true;
				case Output.ShowMode.SettingTabs: return true;
			}
			return false;
		}

		/// <summary>
		/// Live, Normal and any mode not listed show the capture text. Developer modes show the
		/// data name, Global, the ordinal or the tab index, and a tab index of 0 gives null.
		/// </summary>
		public string compute_finaltext(IMarkDirty m)
		{
			var mo = pull_showoff.Get(m);
			switch (mo)
			{
				case Output.ShowMode.Live: return pull_capturetext.Get(m);
				case Output.ShowMode.Normal: return pull_capturetext.Get(m);
				case Output.ShowMode.Compliance: return iowner.general_dependencies.GetValue<string>(m, Compliance.DataNameProperty);
				case Output.ShowMode.Global: return iowner.general_dependencies.GetValue<int>(m, Output.GlobalProperty).ToString();
				case Output.ShowMode.Ordinal: return FormId.OrdinalOf(iframe);
				case Output.ShowMode.TabOrder:
				case Output.ShowMode.SettingTabs:
					int ti = iowner.AcquireTabIndex(m); // caution, AcquireTabIndex can force evaluation, should make a noEval version for anybody to use.
					if (ti == 0) return null;
					return ti.ToString();
			}
			return pull_capturetext.Get(m);
		}

		/// <summary>
		/// Each pull gets a generator, a main-thread notifier and an owner. The font pulls are
		/// owned by this object because they are announced through _Raise, and DoNothing means no
		/// property change is announced.
		/// </summary>
		private void Pulls()
		{
			this.pullf_affected.MainThreadNotify = CheckAffected;
			this.pullf_affected.owner = iowner;
			this.pullf_basesize.MainThreadNotify = MarkDirty.DoNothing;
			this.pullf_basesize.owner = this;
			this.pullf_baseweight.MainThreadNotify = MarkDirty.DoNothing;
			this.pullf_baseweight.owner = this;
			this.pullf_concealer.MainThreadNotify = CheckConcealer;
			this.pullf_concealer.owner = iowner;
			this.pullf_mouseover.owner = iowner;
			this.pullf_mouseover.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_capturetext.generate = compute_capturetext;
			this.pull_capturetext.MainThreadNotify = CheckCaptureText;
			this.pull_capturetext.owner = iowner;
			this.pull_concealer.generate = compute_concealer;
			this.pull_concealer.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_concealer.owner = iowner;
			this.pull_concealme.generate = compute_concealme;
			this.pull_concealme.MainThreadNotify = CheckConcealMe;
			this.pull_concealme.owner = iowner;
			this.pull_context.generate = compute_context;
			this.pull_context.MainThreadNotify = CheckContext;
			this.pull_context.owner = iowner;
			this.pull_devdisplay.generate = compute_devdisplay;
			this.pull_devdisplay.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_devdisplay.owner = iowner;
			this.pull_effectivefontsize.generate = compute_effectivefontsize;
			this.pull_effectivefontsize.MainThreadNotify = CheckEffectiveFontSize;
			this.pull_effectivefontsize.owner = this;
			this.pull_effectivefontweight.generate = compute_effectivefontweight;
			this.pull_effectivefontweight.MainThreadNotify = CheckEffectiveFontWeight;
			this.pull_effectivefontweight.owner = this;
			this.pull_finaltext.generate = compute_finaltext;
			this.pull_finaltext.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_finaltext.owner = iowner;
			this.pull_fullordinal.generate = compute_fullordinal;
			this.pull_fullordinal.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_fullordinal.owner = iowner;
			this.pull_ordinal.generate = compute_ordinal;
			this.pull_ordinal.MainThreadNotify = CheckOrdinal;
			this.pull_ordinal.owner = iowner;
			this.pull_mainfpo.generate = compute_mainfpo;
			this.pull_mainfpo.MainThreadNotify = CheckMainFPO;
			this.pull_mainfpo.owner = iowner;
			this.pull_myopinion.generate = compute_myopinion;
			this.pull_myopinion.MainThreadNotify = CheckMyOpinion;
			this.pull_myopinion.owner = iowner;
			this.pull_netscript.generate = compute_netscript;
			this.pull_netscript.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_netscript.owner = iowner;
			this.pull_normalbrush.generate = compute_normalbrush;
			// The brush notifier is wrapped in FastNotify instead of calling CheckNormalBrush
			// directly.
			this.pull_normalbrush.MainThreadNotify = new FastNotify(CheckNormalBrush).DoFast; // notice that would change shading
			this.pull_normalbrush.owner = iowner;
			this.pull_physms.generate = compute_physms;
			this.pull_physms.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_physms.owner = iowner;
			this.pull_script.generate = compute_script;
			this.pull_script.MainThreadNotify = CheckScript;
			this.pull_script.owner = iowner;
			this.pull_scriptresult.generate = compute_scriptresult;
			this.pull_scriptresult.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_scriptresult.owner = iowner;
			this.pull_showoff.generate = compute_showoff;
			this.pull_showoff.MainThreadNotify = MarkDirty.DoNothing;
			this.pull_showoff.owner = iowner;
		}

		/// <summary>
		/// Lets other layers read results by name with their own handle; any name not listed gives
		/// null, and Global comes back as a boxed int.
		/// </summary>
		public object Pull(IMarkDirty m, string nam) // for the benefit of other layers to find my results
		{
			switch (nam)
			{
				case "Concealer": return pullf_concealer.Get(m);
				case "ConcealMe": return pull_concealme.Get(m);
				case "Context": return pull_context.Get(m);
				case "Global": return iowner.general_dependencies.GetValue<int>(m, Output.GlobalProperty);
				case "MainFPO": return pull_mainfpo.Get(m);
				case "NetScript": return pull_netscript.Get(m);
				case "Ordinal": return pull_ordinal.Get(m);
				case "ScriptUsed": return pull_script.Get(m);
			}
			return null;
		}
    }
}
