namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// Names of action nodes that several templates' metas share: templates find the nodes they
    /// fill while running by these names.
    /// </summary>
    public static class ActionsTemplate
    {
        /// <summary>
        /// The root under which one node per hypervisor is added.
        /// </summary>
        public const string HypervisorsKey = "Hypervisors";

        /// <summary>
        /// The root, inside a hypervisor's node, under which the host's own ports are added.
        /// </summary>
        public const string HostPorts = "HostPorts";
    }
}
