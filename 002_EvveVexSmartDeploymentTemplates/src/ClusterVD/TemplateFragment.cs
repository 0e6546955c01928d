/*
 * Builds the step sequence that creates a virtual disk on a disk server and loops it back to that
 * server, picking null port when available and otherwise iSCSI. It then formats the disk,
 * optionally enables deduplication, and repeats the assignment without a server name. Each public
 * method passes step names and delegates to the base class. The delegates share one mutable
 * Configuration: earlier steps write the disk ID, SCSI device string, owner list, loopback type
 * and cluster disk ID into it, and later steps read them. CreateVDisk fixes the order of these
 * registrations, and ConfigureLoopback must come before any serve step because the assign helpers
 * switch on LoopbackType.
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Deduplication;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.Executive;
using System;
using System.Net;
using System.Threading;

namespace EvveVex.SmartDeployment.Templates.ClusterVD
{
    public  class TemplateFragment : TemplateFragmentBase
    {
        /// <summary>
        /// Seconds to wait in the post-discover Initialize step before the online check; it is used
        /// only when Initialize is called with delay set.
        /// </summary>
        private const int delayAfterDiscoverSeconds = 10;

        public TemplateFragment(MetaTemplate parent) : base(parent) { }

        /// <summary>
        /// Passes only when no disk named StorageDiskName exists on diskServerName. A non-empty
        /// DiskId in the prerequisite result means the name is taken, and details then carry the
        /// formatted exists message. On pass, details stay empty.
        /// </summary>
        public OperationActionResult ValidateDiskNameMethod(Configuration config, out string details)
        {
            details = string.Empty;

            var action = new Actions.Validation.DiskPrerequisite()
            {
                ComputerName = config.diskServerName,
                Name = config.StorageDiskName,
                Size = new DataSize("1GB"),
                Credential = new NetworkCredential("", "")
            };

            var result = action.Execute();

            if (!String.IsNullOrEmpty(result.DiskId))
            {
                details = string.Format(BaseOsResources.DiskExists, config.StorageDiskName);
                return OperationActionResult.Failed;
            }
            return OperationActionResult.Passed;
        }

        public void ValidateDiskName(string step, Configuration config)
        {
            SetMethod(
                step,
                (parent) =>
                {
                    string details;
                    OperationActionResult result = ValidateDiskNameMethod(config, out details);
                    // Details are always copied to the step, so on pass the step's details are the
                    // empty string.
                    parent.Details = details;
                    return result;
                });
        }

        public void Initialize(string step, Configuration config, bool delay = false)
        {
            SetMethod(step,
                (parent) =>
                {
                    // The action is built before the optional sleep but executed after it, so the
                    // online check sees the disk as it is after the wait.
                    var action = new Actions.Validation.VirtualDiskOnlinePrerequisite()
                    {
                        ComputerName = config.diskServerName,
                        DiskId = config.storageDiskId,
                        Credential = new NetworkCredential("", "")
                    };

                    if (delay)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(delayAfterDiscoverSeconds));
                    }

                    return FromResultState(action.Execute().State);
                });
        }

        public void CreateVDisk(string step, Configuration config)
        {
            // On success, the disk ID, SCSI device string and possible owners from the result are
            // saved to config, and the Initialize, Discover, Format, assign and storage steps read
            // them later. A StorageDiskSize of 20 gives the size string "20GB".
            SetMethodWithCheck(step + "^Create",
                (parent) =>
                {
                    var action = new DiskInstallAction
                    {
                        ComputerName = config.diskServerName,
                        Name = config.StorageDiskName,
                        Size = new DataSize($"{config.StorageDiskSize}GB"),
                        ServerName = config.diskServerName,
                        Credential = new NetworkCredential("", "")
                    };

                    var result = action.Execute();

                    if (result.State == ResultState.Success)
                    {
                        config.storageDiskId = result.DiskId;
                        config.scsiDeviceIdString = result.ScsiDeviceIdString;
                        config.possibleOwners = result.PossibleOwners;
                    }

                    return FromResultState(result.State);
                },
                (parent) =>
                {
                    var action = new Actions.Validation.DiskPrerequisite
                    {
                        ComputerName = config.diskServerName,
                        Name = config.StorageDiskName,
                        Size = new DataSize($"{config.StorageDiskSize}GB"),
                        ServerName = config.diskServerName,
                        Credential = new NetworkCredential("", "")
                    };

                    return FromResultState(action.Execute().State);
                });

            // The remaining registrations run in this order: online check, loopback choice, serve
            // to the disk server, discover, delayed online check, format, dedupe, then serve
            // without a server name.
            Initialize(step + "^Initialize", config);
            ConfigureLoopback(step + "^ConfigureLoopback", config);
            ServeVDiskOne(step + "^ServeOne", config);

            SetMethod(step + "^Discover",
                (parent) =>
                {
                    var action = new DiskDiscoverIndexInstallAction()
                    {
                        ComputerName = config.diskServerName,
                        VirtualDiskId = config.storageDiskId
                    };

                    var result = action.Execute();

                    return FromResultState(result.State);
                });

            // This second online check passes delay as true, so it waits delayAfterDiscoverSeconds
            // (10 s) after discovery before checking.
            Initialize(step + "^InitializeAfterDiscover", config, true);

            SetMethodWithCheck(step + "^Format",
                (parent) =>
                {

                    // Delete notification is disabled on the disk server for the length of the
                    // format; the result of this call is not checked.
                    var deleteAction = new DisableDeleteNotifyInstallAction()
                    {
                        ComputerName = config.diskServerName,
                        Disable = true
                    };

                    deleteAction.Execute();

                    // The finally block re-enables delete notification whether the format
                    // succeeds, fails or throws, and an exception still propagates out of the
                    // delegate afterwards.
                    try
                    {
                        var action = new DiskFormatInstallAction()
                        {
                            ComputerName = config.diskServerName,
                            DriveId = config.scsiDeviceIdString,
                            Label = config.StorageDiskName
                        };

                        var result = action.Execute();

                        if (result.State == ResultState.Success)
                        {
                            // storageDiskClusterId is set only here and only on success, and the
                            // AddStorage steps rely on it.
                            config.storageDiskClusterId = result.ClusterDiskId;
                            return OperationActionResult.Passed;
                        }
                    }
                    finally
                    {
                        deleteAction.Disable = false;
                        deleteAction.Execute();
                    }
                    
 
                    // Reached for any non-success format state, after delete notification has been
                    // re-enabled.
                    return OperationActionResult.Failed;

                },
                (parent) =>
                {
                    var action = new Actions.Validation.DiskFormatPrerequisite
                    {
                        ComputerName = config.diskServerName,
                        DriveId = config.scsiDeviceIdString,
                        Label = config.StorageDiskName,
                    };

                    return FromResultState(action.Execute().State);
                });

            SetMethod(step + "^Dedupe",
                (parent) =>
                {
                    // With dedupe turned off the step reports Warning rather than Passed and sets
                    // a not-required message.
                    if (!config.EnableDedupe)
                    {
                        parent.Details = BaseOsResources.DedupeNotRequired;
                        return OperationActionResult.Warning;
                    }

                    // Looks up the new disk's drive letter on the disk server and appends a colon,
                    // so the letter "E" gives "E:".
                    var letter = $"{HostContext.Get(config.diskServerName).__DiskLetter(config.storageDiskId)}:";
                    DedupContext.EnableVolume(config.diskServerName, letter, false, DedupVolumeUsageType.Default);
                    return OperationActionResult.Passed;
                });

            ServeVDiskAll(step + "^ServeAll", config);
        }

        public void ServeVDiskOne(string step, Configuration configuration)
        {
            SetMethodWithCheck(step,
                (parent) =>
                {
                    // A blank or whitespace diskServerName falls back to this machine's FQDN as
                    // ServerName. ComputerName still gets the raw diskServerName from the helper.
                    string machineName = string.IsNullOrWhiteSpace(configuration.diskServerName)
                        ? Engine.Common.Helpers.Machine.FQDN
                        : configuration.diskServerName;

                    var action = GetAssignAction(configuration);
                    action.ServerName = machineName;
                    var result = action.Execute();
                    return FromResultState(result.State);
                },

                (parent) =>
                {
                    string machineName = string.IsNullOrWhiteSpace(configuration.diskServerName)
                        ? Engine.Common.Helpers.Machine.FQDN
                        : configuration.diskServerName;


                    var action = GetAssignPrerequisite(configuration);
                    action.ServerName = machineName;
                    var result = action.Execute();
                    return FromResultState(result.State);
                });
        }

        public void ServeVDiskAll(string step, Configuration configuration)
        {
            SetMethodWithCheck(step,
                (parent) =>
                {
                    // Unlike ServeVDiskOne, this step sets no ServerName on either the action or
                    // the prerequisite.
                    var action = GetAssignAction(configuration);
                    var result = action.Execute();
                    return FromResultState(result.State);
                },

                (parent) =>
                {
                    var action = GetAssignPrerequisite(configuration);
                    var result = action.Execute();
                    return FromResultState(result.State);
                });
        }

        public void ConfigureLoopback(string step, Configuration configuration)
        {
            SetMethod(
                step,
                (parent) =>
                {
                    string details;
                    OperationActionResult result = ConfigureLoopbackMethod(configuration, out details);

                    parent.Details = details;
                    return result;
                });
        }

        /// <summary>
        /// Chooses the assign action from LoopbackType, which ConfigureLoopbackMethod sets. Any
        /// value other than iSCSI or NullPort throws NotSupportedException naming that value, and
        /// this happens when the step delegate runs.
        /// </summary>
        private static IDiskAssignLoopInstallAction<IDiskAssignLoopInstallResult> GetAssignAction(Configuration configuration)
        {
            IDiskAssignLoopInstallAction<IDiskAssignLoopInstallResult> action;
            switch (configuration.LoopbackType)
            {
                case LoopbackType.iSCSI:
                    action = new DiskiSCSIAssignLoopInstallAction();
                    break;
                case LoopbackType.NullPort:
                    action = new DiskNullPortAssignLoopInstallAction();
                    break;
                default:
                    throw new NotSupportedException(string.Format(Resources.LoopbackTypeNotSupportedException, configuration.LoopbackType));
            }

            action.ComputerName = configuration.diskServerName;
            action.DiskId = configuration.storageDiskId;
            return action;
        }

        /// <summary>
        /// Mirrors GetAssignAction for the check side, with the same type choice and the same
        /// exception for other values.
        /// </summary>
        private static IDiskAssignLoopPrerequisite<IDiskAssignLoopResult> GetAssignPrerequisite(Configuration configuration)
        {
            IDiskAssignLoopPrerequisite<IDiskAssignLoopResult> action;
            switch (configuration.LoopbackType)
            {
                case LoopbackType.iSCSI:
                    action = new DiskiSCSIAssignLoopPrerequisite();
                    break;
                case LoopbackType.NullPort:
                    action = new DiskNullPortAssignLoopPrerequisite();
                    break;
                default:
                    throw new NotSupportedException(string.Format(Resources.LoopbackTypeNotSupportedException, configuration.LoopbackType));
            }

            action.ComputerName = configuration.diskServerName;
            action.DiskId = configuration.storageDiskId;
            return action;
        }
        /// <summary>
        /// Sets LoopbackType as a side effect: NullPort if SSVHelper reports it available on
        /// diskServerName, otherwise iSCSI. If the probe throws, LoopbackType is left unchanged and
        /// the step fails. The details then join the resource message and the exception text, with
        /// the exception's trailing periods trimmed, so "Access denied." yields "&lt;message&gt;.
        /// Access denied." with a single final period. On pass, details stay null.
        /// </summary>
        public static OperationActionResult ConfigureLoopbackMethod(Configuration configuration, out string details)
        {
            details = null;
            try
            {
                bool isNullPortAvailable =
                    SSVHelper.IsNullPortAvailable(configuration.diskServerName, null);
                configuration.LoopbackType = isNullPortAvailable ? LoopbackType.NullPort : LoopbackType.iSCSI;
            }
            catch (Exception exc)
            {
                details = string.Format("{0}. {1}.", Resources.ValidateNullPortFailedMessage,
                    exc.Message.TrimEnd('.'));
                return OperationActionResult.Failed;
            }

            return OperationActionResult.Passed;
        }
    }
}
