/*
 * Overrides SetMethods to check connectivity, pass Configuration to the server-side fragment's
 * GetConfiguration, then configure adapters, in that order.
 */
using EvveVex.SmartDeployment.Templates.SSV.ServerSide;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class ServerSideTestTemplate : ServerSideTemplate
	{
		public override void SetMethods()
		{
      BaseOsTemplateFragment.CheckConnectivity();
      ServerSideTemplateFragment.GetConfiguration(Configuration);
      BaseOsTemplateFragment.AdapterConfiguration();
		}
	}
}
