/*
 * Extends the virtual-disk fragment so that the disk it creates is added to cluster storage.
 * CreateVDiskAndAddToStorage first registers the base disk-creation steps under the "^Storage"
 * suffix. It then registers the storage steps, each named with "^AddStorage^": online check,
 * availability validation, move to this node, add with check, and possible-owner setup. The
 * delegates capture the shared Configuration and read its disk IDs and owner list only when they
 * run, so the creation steps' delegates must already have filled those fields.
 */
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Model;
using System.Linq;
using System.Net;

namespace EvveVex.SmartDeployment.Templates.ClusterStorage
{
    /// <summary>
    /// Adds no members, so it carries exactly the base configuration's fields, including the disk
    /// IDs and owner list that disk creation writes.
    /// </summary>
    public class Configuration : ClusterVD.Configuration
    {

    }
    
    public class TemplateFragment : ClusterVD.TemplateFragment
    {
        public TemplateFragment(MetaTemplate parent) : base(parent) { }

        /// <summary>
        /// Registration order matters because the creation steps set storageDiskId,
        /// storageDiskClusterId and possibleOwners, which the storage steps read. For step "Vd" the
        /// names become "Vd^Storage^Create" and so on, then "Vd^AddStorage^Initialize".
        /// </summary>
        public void CreateVDiskAndAddToStorage(string step, Configuration config)
        {
            CreateVDisk(step + "^Storage", config);
            AddVDiskToStorage(step, config);
        }

        public void AddVDiskToStorage(string step, Configuration config)
        {
            SetMethod(step + "^AddStorage^Initialize",
                (parent) =>
                {
                    var action = new VirtualDiskOnlinePrerequisite()
                    {
                        DiskId = config.storageDiskId,
                        Credential = new NetworkCredential("", "")
                    };

                    return FromResultState(action.Execute().State);
                });


            SetMethod(step + "^AddStorage^Validate",
                (parent) =>
                {
                    var action = new ClusterAvailableDiskPrerequisite
                    {
                        ClusterDiskId = config.storageDiskClusterId
                    };
                    // Any state other than Success counts as failure here and puts the resource
                    // message into the step's details.
                    if (action.Execute().State != ResultState.Success)
                    {
                        parent.Details = Resources.ValidateClusterAvailableDiskFailedMessage;
                        return OperationActionResult.Failed;
                    }
                    return OperationActionResult.Passed;
                });

            // Move is registered between Validate and Add, so in registration order the available
            // disk is moved to this node before the cluster disk install.
            MoveAvailableStorage(step);

            SetMethodWithCheck(step + "^AddStorage^Add",
                (parent) =>
                {
                    var action = new ClusterDiskInstallAction
                    {
                        ClusterDiskId = config.storageDiskClusterId,
                    };
                    return FromResultState(action.Execute().State);
                },
                (parent) =>
                {
                    var action = new ClusterDiskPrerequisite
                    {
                        ClusterDiskId = config.storageDiskClusterId
                    };
                    return FromResultState(action.Execute().State);
                });

            ConfigurePossibleOwners(step, config);
        }

        public void MoveAvailableStorage(string step)
        {
            SetMethod(step + "^AddStorage^Move",
                (parent) =>
                {
                    var action = new MoveAvailableStorageInstallAction()
                    {
                        NodeName = Machine.FQDN.Split('.')[0]
                    };
                    return FromResultState(action.Execute().State);
                });
        }

        public void ConfigurePossibleOwners(string step, Configuration config)
        {
            SetMethod(step + "^AddStorage^ConfigurePossibleOwners",
                (parent) =>
                {
                    var action = new ConfigurePossibleOwnersInstallAction()
                    {
                        ClusterDiskId = config.storageDiskClusterId,
                        PossibleOwners = config.possibleOwners.Select(o => o.Split('.')[0]).ToArray()
                    };
                    return FromResultState(action.Execute().State);
                });
        }

        /// <summary>
        /// Registers one cluster-online step under the exact step name with no suffix; neither the
        /// action nor the check is given any properties.
        /// </summary>
        public void Online(string step)
        {
            SetMethodWithCheck(step,
                (parent) =>
                {
                    var action = new ClusterOnlineInstallAction
                    {
                    };
                    return FromResultState(action.Execute().State);
                },
                (parent) =>
                {
                    var action = new ClusterOnlinePrerequisite
                    {
                    };
                    return FromResultState(action.Execute().State);
                });
        }
    }
}
