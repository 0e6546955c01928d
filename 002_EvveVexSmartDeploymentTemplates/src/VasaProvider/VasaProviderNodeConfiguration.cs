/*
 * Extends the VASA Provider base configuration with an optional connection to an existing provider
 * node and carries it through serialization, validation and the summary report. Store and Restore
 * handle the base fields first and then add or claim only the ExistingNodeConnection entry.
 * Validate yields all base results before the results for the existing-node connection. GetSummary
 * builds a fixed list of report items from the node, installer, vCenter and server group settings.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    /// <summary>
    /// Configuration for a VASA Provider node
    /// </summary>
    public class VasaProviderNodeConfiguration : VasaProviderBaseConfiguration<VasaProviderNodeConfiguration>
    {
        /// <summary>
        /// Connection to an existing VASA Provider node to get credentials and VASA Provider information from
        /// </summary>
        public StorableConnectionData ExistingNodeConnection { get; set; }

        /// <inheritdoc />
        public override void Store(StringBuilder storage)
        {
            // Base fields are written first. A null connection writes no entry at all, so a later
            // Restore never sees the key and the property stays null.
            base.Store(storage);
            if (ExistingNodeConnection != null)
                StorableItem.StoreObject(storage, nameof(ExistingNodeConnection), ExistingNodeConnection);
        }

        /// <inheritdoc />
        public override bool Restore(string name, string value)
        {
            // The base class gets the first chance at every name/value pair, so a base field with
            // the same name would be consumed there and never reach this class.
            if (base.Restore(name, value))
                return true;
            if (name == nameof(ExistingNodeConnection))
                ExistingNodeConnection = StorableItem.RestoreObject<StorableConnectionData>(value);
            else
                return false;
            // Returning true marks the pair as consumed. Any other name returns false, so the
            // caller knows this class did not recognize it.
            return true;
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var result in base.Validate())
                yield return result;
            // The connection is passed even when it is null, and "ExistingNode" is the name given
            // to the validator for this connection.
            foreach (var result in StorableConnectionData.Validate(ExistingNodeConnection, "ExistingNode", false))
                yield return result;
        }

        /// <inheritdoc />
        public override ConfigurationReport GetSummary(string summaryName)
        {
            // The summaryName argument is not used, and the items always appear in this order.
            return new ConfigurationReport
            {
                Items =
                {
                    new ConfigurationReportItem
                    {
                        // If the node connection has no credential, the user shown is the current
                        // Windows identity. The existing-host item shows null when no existing
                        // node is set.
                        Name = VASA_HOST_NAME,
                        Description = NodeConnection.Host
                    },
                    new ConfigurationReportItem
                    {
                        Name = VASA_HOST_USER,
                        Description = NodeConnection.Credential?.UserName ?? System.Security.Principal.WindowsIdentity.GetCurrent().Name
                    },
                    new ConfigurationReportItem
                    {
                        Name = VASA_INSTALLER,
                        Description = InstallerPath
                    },
                    new ConfigurationReportItem
                    {
                        Name = VASA_INSTALLER_VERSION,
                        Description = InstallerVersion?.ToString()
                    },
                    new ConfigurationReportItem
                    {
                        Name = VASA_PORT,
                        Description = Port.ToString()
                    },
                    new ConfigurationReportItem
                    {
                        Name = VCENTER,
                        Description = VimConnection.Host
                    },
                    new ConfigurationReportItem
                    {
                        Name = VCENTER_USER,
                        Description = VimConnection.Credential.UserName
                    },
                    new ConfigurationReportItem
                    {
                        Name = SERVERGROUP,
                        Description = ServerGroupAlias
                    },
                    new ConfigurationReportItem
                    {
                        Name = VASA_EXISTING_HOST_NAME,
                        Description = ExistingNodeConnection?.Host
                    }
                }
            };
        }
    }
}
