/*
 * Provides three editor classes that each forward an Output to a public static delegate. Other
 * code can replace the delegate; until it does, the default only shows a message. Input is a
 * holder for attached properties that flow down the element tree. Several of those properties
 * report their changes to DependencyShadow.Shadow and are read back through GetShadowValue.
 * InputMap holds a replacement string.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CT;
using System.Windows.Controls;

namespace BriveRex
{
    /// <summary>
    /// Passes null as the first base argument, where the other two editors pass a string. Edits run
    /// through DoEdit.
    /// </summary>
    public class _ItemStreamEditor : CTDev.SimpleEditor
    {
        public _ItemStreamEditor() : base(null, new Action<object>(DoEdit)) { }

        /// <summary>
        /// Null and any non-Output object are ignored. The static field is read at call time, so a
        /// delegate assigned later is the one that runs.
        /// </summary>
        static void DoEdit(object obj)
        {
            if (obj == null || !(obj is Output)) return;
            StartItemStreamEdit(obj as Output);
        }

        /// <summary>
        /// This one field is shared by every instance. Assigning it changes the behaviour of all
        /// item stream editors at once.
        /// </summary>
        public static Action<Output> StartItemStreamEdit = delegate(Output ou) { Message.Show("An item stream editor has not been defined"); };
    }

    public class GlobalEditor : CTDev.SimpleEditor
    {
        public GlobalEditor() : base("Find", new Action<object>(StartSearch)) { }

        /// <summary>
        /// Same filtering as DoEdit: only an Output reaches StartGlobalSearch.
        /// </summary>
        static void StartSearch(object obj)
        {
            if (obj == null || !(obj is Output)) return;
            StartGlobalSearch(obj as Output);
        }

        /// <summary>
        /// Until another delegate is assigned, every search request shows this message.
        /// </summary>
        public static Action<Output> StartGlobalSearch = delegate(Output ou) { Message.Show("A global search tool has not been defined"); };
    }

    public class FormatsEditor : CTDev.SimpleEditor
    {
        public FormatsEditor() : base("Help", new Action<object>(ShowHelp)) { }

        /// <summary>
        /// Only an Output reaches DoFormatHelp. Anything else, including null, does nothing.
        /// </summary>
        static void ShowHelp(object obj)
        {
            if (obj == null || !(obj is Output)) return;
            DoFormatHelp(obj as Output);
        }

        public static Action<Output> DoFormatHelp = delegate(Output ou) { Message.Show("Help with formatter editing has not been defined"); };
    }

    /// <summary>
    /// No instance members are defined here. The class exists so XAML can name its attached
    /// properties and their static Get/Set accessors.
    /// </summary>
    public class Input : FrameworkElement
    {
        /// <summary>
        /// Index does not inherit and cannot be data bound. GetIndex has no null check, unlike most
        /// of the accessors below, so a null element reaches GetValue.
        /// </summary>
        public static readonly DependencyProperty IndexProperty = DependencyProperty.RegisterAttached("Index", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.NotDataBindable));
        public static string GetIndex(UIElement e) { return e.GetValue(IndexProperty) as string; }
        public static void SetIndex(UIElement e, string v) { e.SetValue(IndexProperty, v); }

        /// <summary>
        /// Key inherits, so an element with no value of its own takes its nearest ancestor's value.
        /// A null element gives null on read and is ignored on write.
        /// </summary>
        public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached("Key", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.Inherits));
        public static string GetKey(UIElement u) { if (u == null) return null; return u.GetValue(KeyProperty) as string; }
        public static void SetKey(UIElement u, string bn) { if (u == null) return; u.SetValue(KeyProperty, bn); }

        /// <summary>
        /// Local defaults to false, inherits, and cannot be data bound. Each change is passed to
        /// DependencyShadow.Shadow.
        /// </summary>
        public static readonly DependencyProperty LocalProperty = DependencyProperty.RegisterAttached("Local", typeof(bool), typeof(UIElement), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.NotDataBindable,new PropertyChangedCallback(DependencyShadow.Shadow)));
        /// <summary>
        /// An element with shadowed general_dependencies is read from that store using
        /// ForceWait.Handle. Any other element uses GetValueIMT.
        /// </summary>
        public static bool GetLocal(UIElement u) { if (u == null) return false; IDependencyShadow i = u as IDependencyShadow; if (i != null && i.general_dependencies != null) return i.general_dependencies.GetValue<bool>(ForceWait.Handle,LocalProperty); return u.GetValueIMT<bool>(LocalProperty); }
        public static void SetLocal(UIElement u, bool n) { if (u == null) return; u.SetValue(LocalProperty, n); }

        public static readonly DependencyProperty DataHProperty = DependencyProperty.RegisterAttached("DataH", typeof(DataH), typeof(UIElement), new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.Inherits));
        public static DataH GetDataH(UIElement u) { if (u == null) return null; return u.GetValue(DataHProperty) as DataH; }
        public static void SetDataH(UIElement u, DataH d) { if (u == null) return; u.SetValue(DataHProperty, d); }

        /// <summary>
        /// The property is registered, but its accessors never touch it. Values live in the static
        /// templatesfor map, keyed by template instance.
        /// </summary>
        public static readonly DependencyProperty TemplateDetailProperty = DependencyProperty.RegisterAttached("TemplateDetail", typeof(string), typeof(FrameworkTemplate), new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        public static Dictionary<FrameworkTemplate, string> templatesfor = new Dictionary<FrameworkTemplate, string>();
        /// <summary>
        /// A template with no entry gives null. Setting a value again overwrites the earlier one.
        /// </summary>
        public static string GetTemplateDetail(FrameworkTemplate u) { if (u == null) return null; string s = null; if (!templatesfor.TryGetValue(u, out s)) return null; return s; }
        public static void SetTemplateDetail(FrameworkTemplate u, string s) { if (u == null) return; templatesfor[u] = s; }

        /// <summary>
        /// Displacement, DataPath, BlockName and CurrentDocSpot share one pattern. Changes go to
        /// DependencyShadow.Shadow, and reads go through GetShadowValue. Their getters have no null
        /// check of their own.
        /// </summary>
        public static readonly DependencyProperty DisplacementProperty = DependencyProperty.RegisterAttached("Displacement", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits,new PropertyChangedCallback(DependencyShadow.Shadow)));
        public static string GetDisplacement(UIElement u) { return u.GetShadowValue<string>(DisplacementProperty); }
        public static void SetDisplacement(UIElement u, string s) { if (u == null) return; u.SetValue(DisplacementProperty, s); }

        /// <summary>
        /// Unlike its neighbours, DataPath is registered without Inherits, so it applies only to
        /// the element it is set on.
        /// </summary>
        public static readonly DependencyProperty DataPathProperty = DependencyProperty.RegisterAttached("DataPath", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(DependencyShadow.Shadow)));
        public static string GetDataPath(UIElement u) { return u.GetShadowValue<string>(DataPathProperty); }
        public static void SetDataPath(UIElement u, string s) { if (u == null) return; u.SetValue(DataPathProperty, s); }

        public static readonly DependencyProperty InputScriptProperty = DependencyProperty.RegisterAttached("InputScript", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(IScriptChanged)));
        /// <summary>
        /// The shadow is updated first. Only a FrameworkElement is then reported to CTDevSupport,
        /// along with the new script value.
        /// </summary>
        public static void IScriptChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            DependencyShadow.Shadow(obj, e);
            FrameworkElement me = obj as FrameworkElement;
            if (me == null) return;
            CTDev.CTDevSupport.OnDevelopmentAction(me, "InputScript", e.NewValue);
        }
        public static string GetInputScript(UIElement u) { return u.GetShadowValue<string>(InputScriptProperty); }
        public static void SetInputScript(UIElement u, string s) { if (u == null) return; u.SetValue(InputScriptProperty, s); }

        public static readonly DependencyProperty BlockNameProperty = DependencyProperty.RegisterAttached("BlockName", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(DependencyShadow.Shadow)));
        public static string GetBlockName(UIElement u) { return u.GetShadowValue<string>(BlockNameProperty); }
        public static void SetBlockName(UIElement u, string s) { if (u == null) return; u.SetValue(BlockNameProperty, s); }

        public static readonly DependencyProperty CurrentDocSpotProperty = DependencyProperty.RegisterAttached("CurrentDocSpot", typeof(IDocSpot), typeof(UIElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(DependencyShadow.Shadow)));
        public static IDocSpot GetCurrentDocSpot(UIElement u) { return u.GetShadowValue<IDocSpot>(CurrentDocSpotProperty); }
        public static void SetCurrentDocSpot(UIElement u, IDocSpot s) { if (u == null) return; u.SetValue(CurrentDocSpotProperty, s); }

        /// <summary>
        /// Turtle and Toggle default to false and inherit. The bool cast is sound because the
        /// metadata default is a bool.
        /// </summary>
        public static readonly DependencyProperty TurtleProperty = DependencyProperty.RegisterAttached("Turtle", typeof(bool), typeof(UIElement), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
        public static bool GetTurtle(UIElement u) { if (u == null) return false; return (bool)u.GetValue(TurtleProperty); }
        public static void SetTurtle(UIElement u, bool v) { if (u == null) return; u.SetValue(TurtleProperty, v); }

        public static readonly DependencyProperty ToggleProperty = DependencyProperty.RegisterAttached("Toggle", typeof(bool), typeof(UIElement), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
        public static bool GetToggle(UIElement u) { if (u == null) return false; return (bool)u.GetValue(ToggleProperty); }
        public static void SetToggle(UIElement u, bool v) { if (u == null) return; u.SetValue(ToggleProperty, v); }

        /// <summary>
        /// TurtleMax defaults to null, meaning no size. It inherits like the other properties.
        /// </summary>
        public static readonly DependencyProperty TurtleMaxProperty = DependencyProperty.RegisterAttached("TurtleMax", typeof(Size?), typeof(UIElement), new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.Inherits));
        public static Size? GetTurtleMax(UIElement u) { if (u == null) return null; return u.GetValue(TurtleMaxProperty) as Size?; }
        public static void SetTurtleMax(UIElement u, Size? v) { if (u == null) return; u.SetValue(TurtleMaxProperty, v); }

        public static readonly DependencyProperty ParameterProperty = DependencyProperty.RegisterAttached("Parameter", typeof(string), typeof(UIElement), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        public static string GetParameter(UIElement u) { if (u == null) return null; return u.GetValue(ParameterProperty) as string; }
        public static void SetParameter(UIElement u, string v) { if (u == null) return; u.SetValue(ParameterProperty, v); }
    }

    [System.Windows.Markup.ContentProperty]
    public class InputMap
    {
        /// <summary>
        /// Replacement starts as an empty string rather than null.
        /// </summary>
        string repl = String.Empty;
        public string Replacement { get { return repl; } set { repl = value; } }
    }
}
