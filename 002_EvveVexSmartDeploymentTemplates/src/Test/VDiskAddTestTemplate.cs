/*
 * Overrides SetMethods with an empty body, so calling it does nothing.
 */
using EvveVex.SmartDeployment.Templates.SSV.VDiskAdd;

namespace EvveVex.SmartDeployment.Templates.Test
{
	public class VDiskAddTestTemplate : VDiskAddTemplate
	{
		public override void SetMethods()
		{
		}
	}
}
