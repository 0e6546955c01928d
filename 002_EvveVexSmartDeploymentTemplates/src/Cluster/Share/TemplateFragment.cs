/*
 * Binds the steps that put a file share on a cluster. It finds or plans a cluster file server
 * role, then creates or joins that role and brings it online. It then prepares the storage disk,
 * finds the disk's drive letter and creates an SMB or NFS share on it. Step keys are built from a
 * prefix, so with an empty prefix they include "^FileServer^Create" or "^FileServer^Add",
 * "^FileServer^Online", the disk steps under "^ShareDisk", "^Share^GetDrive", "^Share^Online" and
 * "^Share^Create". Steps that change the cluster are bound with SetMethodWithCheck to an install
 * action and a matching prerequisite action. The shared Configuration carries data between steps:
 * the lookup sets the file server fields, and GetDrive sets the drive letter and share path that
 * the create step reads.
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.ClusterStorage;
using EvveVex.SmartDeployment.Templates.Helpers;
using System.Linq;
using BaseOsResources = EvveVex.SmartDeployment.Templates.Cluster.BaseOs.BaseOsResources;
using Common = EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Templates.Cluster.Share
{
    public class TemplateFragment : ClusterStorage.TemplateFragment
    {
        public TemplateFragment(MetaTemplate parent) : base(parent)
        {
        }

        /// <summary>
        /// Creates a new file server role named from the configuration, with addresses built from
        /// FileServerConfiguration; the prerequisite lambda gets the same name and addresses but no
        /// ignore list.
        /// </summary>
        private void CreateFileServer(string step, Configuration config)
        {
            SetMethodWithCheck(step + "^Create",
                parent =>
                {
                    var action = new ClusterFileServerInstallAction
                    {
                        Name = config.FileServerName,
                        AddressList = BaseOsTemplateFragment.getAddressList(config.FileServerConfiguration),
                        IgnoreNetworkList = BaseOsTemplateFragment.getIgnoreNetworkList(config.FileServerConfiguration)
                    };

                    return FromResultState(action.Execute().State);
                },
                parent =>
                {
                    var action = new ClusterFileServerPrerequisite
                    {
                        Name = config.FileServerName,
                        AddressList = BaseOsTemplateFragment.getAddressList(config.FileServerConfiguration)
                    };

                    return FromResultState(action.Execute().State);
                });
        }

        /// <summary>
        /// Used when a file server role already exists: attaches the storage disk, by its cluster
        /// id, to that role.
        /// </summary>
        private void AddToFileServer(string step, Configuration config)
        {
            SetMethodWithCheck(step + "^Add",
                parent =>
                {
                    var action = new ClusterRoleDiskInstallAction
                    {
                        ClusterRoleName = config.FileServerName,
                        ClusterDiskId = config.storageDiskClusterId
                    };

                    return FromResultState(action.Execute().State);
                },
                parent =>
                {
                    var action = new ClusterRoleDiskPrerequisite
                    {
                        ClusterRoleName = config.FileServerName,
                        ClusterDiskId = config.storageDiskClusterId
                    };

                    return FromResultState(action.Execute().State);
                });
        }

        /// <summary>
        /// Reads the current cluster context on each call and returns its node names in the
        /// context's order.
        /// </summary>
        private static string[] GetClusterNodes() => ClusterContext.Get().Nodes.Select(node => node.Name).ToArray();

        private void CreateShareInternal(string step, Configuration config)
        {
            // Nodes are asked in order, and the first one that reports a letter for the disk wins;
            // default(char) means no letter. For example, with nodes [N1, N2] where N1 reports
            // none and N2 reports E, driveLetter becomes "E" and SharePath is built from it. If no
            // node reports a letter, the step fails with the disk name in its details.
            SetMethod(step + "^GetDrive", parent =>
            {
                var nodes = GetClusterNodes();
                var driveLetter = default(char);

                for (var i = 0; i < nodes.Length; i++)
                {
                    var letter = HostContext.Get(nodes[i]).__DiskLetter(config.storageDiskId);
                    if (letter != default(char))
                    {
                        driveLetter = letter;
                        break;
                    }
                }

                if (driveLetter == default(char))
                {
                    parent.Details = string.Format(BaseOsResources.CannotFindDisk, config.StorageDiskName);
                    return OperationActionResult.Fail;
                }

                config.driveLetter = driveLetter.ToString();
                config.SharePath = SharePath.Drive(config.driveLetter);

                return OperationActionResult.Success;
            });

            Online(step + "^Online");

            // Share type SMB selects the SMB actions, and any other value selects NFS; the share
            // is named after the storage disk and uses the path stored in the configuration by
            // GetDrive.
            SetMethodWithCheck(step + "^Create",
                parent =>
                {
                    Common.ActionResult result;
                    if (config.ShareType == HAShareType.SMB)
                    {
                        result = new SmbShareInstallAction
                        {
                            Name = config.StorageDiskName,
                            Path = config.SharePath
                        }.Execute();

                        return FromResultState(result.State);
                    }

                    result = new NfsShareInstallAction
                    {
                        Name = config.StorageDiskName,
                        Path = config.SharePath
                    }.Execute();

                    return FromResultState(result.State);
                },
                parent =>
                {
                    Common.ActionResult result;

                    if (config.ShareType == HAShareType.SMB)
                    {
                        result = new SmbSharePrerequisite
                        {
                            Name = config.StorageDiskName,
                            Path = config.SharePath
                        }.Execute();

                        return FromResultState(result.State);
                    }

                    result = new NfsSharePrerequisite
                    {
                        Name = config.StorageDiskName,
                        Path = config.SharePath
                    }.Execute();

                    return FromResultState(result.State);
                });
        }

        /// <summary>
        /// Takes the first FileServer group of the cluster. If one is found, only the exists flag
        /// and the name are set, and the network settings are left as they were. Otherwise the
        /// networks of ClusterNodes, or of all cluster nodes when that list is null, become the
        /// file server's network settings and the flag is cleared.
        /// </summary>
        public void GetFileServerConfigMethod(Configuration config)
        {
            var ha = ClusterContext.Get();

            var fs = ha?.Groups.FirstOrDefault(group => group.Type == ClusterGroupType.FileServer);

            if (fs != null)
            {
                config.FileServerExists = true;
                config.FileServerName = fs.Name;
            }
            else
            {
                var nodes = config.ClusterNodes ?? GetClusterNodes();

                var networks = new ClusterNetworkProxy().GetNetwork(nodes);
                config.FileServerConfiguration = BaseOsTemplateFragment.getNetworkConfigurationArray(networks);

                config.FileServerExists = false;
            }
        }

        /// <summary>
        /// Disk steps go under "^ShareDisk" and share steps under "^Share", both below the given
        /// step.
        /// </summary>
        private void CreateShare(string step, Configuration config)
        {
            CreateVDiskAndAddToStorage(step + "^ShareDisk", config);
            CreateShareInternal(step + "^Share", config);
        }

        private void SetFileServer(string step, Configuration config)
        {
            if (config.FileServerExists)
            {
                AddToFileServer(step, config);
            }
            else
            {
                CreateFileServer(step, config);
            }

            Online(step + "^Online");
        }

        /// <summary>
        /// Picks the fragment for an existing or a new file server, inserts it under step +
        /// "^FileServer", then calls the parent's SetMethods so the new steps get bound.
        /// StartTemplateChange and EndTemplateChange bracket the change, and the finally block ends
        /// it even when insertion or rebinding throws.
        /// </summary>
        public void UpdateFileServerMethod(string step, Configuration config)
        {
            step += "^FileServer";
            var template = config.FileServerExists ? Resources.Share_FileServerExists_fragment : Resources.Share_FileServerNew_fragment;

            var nodeParent = (EngineBase)Parent.Engine;

            try
            {
                nodeParent.StartTemplateChange();

                InsertTemplate(step, template);

                Parent.SetMethods();
            }
            finally
            {
                nodeParent.EndTemplateChange();
            }
        }

        public void CreateFileServerAndShare(string step, Configuration config)
        {
            // A non-empty step that is missing from the action tree binds nothing, while an empty
            // step skips the lookup.
            if(step != "" && Parent.Actions.TryFindByNameKey(step) == null)
            {
                return;
            }

            SetFileServer(step + "^FileServer", config);
            CreateShare(step, config);
        }
    }
}
