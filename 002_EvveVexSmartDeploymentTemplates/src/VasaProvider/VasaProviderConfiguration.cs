/*
 * Concrete provider configuration that adds three persisted properties to its base and builds a
 * summary report. Store writes the base fields first and then these three. Restore offers each
 * name to the base first and handles only these three itself, returning false for anything else.
 * GetSummary turns connection, installer and server group values into eight name/description
 * report items.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Config;
using System;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    public class VasaProviderConfiguration : VasaProviderBaseConfiguration<VasaProviderConfiguration>
    {
        /// <summary>
        /// Entries are keyed by nameof of each property, and Restore matches on the same keys.
        /// Renaming a property therefore changes the stored key, and older stored data under the
        /// old name will not restore.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StorableItem.StoreString(storage, nameof(ProviderActiveHost), ProviderActiveHost);
            StorableItem.StoreValue(storage, nameof(IsDcsVasaPasswordLocked), IsDcsVasaPasswordLocked);
            StorableItem.StoreValue(storage, nameof(IsInstallerLocked), IsInstallerLocked);
        }

        public override bool Restore(string name, string value)
        {
            // The base gets first chance at each name. A true result from the base means the name
            // is already handled.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(ProviderActiveHost):
                    ProviderActiveHost = StorableItem.RestoreString(value);
                    break;
                case nameof(IsDcsVasaPasswordLocked):
                    IsDcsVasaPasswordLocked = StorableItem.RestoreValue<bool>(value);
                    break;
                case nameof(IsInstallerLocked):
                    IsInstallerLocked = StorableItem.RestoreValue<bool>(value);
                    break;
                // Returning false tells the caller that neither this class nor the base knows the
                // name.
                default:
                    return false;
            }

            return true;
        }

        public override ConfigurationReport GetSummary(string summaryName)
        {
            return new ConfigurationReport
            {
                Items =
                {
                    new ConfigurationReportItem() 
                    { 
                        // Host names are joined with ", ", so ["h1","h2"] becomes "h1, h2". A null
                        // list gives an empty string.
                        Name = ConfigurationBase.VASA_HOST_NAMES, 
                        Description = ServerGroupHostNames == null? "" : string.Join(", ", ServerGroupHostNames) 
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VASA_HOST_USER,
                        Description = NodeConnection.Credential?.UserName ?? System.Security.Principal.WindowsIdentity.GetCurrent().Name
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VASA_INSTALLER,
                        Description = InstallerPath
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VASA_INSTALLER_VERSION,
                        Description = InstallerVersion?.ToString()
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VASA_PORT,
                        Description = Port.ToString()
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VCENTER,
                        Description = VimConnection.Host
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VCENTER_USER,
                        Description = VimConnection.Credential.UserName
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.SERVERGROUP,
                        Description = ServerGroupAlias
                    }
                }
            };
        }


        /// <summary>
        /// Fixed and read-only. It is not part of Store or Restore, so it is never persisted.
        /// </summary>
        public Version RequiredStorageArrayVersion { get; } = new Version(15, 0, 900, 0);

        /// <summary>
        /// These three properties are saved and reloaded through Store and Restore.
        /// </summary>
        public string ProviderActiveHost { get; set; }

        public bool IsDcsVasaPasswordLocked { get; set; }

        public bool IsInstallerLocked { get; set; }
    }
}
