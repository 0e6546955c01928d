/*
 * Base for the update template's fragments: each reaches the parent UpdateTemplate's shared
 * UpdateConfiguration through Configuration, supplies its own SetMethods, and can ask a server
 * whether mirror trunk mapping is enabled for its own server group.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using EvveVex.Executive;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Install;
using EvveVex.SmartDeployment.Templates.vCenterPlugin;

namespace EvveVex.SmartDeployment.Templates.Update
{
	public abstract class UpdateTemplateFragment : TemplateFragmentBase
	{
		public UpdateConfiguration Configuration => ((UpdateTemplate)Parent).Configuration;

		protected UpdateTemplateFragment(UpdateTemplate parent)
			: base(parent)
		{
		}

		public abstract void SetMethods();

		public bool ValidateSystemMirrorMapping(string computerName, NetworkCredential credential)
		{
			try
			{
				// Any exception from connecting or querying, including First throwing when no
				// group has OurGroup set, is swallowed, so the method falls through and returns
				// false.
				return ServiceProxy.Connect(computerName, credential).StorageProxy.GetServerGroups().First((ServerHostGroupData g) => g.OurGroup).MirrorTrunkMappingEnabled;
			}
			catch (Exception)
			{
			}
			return false;
		}
	}
}
