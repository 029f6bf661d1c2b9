/*
 * A FrameworkElement that wraps an embedded _ProfileSource; most of its public properties and its
 * ProfileDetermined event forward straight to it. It also exposes IssuesCleared through a
 * PullProperty, and compute_issuescleared reads FormNumber and DataContext from the
 * DependencyShadow gdep. OnPropertyChanged feeds gdep every dependency property change. Acting as
 * its own IMarkDirty, SetDirty copies the current data context's Session into the embedded object,
 * or clears it when there is no context. PropertyChanged subscriptions and raises go through
 * PropertyChanges.EventManager rather than a delegate field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using CT;

namespace BriveRex
{
    public class ProfileSource : FrameworkElement, INotifyPropertyChanged, IDependencyShadow, IRaisePropertyChanged, IMarkDirty
    {
        /// <summary>
        /// Shadow store of this element's dependency values, read through GetValue with an
        /// IMarkDirty and exposed as general_dependencies.
        /// </summary>
        private DependencyShadow gdep;
        private _ProfileSource embed;
        public PullProperty<bool> pull_issuescleared;

        public string Target { get; set; }

        public void RaisePropertyChanged(string s)
        {
            _Raise(s);
        }

        /// <summary>
        /// Code that finds this element as an IDependencyShadow reads its DataContext and other
        /// values from here instead of from the element.
        /// </summary>
        public DependencyShadow general_dependencies
        {
            get { return gdep; }
        }

        private void mirrorme(object obj, PropertyChangedEventArgs e)
        {
            PropertyChanges.EventManager.Fire(this, e);
        }

        /// <summary>
        /// Returns false only when all of these are present: a positive form number, a data
        /// context, an IssuesManager association that is a TroubleCodeProvider, and an Interrogate
        /// result of Fatal or Error. Any missing piece counts as cleared.
        /// </summary>
        private bool compute_issuescleared(IMarkDirty m)
        {
            int formnum = gdep.GetValue<int>(m, FormId.FormNumberProperty);
            if (formnum <= 0)
                return true;
            var ctx = gdep.GetValue<CTDataProviderBase>(m, FrameworkElement.DataContextProperty);
            if (ctx == null)
                return true;
            // The null-conditional makes a context without a container count as cleared.
            var issues = ctx.MyContainer?.GetAssoc(MarkDirty.GetHandle(m), "IssuesManager") as TroubleCodeProvider;
            if (issues == null)
                return true;
            var code = issues.Interrogate(m, ctx, formnum);
            if (code == TroubleCode.Fatal || code == TroubleCode.Error)
                return false;
            return true;
        }

        private void CheckIssuesCleared()
        {
            // Raising the notification prompts bindings to read IssuesCleared again.
            _Raise("IssuesCleared");
        }

        public bool IssuesCleared
        {
            // Passes a null IMarkDirty when pulling the value.
            get { return pull_issuescleared.Get(null); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Every dependency property change, DataContext included, is handed to gdep through
            // RegisteredDepChange.
            DependencyShadowExtension.RegisteredDepChange(gdep, e);
        }

        public string ProposedLabel
        {
            get { return embed.ProposedLabel; }
            set { embed.ProposedLabel = value; }
        }

        public bool AutoSelectSingle
        {
            get { return embed.AutoSelectSingle; }
            set { embed.AutoSelectSingle = value; }
        }

        public object FocusSettings
        {
            get { return GetValue(FocusSettingsProperty); }
            set { SetValue(FocusSettingsProperty, value); }
        }

        public string WriteZipTo
        {
            get { return embed.WriteZipTo; }
            set { embed.WriteZipTo = value; }
        }

        public bool IsProfileDetermined
        {
            get { return embed.IsProfileDetermined; }
        }

        /// <summary>
        /// Handlers are attached to the embedded source, which is the object that raises
        /// ProfileDetermined.
        /// </summary>
        public event EventHandler ProfileDetermined
        {
            add { embed.ProfileDetermined += value; }
            remove { embed.ProfileDetermined -= value; }
        }

        public bool AddNullEntries
        {
            get { return embed.AddNullEntries; }
            set { embed.AddNullEntries = value; }
        }

        public bool WriteToContext
        {
            get { return embed.WriteToContext; }
            set { embed.WriteToContext = value; }
        }

        public void WriteTo(CTDataProviderBase b)
        {
            embed.WriteTo(b);
        }

        /// <summary>
        /// Each list, Stream and selected-value group (Verbs, VerbStream, Verb and likewise for the
        /// other lists) comes from the embedded source; only the selected value is settable here.
        /// </summary>
        public IList<string> Verbs
        {
            get { return embed.Verbs; }
        }

        public string VerbStream
        {
            get { return embed.VerbStream; }
        }

        public string Verb
        {
            get { return embed.Verb; }
            set { embed.Verb = value; }
        }

        public IList<string> SubjectMods
        {
            get { return embed.SubjectMods; }
        }

        public string SubjectModStream
        {
            get { return embed.SubjectModStream; }
        }

        public string SubjectMod
        {
            get { return embed.SubjectMod; }
            set { embed.SubjectMod = value; }
        }

        public IList<string> Objects
        {
            get { return embed.Objects; }
        }

        public string ObjectStream
        {
            get { return embed.ObjectStream; }
        }

        public string Object
        {
            get { return embed.Object; }
            set { embed.Object = value; }
        }

        public IList<string> Adverbs
        {
            get { return embed.Adverbs; }
        }

        public string AdverbStream
        {
            get { return embed.AdverbStream; }
        }

        public string Adverb
        {
            get { return embed.Adverb; }
            set { embed.Adverb = value; }
        }

        public IList<string> ObjectMods
        {
            get { return embed.ObjectMods; }
        }

        public string ObjectModStream
        {
            get { return embed.ObjectModStream; }
        }

        public string ObjectMod
        {
            get { return embed.ObjectMod; }
            set { embed.ObjectMod = value; }
        }

        public IList<string> FS6s
        {
            get { return embed.FS6s; }
        }

        public string FS6Stream
        {
            get { return embed.FS6Stream; }
        }

        public string FS6
        {
            get { return embed.FS6; }
            set { embed.FS6 = value; }
        }

        /// <summary>
        /// Unlike the other lists, states are TwoPartState items; whether one can be chosen is
        /// reported by StateSelectable.
        /// </summary>
        public IList<TwoPartState> States
        {
            get { return embed.States; }
        }

        public string StateStream
        {
            get { return embed.StateStream; }
        }

        public string State
        {
            get { return embed.State; }
            set { embed.State = value; }
        }

        public bool StateSelectable
        {
            get { return embed.StateSelectable; }
        }

        public string ZIP
        {
            get { return embed.ZIP; }
            set { embed.ZIP = value; }
        }

        public HashSet<int> Zips
        {
            get { return embed.Zips; }
        }

        public string City
        {
            get { return embed.City; }
            set { embed.City = value; }
        }

        public string County
        {
            get { return embed.County; }
            set { embed.County = value; }
        }

        /// <summary>
        /// Listeners are kept by PropertyChanges.EventManager, which _Raise and
        /// RaisePropertyChanged fire through.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        public void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        public bool Async
        {
            // A fixed value: this object reports no asynchronous work, and MTReady likewise is
            // always null.
            get { return false; }
        }

        public bool Indeterminate { get; set; }

        public Action MTReady
        {
            get { return null; }
        }

        /// <summary>
        /// Identical to SetDirty; nothing separate is cleared.
        /// </summary>
        public void SetDirtyAndClear()
        {
            SetDirty();
        }

        public void Validate()
        {
        }

        /// <summary>
        /// Reads DataContext through gdep with this element as the IMarkDirty. The context's
        /// Session goes to the embedded source, or null when there is no context.
        /// </summary>
        public void SetDirty()
        {
            var ctx = gdep.GetValue<CTDataProviderBase>(this, FrameworkElement.DataContextProperty);
            if (ctx == null)
                embed.Session = null;
            else
                embed.Session = ctx.Session;
        }

        public static RoutedCommand CreateFolder = new RoutedCommand("CreateFolder", typeof(ProfileSource));
        public static RoutedCommand ReFocus = new RoutedCommand("ReFocus", typeof(ProfileSource));

        /// <summary>
        /// Backs FocusSettings, with a default of null and no change callback.
        /// </summary>
        public static readonly System.Windows.DependencyProperty FocusSettingsProperty =
          System.Windows.DependencyProperty.Register("FocusSettings", typeof(object), typeof(ProfileSource), new System.Windows.PropertyMetadata(null));

    }
}
