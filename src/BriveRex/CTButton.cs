/*
 * A WPF button whose content, enabled state and visibility follow the result of an output script
 * run against its data context, and whose click runs a separate input script. The constructor
 * registers the properties the script depends on with a DependencyShadow. Through Pulls it links
 * each pull property to its compute method: compute_scriptobject runs the script, and the enabled,
 * visibility and text pulls derive their values from its result. On the first Loaded event,
 * Checkbinding binds IsEnabled, Visibility and, when Content is empty, Content to those derived
 * properties. The readiness members compare each derived value with the live property to report
 * whether results have reached the screen, and pass on any script exception.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CT;
using CTData;
using CTDev;
using static CT.PropertyChanges;
using System.ComponentModel;

namespace BriveRex
{
    public class CTButton : Button, INotifyPropertyChanged, ICTDesignable, IRaisePropertyChanged, IDependencyShadow, IInterrogateReady
    {
        /// <summary>
        /// Holds the registered dependency properties; the compute methods read them through it
        /// with their IMarkDirty, and other callers pass null.
        /// </summary>
        DependencyShadow gdep;
        /// <summary>
        /// Exception produced by the last compute_scriptobject run, or null; it is reset on every
        /// early exit there and reported by Failures and Ask.
        /// </summary>
        Exception myex;
        #region Normal Properties
        [DevProperty(ReadOnly=true)]
        public string Displacement { get { return Input.GetDisplacement(this); } }

        [DevProperty(MultiLine = true)]
        public string InputScript { get { return Input.GetInputScript(this); } set { Input.SetInputScript(this, value); } }

        [DevProperty(MultiLine = true)]
        public string ScriptUsed
        {
            get { return Script; }
            // The equality check comes first, so assigning the current script neither writes it
            // again nor reports a development action.
            set
            {
                using (new MTWaits())
                {
                    if (Script == value) return;
                    Script = value;
                    CTDevSupport.OnDevelopmentAction(this, "ScriptUsed", value);
                }
            }
        }

        /// <summary>
        /// Reads through gdep with a null marker but writes straight to the dependency property, so
        /// registered dependents see the change.
        /// </summary>
        public string Script { get { return general_dependencies.GetValue<string>(null, OutputBase.ScriptProperty); }
            set { this.SetValue(OutputBase.ScriptProperty, value); } }
        #endregion

        #region PullProperties and PullFields
        /// <summary>
        /// Attaches each compute method as a generate delegate and each Check method as its
        /// main-thread notify, which raises PropertyChanged for the matching public property;
        /// pull_scriptobject has no notify, and its changes surface only through the three pulls
        /// that read it.
        /// </summary>
        void Pulls()
        {
            pull_concealbyscript.generate = compute_concealbyscript;
            pull_concealbyscript.MainThreadNotify = CheckConcealByScript;

            pull_enabledbyscript.generate = compute_enabledbyscript;
            pull_enabledbyscript.MainThreadNotify = CheckEnabledByScript;

            pull_scriptobject.generate = compute_scriptobject;

            pull_textresult.generate = compute_textresult;
            pull_textresult.MainThreadNotify = CheckTextResult;
        }
        /// <summary>
        /// Set to true only when Checkbinding binds Content to TextResult; while false, OutputDirty
        /// skips the content comparison.
        /// </summary>
        PullField<bool> pullf_dynamout = new PullField<bool>();
        PullProperty<object> pull_scriptobject = new PullProperty<object>();
        /// <summary>
        /// The initial values true and Visible equal what the compute methods return when there is
        /// no script result.
        /// </summary>
        PullProperty<bool> pull_enabledbyscript = new PullProperty<bool>(true);
        PullProperty<Visibility> pull_concealbyscript = new PullProperty<Visibility>(Visibility.Visible);
        PullProperty<string> pull_textresult = new PullProperty<string>();
        #endregion

        #region Constructor
        /// <summary>
        /// Holds handlers added through NowReady; FireId fires them with this control's name.
        /// </summary>
        OneShotEvent<string> whenreadyid = new OneShotEvent<string>();
        
        public CTButton()
        {
            gdep = new DependencyShadow(this);
            gdep.Register(Control.NameProperty);
            gdep.Register(OutputBase.ScriptProperty);
            gdep.Register(FrameworkElement.DataContextProperty);
            gdep.Register(Input.DisplacementProperty);
            gdep.Register(ContentControl.ContentProperty);
            gdep.Register(IsEnabledProperty);
            gdep.Register(VisibilityProperty);

            // Forwards data context changes to the shadow, which has DataContextProperty
            // registered above.
            this.DataContextChanged += gdep.DepChange2;

            Pulls();

            MinHeight = MinWidth = 10;
            Click += CTButton_Click;
            ContextMenuSetup.InitContextMenu(this);

            CTDevSupport.PrepareDevelopment(this);
            CTDevSupport.PrepareMouseDevelopment(this);

            // Bindings are deferred to the first Loaded event so that content set in markup is
            // already in place when Checkbinding inspects it.
            Loaded += Checkbinding;
        }
        void Checkbinding(object obj, RoutedEventArgs e)
        {
            // Unsubscribing first means the bindings are set up only once, even if the button is
            // loaded again.
            Loaded -= Checkbinding;

            // One-way bindings with this button as source, so the script-derived values drive
            // IsEnabled and Visibility.
            this.SetBinding(IsEnabledProperty, new Binding("EnabledByScript") { Source= this, Mode=BindingMode.OneWay });
            this.SetBinding(VisibilityProperty, new Binding("ConcealByScript"){ Source=this, Mode=BindingMode.OneWay});
            
            //if it already has content (or isnt completely empty in the case of a string), then don't do the binding for output.
            if (Content != null)
            {
                string CS = Content as string;
                if (CS==null || CS.Trim().Length>0)
                    return;
            }
            // Reaching here means Content is null or a blank string: content "OK" or an image
            // returns above, while "  " carries on. Content that is already bound keeps its
            // existing binding.
            if (GetBindingExpression(ContentProperty) != null) return;
            SetBinding(ContentProperty, new Binding("TextResult") { Source = this, Mode = BindingMode.OneWay });
            // Marks the content as script-driven so readiness checks compare TextResult with the
            // displayed Content.
            pullf_dynamout.Set(true);
        }
        #endregion

        #region Computations of Script results

        /// <summary>
        /// Without a CTDataProviderBase data context the result is reported indeterminate through
        /// m.Indet. An empty script, or a displacement that resolves to no element, yields null.
        /// Otherwise the result of ExecuteScriptAsync is returned.
        /// </summary>
        object compute_scriptobject(IMarkDirty m)
        {
            CTDataProviderBase dc = gdep.GetValue<CTDataProviderBase>(m,DataContextProperty) as CTDataProviderBase;
            if (dc == null) 
            {
                myex = null;
                return m.Indet<object>(null);
            }
            string script = gdep.GetValue<string>(m, OutputBase.ScriptProperty);
            if (string.IsNullOrEmpty(script))
            {
                myex = null;
                return null;
            }
            string disp = gdep.GetValue<string>(m, Input.DisplacementProperty);
            if (!string.IsNullOrEmpty(disp))
            {
                // Trailing slashes are trimmed, e.g. "orders/" becomes "orders"; the value at that
                // path is converted to a list and its first element becomes the provider the
                // script runs on.
                disp = disp.TrimEnd(new char[]{'/'});
                dc=dc.ConvertToList(dc.GetValueOf(m.GetHandle(),disp))?.FirstOrDefault();
                if (dc == null)
                {
                    myex = null;
                    return null;
                }
            }
            object res = null;
            try
            {
                // The caller identity carries the control's Name, read through the shadow with no
                // dirty marker.
                res = dc.ExecuteScriptAsync(new ComplexCaller { control = this, Identity = "CTButton Output script, " + gdep.GetValue<string>(null, NameProperty) }, m.GetHandle(), script);
            }
            catch (Exception e)
            { res = e; }
            // A thrown exception becomes the result instead of propagating; myex takes it, or null
            // on success.
            myex = res as Exception;
            return res;
        }
        /// <summary>
        /// Only a DisableClass result disables the button; null, any other value or an exception
        /// result leaves it enabled.
        /// </summary>
        bool compute_enabledbyscript(IMarkDirty m)
        {
            object obj = pull_scriptobject.Get(m);
            if (obj == null) return true;
            else if (obj is DisableClass) return false;
            else return true;
        }
        void CheckEnabledByScript()
        {
            _Raise("EnabledByScript");
        }
        public bool EnabledByScript { get { return pull_enabledbyscript.Get(); } }
        /// <summary>
        /// Only a ConcealClass result collapses the button; every other outcome keeps it visible.
        /// </summary>
        Visibility compute_concealbyscript(IMarkDirty m)
        {
            object obj = pull_scriptobject.Get(m);
            if (obj == null) return Visibility.Visible;
            else if (obj is ConcealClass) return Visibility.Collapsed;
            else return Visibility.Visible;
        }
        void CheckConcealByScript()
        {
            _Raise("ConcealByScript");
        }
        public Visibility ConcealByScript { get { return pull_concealbyscript.Get(); } }

        
        /// <summary>
        /// Null when there is no script result, otherwise the result's ToString, so an exception
        /// result shows its text as the button content.
        /// </summary>
        string compute_textresult(IMarkDirty m)
        {
            object obj = pull_scriptobject.Get(m);
            if (obj == null) return null;
            return obj.ToString();
        }
        void CheckTextResult()
        {
            _Raise("TextResult");
        }
        public string TextResult { get { return pull_textresult.Get(); } }

        #endregion

        #region CTButton_Click
        /// <summary>
        /// Runs InputScript synchronously with ExecuteScript, resolving the displacement the same
        /// way as compute_scriptobject but reading DataContext and Displacement directly. It
        /// returns silently when the script is empty, the data context is not a CTDataProviderBase,
        /// or the path resolves to nothing.
        /// </summary>
        void CTButton_Click(object sender, RoutedEventArgs e)
        {
            string script = InputScript;
            if (string.IsNullOrEmpty(script)) return;
            CTDataProviderBase dc = DataContext as CTDataProviderBase;
            if (dc == null) return;
            string disp = Displacement;
            if (!string.IsNullOrEmpty(disp))
            {
                disp = disp.TrimEnd(new char[]{'/'});
                dc = dc.ConvertToList(dc.GetValueOf(disp))?.FirstOrDefault();
                if (dc == null) return;
            }

            using (new MTWaits())
            {
                dc.ExecuteScript(new ComplexCaller { control = this, Identity = "CTButton InputScript for " + Name }, script);
            }
        }
        #endregion

        #region IDesignable Members

        /// <summary>
        /// Always reads 0, and assignments are ignored.
        /// </summary>
        public int Global { get { return 0; } set { } }

        public void RaisePropertyChanged(string propertyname)
        {
            _Raise(propertyname);
        }

        public DependencyShadow general_dependencies { get { return gdep; } }

        #endregion

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Listeners are kept by CT.PropertyChanges.EventManager keyed on this button rather than
        /// in a delegate field, and _Raise fires through the same manager.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { CT.PropertyChanges.EventManager.AddListener(this, value); }
            remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
        }
        void _Raise(string s)
        {
            CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }
        #endregion

        #region IInterrogateReady Members

        /// <summary>
        /// Returns true with a reason in why when any derived value is indeterminate or differs
        /// from the live property. Checks run in the order enabled state, visibility, then content.
        /// When clean it returns false with ifclean set to the displayed text, or to an empty
        /// string if Content is not script-driven. A null action becomes MarkDirty.DoNothing before
        /// it is wrapped in the SyncEvalHandle.
        /// </summary>
        protected bool OutputDirty(Action a, out string why, out string ifclean)
        {
            if (a == null) a = MarkDirty.DoNothing;
            SyncEvalHandle help = new SyncEvalHandle(a);
            ifclean = why = null;
            bool pen = pull_enabledbyscript.Get(help);
            if (help.Indeterminate) 
            {
                why = "EnabledByScript is indeterminate.";
                return true;
            }
            bool pei = gdep.GetValue<bool>(help, IsEnabledProperty);
            if (help.Indeterminate) 
            {
                why = "IsEnabled property lookup is indeterminate.";
                return true; 
            }
            if (pei != pen) 
            {
                why = "IsEnabled property hasn't propagated.";
                return true; 
            }
            Visibility cbs = pull_concealbyscript.Get(help);
            if (help.Indeterminate)
            {
                why = "ConcealBy script is indeterminate.";
                return true;
            }
            Visibility vis = gdep.GetValue<Visibility>(help, VisibilityProperty);
            if (help.Indeterminate) 
            {
                why = "Visibility property lookup is indeterminate."; 
                return true; 
            }
            if (vis != cbs) 
            {
                why = "Visibility property hasn't propagated.";
                return true; 
            }
            if (!pullf_dynamout.Get(help))
            {
                ifclean = string.Empty;
                return false;
            }
            // Null TextResult and null Content both become an empty string, so a button with no
            // script result counts as clean ("" equals "").
            string ass_cont = pull_textresult.Get(help) ?? string.Empty;
            if (help.Indeterminate)
            {
                why = "TextResult property is indeterminate.";
                return true;
            }
            object displayingcontent = gdep.GetValue<object>(help, ContentProperty) ?? string.Empty;
            if (help.Indeterminate)
            {
                why = "Content property is indeterminate.";
                return true;
            }
            // The displayed content is compared through its ToString, matching how
            // compute_textresult produced the text.
            if (ass_cont == displayingcontent.ToString())
            {
                ifclean = ass_cont;
                return false; 
            }
            why = "TextResult property hasn't propagated through its binding.";
            return true;
        }
        /// <summary>
        /// Turns OutputDirty into counts: clean returns 1 with notready 0, dirty returns 0 with
        /// notready 1.
        /// </summary>
        public uint HowReady(Action onstatuschanged, out uint notready)
        {
            string nada, junk;
            bool dirty = OutputDirty(onstatuschanged, out nada, out junk);
            if (!dirty)
            {
                notready = 0;
                return 1;
            }
            notready = 1;
            return 0;
        }
        /// <summary>
        /// Builds a new list on each read, holding myex when it is set and empty otherwise.
        /// </summary>
        public List<Exception> Failures
        {
            get
            {
                List<Exception> res = new List<Exception>();
                if (myex != null) res.Add(myex);
                return res;
            }
        }
        event Action<string> WhenReadyId { add { whenreadyid.Add(value); } remove { whenreadyid.Remove(value); } }
        /// <summary>
        /// Produces e.g. "Save - CTButton" for Name "Save"; a blank name is replaced by the hash
        /// code before the suffix is added.
        /// </summary>
        string GetMyName()
        {
            string res = gdep.GetValue<string>(null, NameProperty);
            if (string.IsNullOrWhiteSpace(res)) res = GetHashCode().ToString();
            res += " - CTButton";
            return res;
        }
        void FireId()
        {
            // No name is built or fired when whenreadyid.GC() returns 0.
            if (whenreadyid.GC() == 0) return;
            string myname = GetMyName();
            whenreadyid.Fire(myname);
        }
        /// <summary>
        /// With a null callback it only checks readiness. Otherwise the callback is added to
        /// WhenReadyId and FireId is handed to the check, so later status changes report this
        /// control's name.
        /// </summary>
        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        {
            if (onstatuschanged == null) return HowReady(null, out notready);
            WhenReadyId += onstatuschanged;
            return HowReady(FireId, out notready);
        }

        public void Ask(IInterrogationResult r)
        {
            //go with my name
            string myname = GetMyName();
            // A script exception takes precedence over the readiness check.
            if (myex != null) 
            {
                r.RecordErrors(myname, One.Item(myex));
            }
            else
            {
                // A clean result is recorded with the displayed text, and a dirty one with the
                // reason from OutputDirty.
                string nada, ass;
                bool dirty = OutputDirty(FireId, out nada, out ass);
                if (!dirty) r.RecordReady(myname, ass);
                else r.RecordNotReady(myname, nada);
            }
        }
        #endregion

        /// <summary>
        /// Explicit implementation that exposes the WPF DataContext through ICTDesignable.
        /// </summary>
        object ICTDesignable.DataContext { get { return DataContext; } }
    }
}
