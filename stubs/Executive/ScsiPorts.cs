// Stand-in: the few EvveVex server (Executive API) port types that the actions' results carry:
// the port roles and kinds, and the data of a SCSI port as the server group reports it. Only the
// members the actions and their callers use; the EvveVex server issue extends them.
namespace EvveVex.Executive.Scsi
{
    /// <summary>
    /// What a port of a server is used for; roles combine. A front-end port is the target hosts
    /// log in to (Target); a mirror port mirrors to the other servers, which the guest deployments
    /// set as Initiator or SynchronousMirror and read back as Mirror.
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
        Management = 8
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
