/*
 * Registers the update workflow's validation actions, each a delegate stored by SetMethod under a
 * caret-separated key that returns an OperationActionResult of Passed, Failed, Warning or Skipped.
 * CollectData fills Configuration.Servers, FilterData narrows that list by product type, and most
 * per-server checks then loop over it, stopping at the first failing server and writing its
 * message into parent.Details. Several delegates read state that earlier ones write on
 * Configuration, such as ConnectivitySucceeded, which gates the installer, .NET, console and
 * backup checks, so they depend on those earlier actions having run. The "Executive" checks query
 * only the initial server, and the VCP checks return Skipped when no installer path is configured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Update;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.vCenterPlugin;

namespace EvveVex.SmartDeployment.Templates.Update.Validation
{
    /// <summary>
    /// Holds no state of its own: every check reads and writes the shared Configuration exposed by
    /// the base fragment.
    /// </summary>
    public class UpdateValidationFragment : UpdateTemplateFragment
    {
        public UpdateValidationFragment(UpdateTemplate parent) : base(parent) { }

        /// <summary>
        /// Registration order here mirrors the data dependencies: collection and filtering come
        /// before the checks that read Configuration.Servers, and Connectivity comes before the
        /// checks gated on ConnectivitySucceeded.
        /// </summary>
        public override void SetMethods()
        {
            SetCollectDataMethod();
            SetFilterDataMethod();
            SetUpdateValidMethod();
            SetConnectivityValidMethod();
            SetVersionValidMethod();
            SetInstallerHealthValidMethod();
            SetNetFxHealthValidMethod();
            SetCloseConsoleValidMethod();
            SetHotfixesValidMethod();
            SetServerUserRoleHealthValidMethod();
            SetVirtualDiskHealthValidMethod();
            SetPoolHealthValidMethod();
            SetReplicationHealthValidMethod();
            SetSingleDirectionReplicationHealthValidMethod();
            SetBackupHealthValidMethod();
            SetClientConnectionHealthValidMethod();
            SetVCPExecution("Validation^VCPExecution");
        }

        /// <summary>
        /// Keys are built by appending segments, so this call registers
        /// "Validation^VCPExecution^StorageArray^Version" and
        /// "Validation^VCPExecution^Installer^Validate".
        /// </summary>
        protected void SetVCPExecution(string actionKey)
        {
            SetStorageArray(actionKey + "^StorageArray");
            SetInstaller(actionKey + "^Installer");
        }

        protected void SetStorageArray(string actionKey)
        {
            SetVersion(actionKey + "^Version");
        }

        protected void SetInstaller(string actionKey)
        {
            SetValidateInstaller(actionKey + "^Validate");
        }

        /// <summary>
        /// True for a null or empty VCPInstallerPath; both VCP checks then return Skipped before
        /// touching the server or the file system.
        /// </summary>
        protected bool SkipIfVCPInstallerPathNotSet()
        {
            return string.IsNullOrEmpty(Configuration.VCPInstallerPath);
        }

        protected void SetVersion(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                if (SkipIfVCPInstallerPathNotSet())
                {
                    return OperationActionResult.Skipped;
                }

                // Only the initial server's storage array version is compared, and the failure
                // message shows the required version by its display name.
                if (SSVHelper.GetVersion(Configuration.InitialServer.Host, Configuration.InitialServer.Credential) <
                    Configuration.VCPUpdateConfiguration.RequiredStorageArrayVersion)
                {
                    parent.Details.Text = string.Format(Resources.MinBuildFailedMessage,
                        Configuration.InitialServer.Host, SSVHelper.GetVersionDisplayName(Configuration.VCPUpdateConfiguration.RequiredStorageArrayVersion));
                    return OperationActionResult.Failed;
                }
                return OperationActionResult.Passed;
            });
        }

        protected void SetValidateInstaller(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                if (SkipIfVCPInstallerPathNotSet())
                {
                    return OperationActionResult.Skipped;
                }

                // Reads the version resource of the installer file on the machine running this
                // code, not on a remote server.
                var installerVersion = FileVersionInfo.GetVersionInfo(Configuration.VCPInstallerPath);
                // Fails when the product version is below the required VCP version or the product
                // name differs, ignoring case. No details text is set on this path, and an
                // unparsable ProductVersion makes the Version constructor throw, which is not
                // caught here.
                if (new Version(installerVersion.ProductVersion) < Configuration.VCPUpdateConfiguration.RequiredVCPVersion || string.Compare(installerVersion.ProductName, VCPResources.VCPProductName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return OperationActionResult.Failed;
                }
                // The parsed installer version is stored only on success, so later steps see it
                // only after this check passes.
                Configuration.VCPInstallerVersion = Version.Parse(installerVersion.ProductVersion);
                return OperationActionResult.Passed;
            });
        }

        private void SetCollectDataMethod()
        {
            SetMethod("Validation^Update^CollectData", parent =>
            {
                // Asks the initial server for the whole server group; the group alias and the
                // member list both come from this one call.
                var prerequisite = new CollectDataPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                var result = prerequisite.Execute();

                // The function has a side effect: it assigns IsLocal on each entry and returns the
                // same value. Sorting by it therefore also fills IsLocal on every server.
                Func<StorableServerData, bool> localFn = (data => { return data.IsLocal = RemoteAction<IRemoteActionResult>.IsLocal(data.Host); });
                
                Configuration.ServerGroupAlias = result.ServerGroup.Alias;
                // OrderByDescending on a bool puts true first, so the local host leads. For
                // example, remote A and local B become [B, A]. ToList forces the sort, and with it
                // the IsLocal assignments, right away.
                Configuration.Servers = (from s in result.Servers select new StorableServerData(s)).OrderByDescending(localFn).ToList();
               
                return OperationActionResult.Passed;
            });
        }

        private void SetFilterDataMethod()
        {
            SetMethod("Validation^Update^FilterData", parent =>
            {
                // With IgnoreProductType set, the list is left as collected and every server is
                // kept.
                if (Configuration.IgnoreProductType)
                {
                    return OperationActionResult.Skipped;
                }

                var productTypes = new[] { "Standard", "VSAN" };                
                
                // Matching is case-insensitive because both sides are lowered, so "vsan" and
                // "VSAN" both match.
                var filteredServers = Configuration.Servers.Where(s => productTypes.Select(x => x.ToLower()).Contains(s.ProductType.ToLower())).ToList();
                // When nothing matches, Configuration.Servers is left unchanged and the action
                // fails.
                if (filteredServers.Count == 0)
                {
                    parent.Details = string.Format(UpdateResources.NoServerByProductType, ProductTypes.GetProductName(Configuration.ProductType));
                    return OperationActionResult.Failed;
                }

                // Equal counts mean nothing was excluded. For example, with 3 servers of which 2
                // match, the result is Warning, the third server's caption goes into
                // SkippedServers, and the list shrinks to 2.
                bool validation = Configuration.Servers.Count == filteredServers.Count;
                if (!validation)
                {
                    var skippedServers = Configuration.Servers.Except(filteredServers).Select(s => s.Caption);                    
                    // Aggregate with no seed joins the captions, so "A" and "B" become "A, B".
                    Configuration.SkippedServers = skippedServers.Aggregate((c, s) => $"{c}, {s}");
                    var actionDetails = string.Format(UpdateResources.ExcludedServerByProductType, Configuration.SkippedServers, Configuration.ProductType);
                    parent.Details = actionDetails;                    
                    Log.Write(actionDetails);
                }

                // Later checks iterate this list, so servers excluded here are not validated by
                // them.
                Configuration.Servers = filteredServers;

                return validation ? OperationActionResult.Passed : OperationActionResult.Warning;
            });
        }

        private void SetUpdateValidMethod()
        {
            SetMethod("Validation^Update^UpdateValid", parent =>
            {
                var servers = Configuration.Servers;
                // First throws unless at least one server has a DetectedBuild, so this step needs
                // CollectData to have produced builds.
                var firstBuild = servers.First(s => s.DetectedBuild != null).DetectedBuild;

                // Every server's build must equal the first non-null build. Because the builds are
                // then identical, the minimum check below tests the single shared build.
                if (!servers.Select(s => s.DetectedBuild).All(firstBuild.Equals))
                {
                    parent.Details.Text = string.Format(Resources.SameBuildFailedMessage);
                    return OperationActionResult.Failed;
                }

                var nonSupportedServer = servers.FirstOrDefault(s => s.DetectedBuild < UpdateConfiguration.MinSupportedBuild);
                if (nonSupportedServer != null)
                {
                    // Reports the first server found below MinSupportedBuild.
                    parent.Details.Text = string.Format(Resources.MinBuildFailedMessage, nonSupportedServer.Caption, UpdateConfiguration.MinSupportedBuild);
                    return OperationActionResult.Failed;
                }

                // The group version is recorded only after both checks pass.
                Configuration.ServerGroupVersion = firstBuild;
                return OperationActionResult.Passed;
            });
        }

        private void SetConnectivityValidMethod()
        {
            SetMethod("Validation^Update^Connectivity", parent =>
            {
                foreach (var server in Configuration.Servers)
                {
                    // Every host is contacted with the initial server's credential.
                    var prerequisite = new ConnectionPrerequisite
                    {
                        ComputerName = server.Host,
                        Credential = Configuration.InitialServer.Credential
                    };
                    var result = prerequisite.Execute();
                    if (result.State != ResultState.Passed)
                    {
                        parent.Details.Text = string.Format(BaseOsResources.CannotConnectToServer, server.Caption, result.FailReason);
                        // The flag is cleared and the loop returns on the first unreachable
                        // server, so the remaining servers are not tried. The host-name mismatch
                        // path below returns without changing the flag.
                        Configuration.ConnectivitySucceeded = false;
                        return OperationActionResult.Failed;
                    }

                    // In strict mode, the fully qualified name reported by the remote system must
                    // match the host that was requested.
                    if (WizardFlags.StrictNetworkValidationEnabled())
                    {
                        Log.Write(string.Format("Connecting to host: " + server.Host + ". Connected to host: "+result.SystemInfo.FullyQualifiedName));
                        if (!IPHostVerificationPrerequisite.CheckIfHostNamesAreSame(result.SystemInfo.FullyQualifiedName, server.Host))
                        {
                            parent.Details.Text = string.Format(BaseOsResources.HostMismatched, server.Host, result.SystemInfo.FullyQualifiedName);
                            return OperationActionResult.Failed;
                        }
                    }

                    // OsVersion is filled in only for servers reached before any failure.
                    server.OsVersion = result.SystemInfo.Version;
                }

                Configuration.ConnectivitySucceeded = true;
                return OperationActionResult.Passed;
            });
        }

        private void SetVersionValidMethod()
        {
            SetMethod("Validation^Update^Windows", parent =>
            {
                // Each server must report at least Windows Server 2016 and a server edition. Both
                // failures use the same message with the actual version string.
                var minimumVersion = WindowsVersions.V2016;
                foreach (var server in Configuration.Servers)
                {
                    var prerequisite = new SystemVersionPrerequisite
                    {
                        ComputerName = server.Host,
                        Credential = Configuration.InitialServer.Credential,
                        Versions = new List<FullVersion> {  new FullVersion() }
                    };

                    var result = prerequisite.Execute();
                    if (result.ActualVersion.Version < minimumVersion)
                    {
                        parent.Details.Text = string.Format(BaseOsResources.WinVerPrerequisite, result.ActualVersion.GetString());
                        return OperationActionResult.Failed;
                    }

                    if (!result.ActualVersion.IsServer)
                    {
                        parent.Details.Text = string.Format(BaseOsResources.WinVerPrerequisite, result.ActualVersion.GetString());
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Passed;
            });
        }

        private void SetInstallerHealthValidMethod()
        {
            SetMethod("Validation^Update^InstallerHealth", parent =>
            {
                // Remote service queries are pointless if a server could not be reached, so the
                // check reports Skipped.
                if (!Configuration.ConnectivitySucceeded)
                {
                    return OperationActionResult.Skipped;
                }

                foreach (var server in Configuration.Servers)
                {
                    // The prerequisite is asked about the TrustedInstaller service, but only a
                    // Disabled start mode fails. Manual passes even though Automatic is requested.
                    var prerequisite = new WinServiceStartModePrerequisite
                    {
                        ComputerName = server.Host,
                        Credential = Configuration.InitialServer.Credential,
                        ServiceName = "TrustedInstaller",
                        StartMode = ServiceStartMode.Automatic
                    };

                    var result = prerequisite.Execute();
                    if (result.ActualStartMode == ServiceStartMode.Disabled)
                    {
                        parent.Details.Text = string.Format(UpdateResources.UpdateInstallerServiceFailed, server.Caption);
                        return OperationActionResult.Failed;
                    }
                }
                return OperationActionResult.Passed;
            });
        }

        private void SetNetFxHealthValidMethod()
        {
            SetMethod("Validation^Update^NetFramework", parent =>
            {
                if (!Configuration.ConnectivitySucceeded)
                {
                    return OperationActionResult.Skipped;
                }

                foreach (var server in Configuration.Servers)
                {
                    var prerequisite = new NetFxPrerequisite
                    {
                        ComputerName = server.Host,
                        Credential = Configuration.InitialServer.Credential
                    };

                    var result = prerequisite.Execute();
                    // Fails on a non-passed state or on a release number below SsvNetFxRelease.
                    // The message looks up the display version keyed by that required release.
                    if (result.State != ResultState.Passed || result.Release < Prerequisites.SsvNetFxRelease)
                    {
                        parent.Details = string.Format(Resources.NetFrameworkVersionFailedOnMessage, Prerequisites.NetFxReleaseVersions[Prerequisites.SsvNetFxRelease], server.Caption);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Passed;
            });
        }

        private void SetCloseConsoleValidMethod()
        {
            SetMethod("Validation^Update^CloseConsole", parent =>
            {
                if (!Configuration.ConnectivitySucceeded)
                {
                    return OperationActionResult.Skipped;
                }

                foreach (var server in Configuration.Servers)
                {
                    var prerequisite = new RunningProcessPrerequisite
                    {
                        ComputerName = server.Host,
                        Credential = Configuration.InitialServer.Credential,
                        Process = new[] { Constants.UserInterfaceProcessName }
                    };

                    var result = prerequisite.Execute();
                    // The query names only Constants.UserInterfaceProcessName, but matching uses
                    // UpdateConfiguration.UserInterfaceProcesses with case-insensitive comparison.
                    var actual = result.ActualProcess.Intersect(UpdateConfiguration.UserInterfaceProcesses, StringComparer.OrdinalIgnoreCase).ToArray();
                    if (actual.Any())
                    {
                        // Seeds with the first name and appends the rest, so ["a", "b"] becomes
                        // "a, b".
                        var processes = actual.Skip(1).Aggregate(actual.First(), (c, b) => $"{c}, {b}");
                        parent.Details.Text = string.Format(UpdateResources.UpdateAppOpenedFailed, processes, server.Caption);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Passed;
            });
        }

        private void SetHotfixesValidMethod()
        {
            SetMethod("Validation^Update^Hotfixes", parent =>
            {
                var failed = false;

                // Runs data collection again rather than reading Configuration.Servers, so every
                // group member is checked, including servers that FilterData removed.
                var servers = new CollectDataPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                }.Execute().Servers.Select(s => s.HostName);

                foreach (var hostName in servers)
                {
                    var prerequisite = new ExecutiveHotfixesPrerequisite
                    {
                        ComputerName = hostName,
                        Credential = Configuration.InitialServer.Credential
                    };

                    string[] missingHotfixes;
                    try
                    {
                        var result = prerequisite.Execute();
                        missingHotfixes = result.MissingHotfixes;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        Log.Write(string.Format(Resources.HotfixesValidationFailedOnMessage, hostName));
                        // When the query throws, the host is treated as missing every known
                        // hotfix, so an unreachable host still produces a warning instead of
                        // aborting the action.
                        missingHotfixes = ExecutiveHotfixesPrerequisite.Hotfixes;
                    }

                    // Misses are only logged and flagged, and the loop continues so that every
                    // host's list gets logged.
                    if (missingHotfixes != null && missingHotfixes.Length > 0)
                    {
                        failed = true;
                        Log.Write($"Missing hotfixes on {hostName}:\n{string.Join(", ", missingHotfixes)}");
                    }
                }

                if (failed)
                {
                    parent.Details = string.Format(UpdateResources.MissingHotfixesMessage);
                    // Missing hotfixes lower the result to Warning, never Failed.
                    return OperationActionResult.Warning;
                }

                return OperationActionResult.Passed;
            });
        }

        private void SetServerUserRoleHealthValidMethod()
        {
            SetMethod("Validation^Executive^UserRole", parent =>
            {
                // Checks that the initial credential's user holds the owners role on the initial
                // server. The action result is mapped from the prerequisite state by
                // FromResultState.
                var prerequisite = new UserInRolePrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential,
                    UserRoleId = DcsUserRoleInfo.OwnersRoleId
                };
                var result = prerequisite.Execute();                
                if (result.State != ResultState.Passed)
                {
                    parent.Details.Text = string.Format(UpdateResources.UpdateUserRoleFailed);
                }

                return FromResultState(result.State);
            });
        }

        private void SetVirtualDiskHealthValidMethod()
        {
            SetMethod("Validation^Executive^VirtualDiskHealth", parent =>
            {
                var prerequisite = new MirroredDiskHealthPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                var result = prerequisite.Execute();
                if (result.State != ResultState.Passed)
                {
                    // The message reports how many disks the prerequisite found unhealthy.
                    parent.Details.Text = string.Format(UpdateResources.UpdateDiskOnlineFailed, result.UnhealthyDisks.Count);
                }

                return FromResultState(result.State);
            });
        }

        private void SetPoolHealthValidMethod()
        {
            SetMethod("Validation^Executive^PoolHealth", parent =>
            {
                var prerequisite = new PoolAvailableSpacePrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                var result = prerequisite.Execute();
                if (result.State != ResultState.Passed)
                {
                    // Any non-passed pool state becomes Warning, unlike the disk and replication
                    // checks, which map the state through FromResultState.
                    parent.Details.Text = string.Format(UpdateResources.UpdatePoolSpaceFailed, result.UnhealthyPools.Count);
                    return OperationActionResult.Warning;
                }

                return OperationActionResult.Passed;
            });
        }

        private void SetReplicationHealthValidMethod()
        {
            SetMethod("Validation^Executive^ReplicationHealth", parent =>
            {
                var prerequisite = new ReplicationInitializationPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };

                // The prerequisite object is built once and reused for every retry.
                ReplicationInitializationResult result;
                int attempts = 0;
                bool execute;
                do
                {
                    result = prerequisite.Execute();
                    attempts++;
                    // Only Timeout is retried. attempts is incremented after each run, so the loop
                    // performs at most 6 runs with a 1-second pause before each retry. For
                    // example, six straight timeouts end with attempts = 6 and the last result
                    // still Timeout.
                    execute = attempts <= 5 && result.State == ResultState.Timeout;

                    if (execute)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                } while (execute);

                if (result.State != ResultState.Passed)
                {
                    // Reports the unhealthy replication count from the final attempt's result.
                    parent.Details.Text = string.Format(UpdateResources.UpdateReplicationFailed, result.UnhealthyReplication.Count);
                }

                return FromResultState(result.State);
            });
        }

        private void SetSingleDirectionReplicationHealthValidMethod()
        {
            SetMethod("Validation^Executive^SingleDirectionReplicationHealth", parent =>
            {
                var prerequisite = new OneDirectionalReplicationPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                // Checks for one-directional replication on the initial server; the message
                // carries no count.
                var result = prerequisite.Execute();
                if (result.State != ResultState.Passed)
                {
                    parent.Details.Text = string.Format(UpdateResources.UpdateSingleReplicationFailed);
                }

                return FromResultState(result.State);
            });
        }

        private void SetBackupHealthValidMethod()
        {
            SetMethod("Validation^Executive^BackupHealth", parent =>
            {
                // Gated on connectivity like the other checks that need every server reachable.
                if (!Configuration.ConnectivitySucceeded)
                {
                    return OperationActionResult.Skipped;
                }

                var prerequisite = new BackupPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                var result = prerequisite.Execute();

                if (result.State != ResultState.Passed)
                {
                    // A failed backup check names the server and reason returned by the
                    // prerequisite.
                    parent.Details.Text = string.Format(UpdateResources.UpdateBackupFolderFailed, result.FailedServer, result.FailedMessage);
                    return OperationActionResult.Failed;
                }

                // A default backup folder is allowed but lowers the result to Warning. The message
                // differs depending on whether all servers or only the listed ones use it.
                if (result.DefaultFolderUsed)
                {
                    if (result.DefaultFolderAllServer)
                    {
                        parent.Details.Text = string.Format(UpdateResources.UpdateDefaultBackupFolderAllServers);
                    }
                    else
                    {
                        parent.Details.Text = string.Format(UpdateResources.UpdateDefaultBackupFolderSomeServers, string.Join(", ", result.DefaultFolderServers));
                    }

                    return OperationActionResult.Warning;
                }

                return OperationActionResult.Passed;
            });
        }

        private void SetClientConnectionHealthValidMethod()
        {
            SetMethod("Validation^Executive^ClientConnection", parent =>
            {
                var prerequisite = new ClientConnectionPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                var result = prerequisite.Execute();
                // Disconnected clients give Warning with their count. Otherwise the passed state
                // is mapped through FromResultState.
                if (result.State != ResultState.Passed)
                {
                    parent.Details.Text = string.Format(UpdateResources.UpdateClientConnectionFailed, result.NotConnectedClients.Count);
                    return OperationActionResult.Warning;
                }
                else
                {
                    return FromResultState(result.State);
                }
            });
        }
    }
}
