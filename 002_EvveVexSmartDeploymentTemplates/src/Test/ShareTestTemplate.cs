/*
 * Overrides SetMethods with an empty body, so calling it does nothing.
 */
using EvveVex.SmartDeployment.Templates.Cluster.Share;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class ShareTestTemplate : ShareTemplate
	{
		public override void SetMethods()
		{
		}
	}
}
