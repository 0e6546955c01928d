/*
 * Edits one network's addressing: its type, DHCP flag, IP range, gateway and DNS, plus the static
 * IP of the selected host. That static IP lives in the host's NetworkBindingViewModel whose
 * Network.Id matches this Id ignoring case, so several members search SelectedHost, or every host
 * in Hosts, for that binding. The Type and IsDhcp setters clear dependent fields directly and
 * raise those notifications themselves, then call RaiseErrorChanged after the indexer's inputs
 * have changed. NetworkBindingViewModel ties a network, a switch and a static IP together for one
 * host.
 */
using EvveVex.Integrations.Common.Core;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Common;
using EvveVex.SmartDeployment.Templates.GuestOs;
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class NetworkViewModel : BindableBaseDataValidation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsManagement => EnumAttributes.GetValueByDescription<NetworkType>(_type)
                                                                         == NetworkType.Management;

        private HostNetworkViewModel _selectedHost;

        /// <summary>
        /// A public field that may be null; when it is set, each host must hold a binding for this
        /// network, or enabling DHCP throws from First.
        /// </summary>
        public HostNetworkViewModel[] Hosts;

        public HostNetworkViewModel SelectedHost
        {
            get => _selectedHost;
            set
            {
                _selectedHost = value;
                // The static IP shown depends on the selected host, so it is announced again on
                // every host change.
                RaisePropertyChanged("SpecifiedIp");
                RaiseErrorChanged();
            }
        }

        private string _type;
        public string Type
        {
            get => _type;
            set
            {
                // Compared ignoring case, so setting "management" after "Management" changes
                // nothing and raises nothing.
                if (!string.Equals(_type, value, StringComparison.OrdinalIgnoreCase))
                {
                    _type = value;
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("IsManagement");

                    // Any type other than Management loses its DHCP flag, gateway and DNS; the IP
                    // range is kept.
                    if (!string.Equals(value, EnumAttributes.GetDescription(NetworkType.Management),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // The backing fields are written directly, so the IsDhcp setter's own
                        // clearing logic does not run here.
                        _isDhcp = false;
                        RaisePropertyChanged("IsDhcp");

                        _defaultGateway = string.Empty;
                        RaisePropertyChanged("DefaultGateway");

                        _dnsServers = string.Empty;
                        RaisePropertyChanged("DnsServers");
                    }

                    RaiseErrorChanged();
                }
            }
        }

        private bool _isDhcp;
        private string _ipRange;
        private string _dnsServers;
        private string _defaultGateway;

        public bool IsDhcp
        {
            get => _isDhcp;
            set
            {
                if (_isDhcp != value)
                {
                    _isDhcp = value;
                    RaisePropertyChanged("IsDhcp");

                    if (value)
                    {
                        _ipRange = string.Empty;
                        RaisePropertyChanged("IpRange");

                        _defaultGateway = string.Empty;
                        RaisePropertyChanged("DefaultGateway");

                        _dnsServers = string.Empty;
                        RaisePropertyChanged("DnsServers");

                        // Clears this network's static IP on every host, not only the selected
                        // one.
                        if (Hosts != null)
                        {
                            foreach (var host in Hosts)
                            {
                                var networkBinding = host.NetworkBindings
                                    .First(networkBinding => networkBinding.Network.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));
                                networkBinding.StaticIp = string.Empty;
                            }
                            RaisePropertyChanged("SpecifiedIp");
                        }
                    }
                    else
                    {
                        // Turning DHCP off announces IpRange again, because its validation now
                        // applies.
                        RaisePropertyChanged("IpRange");
                    }

                    RaiseErrorChanged();
                }
            }
        }

        public string IpRange
        {
            get => _ipRange;
            set
            {
                if (_ipRange != value)
                {
                    _ipRange = value;
                    RaisePropertyChanged("IpRange");
                    RaiseErrorChanged();
                }
            }
        }

        public string SpecifiedIp
        {
            // Null when no host is selected or the host has no binding for this network.
            get { return _selectedHost?.NetworkBindings.FirstOrDefault(networkBinding => networkBinding.Network.Id.Equals(Id, StringComparison.OrdinalIgnoreCase))?.StaticIp; }
            set
            {
                // Requires a selected host that holds a matching binding, otherwise this throws.
                // The binding raises no notification itself, so SpecifiedIp is raised here.
                _selectedHost.NetworkBindings.First(networkBinding => networkBinding.Network.Id.Equals(Id, StringComparison.OrdinalIgnoreCase)).StaticIp = value;
                RaisePropertyChanged("SpecifiedIp");
                RaiseErrorChanged();
            }
        }

        public string DnsServers
        {
            get => string.Join(", ", _dnsServers);

            set
            {
                _dnsServers = value;
                RaisePropertyChanged("DnsServers");
                RaiseErrorChanged();
            }
        }

        public string DefaultGateway
        {
            get => _defaultGateway;

            set
            {
                _defaultGateway = value;
                RaisePropertyChanged("DefaultGateway");
                RaiseErrorChanged();
            }
        }

        #region IDataError Members

        /// <summary>
        /// Returns the error text for one property, or an empty string when that property is valid
        /// or is not checked here.
        /// </summary>
        public override string this[string propertyName]
        {
            get
            {
                if (propertyName == "DefaultGateway")
                {
                    // Gateway configuration is optional.
                    if (!string.IsNullOrEmpty(_defaultGateway) && !IsIpV4Address(_defaultGateway))
                        return Resources.NetworkConfigGatewayFormat;
                }

                if (propertyName == "DnsServers")
                {
                    // DNS configuration is optional.
                    if (!string.IsNullOrEmpty(_dnsServers))
                        if (_dnsServers.Split(',').Any(dnsServer => !IsIpV4Address(dnsServer)))
                            return Resources.NetworkConfigDnsFormat;
                }

                // With DHCP on, the range is not validated at all.
                if (propertyName == "IpRange" && !_isDhcp)
                {
                    if (string.IsNullOrEmpty(_ipRange))
                        return Resources.NetworkConfigIpRangeEmpty;

                    var oIpBits = _ipRange.Split('/').Select(p => p.Trim()).ToArray();

                    if (oIpBits.Length != 2 ||
                        !IsIpV4Address(oIpBits[0]) ||
                        !byte.TryParse(oIpBits[1], NumberStyles.None, null, out var prefixLength) || prefixLength > 32)
                    {
                        return Resources.NetworkConfigIpRangeFormat;
                    }
                }

                if (propertyName == "SpecifiedIp")
                {
                    var specifiedIp =
                        _selectedHost?.NetworkBindings.FirstOrDefault(networkBinding =>
                            networkBinding.Network.Id.Equals(Id, StringComparison.OrdinalIgnoreCase))?.StaticIp;

                    // An empty value is allowed, so a host may be left without a static IP.
                    if (!_isDhcp && !string.IsNullOrEmpty(specifiedIp))
                        if (!IsIpV4Address(specifiedIp))
                            return Resources.NetworkConfigSpecifiedIpFormat;
                }

                return string.Empty;
            }
        }

        #endregion

        public static bool IsIpV4Address(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return false;

            address = address.Trim();

            // Ensure we don't have IpV6.
            if (address.Count(c => c == '.') != 3)
                return false;

            // Ensure fundamental IP address validity.
            return IPAddress.TryParse(address, out var ip);
        }
    }

    /// <summary>
    /// One host's link between a network, a switch and its static IP; its plain properties raise no
    /// change notification.
    /// </summary>
    public class NetworkBindingViewModel
    {
        public NetworkViewModel Network { get; set; }
        public SwitchViewModel Switch { get; set; }
        public string StaticIp { get; set; }
    }
}
