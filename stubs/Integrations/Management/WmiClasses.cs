// Stand-in: the WMI classes of a host's management namespaces that the templates read (services,
// Fibre Channel ports, failover cluster nodes, disks), with the properties they use. The
// management connection and the actions fill them from the estate machine.
using System.ServiceProcess;

namespace EvveVex.Integrations.Common.Management.root.CIMV2
{
    /// <summary>
    /// A Windows service of a host as it is when read.
    /// </summary>
    public class Win32_Service
    {
        public string Name { get; set; }

        public ServiceStartMode StartMode { get; set; }

        public ServiceControllerStatus State { get; set; }

        /// <summary>Whether the service is starting, stopping, pausing or continuing.</summary>
        public bool InPendingSate => State == ServiceControllerStatus.StartPending || State == ServiceControllerStatus.StopPending
            || State == ServiceControllerStatus.PausePending || State == ServiceControllerStatus.ContinuePending;
    }
}

namespace EvveVex.Integrations.Common.Management.root.WMI
{
    /// <summary>
    /// A Fibre Channel port of a host.
    /// </summary>
    public class FibreChannelPort
    {
        /// <summary>The port's WWPN.</summary>
        public string PortName { get; set; }
    }
}

namespace EvveVex.Integrations.Common.Management.root.MSCluster
{
    /// <summary>
    /// A node of a failover cluster.
    /// </summary>
    public class MSCluster_Node
    {
        /// <summary>The node's host name.</summary>
        public string Name { get; set; }
    }
}

namespace EvveVex.Integrations.Common.Management.root.Microsoft.Windows.Storage
{
    /// <summary>
    /// A disk a host sees.
    /// </summary>
    public class MSFT_Disk
    {
        /// <summary>The id the host knows the disk by.</summary>
        public string ObjectId { get; set; }

        /// <summary>Where the disk is attached (bus, target, LUN), when known.</summary>
        public string Location { get; set; }
    }
}
