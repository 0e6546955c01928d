/*
 * Overrides SetMethods with an empty body, so calling it does nothing.
 */
using EvveVex.SmartDeployment.Templates.Cluster.VM;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class VmTestTemplate : VmTemplate
	{
		public override void SetMethods()
		{
		}
	}
}
