namespace MelneFenView.Properties {
    
    /// <summary>
    /// The main UI's user settings: the Report Manager's workbook and template folders (empty: the
    /// default Documents\MelneFen Reports and the online templates) and AgentView's QuickConfig;
    /// the code TabIndexClient signs its binding writes with, set for each installation.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ReportingDir {
            get {
                return ((string)(this["ReportingDir"]));
            }
            set {
                this["ReportingDir"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ReportingTemplateDir {
            get {
                return ((string)(this["ReportingTemplateDir"]));
            }
            set {
                this["ReportingTemplateDir"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool QuickConfig {
            get {
                return ((bool)(this["QuickConfig"]));
            }
            set {
                this["QuickConfig"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("YOUR_AUTHENTICATION_CODE")]
        public string BindingsAuthenticationCode {
            get {
                return ((string)(this["BindingsAuthenticationCode"]));
            }
        }
    }
}
