/*
 * Builds the console install action: Meta passes the console resource text through ApplyFragments,
 * and SetMethods calls the host check, the installer check and the console install, in that order,
 * on the current Configuration through one fragment created with this template.
 */
using System;

using EvveVex.SmartDeployment.Common;

namespace EvveVex.SmartDeployment.Templates.Console
{
    public class ConsoleTemplate : ActionTemplate<ConsoleConfiguration>
    {
        #region Constructor

        protected readonly ConsoleTemplateFragment ConsoleTemplateFragment;
        public ConsoleTemplate()
        {
            ConsoleTemplateFragment = new ConsoleTemplateFragment(this);
        }
        #endregion

        #region Public Methods

        public override string[] Meta => ApplyFragments(Resources.ConsoleTemplate);

        public override void SetMethods()
        {
            ConsoleTemplateFragment.ValidateHosts(Configuration);
            ConsoleTemplateFragment.ValidateInstaller(Configuration);
            ConsoleTemplateFragment.InstallConsole(Configuration);
        }
        #endregion
    }
}
