// Stand-in: the data the actions library's Vim actions report about a vCenter (what kind of
// endpoint it is, the VASA providers registered with it).
namespace EvveVex.SmartDeployment.Common.Vim
{
    /// <summary>
    /// What kind of endpoint answers the web service: a vCenter server or a standalone host.
    /// </summary>
    public enum VimApiType
    {
        /// <summary>A vCenter server, which manages many hosts.</summary>
        VirtualCenter,

        /// <summary>A standalone hypervisor host.</summary>
        HostAgent
    }

    /// <summary>
    /// A VASA provider registered with a vCenter: the id the vCenter gave it, whether it is the
    /// active provider of its set (the others stand by) and the host it was registered at.
    /// </summary>
    public class VimVasaProviderInfo
    {
        public string ProviderId { get; set; }

        public bool ActiveStatus { get; set; }

        public string Host { get; set; }
    }
}
