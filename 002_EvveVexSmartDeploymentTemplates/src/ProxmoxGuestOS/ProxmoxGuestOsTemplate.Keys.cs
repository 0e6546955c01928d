namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, XmlTemplate.ProxmoxXmlConfigurationTemplate>
        where T : ProxmoxGuestOsConfiguration<T>, new()
    {
        // BuildWorkflow finds the roots it fills by the tags that the meta gives them; the step map
        // entries of a task's bridges and adapters are those of the roots found under the task.

        protected const string HypervisorsTagKey = HypervisorsTag;

        protected const string ClientsTagKey = ClientsTag;

        protected const string SwitchesTagKey = NetworkBridgesTag;

        protected const string HypervisorAdaptersTagKey = AdaptersTag;

        protected const string HypervisorHostAdaptersTagKey = HostAdaptersTag;
    }
}
