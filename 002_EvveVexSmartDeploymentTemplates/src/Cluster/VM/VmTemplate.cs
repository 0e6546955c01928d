/*
 * Declares a template that registers steps to validate the cluster and Hyper-V, check the disk
 * name, read the scale-out file server settings and create a highly available virtual machine. All
 * of these steps share one Configuration. The Hyper-V step collects the cluster's servers by
 * querying the local machine, then tests each host for the Hyper-V feature and stops at the first
 * failure.
 */
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Install;
using System;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.Cluster.VM
{
    public class VmTemplate : ActionTemplate<Configuration>
    {
        #region Template Component Declaration

        /// <summary>
        /// Template Fragment
        /// </summary>
        protected readonly TemplateFragment VmTemplateFragment;

        #endregion

        //-----------------------------------------------------------------------


        #region Constructor and Main workflow

        /// <summary>
        /// Constructor
        /// </summary>
        public VmTemplate()
        {
            // The fragment takes this template as its parent. It is created here so SetMethods can
            // use it.
            VmTemplateFragment = new TemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.VM);

        #endregion

        //-----------------------------------------------------------------------


        #region Methods Declaration

        /// <see cref="ActionTemplate{T}"/>
        public override void SetMethods()
        {
            // Steps are registered in this order. CreateVM receives an empty prefix, so its steps
            // are named "^VM^Create" and "^VM^HA", and it also registers the scale-out share
            // steps.
            ValidateCluster();
            ValidateHyperV();
            VmTemplateFragment.ValidateDiskName("Validate", Configuration);
            GetScaleoutFileServer();
            VmTemplateFragment.CreateVM("", Configuration);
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
        /// Validation method. Checks Hyper-V component is installed on cluster servers.
        /// </summary>
        protected void ValidateHyperV()
        {
            SetMethod("ValidateHyper-V",
                        parent =>
                        {
                            // Data is collected through the local machine's fully qualified name,
                            // and the list of servers to check comes from that result.
                            var computerName = EvveVex.SmartDeployment.Engine.Common.Helpers.Machine.FQDN;

                            CollectDataResult cdResult;
                            try
                            {
                                // Any exception from the collection is logged in full and turned
                                // into an Error result with a resource message instead of
                                // propagating.
                                cdResult = new CollectDataPrerequisite
                                {
                                    ComputerName = computerName
                                }.Execute();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.ToString());
                                parent.Details = string.Format(Resources.GetServerGroupDataFailedMessage);

                                return OperationActionResult.Error;
                            }

                            // Each host is checked through a temporary Install.Configuration whose
                            // OperationalServer points at that host. The first non-Success result
                            // ends the step with Error, and if the server list is empty, the loop
                            // never runs and the step succeeds.
                            foreach (var hostName in cdResult.Servers.Select(s => s.HostName))
                            {
                                Install.Configuration iConfig = new Install.Configuration()
                                {
                                    OperationalServer = new StorableConnectionData
                                    {
                                        Host = hostName
                                    }
                                };
                                if (Install.TemplateFragment.FeatureCheckMethod(ServerComponent.HyperV, iConfig) != OperationActionResult.Success)
                                {
                                    parent.Details = string.Format(Resources.HypervOnServerGroupFailedMessage);

                                    return OperationActionResult.Error;
                                }
                            }

                            // This is reached only when every collected host passed the Hyper-V
                            // feature check.
                            return OperationActionResult.Success;
                        });
        }

        /// <summary>
        /// Gets configuration for Scaleout File Server.
        /// </summary>
        protected void GetScaleoutFileServer()
        {
            SetMethod("GetScaleoutFileServer",
                parent =>
                {
                    // Success is returned unconditionally after the fragment call, so this step
                    // never reports a failure of its own.
                    VmTemplateFragment.GetScaleoutFileServerConfigMethod(Configuration);
                    return OperationActionResult.Success;
                });
        }
        #endregion Protected Methods

        #endregion Methods Declaration
    }
}
