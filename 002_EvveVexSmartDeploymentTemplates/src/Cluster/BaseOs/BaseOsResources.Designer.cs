namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class BaseOsResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal BaseOsResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EvveVex.SmartDeployment.Templates.Cluster.BaseOs.BaseOsResources", typeof(BaseOsResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AdapterState {
            get {
                return ResourceManager.GetString("AdapterState", resourceCulture);
            }
        }
        
        internal static string CannotConnectToServer {
            get {
                return ResourceManager.GetString("CannotConnectToServer", resourceCulture);
            }
        }

        internal static string CannotFindDisk {
            get {
                return ResourceManager.GetString("CannotFindDisk", resourceCulture);
            }
        }
        
        internal static string ClientAccessPointNotAvailable {
            get {
                return ResourceManager.GetString("ClientAccessPointNotAvailable", resourceCulture);
            }
        }
        
        internal static string ClusterAvailableDiskPrerequisite {
            get {
                return ResourceManager.GetString("ClusterAvailableDiskPrerequisite", resourceCulture);
            }
        }
        
        internal static string ConfigureAdapter {
            get {
                return ResourceManager.GetString("ConfigureAdapter", resourceCulture);
            }
        }
        
        internal static string CopyPathToClipBoard {
            get {
                return ResourceManager.GetString("CopyPathToClipBoard", resourceCulture);
            }
        }
        
        internal static string CpuPrerequisite {
            get {
                return ResourceManager.GetString("CpuPrerequisite", resourceCulture);
            }
        }

        internal static string DedupeNotRequired {
            get {
                return ResourceManager.GetString("DedupeNotRequired", resourceCulture);
            }
        }

        internal static string DiskExists {
            get {
                return ResourceManager.GetString("DiskExists", resourceCulture);
            }
        }
        
        internal static string DiskNamesMustBeDifferent {
            get {
                return ResourceManager.GetString("DiskNamesMustBeDifferent", resourceCulture);
            }
        }
        
        internal static string DiskSpacePrerequisite {
            get {
                return ResourceManager.GetString("DiskSpacePrerequisite", resourceCulture);
            }
        }
        
        internal static string DomainPrerequisite {
            get {
                return ResourceManager.GetString("DomainPrerequisite", resourceCulture);
            }
        }
        
        internal static string FcPortsAction {
            get {
                return ResourceManager.GetString("FcPortsAction", resourceCulture);
            }
        }
        
        internal static string FcPortsStep {
            get {
                return ResourceManager.GetString("FcPortsStep", resourceCulture);
            }
        }
        
        internal static string FileServerNamesMustBeDifferent {
            get {
                return ResourceManager.GetString("FileServerNamesMustBeDifferent", resourceCulture);
            }
        }
        
        internal static string GetConfiguration {
            get {
                return ResourceManager.GetString("GetConfiguration", resourceCulture);
            }
        }
        
        internal static string HbaPrerequisite {
            get {
                return ResourceManager.GetString("HbaPrerequisite", resourceCulture);
            }
        }
        
        internal static string HostMismatched {
            get {
                return ResourceManager.GetString("HostMismatched", resourceCulture);
            }
        }
        
        internal static string NoDisabledNICsPrerequisite {
            get {
                return ResourceManager.GetString("NoDisabledNICsPrerequisite", resourceCulture);
            }
        }
        
        internal static string NoRebootNeeded {
            get {
                return ResourceManager.GetString("NoRebootNeeded", resourceCulture);
            }
        }
        
        internal static string OpenLog {
            get {
                return ResourceManager.GetString("OpenLog", resourceCulture);
            }
        }
        
        internal static string PhysicalDisksCannotBeBroughtOnline {
            get {
                return ResourceManager.GetString("PhysicalDisksCannotBeBroughtOnline", resourceCulture);
            }
        }

        internal static string Pinging {
            get {
                return ResourceManager.GetString("Pinging", resourceCulture);
            }
        }

        internal static string PingRetrying {
            get {
                return ResourceManager.GetString("PingRetrying", resourceCulture);
            }
        }

        internal static string PortsMisconfiguration {
            get {
                return ResourceManager.GetString("PortsMisconfiguration", resourceCulture);
            }
        }
        
        internal static string PortsNotConfigured {
            get {
                return ResourceManager.GetString("PortsNotConfigured", resourceCulture);
            }
        }
        
        internal static string PortsNotFound {
            get {
                return ResourceManager.GetString("PortsNotFound", resourceCulture);
            }
        }
        
        internal static string PortsNotInstalled {
            get {
                return ResourceManager.GetString("PortsNotInstalled", resourceCulture);
            }
        }
        
        internal static string PowershellNotFound {
            get {
                return ResourceManager.GetString("PowershellNotFound", resourceCulture);
            }
        }
        
        internal static string PowershellPrerequisite {
            get {
                return ResourceManager.GetString("PowershellPrerequisite", resourceCulture);
            }
        }
        
        internal static string PreparedDiskMessageDetails {
            get {
                return ResourceManager.GetString("PreparedDiskMessageDetails", resourceCulture);
            }
        }
        
        internal static string RamPrerequisite {
            get {
                return ResourceManager.GetString("RamPrerequisite", resourceCulture);
            }
        }
        
        internal static string ServerMangerModuleNotFound {
            get {
                return ResourceManager.GetString("ServerMangerModuleNotFound", resourceCulture);
            }
        }
        
        internal static string ServerMustBeDifferent {
            get {
                return ResourceManager.GetString("ServerMustBeDifferent", resourceCulture);
            }
        }
        
        internal static string UnformattedDrivePrerequisite {
            get {
                return ResourceManager.GetString("UnformattedDrivePrerequisite", resourceCulture);
            }
        }
        
        internal static string UnformattedDrivesAllAdded {
            get {
                return ResourceManager.GetString("UnformattedDrivesAllAdded", resourceCulture);
            }
        }

        internal static string WinVerPrerequisite {
            get {
                return ResourceManager.GetString("WinVerPrerequisite", resourceCulture);
            }
        }
    }
}
