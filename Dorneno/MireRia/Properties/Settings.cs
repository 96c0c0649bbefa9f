/*
 * Provides application settings through one shared, synchronized instance reached via Default. Its
 * only setting is a read-only, application-scoped web service address, which falls back to the
 * attribute's default value when configuration supplies none.
 */
#pragma warning disable 1591

namespace Dorneno.MireRia.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the one shared instance so concurrent reads and writes of settings
        /// are serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Every call returns the same wrapped instance, so all callers see one set of loaded
        /// values.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application scope gives the property no setter, so it cannot be changed at runtime.
        /// WebServiceUrl marks the value as a service endpoint address.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/dornenoweb/5.3aspx/DDCServer/Service.asmx")]
        public string MireRia_DornenoFileServer_Service {
            get {
                // The indexer key must match the setting's name exactly, and the cast expects a
                // string value.
                return ((string)(this["MireRia_DornenoFileServer_Service"]));
            }
        }
    }
}
