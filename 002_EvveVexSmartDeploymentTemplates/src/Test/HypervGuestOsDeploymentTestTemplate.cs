/*
 * Stubs the Hyper-V guest OS deployment template for tests. SetMethods registers only query data,
 * XML configuration loading and the build workflow. The build workflow is reduced to three child
 * steps, no dynamic methods are added, and the network pool is a fixed list.
 */
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using System;
using System.Net;
using System.Security;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class HypervGuestOsDeploymentTestTemplate : HypervGuestOsDeploymentTemplate
    {
        /// <summary>
        /// The base SetMethods is not called, so only these three registration steps run.
        /// </summary>
        public override void SetMethods()
        {
            SetQueryData();
            SetLoadXmlConfiguration();
            SetBuildWorkflow();
        }

        protected override void SetBuildWorkflow(string actionKey)
        {
            // Child keys are the parent key plus a suffix; for example, a key of X gives
            // X^BuildNetworkConfiguration, X^CreateTasks and X^Build.
            SetBuildNetworkConfiguration(actionKey + "^BuildNetworkConfiguration");
            SetCreateTasks(actionKey + "^CreateTasks");
            SetBuild(actionKey + "^Build");
        }

        /// <summary>
        /// The empty body means no dynamic methods are registered for this template.
        /// </summary>
        protected override void SetDynamicMethods()
        {
        }

        protected override Tuple<IPAddress, byte>[] GetDefaultNetRanges(int netCount)
        {
            // Returns eleven fixed ranges: three /29 ranges of 8 addresses each, then eight /24
            // ranges of 256 addresses each.
            return new Tuple<IPAddress, byte>[]
      {
		// Blade Inband.
		new Tuple<IPAddress, byte>(IPAddress.Parse("172.31.65.144"), 29),
		// Blade Storage 1.
		new Tuple<IPAddress, byte>(IPAddress.Parse("172.31.65.128"), 29),
		// Blade Storage 2.
		new Tuple<IPAddress, byte>(IPAddress.Parse("172.31.65.136"), 29),
		// Data.
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.1.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.2.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.3.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.4.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.5.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.6.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.7.0"), 24),
		new Tuple<IPAddress, byte>(IPAddress.Parse("10.10.8.0"), 24)
      };
        }
    }
}
