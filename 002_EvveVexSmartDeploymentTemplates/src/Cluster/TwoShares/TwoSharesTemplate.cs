/*
 * Declares a template that registers cluster validation, disk-name validation, the file server
 * lookup and share creation as named steps. All of these steps work on the template's one
 * Configuration. Meta is the TwoShares resource passed through ApplyFragments.
 */
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.Cluster.TwoShares
{
    public class TwoSharesTemplate : ActionTemplate<Configuration>
    {
        #region Template Component Declaration

        /// <summary>
        /// Template Fragment
        /// </summary>
        protected readonly TemplateFragment TwoSharesFragment;

        #endregion

        //-----------------------------------------------------------------------


        #region Constructor and Main workflow

        /// <summary>
        /// Constructor
        /// </summary>
        public TwoSharesTemplate()
        {
            // The fragment takes this template as its parent. It is created in the constructor so
            // it already exists when SetMethods calls it.
            TwoSharesFragment = new TemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.TwoShares);

        #endregion

        //-----------------------------------------------------------------------


        #region Methods Declaration

        /// <see cref="ActionTemplate{T}"/>
        public override void SetMethods()
        {
            // Steps are registered in this order. The last call is given the string
            // "UpdateTemplate", which is also the name UpdateTemplate registers, so renaming one
            // of them means checking the other.
            ValidateCluster();
            TwoSharesFragment.ValidateDisksNames("Validate", Configuration);
            GetFileServer();
            UpdateTemplate();
            TwoSharesFragment.TryCreateSharesAndFileServers("UpdateTemplate", Configuration);
        }

        #region Protected Methods

        /// <summary>
        /// Validation method. Checks that server is a member of the cluster.
        /// </summary>
        protected void ValidateCluster()
        {
            SetMethod("ValidateCluster", BaseOsTemplateFragment.ValidateClusterConfigurationMethod);
        }

        /// <summary>
        /// Gets configuration for File Server.
        /// </summary>
        protected void GetFileServer()
        {
            SetMethod("GetFileServer",
                parent =>
                {
                    // Success is returned unconditionally after the fragment call, so this step
                    // never reports a failure result of its own.
                    TwoSharesFragment.GetFileServerConfigMethod(Configuration);
                    return OperationActionResult.Success;
                });
        }

        /// <summary>
        /// Updated template Fragments
        /// </summary>
        protected void UpdateTemplate()
        {
            SetMethod("UpdateTemplate",
                parent =>
                {
                    // "FileServer" and "UpdateTemplate" are passed as literal strings, not as
                    // constants shared with other code.
                    TwoSharesFragment.UpdateTemplateMethod("FileServer", "UpdateTemplate", Configuration);
                    return OperationActionResult.Success;
                });
        }

        #endregion Protected Methods

        #endregion Methods Declaration
    }
}
