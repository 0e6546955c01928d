namespace EvveVex.SmartDeployment.Templates.Cluster.ScaleoutShare
{
    using System;
    using System.IO;
    using System.Linq;
    using EvveVex.SmartDeployment.Actions;
    using EvveVex.SmartDeployment.Actions.Installation;
    using EvveVex.SmartDeployment.Actions.Validation;
    using EvveVex.SmartDeployment.Common.Entity;
    using EvveVex.SmartDeployment.Engine.Common.Helpers;
    using EvveVex.SmartDeployment.Engine.Model;
    using EvveVex.SmartDeployment.Engine.Workflow;
    using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;

    /// <summary>
    /// Fragment that stacks the scaleout file server, its share folder, the SMB share and a ping
    /// wait on top of the CSV steps it inherits.
    /// </summary>
    public class TemplateFragment : CSV.TemplateFragment
    {
        /// <summary>
        /// With a 5 second sleep per loop this gives roughly 15 * 60 / 5 = 180 ping attempts before
        /// the step fails.
        /// </summary>
        private const int pingTimeOutMinutes = 15;
        private const int pingLoopSeconds = 5;

        public TemplateFragment(MetaTemplate parent)
            : base(parent)
        {
        }

        // creates a CSV, then a scaleout share on the csv - it can also make the share writable if thats required
        // step - cluster prefix eg Cluster^Test^Scaleoutshare^State, normally empty as its a single step.
        // config - the scaleout file server config
        // isWritable - gives everyone write access to the share
        // make sure config has a storageDiskClusterId before calling this.
        public void CreateScaleoutShare(string step, Configuration config, bool isWritable = false)
        {
            // check for existing scaleout File Server  
            SetMethodWithCheck(
                        step +
                        "^ScaleoutFileServer",
                        (parent) =>
                        {
                            ClusterScaleOutFileServerInstallAction action = new ClusterScaleOutFileServerInstallAction { Name = config.ScaleoutFileServerName };
                            var result = action.Execute();
                            return FromResultState(result.State);
                        }, parent =>
                        {
                            ClusterScaleOutFileServerPrerequisite action = new ClusterScaleOutFileServerPrerequisite { Name = config.ScaleoutFileServerName };
                            var result = action.Execute();
                            return FromResultState(result.State);
                        });

            // create the underlying storage - VDisk in a Storage pool, volume, then partition, then CSV
            CreateCSV(step, config);

            // this requires the cluster disk id is present in the config, so making the csv had to come first
            // we need the path for the share later
            SetMethod(step + "^Share^GetPath", parent =>
            {
                // First throws if no shared volume carries storageDiskClusterId, so the CSV steps
                // must have set that id before this step runs.
                var partitions = ClusterContext.Get().SharedVolumes.First(v => v.Id == config.storageDiskClusterId).Partitions;
                if (partitions.Length == 0)
                {
                    parent.Details = string.Format(Resources.PartitionNotFoundMessage, config.storageDiskClusterId);
                    return OperationActionResult.Failed;
                }

                // Only the first partition is used; for example a partition named
                // C:\ClusterStorage\Volume1 and disk name Data give
                // C:\ClusterStorage\Volume1\Data.
                config.sharePath = Path.Combine(partitions[0].Name, config.StorageDiskName);
                return OperationActionResult.Success;
            });

            // make sure the cluster group is online
            Online(step + "^Share^Online");

            // create the share folder
            SetMethod(step + "^Share^Folder", parent =>
            {
                // Skipping an existing folder lets the step be run again without failing.
                if (!Directory.Exists(config.sharePath))
                {
                    Directory.CreateDirectory(config.sharePath);
                }

                return OperationActionResult.Success;
            });

            // create the SMB share
            SetMethodWithCheck(
                        step +
                        "^Share^Create",
                        (parent) =>
                        {
                            // The share name is the storage disk name, so the share and its folder
                            // share one name.
                            var action = new SmbShareInstallAction
                            {
                                Name = config.StorageDiskName,
                                Path = config.sharePath,
                                EveryoneWrite = isWritable,
                            };

                            var result = action.Execute();
                            return FromResultState(result.State);
                        }, parent =>
                        {
                            var action = new SmbSharePrerequisite { Name = config.StorageDiskName, Path = config.sharePath };
                            var result = action.Execute();
                            return FromResultState(result.State);
                        });

            // Registered last so the wait starts only after the share exists.
            Ping(step, config);
        }

        // waits until the scaleout file server name answers a ping
        internal void Ping(string step, Configuration config)
        {
            string pingStep = step + "^Share^Ping";
            SetMethod(pingStep, parent =>
             {
                 // Uses local wall-clock time, so a clock change during the wait can shorten or
                 // stretch the timeout.
                 DateTime start = DateTime.Now;
                 EngineBase engine = (EngineBase)((TemplateBase)Parent).Engine;
                 // Looks up this same step by name so progress updates go to the action the user
                 // sees.
                 var action = ((TemplateBase)Parent).Actions[pingStep];
                 // 15 min ping timeout
                 do
                 {
                     parent.Details = string.Format(BaseOsResources.Pinging, config.ScaleoutFileServerName);
                     engine.ActionDriver.FireActionUpdated(action);
                     // The check runs before the first sleep, so a name that already answers
                     // succeeds at once.
                     if (Machine.CanPing(config.ScaleoutFileServerName))
                     {
                         parent.Details = string.Empty;
                         return OperationActionResult.Success;
                     }

                     parent.Details = string.Format(BaseOsResources.PingRetrying, pingLoopSeconds);
                     engine.ActionDriver.FireActionUpdated(action);
                     // Blocks the step's thread for the whole sleep; the timeout is checked only
                     // after it, so the last try can run a little past 15 minutes.
                     System.Threading.Thread.Sleep(TimeSpan.FromSeconds(pingLoopSeconds));
                 }
                 while ((DateTime.Now - start) < TimeSpan.FromMinutes(pingTimeOutMinutes));

                 parent.Details = string.Format(BaseOsResources.ClientAccessPointNotAvailable, config.ScaleoutFileServerName);
                 return OperationActionResult.Failed;
             });
        }

        // updates the config with the scaleoutFileServer
        public void GetScaleoutFileServerConfigMethod(Configuration config)
        {
            var cluster = ClusterContext.Get();
            // Only the first scaleout file server group is taken; a cluster with no group, or no
            // cluster at all, leaves Exists false and the name unchanged.
            var group = cluster?.Groups.FirstOrDefault(g => g.Type == ClusterGroupType.ScaleOutFileServer);
            if (group != null)
            {
                config.ScaleoutFileServerExists = true;
                config.ScaleoutFileServerName = group.Name;
            }
            else
            {
                config.ScaleoutFileServerExists = false;
            }
        }
    }

    // creates a scaleout share on a CSV
    public class ScaleoutShareTemplate : ActionTemplate<Configuration>
    {
        private readonly TemplateFragment _ssTemplate;

        public ScaleoutShareTemplate()
        {
            _ssTemplate = new TemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.ScaleoutShare);

        public override void SetMethods()
        {
            // Validation is registered before the detection and create steps so a bad disk name
            // stops the run early.
            _ssTemplate.ValidateDiskName("Validate", Configuration);
            SetMethod("GetScaleoutFileServer", _ =>
            {
                _ssTemplate.GetScaleoutFileServerConfigMethod(Configuration);
                return OperationActionResult.Success;
            });
            // An empty prefix makes step names such as ^ScaleoutFileServer, matching the
            // single-step meta.
            _ssTemplate.CreateScaleoutShare("", Configuration);
        }
    }
}
