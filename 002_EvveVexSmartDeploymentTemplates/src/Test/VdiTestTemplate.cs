/*
 * Overrides SetMethods so that it calls BaseOsFragment.GetConfiguration and nothing else.
 */
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class VdiTestTemplate : VdiTemplate
	{
		public override void SetMethods()
		{
      BaseOsFragment.GetConfiguration();
		}
	}
}
