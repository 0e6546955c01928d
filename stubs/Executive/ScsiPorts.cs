// Stand-in: the few EvveVex server (Executive API) types that the actions' results carry:
// the port roles and kinds, the data of a SCSI port and of a registered host as the server group
// reports them. Only the members the actions and their callers use; the EvveVex server issue
// extends them.
namespace EvveVex.Executive.Scsi
{
    /// <summary>
    /// What a port of a server is used for; roles combine. A front-end port is the target hosts
    /// log in to (Target); a mirror port mirrors to the other servers, which the guest deployments
    /// set as Initiator or SynchronousMirror and read back as Mirror. A port without a data role
    /// is a management port: the guest deployments set their management ports to no role and
    /// their discovery reads such a port back as Management.
    /// </summary>
    [System.Flags]
    public enum PortRole
    {
        None = 0,
        Unknown = None,
        Frontend = 1,
        FrontEnd = Frontend,
        Target = Frontend,
        Backend = 2,
        BackEnd = Backend,
        Mirror = 4,
        SynchronousMirror = Mirror,
        Initiator = Mirror,
        Management = None
    }

    /// <summary>
    /// The kind of a SCSI port.
    /// </summary>
    public enum ScsiPortType
    {
        Unknown,
        iSCSI,
        FibreChannel,
        Loopback
    }
}

namespace EvveVex.Executive
{
    using EvveVex.Executive.iSCSI;
    using EvveVex.Executive.Scsi;

    /// <summary>
    /// A SCSI port the server group sees: a port of one of its servers or of a host. HostId is
    /// the server or registered host it belongs to, empty for a host port seen but not registered.
    /// </summary>
    public class ScsiPortData
    {
        public string Id { get; set; }

        /// <summary>The name the group shows for the port.</summary>
        public string Alias { get; set; }

        /// <summary>The port's SCSI name: an iSCSI name (IQN) or a WWPN.</summary>
        public string PortName { get; set; }

        public string HostId { get; set; }

        public ScsiPortType PortType { get; set; }
    }

    /// <summary>
    /// A port of a server, known by its physical name (MAC:00-15-5D-01-02-03 for an iSCSI port,
    /// the WWPN for a Fibre Channel port), with its role.
    /// </summary>
    public class ServerScsiPortData : ScsiPortData
    {
        public string PhysicalName { get; set; }

        public ServerPortProperties ServerPortProperties { get; set; }
    }

    /// <summary>
    /// An iSCSI port of a server and its portals.
    /// </summary>
    public class ServeriScsiPortData : ServerScsiPortData
    {
        public iScsiPortConfigInfo PortConfigInfo { get; set; }

        /// <summary>What the server's machine knows the port by.</summary>
        public ServerPortIdInfo IdInfo { get; set; }
    }

    /// <summary>
    /// What a server's machine knows a port by.
    /// </summary>
    public class ServerPortIdInfo
    {
        /// <summary>The connection name of the network adapter behind the port ("Ethernet 2").</summary>
        public string ConnectionName { get; set; }
    }

    /// <summary>
    /// A Fibre Channel port of a server.
    /// </summary>
    public class ServerFcPortData : ServerScsiPortData
    {
    }

    /// <summary>
    /// The settings of a server port.
    /// </summary>
    public class ServerPortProperties
    {
        public PortRole Role { get; set; }
    }

    /// <summary>
    /// A host registered with the server group.
    /// </summary>
    public class ClientHostData
    {
        public string Id { get; set; }
    }
}

namespace EvveVex.Executive.iSCSI
{
    /// <summary>
    /// The portals (addresses) an iSCSI port listens on.
    /// </summary>
    public class iScsiPortConfigInfo
    {
        public iScsiPortalConfigInfo[] PortalsConfig { get; set; }
    }

    /// <summary>
    /// One portal of an iSCSI port: its address.
    /// </summary>
    public class iScsiPortalConfigInfo
    {
        public string Address { get; set; }
    }
}
