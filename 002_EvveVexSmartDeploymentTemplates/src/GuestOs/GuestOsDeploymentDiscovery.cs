/*
 * Collects the storage cluster's own servers, each with its hypervisor client, iSCSI ports,
 * per-port IP settings and iSCSI sessions, and derives a network's type, DHCP, CIDR, address, DNS
 * and gateway settings from a set of ports. GetStorageServers produces StorageServer records whose
 * ports carry the IpConfiguration that InitializeNetwork reads. InitializeNetwork needs every port
 * it is given to have that configuration, and it throws whenever the ports disagree on a setting.
 */
using System;
using System.Linq;

using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using EvveVex.Integrations.Common.Net;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.SmartDeployment.Common.Executive;
using IpConfiguration = EvveVex.Integrations.Common.Management.NetIpConfiguration;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
	public abstract class GuestOsDeploymentDiscovery<T, TXmlConfiguration>
		where T : GuestOsConfiguration<T, TXmlConfiguration>, new()
		where TXmlConfiguration : XmlTemplate.XmlConfigurationTemplate, new()
	{
		public abstract T Discover();

		protected Config.StorableConnectionData StorageServerConnection;
		
		protected GuestOsDeploymentDiscovery(Config.StorableConnectionData storageServerConnection)
		{
			if (storageServerConnection == null)
				throw new ArgumentNullException(nameof(storageServerConnection));

			StorageServerConnection = storageServerConnection;
		}

		protected virtual StorageServer[] GetStorageServers()
		{
			var storageProxy	= ServiceProxy.Connect(StorageServerConnection.Host, StorageServerConnection.Credential);
			// Single throws unless exactly one server group is flagged OurGroup.
			var group			= storageProxy.StorageProxy.GetServerGroups().Single(g => g.OurGroup);
			var servers			= storageProxy.StorageProxy.GetServers().Where(s => s.GroupId == group.Id);
			// Clients and ports are buffered into arrays because the per-server lambda below
			// searches them once for each server.
			var clients			= storageProxy.StorageProxy.GetClients().ToArray();
			var ports			= storageProxy.StorageProxy.GetiScsiPorts().ToArray();
			var iScsiSessions	= storageProxy.StorageProxy.GetiScsiSessions();

			return servers.Select(s =>
			{
				// Opens a management connection to each server's host, using the credential of the
				// storage connection.
				var management	= SmartDeployment.Common.Management.ManagementProxy.Connect(s.HostName, StorageServerConnection.Credential);
				var client		= clients.FirstOrDefault(c => c.Id.Equals(s.HypervisorHostId));
				// A port belongs to this server if its HostId is the server's Id or the Id of the
				// server's hypervisor client.
				var scsiPorts	= ports.Where(p => s.Id.Equals(p.HostId) || (client != null && client.Id.Equals(p.HostId))).ToArray();
				var storagePort	= scsiPorts.Select(p => new StoragePort { ScsiPort = p }).ToArray();

				foreach (var port in storagePort.Where(p => p.ScsiPort is ServeriScsiPortData))
				{
					var iScsiPort = (ServeriScsiPortData)port.ScsiPort;

					// Only server iSCSI ports get an IpConfiguration; any other port keeps null
					// here.
					port.IpConfiguration = management.GetNetIpConfiguration(iScsiPort.IdInfo.ConnectionName, NetPolicyStore.ActiveStore);
				}

				return new StorageServer
				{
					Server			= s,
					Client			= client,
					Ports			= storagePort,
					ScsiSessions	= scsiPorts.SelectMany(p => iScsiSessions.Where(c => p.Id.Equals(c.PortAId) || p.Id.Equals(c.PortBId))).Distinct().ToArray()
				};
			}).ToArray();
		}
		protected virtual void InitializeNetwork(NetworkConfiguration network, StoragePort[] ports)
		{
			// Collects the distinct roles of the server iSCSI ports; ports of other kinds are
			// ignored.
			var datalinks = ports.Select(p => p.ScsiPort).OfType<ServeriScsiPortData>().Select(p => p.ServerPortProperties.Role).Distinct().ToArray();

			// Mixed roles make the network type ambiguous. If no port is a server iSCSI port, the
			// array is empty and indexing it below throws.
			if (datalinks.Length > 1)
				throw new Exception($"Unable to detect '{network.Name}' network type");

			switch (datalinks[0])
			{
				case PortRole.Target:
					network.NetworkType	= NetworkType.Target;
					break;

				case PortRole.Mirror:
					network.NetworkType	= NetworkType.Mirror;
					break;

				case PortRole.Management:
					network.NetworkType	= NetworkType.Management;
					break;

				default:
					throw new Exception($"Invalid '{network.Name}' network type: {datalinks[0]}");
			}

			// Each port must have an IPv4 interface; a port whose IpConfiguration is null fails
			// here with a null dereference.
			var invalidPort = ports.FirstOrDefault(p => p.IpConfiguration.Ipv4Interface == null);

			if (invalidPort != null)
				throw new Exception($"Invalid '{invalidPort.ScsiPort.Alias}' port IPv4 configuration.");

			var dhcp = ports.Select(p => p.IpConfiguration.Ipv4Interface.Dhcp).Distinct().ToArray();

			if (dhcp.Length > 1)
				throw new Exception($"Unable to detect '{network.Name}' network DHCP settings");
			
			network.UseDhcp = dhcp[0];

			// DHCP is accepted only on a Management network.
			if (network.UseDhcp && network.NetworkType != NetworkType.Management)
				throw new Exception($"Invalid '{network.Name}' network DHCP settings: UseDhcp={network.UseDhcp} Role={network.NetworkType}");

			if (!network.UseDhcp)
			{
				// Takes each port's first IPv4 address; First throws if a port has none.
				var addresses	= ports.Select(p => p.IpConfiguration.IpAddresses.First(ip => ip.IsIpv4)).ToArray();
				var cidr		= addresses.Select(ip => ip.PrefixLength).Distinct().ToArray();

				if (cidr.Length > 1)
					throw new Exception($"Unable to detect '{network.Name}' network CIDR");

				network.Cidr				= cidr[0];

				var networkAddress			= new IPNetwork(addresses[0].IpAddress, network.Cidr);
				var addressInNetworkRange	= addresses.Any(ip => !networkAddress.Contains(ip.IpAddress));

				if (addressInNetworkRange)
					throw new Exception($"Unable to detect '{network.Name}' network IP range");

				network.Network				= networkAddress.Network;

				if (network.NetworkType == NetworkType.Management)
				{
					// DNS servers are the union of every port's IPv4 servers, without duplicates.
					network.DnsServers		= ports.SelectMany(p => p.IpConfiguration.DnsServers.Where(ip => ip.IsIpv4())).Distinct().ToArray();

					// Each port must have an IPv4 default gateway, and all ports must agree on it.
					var gateways = ports.Select(p => p.IpConfiguration.DefaultGateways.First(ip => ip.IsIpv4())).Distinct().ToArray();

					if (gateways.Length > 1)
						throw new Exception($"Unable to detect '{network.Name}' network Default Gateway");

					network.DefaultGateway	= gateways[0];
				}
			}
		}

		protected class StoragePort
		{
			public ScsiPortData					ScsiPort		{ get; set; }
			/// <summary>
			/// Null unless ScsiPort is a ServeriScsiPortData.
			/// </summary>
			public IpConfiguration				IpConfiguration	{ get; set; }
		}

		protected class StorageServer
		{
			public ServerHostData				Server			{ get; set; }
			public ClientHostData				Client			{ get; set; }
			public StoragePort[]				Ports			{ get; set; }
			/// <summary>
			/// Sessions touching any port in Ports.
			/// </summary>
			public iScsiSessionData[]			ScsiSessions	{ get; set; }
		}
	}
}
