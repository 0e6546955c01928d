/*
 * Host integration settings that combine the installer, EULA, validation and dynamic-template
 * contracts. They cover the hosts to integrate, a registration flag, the server groups to register
 * with, the installer build, and lists of server groups to skip or already registered. The lists
 * have getters only, so callers fill them in place rather than replacing them.
 */
using System;
using System.Collections.Generic;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.HostIntegration
{
    public interface IHostIntegrationConfiguration : IInstallerConfiguration, IEulaConfiguration, IWithValidation, IDynamicTemplateConfiguration
    {
        List<StorableHostIntegrationData> Hosts { get; }

        bool Registration { get; set; }

        List<StorableRegistrationData> ServerGroups { get; }

        Version InstallerBuild { get; set; }

        List<StorableHostServerGroupData> SkipServerGroups { get; }

        List<StorableHostServerGroupData> RegisteredServerGroups { get; }
    }
}
