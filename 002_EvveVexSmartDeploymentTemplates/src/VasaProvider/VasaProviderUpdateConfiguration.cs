/*
 * Holds the settings for a VASA provider update on top of the base configuration: two node arrays
 * and an installer-lock flag. Store writes the base values first, then each non-null array, then
 * the flag. Restore lets the base class claim a name before trying its own. Validate streams the
 * base results followed by the results of each VasaNodes entry. GetSummary turns the hosts,
 * credentials, installer and port into report items.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    public class VasaProviderUpdateConfiguration : VasaProviderBaseConfiguration<VasaProviderUpdateConfiguration>
    {
        public VasaServiceConfiguration[] VimVasaNodes
        {
            get;
            set;
        }

        public VasaServiceConfiguration[] VasaNodes
        {
            get;
            set;
        }

        public bool IsInstallerLocked
        {
            get;
            set;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // A null array is not written, so Restore never sees its name and the property keeps
            // whatever value it already had on the restoring object.
            if (VimVasaNodes != null)
            {
                StoreObjectArray(storage, nameof(VimVasaNodes), VimVasaNodes);
            }
            if (VasaNodes != null)
            {
                StoreObjectArray(storage, nameof(VasaNodes), VasaNodes);
            }

            // The flag is written unconditionally, so a stored false still round-trips.
            StoreValue(storage, nameof(IsInstallerLocked), IsInstallerLocked);
        }

        public override bool Restore(string name, string value)
        {
            // The base class gets the first chance at each name, so a name it accepts never
            // reaches the switch below.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(VimVasaNodes):
                    VimVasaNodes = RestoreObjectArray<VasaServiceConfiguration>(value);
                    break;

                case nameof(VasaNodes):
                    VasaNodes = RestoreObjectArray<VasaServiceConfiguration>(value);
                    break;

                case nameof(IsInstallerLocked):
                    IsInstallerLocked = RestoreValue<bool>(value);
                    break;

                // False tells the caller that neither this class nor its base recognizes the name.
                default:
                    return false;
            }

            return true;
        }

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var result in base.Validate())
            {
                yield return result;
            }

            if (VasaNodes != null)
            {
                // Results come out lazily in array order: all base results, then the first node's,
                // then the next node's.
                foreach (var item in VasaNodes)
                {
                    foreach (var result in item.Validate())
                    {
                        yield return result;
                    }
                }
            }
        }

        public override ConfigurationReport GetSummary(string summaryName)
        {
            return new ConfigurationReport
            {
                Items =
                {
                    new ConfigurationReportItem
                    {
                        // Node hosts are joined with ", ", so hosts "a" and "b" give "a, b". A
                        // null array gives an empty string, and a null node credential or user
                        // name falls back to the current Windows account name.
                        Name = ConfigurationBase.VASA_HOST_NAMES,
                        Description = VasaNodes == null ? "" : string.Join(", ", VasaNodes.Select(item => item.Host)),
                    },
                    new ConfigurationReportItem { Name = ConfigurationBase.VASA_HOST_USER, Description = NodeConnection.Credential?.UserName ?? WindowsIdentity.GetCurrent().Name },
                    new ConfigurationReportItem { Name = ConfigurationBase.VASA_INSTALLER, Description = InstallerPath },
                    new ConfigurationReportItem { Name = ConfigurationBase.VASA_INSTALLER_VERSION, Description = InstallerVersion?.ToString() },
                    new ConfigurationReportItem { Name = ConfigurationBase.VASA_PORT, Description = Port.ToString() },

                    new ConfigurationReportItem { Name = ConfigurationBase.VCENTER, Description = VimConnection.Host },
                    new ConfigurationReportItem { Name = ConfigurationBase.VCENTER_USER, Description = VimConnection.Credential.UserName },
                }
            };
        }
    }
}
