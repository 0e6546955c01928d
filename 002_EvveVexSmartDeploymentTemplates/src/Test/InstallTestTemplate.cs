/*
 * Overrides SetMethods so that it calls BaseOsTemplate.GetConfiguration and nothing else.
 */
using EvveVex.SmartDeployment.Templates.SSV.Install;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class InstallTestTemplate : InstallTemplate
	{
		public override void SetMethods()
		{
      BaseOsTemplate.GetConfiguration();
		}
	}
}
