using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Security.Principal;
using System.Xml.Serialization;
using EvveVex.Integrations.Common;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using Microsoft.Win32;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, HypervXmlConfigurationTemplate>
        where T : HypervGuestOsConfiguration<T>, new()
    {
    }
}
