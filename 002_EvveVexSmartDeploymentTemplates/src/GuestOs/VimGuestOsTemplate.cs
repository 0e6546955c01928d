/*
 * Guest OS template for Vim; Meta runs the VimGuestOs resource through ApplyFragments, and
 * SetMethods adds nothing.
 */
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
	public class VimGuestOsTemplate : GuestOsTemplate<VimGuestOsConfiguration, VimXmlConfigurationTemplate>
	{
		public override string[] Meta => ApplyFragments(Resources.VimGuestOs);

		public override void SetMethods()
		{
		}
	}
}
