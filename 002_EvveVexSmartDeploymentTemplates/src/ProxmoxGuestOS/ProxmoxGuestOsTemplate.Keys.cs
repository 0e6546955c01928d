namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, XmlTemplate.ProxmoxXmlConfigurationTemplate>
        where T : ProxmoxGuestOsConfiguration<T>, new()
    {
        // BuildWorkflow finds the roots it fills by these tags, and the step map entries of those
        // same roots by the *Tag names: a root and its map entry are one node, so both names carry
        // the tag that the meta gives the node, and the one the method binding looks for.

        protected const string HypervisorsTagKey = HypervisorsTag;

        protected const string ClientsTagKey = ClientsTag;

        protected const string SwitchesTagKey = NetworkBridgesTag;

        protected const string SwitchesTag = NetworkBridgesTag;

        protected const string HypervisorAdaptersTagKey = AdaptersTag;

        protected const string HypervisorAdaptersTag = AdaptersTag;

        protected const string HypervisorHostAdaptersTagKey = HostAdaptersTag;

        protected const string HypervisorHostAdaptersTag = HostAdaptersTag;
    }
}
