/*
 * Adds two server-name lists to the vCenter plugin configuration, stores and restores them after
 * the base settings, and builds its summary. Restore gives each name to the base first and accepts
 * only the two added keys itself, returning false for any other.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Config;
using System.Linq;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    public class VCPConfiguration : VCPBaseConfiguration<VCPConfiguration>
    {
        public string[] InstallVCPServers { get; set; }

        public string[] AlreadyInstalledVCPServers { get; set; }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StorableItem.StoreStringArray(storage, "InstallVCPServers", InstallVCPServers);
            StorableItem.StoreStringArray(storage, "AlreadyInstalledVCPServers", AlreadyInstalledVCPServers);
        }

        public override bool Restore(string name, string value)
        {
            // A name the base class accepts is never checked against this class's keys.
            if (base.Restore(name, value))
            {
                return true;
            }
            switch (name)
            {
                case "InstallVCPServers":
                    InstallVCPServers = StorableItem.RestoreStringArray(value);
                    break;
                case "AlreadyInstalledVCPServers":
                    AlreadyInstalledVCPServers = StorableItem.RestoreStringArray(value);
                    break;
                default:
                    return false;
            }
            return true;
        }

        public override ConfigurationReport GetSummary(string summaryName)
        {
            return new ConfigurationReport
            {
                Items = {
                    new ConfigurationReportItem
                    {
                        Name = ConfigurationBase.VCENTERPLUGIN_HOST_NAMES,
                        Description = ((InstallVCPServers == null) ? "" : string.Join(", ", InstallVCPServers))
                    },
                    new ConfigurationReportItem
                    {
                        Name = ConfigurationBase.VCENTERPLUGIN_INSTALLER,
                        Description = InstallerPath
                    },
                    new ConfigurationReportItem
                    {
                        Name = ConfigurationBase.VCENTERPLUGIN_INSTALLER_VERSION,
                        Description = InstallerVersion?.ToString()
                    },
                    new ConfigurationReportItem
                    {
                        Name = ConfigurationBase.SERVERGROUP,
                        Description = ServerGroupAlias
                    }
                }
            };
        }
    }
}
