namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, XmlTemplate.HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
        // BuildWorkflow finds the roots it fills by these node names, which the meta and the
        // Hypervisor fragment give them; the hypervisors and host ports roots are named by
        // ActionsTemplate.

        protected const string ClientsKey = "Clients";

        protected const string SmpNodesKey = "SmpNodes";

        protected const string switches = "Switches";

        protected const string ports = "Ports";

        protected const string adapters = "Adapters";
    }
}
