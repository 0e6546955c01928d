/*
 * Loads the Hyper-V hosts, virtual switches, networks and network bindings from the cluster
 * configuration singleton into view models, lets the user edit them through four commands, and
 * writes them back into a guest OS configuration. SetValues must run before the commands or
 * SaveConfiguration, because they all read the shared _hosts and _networks arrays it fills.
 * SetValues gives each host one binding per network, and adding or removing a network updates
 * every host's bindings to keep that pairing. Every network view model gets the same host array
 * and selected host through the Hosts and SelectedHost setters. Error changes on editable switches
 * and networks re-raise CanExecuteChanged on the save command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.Integrations.Common.Core;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using EvveVex.SmartDeployment.Templates.Helpers;
using NetworkConfiguration = EvveVex.SmartDeployment.Templates.GuestOs.NetworkConfiguration;
using VirtualSwitchConfiguration = EvveVex.SmartDeployment.Templates.GuestOs.VirtualSwitchConfiguration;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class NetworkConfigurationSectionViewModel : ConfigurationSectionViewModel
    {
        /// <summary>
        /// Hosts sorted by name: configured hypervisors plus, in scalability mode, discovered
        /// hypervisors marked read-only.
        /// </summary>
        HostNetworkViewModel[] _hosts;
        /// <summary>
        /// Networks shared by all hosts; each host's NetworkBindingViewModel points at these same
        /// instances.
        /// </summary>
        NetworkViewModel[] _networks;
        /// <summary>
        /// Currently selected host; SetValues assigns this field directly, so no change
        /// notification is raised on load.
        /// </summary>
        HostNetworkViewModel _selectedHost;

        #region Commands

        /// <summary>
        /// Each command handler ignores its parameter and acts on the selected host, switch or
        /// binding.
        /// </summary>
        public RelayCommand NetworkConfigAddSwitchCommand { get; set; }

        public RelayCommand NetworkConfigRemoveSwitchCommand { get; set; }

        public RelayCommand NetworkConfigAddNetworkBindingCommand { get; set; }

        public RelayCommand NetworkConfigRemoveNetworkBindingCommand { get; set; }

        #endregion

        #region UI State Data

        /// <summary>
        ///     Gets or sets the selected switch
        /// </summary>
        public SwitchViewModel SelectedSwitch { get; set; }

        /// <summary>
        ///     Gets or sets the selected network binding
        /// </summary>
        public NetworkBindingViewModel SelectedNetworkBinding { get; set; }

        #endregion


        /// <summary>
        ///     Constructor
        /// </summary>
        public NetworkConfigurationSectionViewModel() : base(WizardPage.NetworkConfigurationWindow, Resources.NetworkConfigDisplayName)
        {
            InitializeBase();
            Initialize();
        }

        /// <summary>
        ///     Initialization logic
        /// </summary>
        void Initialize()
        {
            // Assign commands
            NetworkConfigAddSwitchCommand = new RelayCommand(NetworkConfigAddSwitch);
            NetworkConfigRemoveSwitchCommand = new RelayCommand(NetworkConfigRemoveSwitch);
            NetworkConfigAddNetworkBindingCommand = new RelayCommand(NetworkConfigAddNetworkBinding);
            NetworkConfigRemoveNetworkBindingCommand = new RelayCommand(NetworkConfigRemoveNetworkBinding);
        }

        /// <summary>
        /// Replacing the host array also pushes it to every network, so each network view shows the
        /// same host list.
        /// </summary>
        public HostNetworkViewModel[] Hosts
        {
            get { return _hosts; }
            set
            {
                if (_hosts == value)
                    return;

                _hosts = value;
                RaisePropertyChanged("Hosts");

                // Networks must already be set here; a null network array would throw
                // NullReferenceException.
                foreach (var net in Networks)
                    net.Hosts = value;
            }
        }

        public NetworkViewModel[] Networks
        {
            get { return _networks; }
            set
            {
                if (_networks == value)
                    return;

                _networks = value;
                RaisePropertyChanged("Networks");
            }
        }

        /// <summary>
        /// Changing the selection also changes CanEditSelectedHostNetwork, so both notifications
        /// are raised before the selection is passed to each network.
        /// </summary>
        public HostNetworkViewModel SelectedHost
        {
            get { return _selectedHost; }
            set
            {
                if (_selectedHost == value)
                    return;

                _selectedHost = value;
                RaisePropertyChanged("SelectedHost");
                RaisePropertyChanged("CanEditSelectedHostNetwork");

                foreach (var net in Networks)
                    net.SelectedHost = value;
            }
        }

        /// <summary>
        /// True only when the base section allows VM resource edits and a host is selected that is
        /// not read-only, so discovered hosts in scalability mode stay locked.
        /// </summary>
        public bool CanEditSelectedHostNetwork
        {
            get { return CanEditVmResources && _selectedHost != null && !_selectedHost.IsReadOnly; }
        }

        /// <summary>
        /// Display strings for every NetworkType except None; a network stores its type as one of
        /// these descriptions, and SaveConfiguration maps it back with GetValueByDescription.
        /// </summary>
        public string[] NetworkTypes
        {
            get
            {
                return Enum.GetValues(typeof(NetworkType)).Cast<NetworkType>().Where(t => t != NetworkType.None)
                    .Select(t => t.GetDescription()).ToArray();
            }
        }

        /// <summary>
        ///     Add a virtual switch to the selected host
        /// </summary>
        /// <param name="obj">Not used</param>
        void NetworkConfigAddSwitch(object obj)
        {
            // Without a selected host there is nowhere to add the switch; the new switch gets a
            // name not already used on that host, an uppercase GUID id and weight-based bandwidth
            // reservation.
            if (_selectedHost == null)
                return;

            // Generate a new name for a switch on the selected host
            var switchName = NetworkName.GetNextName(_selectedHost.AdapterSwitches.Select(item => item.Name).ToArray(),
                Settings.Default.NewVirtualSwitchName);

            // Create a new switch
            var vSwitch = new SwitchViewModel
            {
                Name = switchName,
                Id = Guid.NewGuid().ToString().ToUpper(),
                BandwidthReservationMode = BandwidthReservationMode.Weight,
                IsReadOnly = false
            };

            // Keeps the save command's enabled state in step with the new switch's validation
            // errors.
            vSwitch.ErrorChanged += SaveConfigSectionCommand.RaiseCanExecuteChanged;

            // A fresh list is built and assigned back so the AdapterSwitches and BindingSwitches
            // setters see new arrays; both arrays hold the same switch instances.
            var switches = _selectedHost.AdapterSwitches.ToList();
            switches.Add(vSwitch);

            // Update the available switches
            _selectedHost.AdapterSwitches = switches.ToArray();
            _selectedHost.BindingSwitches = switches.ToArray();
        }

        /// <summary>
        ///     Remove the selected switch from the selected host
        /// </summary>
        /// <param name="obj">Not used</param>
        void NetworkConfigRemoveSwitch(object obj)
        {
            // Read-only switches come from configuration entries with Operation None and cannot be
            // removed; any bindings using the switch are unbound first so no binding points at a
            // removed switch.
            if (_selectedHost == null || SelectedSwitch == null || SelectedSwitch.IsReadOnly)
                return;

            // Clear the switch from any bindings
            foreach (var binding in _selectedHost.NetworkBindings.Where(item => item.Switch?.Id == SelectedSwitch.Id))
                binding.Switch = null;

            // Remove the selected switch from the selected host
            var switches = _selectedHost.AdapterSwitches.Where(vSwitch => 
                    !string.Equals(vSwitch.Id, SelectedSwitch.Id, StringComparison.OrdinalIgnoreCase)).ToList();

            // Update the available switches
            _selectedHost.AdapterSwitches = switches.ToArray();
            // The filter matches ids ignoring case, and both switch lists are reset so the adapter
            // list and the binding list stay identical.
            _selectedHost.BindingSwitches = switches.ToArray();
        }

        /// <summary>
        ///     Add a network binding to the selected host
        /// </summary>
        /// <param name="obj">Not used</param>
        void NetworkConfigAddNetworkBinding(object obj)
        {
            // Needs loaded hosts, and _networks must be non-null as well. The new network gets a
            // name unused among all networks, type Internal, DHCP on, empty address fields and a
            // fresh uppercase GUID id.
            if (_hosts == null)
                return;

            // Generate a new name for a network on the selected host
            var netName = NetworkName.GetNextName(_networks.Select(item => item.Name).ToArray(), Settings.Default.NewNetworkName);

            // Create a new network
            var newNetwork = new NetworkViewModel
            {
                Name = netName,
                Type = NetworkType.Internal.GetDescription(),
                IsDhcp = true,
                IpRange = string.Empty,
                DnsServers = string.Empty,
                DefaultGateway = string.Empty,
                Id = Guid.NewGuid().ToString().ToUpper()
            };

            // Ties the new network's validation errors to the save command's enabled state.
            newNetwork.ErrorChanged += SaveConfigSectionCommand.RaiseCanExecuteChanged;

            // Assigning a new array through the Networks setter raises the change notification for
            // the list.
            var networks = _networks.ToList();

            networks.Add(newNetwork);

            // Update the available networks
            Networks = networks.ToArray();

            // Add network bindings for each host
            foreach (var host in _hosts)
            {
                // Every host gets a binding for the new network with no switch and no static IP,
                // so each host keeps one binding per network.
                var hostBindings = host.NetworkBindings.ToList();

                hostBindings.Add(new NetworkBindingViewModel
                {
                    Network = newNetwork
                });

                host.NetworkBindings = hostBindings.ToArray();
            }

            // Set last so the new network shares the same host array and selection as the networks
            // loaded in SetValues.
            newNetwork.SelectedHost = _selectedHost;
            newNetwork.Hosts = _hosts;
        }

        /// <summary>
        ///     Remove the selected network binding from the selected host
        /// </summary>
        /// <param name="obj">Not used</param>
        void NetworkConfigRemoveNetworkBinding(object obj)
        {
            // Removes the whole network of the selected binding, not just one host's binding: the
            // network is dropped from the list and its bindings are dropped from every host, with
            // ids compared ignoring case.
            if (_hosts == null || SelectedNetworkBinding == null)
                return;

            // Get the parent network
            var networkId = SelectedNetworkBinding.Network.Id;

            // Remove the selected network
            Networks = _networks.Where(network =>
                !string.Equals(network.Id, networkId, StringComparison.OrdinalIgnoreCase)).ToArray();

            // Remove bindings from all hosts
            foreach (var host in _hosts)
                host.NetworkBindings = host.NetworkBindings.Where(networkBinding =>
                    !string.Equals(networkBinding.Network.Id, networkId, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// Passes only when every network has a null or whitespace Error and every switch on every
        /// host has a null or empty Error.
        /// </summary>
        protected override bool ValidateFields(object obj)
        {
            return _networks.All(network => string.IsNullOrWhiteSpace(network.Error))
                   && _hosts.All(host => host.AdapterSwitches.All(vSwitch => string.IsNullOrEmpty(vSwitch.Error)));
        }

        /// <summary>
        /// Runs the full configuration validation and keeps only the results named
        /// NetworkSettingsTag.
        /// </summary>
        protected override IEnumerable<ValidationResult> ValidateSection(IHypervGuestOsConfiguration config)
        {
            var tags = new[]
            {
                "NetworkSettingsTag"
            };

            return config.Validate().Where(r => tags.Contains(r.Name));
        }

        /// <summary>
        /// Flattens each host's switches, bindings and static IPs into shared lists tagged with the
        /// host name, which SetValues took from the hypervisor id.
        /// </summary>
        protected override void SaveConfiguration(IHypervGuestOsConfiguration config)
        {
            // Add switch changes
            var vSwitches = new List<VirtualSwitchConfiguration>();
            // Add network bindings
            var bindings = new List<NetworkBinding>();
            // Add custom ports
            var customPorts = new List<CustomPortConfiguration>();
            
            // Iterate over all hosts available
            foreach (var host in _hosts)
            {
                // Add switch changes
                var switches = host.AdapterSwitches.Select(vSwitch => new VirtualSwitchConfiguration
                    {
                        HypervisorId = host.Name,
                        Id = vSwitch.Id,
                        InventoryId = vSwitch.InventoryId,
                        Name = vSwitch.Name,
                        BandwidthReservationMode = vSwitch.BandwidthReservationMode,
                        Operation = vSwitch.IsReadOnly ? ConfigurationOperation.None : ConfigurationOperation.AddOrUpdate
                    }).ToList();

                // Read-only switches are written with Operation None and editable ones with
                // AddOrUpdate, so existing unchanged switches pass through untouched.
                vSwitches.AddRange(switches);

                // Add network bindings
                var networkBindings = host.NetworkBindings.Select(networkBinding => new NetworkBinding
                    {
                        HypervisorId = host.Name,
                        NetworkName = networkBinding.Network.Name,
                        VirtualSwitchId = networkBinding.Switch?.Id
                    }).ToList();

                // Bindings are keyed by host and network name, not network id; an unbound network
                // gets a null VirtualSwitchId.
                bindings.AddRange(networkBindings);

                // Add custom ports
                var networkCustomPorts = host.NetworkBindings.Where(networkBinding => !string.IsNullOrEmpty(networkBinding.StaticIp))
                    .Select(networkBinding => new CustomPortConfiguration
                    {
                        HypervisorId = host.Name,
                        NetworkName = networkBinding.Network.Name,
                        IpAddress = System.Net.IPAddress.Parse(networkBinding.StaticIp.Trim())
                    }).ToList();

                // Custom ports exist only for bindings with a non-empty static IP; IPAddress.Parse
                // throws FormatException on text that is not an address.
                customPorts.AddRange(networkCustomPorts);
            }

            // Add network changes
            var networks = _networks.Select(network => new NetworkConfiguration
            {
                Name = network.Name,
                NetworkType = EnumAttributes.GetValueByDescription<NetworkType>(network.Type),
                UseDhcp = network.IsDhcp,
                Network = string.IsNullOrEmpty(network.IpRange) ? null : System.Net.IPAddress.Parse(network.IpRange.Split('/')[0].Trim()),
                Cidr = string.IsNullOrEmpty(network.IpRange) ? (byte)0 : byte.Parse(network.IpRange.Split('/')[1].Trim()),
                DnsServers = string.IsNullOrEmpty(network.DnsServers) ? null : network.DnsServers.Split(',').Select(item => System.Net.IPAddress.Parse(item.Trim())).ToArray(),
                DefaultGateway = string.IsNullOrEmpty(network.DefaultGateway) ? null : System.Net.IPAddress.Parse(network.DefaultGateway.Trim())
            }).ToArray();

            // Update the physical adapters
            foreach (var host in _hosts)
                foreach (var item in host.PhysicalAdapters)
                {
                    // First throws if the configuration has no adapter with this inventory id;
                    // SetValues built the host adapters from this same configuration list. The
                    // adapter takes the id of the first switch on the host attached to it by name,
                    // and IsBound is true if any switch uses it.
                    var physicalAdapter = config.PhysicalAdapters.First(pa =>
                        pa.InventoryId.Equals(item.InventoryId, StringComparison.OrdinalIgnoreCase));

                    // Associate adapter with the virtual switch
                    physicalAdapter.VirtualSwitchId =
                        host.AdapterSwitches.FirstOrDefault(vSwitch => 
                                string.Equals(vSwitch.PhysicalAdapter?.Name, physicalAdapter.Name, StringComparison.OrdinalIgnoreCase))?.Id;

                    // Adapter is bound if it is associated with at least one virtual switch
                    physicalAdapter.IsBound = host.AdapterSwitches.Any(vSwitch => 
                        string.Equals(vSwitch.PhysicalAdapter?.Name, physicalAdapter.Name, StringComparison.OrdinalIgnoreCase));
                }   // foreach (var item in adapters) - Physical adapter

            // These arrays replace the configuration's lists outright rather than merging with
            // them.
            config.VirtualSwitches = vSwitches.ToArray();
            config.Networks = networks;
            config.NetworkBindings = bindings.ToArray();
            config.CustomPorts = customPorts.ToArray();
        }

        /// <summary>
        /// Rebuilds all view state from the cluster configuration singleton, replacing the current
        /// hosts and networks.
        /// </summary>
        protected override void SetValues()
        {
            // Configured hypervisors are editable; their id becomes the host name used for every
            // later match.
            var hosts = Model.Cluster.GetInstance().Configuration.Hypervisors.Select(hypervisor => new HostNetworkViewModel
            {
                Name = hypervisor.Id,
                IsReadOnly = false
            }).ToList();

            // In scalability mode the configuration is cast to the scalability type, and its
            // discovered hypervisors are added as read-only hosts; a null discovered list adds
            // nothing.
            if (IsScalability)
            {
                var discoveredHosts = ((HypervGuestOsScalabilityConfiguration)Cluster.GetInstance().Configuration).DiscoveredConfiguration.Hypervisors?.Select(hypervisor =>
                    new HostNetworkViewModel
                {
                    Name = hypervisor.Id,
                    IsReadOnly = true
                }).ToList();

                if (discoveredHosts != null)
                    hosts.AddRange(discoveredHosts);
            }

            // Order by hostname
            _hosts = hosts.OrderBy(h => h.Name).ToArray();

            // Each network view model is created once, and every host's bindings share these
            // instances.
            _networks = Model.Cluster.GetInstance().Configuration.Networks.Select(CreateNetworkViewModel).ToArray();

            foreach (var host in _hosts)
            {
                // Find the available physical adapters for the host
                var physicalAdapters = Model.Cluster.GetInstance().Configuration.PhysicalAdapters.Where(adapter => 
                    string.Equals(adapter.HypervisorId, host.Name, StringComparison.OrdinalIgnoreCase)).Select(adapter =>
                        new PhysicalAdapterViewModel
                        {
                            Name = adapter.Name,
                            InventoryId = adapter.InventoryId
                        }).ToArray();

                // A host's adapters are the configuration adapters whose HypervisorId matches the
                // host name, ignoring case.
                host.PhysicalAdapters = physicalAdapters;

                // Find the virtual switches on the host - there could be more or less than the number of adapters available
                var switches = Model.Cluster.GetInstance().Configuration.VirtualSwitches.Where(vSwitch => 
                    string.Equals(vSwitch.HypervisorId, host.Name, StringComparison.OrdinalIgnoreCase)).Select(vSwitch =>
                    {
                        // A switch's attached adapter is the configuration adapter whose
                        // VirtualSwitchId equals the switch id, mapped to this host's adapter view
                        // model by name; if none matches, PhysicalAdapter stays null.
                        var physicalAdapter = 
                            Model.Cluster.GetInstance().Configuration.PhysicalAdapters.FirstOrDefault(adapter =>
                                vSwitch.Id.Equals(adapter.VirtualSwitchId, StringComparison.OrdinalIgnoreCase));

                        PhysicalAdapterViewModel attachedAdapter = null;

                        if (physicalAdapter != null)
                            attachedAdapter = physicalAdapters.FirstOrDefault(adapter => 
                                string.Equals(adapter.Name, physicalAdapter.Name, StringComparison.OrdinalIgnoreCase));

                        var rv = new SwitchViewModel
                        {
                            Id = vSwitch.Id,
                            InventoryId = vSwitch.InventoryId,
                            Name = vSwitch.Name,
                            BandwidthReservationMode = vSwitch.BandwidthReservationMode,
                            IsReadOnly = vSwitch.Operation == ConfigurationOperation.None,
                            PhysicalAdapter = attachedAdapter
                        };

                        // Only editable switches report error changes to the save command.
                        if (!rv.IsReadOnly)
                            rv.ErrorChanged += SaveConfigSectionCommand.RaiseCanExecuteChanged;

                        return rv;
                    }).ToList();

                // The same switch instances back both the adapter list and the binding list, which
                // the add and remove commands keep equal.
                host.AdapterSwitches = switches.ToArray(); // Adapter switches
                host.BindingSwitches = switches.ToArray(); // Binding switches

                // Set network bindings for the host
                var networkBindings = _networks.Select(network => new NetworkBindingViewModel
                {
                    Network = network,
                    Switch = switches.FirstOrDefault(binding =>
                        binding.Id.Equals(
                            Model.Cluster.GetInstance().Configuration.NetworkBindings.FirstOrDefault(bind =>
                                string.Equals(bind.HypervisorId, host.Name, StringComparison.OrdinalIgnoreCase) &&
                                bind.NetworkName.Equals(network.Name, StringComparison.OrdinalIgnoreCase))?.VirtualSwitchId, 
                            StringComparison.OrdinalIgnoreCase)),
                    StaticIp = Model.Cluster.GetInstance().Configuration.CustomPorts?.FirstOrDefault(port => 
                            string.Equals(port.HypervisorId, host.Name, StringComparison.OrdinalIgnoreCase) && 
                            port.NetworkName.Equals(network.Name, StringComparison.OrdinalIgnoreCase))?.IpAddress.ToString()
                }).ToArray();

                // For each network, the binding's switch is found through the configuration
                // binding for this host and network name; with no such binding the lookup yields
                // null and the switch stays unset. The static IP comes from a matching custom port
                // and stays null when there is none or CustomPorts is null.
                host.NetworkBindings = networkBindings;
            }

            // The first host by name is selected through the field, so no notification is raised
            // here.
            if (_hosts.Length > 0)
                _selectedHost = _hosts.First();

            // Each network then gets the full host array and the initial selection.
            foreach (var net in Networks)
            {
                net.Hosts = _hosts;
                net.SelectedHost = _selectedHost;
            }
        }

        /// <summary>
        /// Builds one summary parameter per network, labelled with its type description; the value
        /// is the DHCP text, the address and netmask, or the not-set text.
        /// </summary>
        protected override void SetParameters()
        {
            Parameters = Model.Cluster.GetInstance().Configuration.Networks.Select(network => new ConfigParameter(
                string.Format(Resources.NetworkConfigParamDisplayName, network.NetworkType.GetDescription()),
                network.UseDhcp ? Resources.NetworkConfigDhcp : 
                    network.Network != null ? string.Format(Resources.NetworkConfigParamValue, network.Network, network.Netmask) : 
                    Resources.ConfigParamNotSet)).ToArray();
            }

        /// <summary>
        ///     Create a network view model from a network configuration
        /// </summary>
        /// <param name="network">The network configuration</param>
        NetworkViewModel CreateNetworkViewModel(NetworkConfiguration network)
        {
            var viewModel = new NetworkViewModel
            {
                Name = network.Name,
                Type = network.NetworkType.GetDescription(),
                IsDhcp = network.UseDhcp,
                IpRange = !network.UseDhcp && network.Network != null ? $"{network.Network} / {network.Cidr}" : string.Empty,
                DnsServers = network.DnsServers == null ? string.Empty : string.Join(", ", network.DnsServers.Select(dns => dns.ToString())),
                DefaultGateway = network.DefaultGateway?.ToString() ?? string.Empty,
                Id = Guid.NewGuid().ToString().ToUpper()
            };

            // Keeps the save command's enabled state in step with this network's validation
            // errors.
            viewModel.ErrorChanged += SaveConfigSectionCommand.RaiseCanExecuteChanged;

            return viewModel;
        }
    }
}
