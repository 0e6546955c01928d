namespace EvveVex.SmartDeployment.Templates.vCenterPlugin {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class VCPResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal VCPResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("EvveVex.SmartDeployment.Templates.vCenterPlugin.VCPResources", typeof(VCPResources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot connect to {0}: {1}.
        /// </summary>
        public static string CannotConnectToServer {
            get {
                return ResourceManager.GetString("CannotConnectToServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The vCenter plug-in is not installed on any server of the server group..
        /// </summary>
        public static string NoVCPInstalledMessage {
            get {
                return ResourceManager.GetString("NoVCPInstalledMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The vCenter plug-in is already installed on every server of the server group..
        /// </summary>
        public static string VCPInstalledMessage {
            get {
                return ResourceManager.GetString("VCPInstalledMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No server has a vCenter plug-in older than version {0} to upgrade..
        /// </summary>
        public static string VCPNotUpgradableMessage {
            get {
                return ResourceManager.GetString("VCPNotUpgradableMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to EvveVex vCenter Plug-in.
        /// </summary>
        public static string VCPProductName {
            get {
                return ResourceManager.GetString("VCPProductName", resourceCulture);
            }
        }
    }
}
