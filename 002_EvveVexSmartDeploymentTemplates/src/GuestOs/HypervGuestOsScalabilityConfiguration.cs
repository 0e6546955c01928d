/*
 * Holds and checks the settings for an HVSAN Scalability deployment, adding an initial connection,
 * a host credential and a previously discovered deployment to the base Hyper-V guest OS
 * configuration. Validate passes on the base results and then checks that the target hypervisors
 * and custom port IPs do not overlap the discovered deployment. Store and Restore write and read
 * the extra properties under matching tag names, with the discovered configuration nested as its
 * own container string. SaveToXmlTemplate builds per-network host bindings before the base writes
 * the file, and LoadXmlConfiguration rejects unknown XML networks before the base load runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Schema;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// Configuration used for an HVSAN Scalability deployment
    /// </summary>
    public class HypervGuestOsScalabilityConfiguration : HypervGuestOsConfiguration<HypervGuestOsScalabilityConfiguration>, IHypervGuestOsScalabilityConfiguration
    {
        /// <summary>
        /// Constructor, initializes default XML schemas
        /// </summary>
        public HypervGuestOsScalabilityConfiguration()
        {
            // Replaces any schemas set by the base constructor, so only the scalability schema is
            // used to check XML configurations.
            XmlConfigurationSchemas = new[]
            {
                GuestOsResources.HypervScalabilityXmlConfigurationSchema
            };
        }

        /// <summary>
        /// Gets the name of the initial connection configuration tag
        /// </summary>
        public const string InitialConnectionTag = nameof(InitialConnection);

        /// <summary>
        /// Gets the name of the initial connection host configuration tag
        /// </summary>
        public const string InitialConnectionHostTag = "InitialConnectionHost";

        /// <summary>
        /// Gets the name of the initial connection user name configuration tag
        /// </summary>
        public const string InitialConnectionUserNameTag = "InitialConnectionUserName";

        /// <summary>
        /// Gets the name of the DCS admin user name configuration tag
        /// </summary>
        public const string DcsAdminUserNameTag = "DcsAdminUserName";

        /// <summary>
        /// Gets the name of the prior deployment configuration tag
        /// </summary>
        public const string PriorDeploymentTag = "PriorDeployment";

        /// <summary>
        /// Gets the name of the port already in use tag
        /// </summary>
        public const string PortAlreadyInUseTag = "PortAlreadyInUse";

        /// <inheritdoc />
        public StorableConnectionData InitialConnection { get; set; }

        /// <inheritdoc />
        public NetworkCredential HostCredential { get; set; }

        /// <inheritdoc />
        public IHypervGuestOsDeploymentConfiguration DiscoveredConfiguration { get; set; }

        /// <inheritdoc />
        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var result in base.Validate())
            {
                yield return result;
            }

            foreach (var result in StorableConnectionData.Validate(InitialConnection, InitialConnectionTag, true))
            {
                yield return result;
            }

            // The comparison ignores case, so ".\dcsadmin" passes but "DcsAdmin" without the ".\"
            // prefix fails; a missing connection or credential compares as null and also yields
            // this error.
            if (!string.Equals(@".\DcsAdmin", InitialConnection?.Credential?.UserName, StringComparison.OrdinalIgnoreCase))
            {
                yield return new ValidationResult(DcsAdminUserNameTag, Resources.InvalidUserNameMessage);
            }

            if (Hypervisors != null)
            {
                // Hypervisors are matched by Id, ignoring case; at most one result is yielded
                // however many hypervisors overlap, and the check is skipped when nothing was
                // discovered.
                if (DiscoveredConfiguration?.Hypervisors != null && Hypervisors.Any(h => DiscoveredConfiguration.Hypervisors.Any(dh => string.Equals(dh.Id, h.Id, StringComparison.OrdinalIgnoreCase))))
                {
                    yield return new ValidationResult(PriorDeploymentTag, GuestOsResources.InvalidTargetHypervisors);
                }
            }

            if (CustomPorts != null)
            {
                // Ports are matched only by IP address, regardless of network or hypervisor, and
                // at most one result is yielded.
                if (DiscoveredConfiguration?.VirtualPorts != null && CustomPorts.Any(p => DiscoveredConfiguration.VirtualPorts.Any(dp => dp.IpAddress.Equals(p.IpAddress))))
                {
                    yield return new ValidationResult(PortAlreadyInUseTag, GuestOsResources.NetConfigPortAlreadyInUse);
                }
            }
        }

        /// <inheritdoc />
        public override bool Restore(string name, string value)
        {
            // The base class gets the first chance at each name, so only names it does not handle
            // reach the switch below.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case InitialConnectionTag:
                    InitialConnection = RestoreObject<StorableConnectionData>(value);
                    break;

                case nameof(HostCredential):
                    // The credential is stored wrapped in a StorableConnectionData (see Store), so
                    // restoring unwraps its Credential.
                    HostCredential = RestoreObject<StorableConnectionData>(value).Credential;
                    break;

                case nameof(DiscoveredConfiguration):
                    // Extract the raw configuration string value
                    var jrawsr = new StringReader(RestoreInnerString(value));

                    var jconfig = new HypervGuestOsDeploymentConfiguration();
                    jconfig.RestoreContainer(jrawsr);

                    DiscoveredConfiguration = jconfig;
                    break;

                default:
                    // Returning false tells the caller that no level recognised the name.
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // Null properties are not written, so after a restore they keep their default null
            // values.
            if (InitialConnection != null)
            {
                StoreObject(storage, InitialConnectionTag, InitialConnection);
            }

            if (HostCredential != null)
            {
                StoreObject(storage, nameof(HostCredential), new StorableConnectionData {Credential = HostCredential});
            }

            if (DiscoveredConfiguration != null)
            {
                // This cast throws InvalidCastException if the discovered configuration does not
                // derive from ConfigurationBase.
                var config = (ConfigurationBase) DiscoveredConfiguration;
                var strBuilder = new StringBuilder();
                config.StoreContainer(strBuilder);
                StoreInnerString(storage, nameof(DiscoveredConfiguration), strBuilder.ToString());
            }
        }

        /// <inheritdoc />
        public override void SaveToXmlTemplate(string fileName)
        {
            SaveToXmlTemplate(fileName, new HypervXmlConfigurationTemplate());
        }

        /// <inheritdoc />
        protected override void SaveToXmlTemplate(string fileName, HypervXmlConfigurationTemplate xmlConfigurationTemplate)
        {
            xmlConfigurationTemplate.Scenario = HypervGuestOsConfigurationScenario.HvsanScalability;
            xmlConfigurationTemplate.InitialConnectionHost = InitialConnection?.Host;
            // Only bindings on hypervisors in Hypervisors are kept, grouped by network name. For
            // example, bindings for "Mgmt" on hosts A and B produce one "Mgmt" entry with two host
            // bindings. GroupBy compares names with case sensitivity, but the lookups below ignore
            // case.
            xmlConfigurationTemplate.Network = new XmlTemplate.NetworkConfiguration
            {
                Networks = NetworkBindings.Where(n => Hypervisors.Any(v => string.Equals(v.Id, n.HypervisorId, StringComparison.OrdinalIgnoreCase))).GroupBy(n => n.NetworkName).Select(b =>
                {
                    // First throws InvalidOperationException if a binding names a network that is
                    // not in Networks.
                    var net = Networks.First(n => string.Equals(n.Name, b.Key, StringComparison.OrdinalIgnoreCase));

                    return new NetworkBindingConfiguration
                    {
                        Name = b.Key,
                        HostBindings = b.Select(nb =>
                        {
                            // This lookup always finds a match, because the filter above kept only
                            // bindings whose hypervisor Id is in Hypervisors.
                            var host = Hypervisors.Where(v => string.Equals(v.Id, nb.HypervisorId, StringComparison.OrdinalIgnoreCase)).Select(v => v.Name).First();

                            // The virtual switch is matched by exact Id, and First throws if none
                            // is found. IP comes from the first custom port on this network and
                            // hypervisor, and is null when there is no such port or CustomPorts is
                            // null.
                            return new NetworkHostBinding
                            {
                                Host = host,
                                VirtualSwitch = VirtualSwitches.Where(sw => sw.Id == nb.VirtualSwitchId).Select(sw => sw.Name).First(),
                                IP = CustomPorts?.Where(port => string.Equals(port.NetworkName, net.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(port.HypervisorId, nb.HypervisorId, StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.IpAddress.ToString()
                            };
                        }).ToArray()
                    };
                }).ToArray()
            };

            // The base class writes the file, so the scenario and network section must be filled
            // in before this call.
            base.SaveToXmlTemplate(fileName, xmlConfigurationTemplate);
        }

        /// <inheritdoc />
        public override void LoadXmlConfiguration()
        {
            // XML network names are compared with the known Networks while ignoring case.
            var unknownNetworks = XmlConfiguration.Network.Networks.Select(n => new
            {
                Name = n.Name
            }).Where(item => !Networks.Any(n => string.Equals(n.Name, item.Name, StringComparison.OrdinalIgnoreCase))).ToArray();

            if (unknownNetworks.Any())
            {
                // Every unknown name is listed, comma-separated, and the base load does not run.
                throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigUnknownNetworks, string.Join(",", unknownNetworks.Select(n => n.Name))));
            }

            base.LoadXmlConfiguration();
        }

        /// <inheritdoc />
        string IGuestOsConfiguration<HypervXmlConfigurationTemplate>.XmlConfigurationPath
        {
            // This explicit interface implementation reads and writes the same base property as
            // the class's own XmlConfigurationPath.
            get => base.XmlConfigurationPath;
            set => base.XmlConfigurationPath = value;
        }
    }
}
