namespace EvveVex.SmartDeployment.Clients.Common.WpfHelper
{
    /// <summary>
    /// A host in the wizard's list of hosts: the name or address it is reached by.
    /// </summary>
    public class HostNode
    {
        /// <summary>
        /// The host's name or address.
        /// </summary>
        public string NodeName { get; set; }
    }
}
