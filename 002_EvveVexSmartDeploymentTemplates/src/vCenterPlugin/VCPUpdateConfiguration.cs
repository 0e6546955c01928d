/*
 * Extends the shared VCP base settings with a per-server list of UpdateVCPServerConfiguration
 * entries. It stores and restores that list after the base fields, and builds a summary of the
 * listed host names, installer path, installer version and server group alias.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Config;
using System.Linq;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    public class VCPUpdateConfiguration : VCPBaseConfiguration<VCPUpdateConfiguration>
    {
        /// <summary>
        ///VCenterPluginServersMapping to which PowerCLI should be updated.
        /// </summary>
        public UpdateVCPServerConfiguration[] UpdateVCPServersMapping { get; set; }

        /// <inheritdoc/>
        public override void Store(StringBuilder storage)
        {
            // Base fields are written first and the mapping array follows under its property name,
            // the same name Restore switches on.
            base.Store(storage);
            StorableItem.StoreObjectArray(storage, nameof(UpdateVCPServersMapping), UpdateVCPServersMapping);
        }

        /// <inheritdoc/>
        public override bool Restore(string name, string value)
        {
            // The base class gets the first chance at every name; only names it rejects reach the
            // switch, and names neither side knows return false.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(UpdateVCPServersMapping):
                    UpdateVCPServersMapping = StorableItem.RestoreObjectArray<UpdateVCPServerConfiguration>(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <inheritdoc/>
        public override ConfigurationReport GetSummary(string summaryName)
        {
            // A null mapping yields an empty host description; otherwise host names are joined
            // with ", ", as in "srv1, srv2". A null InstallerVersion leaves its description null.
            var summary = new ConfigurationReport
            {
                Items =
                {
                    new ConfigurationReportItem { Name = ConfigurationBase.VCENTERPLUGIN_HOST_NAMES, Description = UpdateVCPServersMapping==null ? "":  string.Join(", ", UpdateVCPServersMapping.Select(x => x.Hostname).ToArray()) },
                    new ConfigurationReportItem { Name = ConfigurationBase.VCENTERPLUGIN_INSTALLER, Description = InstallerPath},
                    new ConfigurationReportItem { Name = ConfigurationBase.VCENTERPLUGIN_INSTALLER_VERSION, Description = InstallerVersion?.ToString()},
                    new ConfigurationReportItem { Name = ConfigurationBase.SERVERGROUP, Description = ServerGroupAlias},
                }
            };

            return summary;
        }
    }
}
