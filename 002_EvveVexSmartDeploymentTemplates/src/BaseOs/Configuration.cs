/*
 * Holds the settings for a two-server deployment, keeping most per-server values in two-slot
 * arrays where index 0 belongs to Server1 and index 1 to Server2. Store writes everything as named
 * entries, and Restore takes them back one name at a time, first offering each name to the base
 * class and then to the witness, install and EULA parts. Validate checks addresses, port roles,
 * paths, the cluster name and the password, and GetSummary builds a report per server from the
 * same arrays. PortCollection objects read the live NIC and FC arrays, so values restored into
 * those arrays show up in port lists without rebuilding anything.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.ClusterStorage;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Install;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace EvveVex.SmartDeployment.Templates.BaseOs
{
    public class Configuration : CloneableConfiguration<Configuration>, IProductSpecificConfiguration, IEulaConfiguration, Engine.Common.Validation.IWithValidation, IDcsAdminConfiguration
    {
        public static readonly Version MinSupportedBuild = new Version(15, 0, 600, 0);

        public StorableConnectionData Server1 { get; set; }
        public StorableConnectionData Server2 { get; set; }
        public string Domain ;

        /// <summary>
        /// Each outer array has one slot per server, and the constructor fills both slots with
        /// empty arrays, so code that iterates them never meets null before a restore.
        /// </summary>
        public NicConfiguration[][] NicConfiguration = new NicConfiguration[2][];
        public FcConfiguration[][] FcConfiguration = new FcConfiguration[2][];

        /// <summary>
        /// These per-server values are indexed like the port arrays, but Restore replaces each
        /// whole array, so stored data is expected to hold two entries because Validate and
        /// GetSummary read indexes 0 and 1.
        /// </summary>
        public string[] SSVPath = new string[2];
        public bool[] VirtualizationOnly = new bool[2];
        public string[] CacheSize = new string[2];

        /// <summary>
        /// Each collection holds this object and a server index and rereads the arrays on every
        /// call, so nothing here needs a refresh after Restore replaces an array slot.
        /// </summary>
        public readonly PortCollection[] AllPorts = new PortCollection[2];

        public bool PortRolesAssigned { get; set; }

        /// <summary>
        /// Starts empty rather than null so that Validate can run Any over it without a null check.
        /// </summary>
        public ClusterNetworkConfiguration[] ClusterConfiguration = new ClusterNetworkConfiguration[0];
        /// <summary>
        /// The witness part stores and restores its own entries within this object's stream, and
        /// Restore consults it before the names handled here.
        /// </summary>
        public ClusterStorage.Configuration WitnessConfiguration = new ClusterStorage.Configuration { StorageDiskName = "Witness", StorageDiskSize = "1", postfix = "_witness" };
        internal Install.Configuration InstallConfiguration = new Install.Configuration();

        public string ClusterName;

        internal string WorkingNode;

        public string[] ServerSteps = StepProperties.ServerStepNames;

        #region Settings

        /// <summary>
        /// These flags change Validate: AskCacheSize turns on the cache size check, and the two
        /// NotRequired flags drop the mirror check and the iSCSI front-end check.
        /// </summary>
        public bool AskCacheSize;
        public bool AskVirtualizationOnly;
        public bool MirrorRoleNotRequired;
        public bool FiberChannelAllowsFrontEndRole;
        public bool LoopBackNotRequired;

        #endregion


        /// <summary>
        /// Server1 starts with Host taken from Machine.FQDN and Server2 starts empty. The loop
        /// gives both servers empty port arrays, a port collection and the default SSV path, while
        /// VirtualizationOnly stays false and CacheSize stays null.
        /// </summary>
        public Configuration()
        {
            Server1 = new StorableConnectionData { Host = Machine.FQDN };
            Server2 = new StorableConnectionData();

            for (int i = 0; i < 2; i++)
            {
                NicConfiguration[i] = new NicConfiguration[0];
                FcConfiguration[i] = new FcConfiguration[0];
                AllPorts[i] = new PortCollection(this, i);
                SSVPath[i] = SSVHelper.DefaultPath;
            }
        }

        public override bool Restore(string name, string value)
        {
            // Short-circuit order matters here: the first part that recognises a name takes it, so
            // a name known to the base class, the witness, install or EULA parts never reaches the
            // switch below.
            if (base.Restore(name, value) || WitnessConfiguration.Restore(name, value) || InstallConfiguration.Restore(name, value) || _eulaConfiguration.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case "XmlConfigurationPath":
                    XmlConfigurationPath = StorableItem.RestoreString(value);
                    break;

                case "Server1":
                    Server1 = StorableItem.RestoreObject<StorableConnectionData>(value);
                    break;

                case "Server2":
                    Server2 = StorableItem.RestoreObject<StorableConnectionData>(value);
                    break;

                case "WorkingNode":
                    WorkingNode = StorableItem.RestoreString(value);
                    break;

                case "Domain":
                    Domain = StorableItem.RestoreString(value);
                    break;

                // The digit suffix is the server number plus one, so NicConfiguration1 fills slot
                // 0 and NicConfiguration2 fills slot 1; the FC entries follow the same rule.
                case "NicConfiguration1":
                    NicConfiguration[0] = StorableItem.RestoreObjectArray<NicConfiguration>(value);
                    break;

                case "NicConfiguration2":
                    NicConfiguration[1] = StorableItem.RestoreObjectArray<NicConfiguration>(value);
                    break;

                case "FcConfiguration1":
                    FcConfiguration[0] = StorableItem.RestoreObjectArray<FcConfiguration>(value);
                    break;

                case "FcConfiguration2":
                    FcConfiguration[1] = StorableItem.RestoreObjectArray<FcConfiguration>(value);
                    break;

                case "PortRolesAssigned":
                    PortRolesAssigned = StorableItem.RestoreValue<bool>(value);
                    break;

                case "SSVPath":
                    SSVPath = StorableItem.RestoreStringArray(value);
                    break;

                case "VirtualizationOnly":
                    VirtualizationOnly = StorableItem.RestoreValArray<bool>(value);
                    break;

                case "CacheSize":
                    CacheSize = StorableItem.RestoreStringArray(value);
                    break;

                case "NullPortAvailable":
                    NullPortAvailable = StorableItem.RestoreValue<bool>(value);
                    break;

                case "DisableAutoLogin":
                    DisableAutoLogin = StorableItem.RestoreValue<bool>(value);
                    break;

                case "ClusterName":
                    ClusterName = StorableItem.RestoreString(value);
                    break;

                case "ClusterConfiguration":
                    ClusterConfiguration = StorableItem.RestoreObjectArray<ClusterNetworkConfiguration>(value);
                    break;
                case "Password":
                    {
                        var password = StorableItem.RestoreObject<SecureStorableString>(value);
                        DcsAdminPassword = password.Value;
                    }
                    break;
                case "ProductType":
                    ProductType = StorableItem.RestoreString(value);
                    break;
                // Assigning through the property also loads the EULA text when the file exists, as
                // the EulaFilePath setter shows.
                case "EulaFilePath":
                    EulaFilePath = StorableItem.RestoreString(value);
                    break;

                // Unknown names return false so the caller can offer them to another reader.
                default:
                    return false;
            }

            return true;
        }

        public override void Store(System.Text.StringBuilder storage)
        {
            base.Store(storage);
            InstallConfiguration.Store(storage);

            StorableItem.StoreObject(storage, "Server1", Server1);
            StorableItem.StoreObject(storage, "Server2", Server2);
            StorableItem.StoreString(storage, "WorkingNode", WorkingNode);
            StorableItem.StoreString(storage, "Domain", Domain);
            StorableItem.StoreObjectArray(storage, "NicConfiguration1", NicConfiguration[0]);
            StorableItem.StoreObjectArray(storage, "NicConfiguration2", NicConfiguration[1]);
            StorableItem.StoreObjectArray(storage, "FcConfiguration1", FcConfiguration[0]);
            StorableItem.StoreObjectArray(storage, "FcConfiguration2", FcConfiguration[1]);
            StorableItem.StoreValue(storage, "PortRolesAssigned", PortRolesAssigned);
            StorableItem.StoreStringArray(storage, "SSVPath", SSVPath);
            StorableItem.StoreValArray(storage, "VirtualizationOnly", VirtualizationOnly);
            StorableItem.StoreStringArray(storage, "CacheSize", CacheSize);
            StorableItem.StoreValue(storage, "NullPortAvailable", NullPortAvailable);
            StorableItem.StoreValue(storage, "DisableAutoLogin", DisableAutoLogin);

            WitnessConfiguration.Store(storage);

            StorableItem.StoreString(storage, "ClusterName", ClusterName);
            StorableItem.StoreObjectArray(storage, "ClusterConfiguration", ClusterConfiguration);
            // The password is wrapped to match the Password case in Restore, which reads the
            // object back and keeps only its Value.
            var password = new SecureStorableString { Value = DcsAdminPassword };
            StorableItem.StoreObject(storage, "Password", password);
            StorableItem.StoreString(storage, "ProductType", ProductType);

            _eulaConfiguration.Store(storage);
            // The path is written after the EULA part's own entries, so when entries are restored
            // in written order, a file that still exists has its text replace the restored Eula.
            StorableItem.StoreString(storage, "EulaFilePath", EulaFilePath);
        }

        /// <summary>
        /// Runs lazily as an iterator, so no check runs until a caller enumerates the results. Each
        /// failing check yields its own result, keyed by a field name, rather than stopping at the
        /// first error.
        /// </summary>
        public virtual IEnumerable<Engine.Common.Validation.ValidationResult> Validate()
        {
            string error;

            foreach (var result in StorableConnectionData.Validate(Server1, "Server1", false))
            {
                yield return result;
            }

            foreach (var result in StorableConnectionData.Validate(Server2, "Server2", false))
            {
                yield return result;
            }

            // Static address fields are checked only for adapters with DHCP off. Each key holds
            // the server index and then the adapter index, so IP_1_0 means the first adapter of
            // Server2.
            for (var node = 0; node < NicConfiguration.Length; node++)
            {
                for (var nic = 0; nic < NicConfiguration[node].Length; nic++)
                {
                    var nicConfiguration = NicConfiguration[node][nic];
                    if (!nicConfiguration.DhcpEnabled)
                    {
                        if (!Validator.CheckIPAddress(nicConfiguration.Ip))
                        {
                            yield return new Engine.Common.Validation.ValidationResult(string.Format("IP_{0}_{1}", node, nic), "Invalid IP address");
                        }

                        if (!Validator.CheckMask(nicConfiguration.Mask))
                        {
                            yield return new Engine.Common.Validation.ValidationResult(string.Format("Mask_{0}_{1}", node, nic), "Invalid mask");
                        }

                        if (!Validator.CheckDns(nicConfiguration.Dns))
                        {
                            yield return new Engine.Common.Validation.ValidationResult(string.Format("Dns_{0}_{1}", node, nic), "Invalid DNS address");
                        }

                        if (!Validator.CheckGateway(nicConfiguration.Gateway))
                        {
                            yield return new Engine.Common.Validation.ValidationResult(string.Format("Gateway_{0}_{1}", node, nic), "Invalid gateway address");
                        }
                    }
                }
            }

            // Role checks use the combined NIC and FC list of each server. A front-end port is
            // always required, a NIC front-end port is required unless LoopBackNotRequired is set,
            // and a mirror port is required unless MirrorRoleNotRequired is set. For example, a
            // server whose only front-end port is FC fails the second check when
            // LoopBackNotRequired is false.
            for (var node = 0; node < 2; node++)
            {
                var ports = AllPorts[node].GetList();

                var name = string.Format("PortRoles_{0}", node);

                if (!ports.Any(p => p.IsFrontEnd))
                {
                    yield return new Engine.Common.Validation.ValidationResult(name, "At least one port should have the front end role.");
                }

                if (!LoopBackNotRequired)
                {
                    if (!ports.Any(p => p.IsFrontEnd && p is NicConfiguration))
                    {
                        yield return new Engine.Common.Validation.ValidationResult(name, "At least one iSCSI port should have front end role.");
                    }
                }

                if (!MirrorRoleNotRequired)
                {
                    if (!ports.Any(p => p.IsMirror))
                    {
                        yield return new Engine.Common.Validation.ValidationResult(name, "At least one port should have the mirror role.");
                    }
                }

                // The SSV path check supplies its own error text through error, and the same
                // variable is reused by the checks that follow.
                if (!Validator.CheckSSVPath(SSVPath[node], out error))
                {
                    yield return new Engine.Common.Validation.ValidationResult(string.Format("SSVPath_{0}", node), error);
                }

                // Cache size is checked only when AskCacheSize is set, because && skips the check
                // otherwise.
                if (AskCacheSize && !Validator.CheckCacheSizeGB(CacheSize[node], out error))
                {
                    yield return new Engine.Common.Validation.ValidationResult(string.Format("CacheSize_{0}", node), error);
                }
            }

            // ClusterName must pass the NetBIOS name check, which supplies the error text.
            if (!Validator.CheckNetbiosName(ClusterName, out error))
            {
                yield return new Engine.Common.Validation.ValidationResult("ClusterName", error);
            }

            // Disabled networks are not checked, and any number of bad addresses yields only one
            // result under a single key.
            if (ClusterConfiguration.Any(network => network.IsEnabled && !Validator.CheckIPAddress(network.Ip)))
            {
                yield return new Engine.Common.Validation.ValidationResult("ClusterConfiguration", "Invalid IP address");
            }

            if (!Validator.CheckPassword(DcsAdminPassword, out error))
            {
                yield return new Engine.Common.Validation.ValidationResult("Password", error);
            }

            // EULA results come last, after every field of this object.
            foreach (var result in _eulaConfiguration.Validate())
            {
                yield return result;
            }
        }

        /// <summary>
        /// Builds one report item per port of the given server, NICs first and then FC ports, each
        /// with a role line. NICs also get a DHCP line and, when DHCP is off, their four static
        /// address lines.
        /// </summary>
        protected IEnumerable<ConfigurationReportItem> GetNics(int server)
        {
            var result = new List<ConfigurationReportItem>();

            foreach (var port in AllPorts[server].GetList())
            {
                var portConfig = new ConfigurationReportItem
                {
                    Name = ConfigurationBase.NETWORK_ADAPTER,
                    Description = port.Name
                };

                // Only NICs carry address data, so FC ports get just the role line.
                if (port is NicConfiguration nicConfig)
                {
                    portConfig.ChildItems.Add(new ConfigurationReportItem
                    {
                        Name = ConfigurationBase.DHCP,
                        Description = nicConfig.DhcpEnabled ? "Enabled" : "Disabled"
                    });
                    if (!nicConfig.DhcpEnabled)
                    {
                        portConfig.ChildItems.Add(new ConfigurationReportItem
                        {
                            Name = ConfigurationBase.IP_ADDRESS,
                            Description = nicConfig.Ip
                        });
                        portConfig.ChildItems.Add(new ConfigurationReportItem
                        {
                            Name = ConfigurationBase.SUBNET_MASK,
                            Description = nicConfig.Mask
                        });
                        portConfig.ChildItems.Add(new ConfigurationReportItem
                        {
                            Name = ConfigurationBase.DNS_SERVER,
                            Description = nicConfig.Dns
                        });
                        portConfig.ChildItems.Add(new ConfigurationReportItem
                        {
                            Name = ConfigurationBase.GATEWAY,
                            Description = nicConfig.Gateway
                        });
                    }
                }

                // Roles are joined in a fixed order, so a front-end and back-end port shows
                // "Front-end, Back-end", and a port with no role gets an empty description.
                var portType = new List<string>();
                if (port.IsFrontEnd)
                {
                    portType.Add("Front-end");
                }

                if (port.IsMirror)
                {
                    portType.Add("Mirror");
                }

                if (port.IsBackEnd)
                {
                    portType.Add("Back-end");
                }

                portConfig.ChildItems.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.PORT_ROLE_CONFIGURATION,
                    Description = string.Join(", ", portType)
                });

                result.Add(portConfig);
            }

            return result;
        }

        /// <summary>
        /// Builds two top-level items, Server1 then Server2, each holding that server's SSV
        /// installer path followed by its port items from GetNics.
        /// </summary>
        public override ConfigurationReport GetSummary(string summaryName)
        {
            var result = new ConfigurationReport();
            var dcSrvItem1 = new ConfigurationReportItem
            {
                Name = ConfigurationBase.EVVEVEX_SERVER,
                Description = Server1.Host
            };
            dcSrvItem1.ChildItems.Add(new ConfigurationReportItem
            {
                Name = ConfigurationBase.EVVEVEX_INSTALLER,
                Description = SSVPath[0]
            });
            dcSrvItem1.ChildItems.AddRange(GetNics(0));

            var dcSrvItem2 = new ConfigurationReportItem
            {
                Name = ConfigurationBase.EVVEVEX_SERVER,
                Description = Server2.Host
            };
            dcSrvItem2.ChildItems.Add(new ConfigurationReportItem
            {
                Name = ConfigurationBase.EVVEVEX_INSTALLER,
                Description = SSVPath[1]
            });
            dcSrvItem2.ChildItems.AddRange(GetNics(1));

            result.Items.Add(dcSrvItem1);
            result.Items.Add(dcSrvItem2);

            return result;
        }

        /// <summary>
        /// This value comes from the install part, not from Server1 or Server2 here.
        /// </summary>
        internal StorableConnectionData OperationalServer => InstallConfiguration.OperationalServer;
        #region IDcsAdminConfiguration

        public string DcsAdminPassword { get; set; }

        /// <summary>
        /// Skipping the admin setup is never allowed: both flags read false, setting either one to
        /// true throws InvalidOperationException, and setting false does nothing.
        /// </summary>
        public bool SkipDcsAdminConfiguration { get { return false; } set { if (value) throw new InvalidOperationException(); } }

        public bool CanSkipDcsAdminConfiguration { get { return false; } set { if (value) throw new InvalidOperationException(); } }

        /// <summary>
        /// Builds a new credential on each read for the local DcsAdmin account, using the current
        /// DcsAdminPassword.
        /// </summary>
        internal NetworkCredential dcsAdmin
        {
            get
            {
                return new NetworkCredential(@".\DcsAdmin", DcsAdminPassword);
            }
        }
        #endregion IDcsAdminConfiguration

        #region IProductSpecificConfiguration

        public bool NullPortAvailable { get; set; }

        public bool DisableAutoLogin { get; set; }

        public string ProductType { get; set; }

        #endregion IProductSpecificConfiguration

        #region IEulaConfiguration

        /// <summary>
        /// The EULA members forward to _eulaConfiguration, so its Store, Restore and Validate see
        /// the same values that are set here.
        /// </summary>
        public string Eula { get { return _eulaConfiguration.Eula; } set { _eulaConfiguration.Eula = value; } }

        public bool EulaAccepted { get { return _eulaConfiguration.EulaAccepted; } set { _eulaConfiguration.EulaAccepted = value; } }

        public bool CanSkipEula { get { return _eulaConfiguration.CanSkipEula; } set { _eulaConfiguration.CanSkipEula = value; } }

        private string _eulaFilePath;
        private readonly EulaConfiguration _eulaConfiguration = new EulaConfiguration();

        /// <summary>
        /// Setting the path reads the file's text into Eula when the file exists. For a missing
        /// file or a null path, Eula keeps its previous text, but the path itself is still saved.
        /// </summary>
        public string EulaFilePath
        {
            get { return _eulaFilePath; }
            set
            {
                _eulaFilePath = value;
                if (File.Exists(_eulaFilePath))
                {
                    Eula = File.ReadAllText(_eulaFilePath);
                }
            }
        }

        #endregion IEulaConfiguration
    }
}
