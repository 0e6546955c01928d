/*
 * Extends the generic guest OS configuration with Proxmox cluster connection data, validation,
 * persistence and XML template export. Validate first yields every base result, then adds a
 * network-count check and the cluster connection's own checks. Restore and Store round-trip the
 * task array and the cluster connection as named entries, after the base class has handled its own
 * entries. SaveToXmlTemplate fills the template's cluster address, VM settings and per-hypervisor
 * entries before handing it to the base save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Proxmox Guest Operating System installation configuration
    /// </summary>
    public abstract class ProxmoxGuestOsConfiguration<T>
        : GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>, IProxmoxGuestOsConfiguration
        where T : ConfigurationBase, new()
    {
        /// <summary>Limit of vm networks </summary>
        public const int MaxNetworksCount = 8;

        #region Constants

        /// <summary>
        /// Returned through MinXmlSchemaVersion as the lowest accepted XML schema version for this
        /// configuration.
        /// </summary>
        private readonly Version _minSchemaVersion = new Version(1, 0, 4);

        public const string ClusterConnectionTag = "ClusterConnection";
        public const string ClusterConnectionHostTag = "ClusterConnectionHost";
        public const string ClusterConnectionUserNameTag = "ClusterConnectionUserName";
        public const string InitialHypervisorsTag = "InitialHypervisors";

        #endregion

        /// <summary>
        /// Creates a new instance of the <see cref="ProxmoxGuestOsConfiguration{T}"/> class.
        /// </summary>
        protected ProxmoxGuestOsConfiguration()
        {
        }

        public override Version MinXmlSchemaVersion => _minSchemaVersion;

        /// <summary>
        /// Gets or sets connection data to Proxmox VE cluster
        /// </summary>
        public StorableConnectionData ClusterConnection { get; set; }

        #region Validation

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var validationResult in base.Validate())
            {
                yield return validationResult;
            }

            // A null Networks array is skipped; with the limit of 8, nine networks yield one error
            // and eight pass.
            if (Networks != null && Networks.Length > MaxNetworksCount)
            {
                string errorMSg = string.Format(ProxmoxGuestOSResources.NetConfigProxmoxNetworksCountOutOfRange, MaxNetworksCount);

                yield return new ValidationResult("NetworkSettingsTag", errorMSg);
            }

            // The connection's results are reported under ClusterConnectionTag.
            foreach (var validationResult in StorableConnectionData.Validate(ClusterConnection, ClusterConnectionTag, false))
            {
                yield return validationResult;
            }
        }

        #endregion
        

        #region Store/Restore

        public override bool Restore(string name, string value)
        {
            // The base class gets the first chance, so any name it consumes never reaches the
            // switch below.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case "Tasks":
                    // Tasks are rebuilt as ProxmoxDeploymentTask elements and then held in the
                    // base DeploymentTask array.
                    DeploymentTask[] tasks = RestoreObjectArray<ProxmoxDeploymentTask>(value);
                    Tasks = tasks;                    
                    break;
                
                case ClusterConnectionTag:
                    ClusterConnection = RestoreObject<StorableConnectionData>(value);
                    break;

                default:
                    // Unrecognized names return false, signalling that the entry was not consumed.
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // Null Tasks or ClusterConnection are not written at all, so Restore never sees those
            // names and the properties keep their defaults.
            if (Tasks != null)
            {
                StoreObjectArray(storage, "Tasks", Tasks);
            }

            if (ClusterConnection != null)
            {
                StoreObject(storage, ClusterConnectionTag, ClusterConnection);
            }
        }
        #endregion
                
        #region used to set initial access data

        /// <summary>
        /// The explicit interface implementation forwards both get and set to the base
        /// XmlConfigurationPath.
        /// </summary>
        string IGuestOsConfiguration<ProxmoxXmlConfigurationTemplate>.XmlConfigurationPath { get => base.XmlConfigurationPath; set => base.XmlConfigurationPath = value; }
        #endregion

        protected override void SaveToXmlTemplate(string fileName, ProxmoxXmlConfigurationTemplate xmlConfigurationTemplate, bool isSaveExpertPoolConfigEnabled)
        {            
            // A null ClusterConnection yields a null cluster address rather than an exception.
            xmlConfigurationTemplate.ClusterAddress = ClusterConnection?.Host;
            // The disk size is converted from bytes by dividing by 1024 three times, so
            // 10737418240 bytes becomes 10.
            xmlConfigurationTemplate.VM = new XmlTemplate.VmConfiguration
            {
                CPU = CpuCount,
                RAM = RamSizeMb,
                DiskSizeGB = DiskMaxSizeBytes / 1024 / 1024 / 1024,
                TimeZone = TimeZoneId,
                LanguagePackTag = LanguagePackTag,
                AutoCreatePool = AutoCreatePool,
            };

            // Cast throws if any hypervisor is not a ProxmoxHostConfiguration. Connection is
            // written only when the host name differs case-insensitively from the connection host,
            // so "pve1" against "PVE1" gives null.
            xmlConfigurationTemplate.Hypervisors = Hypervisors.Cast<ProxmoxHostConfiguration>()
                .Select( h => new ProxmoxHostConfigurationXml { 
                        HostName = h.Name, 
                        VmName = h.ComputerName,

                        TargetVMStorageDeviceName = h.TargetVMStorageDevice.Name,
                        TargetISOStorageDeviceName = h.TargetISOStorageDevice.Name,         
                              
                        Connection = !h.Name.Equals(h.Connection.Host, StringComparison.OrdinalIgnoreCase) ? h.Connection.Host : null
                }).ToArray(); ;

            // The base save runs last, so it sees the fields filled in above.
            base.SaveToXmlTemplate(fileName, xmlConfigurationTemplate, isSaveExpertPoolConfigEnabled);
        }

        public override void LoadXmlConfiguration(bool isLoadExpertPoolConfigEnabled)
        {
            base.LoadXmlConfiguration(isLoadExpertPoolConfigEnabled);
        }
    }
}
