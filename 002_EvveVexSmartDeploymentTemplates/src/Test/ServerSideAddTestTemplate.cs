/*
 * Overrides SetMethods to check connectivity, read configuration through the add fragment with
 * Configuration cast to the server-side type, then configure adapters.
 */
using EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class ServerSideAddTestTemplate : ServerSideAddTemplate
	{
		public override void SetMethods()
		{
      BaseOsNodeTemplateFragment.CheckConnectivity();
      ServerSideAddTemplateFragment.GetConfiguration((SSV.ServerSide.Configuration)Configuration);
      BaseOsNodeTemplateFragment.AdapterConfiguration();
		}
	}
}
