using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.HostIntegration
{
	/// <summary>
	/// Template for deploying EvveVex Integration Kit.
	/// </summary>
	public class HostIntegrationTemplate : ActionTemplate<HostIntegrationConfiguration>
	{
		#region Constructors
		/// <summary>
		/// Creates a new instance of the <see cref="HostIntegrationTemplate"/> class.
		/// </summary>
		public HostIntegrationTemplate()
		{
			// The fragment receives this template, so it is created in the constructor before Meta
			// or SetMethods can use it.
			Fragment = new HostIntegrationTemplateFragment(this);
		}
		#endregion
		#region Protected fields
		/// <summary>
		/// Template fragment.
		/// </summary>
		protected readonly HostIntegrationTemplateFragment Fragment;
		#endregion
		#region Configuration
		/// <summary>
		/// Returns template metadata.
		/// </summary>
		public override string[] Meta
		{
			get
			{
				// Fragments are applied again on each read, so callers that need the result
				// repeatedly should cache it.
				return ApplyFragments(Resources.HostIntegration);
			}
		}

		/// <summary>
		/// Sets methods for the template.
		/// </summary>
		public override void SetMethods()
		{
			Fragment.SetMethods();
		}

		/// <summary>
		/// Attempts to detect whether host integration kit is installed.
		/// </summary>
		/// <returns>True if installed.</returns>
		public static bool Detect()
		{
			// A new management service is created on every call, so the result reflects the host's
			// state at call time.
			EvveVexManagementService managementService = new EvveVexManagementService();
			IntegrationKit product = managementService.GetProduct<IntegrationKit>();
			// Having either component counts as installed, so a host with only MPIO or only the
			// snapshot provider is reported as installed.
			return product != null && (product.MpioInstalled || product.VssInstalled);
		}
		#endregion
	}
}
