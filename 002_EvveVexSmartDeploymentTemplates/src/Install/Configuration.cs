/*
 * Extends the reboot configuration with a list of server components to skip. The list is stored as
 * a name/value pair after the base settings, only when non-empty, and parsed back by enum name on
 * restore.
 */
using System;
using System.Linq;
using System.Text;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.Install
{
	public class Configuration : RebootConfiguration<Configuration>
	{
		public ServerComponent[] SkipFeatures { get; set; }
		
		public override bool Restore(string name, string value)
		{
			// Names the base class claims are handled there first, so "SkipFeatures" only reaches
			// the branch below if the base does not claim it.
			if (base.Restore(name, value))
			{
			} 
			else if (name == "SkipFeatures")
			{
				// An entry that is not a ServerComponent name makes Enum.Parse throw rather than
				// being ignored.
				SkipFeatures = StorableItem.RestoreStringArray(value)
					.Select(f => (ServerComponent)Enum.Parse(typeof(ServerComponent), f)).ToArray();
			}
			else
			{
				return false;
			}
			return true;
		}

		public override void Store(StringBuilder storage)
		{
			base.Store(storage);
			if (SkipFeatures != null && SkipFeatures.Length > 0)
			{
				StorableItem.StoreValArray(storage, nameof(SkipFeatures), SkipFeatures);
			}
		}
	}
}
