namespace Sage.PL.Reports.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }


        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PdfDigitalSignatureReason {
            get {
                return ((string)(this["PdfDigitalSignatureReason"]));
            }
            set {
                this["PdfDigitalSignatureReason"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PdfDigitalSignatureLocation {
            get {
                return ((string)(this["PdfDigitalSignatureLocation"]));
            }
            set {
                this["PdfDigitalSignatureLocation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PdfDigitalSignatureContact {
            get {
                return ((string)(this["PdfDigitalSignatureContact"]));
            }
            set {
                this["PdfDigitalSignatureContact"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DigitalSignatureConfiguration {
            get {
                return ((string)(this["DigitalSignatureConfiguration"]));
            }
            set {
                this["DigitalSignatureConfiguration"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://graph.microsoft.com/v1.0/me/sendMail")]
        public string MSGraphSendMailEndpoint {
            get {
                return ((string)(this["MSGraphSendMailEndpoint"]));
            }
            set {
                this["MSGraphSendMailEndpoint"] = value;
            }
        }
    }
}
