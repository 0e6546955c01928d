// Stand-in: the guest OS deployment's queries of a Hyper-V host or failover cluster (the cluster,
// its nodes, its networks and the adapters on them, a machine's network adapters), read from the
// in-memory estate.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.MSCluster;
using EvveVex.Integrations.Common.Management.root.standardcimv2;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>
    /// Reaches the failover cluster that ComputerName is a node of; throws as the connection does
    /// when the machine cannot be reached, and InvalidOperationException when it is in no cluster.
    /// </summary>
    public class QueryCluster : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            ConnectCluster();
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// The nodes of a failover cluster.
    /// </summary>
    public class QueryClusterNodesResult : RemoteActionResult
    {
        public MSCluster_Node[] Nodes { get; set; }
    }

    /// <summary>
    /// Lists the nodes of the failover cluster that ComputerName is a node of.
    /// </summary>
    public class QueryClusterNodes : RemoteAction<QueryClusterNodesResult>
    {
        public override QueryClusterNodesResult Execute()
        {
            var cluster = ConnectCluster();
            lock (cluster.Sync)
            {
                return new QueryClusterNodesResult
                {
                    State = ResultState.Success,
                    Nodes = cluster.Nodes.Select(n => new MSCluster_Node { Name = n }).ToArray()
                };
            }
        }
    }

    /// <summary>
    /// A node's adapter on a cluster network.
    /// </summary>
    public class ClusterNetworkConnection
    {
        /// <summary>The node's name.</summary>
        public string Node { get; set; }

        /// <summary>The adapter's id: its device id without braces.</summary>
        public string AdapterId { get; set; }
    }

    /// <summary>
    /// A network of a failover cluster and the nodes' adapters on it.
    /// </summary>
    public class ClusterNetworkData
    {
        public string Name { get; set; }

        public ClusterNetworkConnection[] NetworkConnections { get; set; }
    }

    /// <summary>
    /// The networks of a failover cluster.
    /// </summary>
    public class QueryClusterNetworksResult : RemoteActionResult
    {
        public ClusterNetworkData[] ClusterNetworks { get; set; }
    }

    /// <summary>
    /// Lists the networks of the failover cluster that ComputerName is a node of, each with the
    /// adapters of the nodes that have an IPv4 address in it.
    /// </summary>
    public class QueryClusterNetworks : RemoteAction<QueryClusterNetworksResult>
    {
        public override QueryClusterNetworksResult Execute()
        {
            var cluster = ConnectCluster();
            var nodes = cluster.NodeMachines();
            EstateClusterNetwork[] clusterNetworks;
            lock (cluster.Sync)
            {
                clusterNetworks = cluster.Networks.ToArray();
            }
            var networks = clusterNetworks.Select(network => new ClusterNetworkData
            {
                Name = network.Name,
                NetworkConnections = nodes.SelectMany(node => Connections(node, network)).ToArray()
            }).ToArray();
            return new QueryClusterNetworksResult { State = ResultState.Success, ClusterNetworks = networks };
        }

        private static ClusterNetworkConnection[] Connections(EstateMachine node, EstateClusterNetwork network)
        {
            lock (node.Sync)
            {
                return node.NetworkAdapters
                    .Where(a => !a.IsFibreChannel && a.Addresses.Any(address => InNetwork(address, network)))
                    .Select(a => new ClusterNetworkConnection { Node = node.Name, AdapterId = (a.DeviceId ?? string.Empty).Trim('{', '}') })
                    .ToArray();
            }
        }

        private static bool InNetwork(IPAddress address, EstateClusterNetwork network)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork || network.Address == null || network.AddressMask == null)
                return false;
            var bytes = address.GetAddressBytes();
            var subnet = network.Address.GetAddressBytes();
            var mask = network.AddressMask.GetAddressBytes();
            return Enumerable.Range(0, 4).All(i => (bytes[i] & mask[i]) == (subnet[i] & mask[i]));
        }
    }

    /// <summary>
    /// The Ethernet adapters of a machine and their IP settings.
    /// </summary>
    public class QueryNetworkAdaptersResult : RemoteActionResult
    {
        public MSFT_NetAdapter[] Adapters { get; set; }

        public NetIpConfiguration[] AdaptersNetIpConfiguration { get; set; }
    }

    /// <summary>
    /// Lists the Ethernet adapters of ComputerName (not its Fibre Channel ports) with their IP
    /// settings.
    /// </summary>
    public class QueryNetworkAdapters : RemoteAction<QueryNetworkAdaptersResult>
    {
        public override QueryNetworkAdaptersResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var adapters = machine.NetworkAdapters.Where(a => !a.IsFibreChannel).ToArray();
                return new QueryNetworkAdaptersResult
                {
                    State = ResultState.Success,
                    Adapters = adapters.Select(MSFT_NetAdapter.From).ToArray(),
                    AdaptersNetIpConfiguration = adapters.Select(NetIpConfiguration.From).ToArray()
                };
            }
        }
    }
}
