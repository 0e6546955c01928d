/*
 * Drives a server-group update as a set of named handlers that the template engine runs by name
 * key. SetMethods first registers group-wide handlers: installer validation, VCP detection, SMM,
 * certificate and VisualC checks, backup, vasa log cleanup, and EULA and password verification. It
 * then registers one chain of per-server steps for each host that has an "Execution^Update^<host>"
 * action. Those per-server handlers all act on Configuration.CurrentServer rather than on the
 * loop's host, and the Finalize step advances that shared cursor. UpdateExecutionFlow rebuilds the
 * per-host steps and actions and then calls SetMethods again, while AdjustUiFlow adds or removes
 * the EULA and additional-services steps depending on the versions involved.
 */
using System;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Update;
using EvveVex.SmartDeployment.Actions.VasaProvider;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Actions.vCenterPlugin;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Install;
using EvveVex.SmartDeployment.Templates.vCenterPlugin;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace EvveVex.SmartDeployment.Templates.Update.Execution
{
    /// <summary>
    /// Fragment of UpdateTemplate that owns the execution phase; state is shared with the other
    /// fragments through Configuration and the parent's step/action map.
    /// </summary>
    public class UpdateExecutionFragment : UpdateTemplateFragment
    {
        #region Set Methods Implementation

        /// <summary>
        /// The install fragment is built on the same parent so its reboot logic can be reused by
        /// the per-server Reboot step.
        /// </summary>
        public UpdateExecutionFragment(UpdateTemplate parent) : base(parent)
        {
            // Kept in a readonly field because only the per-server Reboot handler uses it, long
            // after construction.
            InstallFragment = new TemplateFragment(parent);
        }

        /// <summary>
        /// Set template specific methods
        /// </summary>
        public override void SetMethods()
        {
            // Rejects the installer in three stages: by file write time, by the build read from
            // the installer, and by the allowed upgrade range from the current group version; each
            // stage sets Details.Text and fails.
            SetMethod("Execution^InstallerValid", parent =>
            {
                // ProductBuildTable keys are compared with the file's UTC write time in ticks, so
                // the smallest key is the oldest supported release date; the table must be
                // non-empty, since Min over no keys throws.
                FileInfo installerFileInfo = new FileInfo(Configuration.InstallerPath);
                var installerWriteTimeUtc = installerFileInfo.LastWriteTimeUtc.Ticks;

                // NOTE: Installer has to be from the release notes, installations before cannot be updated.
                var minBuildVersion = Configuration.ProductBuildTable.Keys.Min();
                // For example, a file written before the earliest table entry fails here and the
                // message shows that entry's display name.
                if (installerWriteTimeUtc < minBuildVersion)
                {
                    parent.Details.Text = String.Format(Resources.NotSupportedBuild, Configuration.ProductBuildTable[minBuildVersion].GetVersionDisplayName());
                    return OperationActionResult.Failure;
                }

                // Any exception while reading the installer's version is turned into a Failure
                // whose details carry the exception message.
                Version installerBuild;
                try
                {
                    // Runs the installer only to read its product version and the EULA path it
                    // provides; the install path points at a fixed folder under Program Files.
                    ProductVersionInstallResult productVersionResult = new ProductVersionInstallAction
                    {
                        Installer = Configuration.InstallerPath,
                        InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvveVex", "SANsymphony"),
                    }.Execute();
                    // The EULA path is stored on Configuration so the later EULA step can show it.
                    installerBuild = productVersionResult.Version;
                    Configuration.EulaFilePath = productVersionResult.EulaFilePath;
                    // Logs the installer path together with the build that was read from it.
                    Log.Write(String.Format("{0}: {1}", Configuration.InstallerPath, installerBuild));
                }
                catch (Exception ex)
                {
                    parent.Details.Text = String.Format(Resources.UnknownBuildMessage, ex.Message);
                    return OperationActionResult.Failure;
                }

                // NOTE: Installer has to be from the release notes, installations before cannot be updated.
                if (installerBuild < UpdateConfiguration.MinInstallerBuild)
                {
                    // Second floor check on the real build, independent of the write-time check
                    // above.
                    parent.Details.Text = String.Format(Resources.NotSupportedBuild, UpdateConfiguration.MinInstallerBuild.GetVersionDisplayName());
                    return OperationActionResult.Failure;
                }

                // Stored before the range check, so CheckSMMCompatibility and AdjustUiFlow read
                // this build even on a later failure path.
                Configuration.InstallerBuild = installerBuild;

                // Passes only when the installer is strictly newer than the group and
                // IsUpgradeAllowed accepts the group version; equal or older builds and
                // out-of-range jumps both fail.
                if (!(Configuration.ServerGroupVersion < installerBuild && installerBuild.IsUpgradeAllowed(Configuration.ServerGroupVersion)))
                {
                    // Do not allow to update with same version, only with a higher version.
                    if (Configuration.ServerGroupVersion >= installerBuild)
                    {
                        // Same or older build: the message names the installer build that was
                        // refused.
                        parent.Details.Text = String.Format(UpdateResources.UpdateInvalidBuild, installerBuild.GetVersionDisplayName());
                    }
                    else
                    {
                        // Newer but unsupported jump: the message names the minimum group version
                        // this installer can upgrade from.
                        parent.Details.Text = String.Format(UpdateResources.UpdateInvalidRange, installerBuild.GetMinimumSupportedVersion().GetVersionDisplayName());
                    }

                    return OperationActionResult.Failure;
                }

                // Set name
                parent.Details.Text = $"{installerBuild.GetVersionDisplayName()}";
                // On success the action's details show the installer's display name.
                return OperationActionResult.Success;
            });

            // Builds Configuration.UpdateVCPServersMapping, the list of hosts whose VCP should be
            // updated; the per-server VCP Run and Reboot steps skip any host that is not in it.
            SetMethod("Execution^VCPExecution^CheckVCPInstalled", (parent, e) =>
            {
                // With no VCP installer path configured the whole VCP check is skipped and the
                // mapping stays as it was.
                if (SkipIfVCPInstallerPathNotSet())
                {
                    if (SkipIfVCPInstallerPathNotExists())
                    {
                        Log.Write(@"vCenter Plugin installer does not exist.");
                    }
                    // Returns Skipped whichever way the inner existence check goes; it only
                    // decides whether a log line is written.
                    return OperationActionResult.Skipped;
                }
                // create x hostname mapping with infos on installation state and version
                Configuration.UpdateVCPServersMapping =
                    Configuration.Servers.Select(v => new UpdateVCPServerConfiguration(v.Host, "", false)).ToArray();

                // Check if VCP Installed, if not remove from mapping so it won't be updated
                foreach (var server in Configuration.UpdateVCPServersMapping.Select(x => x.Hostname))
                {

                    // Queries each host for the product code with the initial server's credential
                    // and treats the VCP as present only when the query succeeds and the detected
                    // version is at least RequiredVCPVersion.
                    NonMsiProductPrerequisite productAction = new NonMsiProductPrerequisite
                    {
                        ComputerName = server,
                        // VCP installation has the same credentials as the server.
                        Credential = Configuration.InitialServer.Credential, 
                        ProductCode = Configuration.VCPUpdateConfiguration.RestSupportProductCode
                    };
                    ProductResult productResult = productAction.Execute();

                    if ((productResult.State == ResultState.Success) && 
                        (productResult.DetectedVersion.CompareTo(Configuration.VCPUpdateConfiguration.RequiredVCPVersion) >= 0))
                    {
                        // Array.Find returns the first entry with that host name, so with
                        // duplicate host names only the first entry is marked.
                        Array.Find(Configuration.UpdateVCPServersMapping, x => x.Hostname.Equals(server)).VCPInstalled = true;

                        // The version is kept as a string and parsed again below when it is
                        // compared with the installer's version.
                        Array.Find(Configuration.UpdateVCPServersMapping, x => x.Hostname.Equals(server)).VCPVersion = productResult.DetectedVersion.ToString();
                    }
                }

                // if no VCP is detected, skip everything
                if (Configuration.UpdateVCPServersMapping.All(ap => ap.VCPInstalled.Equals(false)))
                {
                    // This only logs; the filter on the next line is what empties the mapping and
                    // makes later VCP steps skip.
                    Log.Write($"{VCPResources.NoVCPInstalledMessage} Skipping vCenter Plugin Update.");
                }
                // select only installed VCPs for VCP updates 
                Configuration.UpdateVCPServersMapping = Configuration.UpdateVCPServersMapping.Where(x => x.VCPInstalled).ToArray();

                //Does installer provide a version capable of replacing the installed VCPs (downgrade)? remove from mapping
                if (Configuration.VCPInstallerVersion != null)
                {
                    // Keeps only hosts whose installed version is strictly lower than the
                    // installer's, e.g. installed 2.1 against installer 2.1 is dropped, so equal
                    // versions and downgrades are not updated.
                    Configuration.UpdateVCPServersMapping = Configuration.UpdateVCPServersMapping.Where(x => Version.Parse(x.VCPVersion).CompareTo(Configuration.VCPInstallerVersion) < 0).ToArray();

                    // An empty mapping after filtering is still a Success; it only leads to a log
                    // line and skipped per-server VCP steps.
                    if (Configuration.UpdateVCPServersMapping.Count() == 0)
                    {
                        Log.Write(String.Format(VCPResources.VCPNotUpgradableMessage, Configuration.VCPInstallerVersion) + " Skipping vCenter Plugin Update.");
                    }
                }
                return OperationActionResult.Success;
            });

            // Checks that system-managed mirroring mapping is enabled when a vasa provider is
            // running; a failed check gives a warning, not a failure.
            SetMethod("Execution^CheckSMMCompatibility", parent =>
            {
                var serversToUpdate = Configuration.Servers;
                var installerBuildToUpdate = Configuration.InstallerBuild;

                // True when any server reports a detected build below
                // MinSSYBuildEnforcingSMMforVasa.
                var isUpdateFromFpgOrNewer = serversToUpdate.FirstOrDefault(s => s.DetectedBuild < UpdateConfiguration.MinSSYBuildEnforcingSMMforVasa) != null;
                var isInstallerOlder = installerBuildToUpdate < UpdateConfiguration.MinSSYBuildEnforcingSMMforVasa;

                // The check is skipped only when such a server exists and the installer is also
                // below that build.
                if (isUpdateFromFpgOrNewer && isInstallerOlder)
                    return OperationActionResult.Skipped;

                try
                {
                    // Only the first server is queried, with the initial server's credential.
                    var server = serversToUpdate.FirstOrDefault();
                    var vasaProviderIsRunningPrerequisite = new VasaProviderIsRunningPrerequisite
                    {
                        ComputerName = server.Host,
                        Credential = Configuration.InitialServer.Credential,
                    };

                    var vasaProviderIsRunningResult = vasaProviderIsRunningPrerequisite.Execute();
                    // When the vasa provider is not running, the mirroring mapping is never
                    // validated and the step succeeds.
                    if ((vasaProviderIsRunningResult.State == ResultState.Success))
                    {
                        if (!ValidateSystemMirrorMapping(server.Host, Configuration.InitialServer.Credential))
                        {
                            parent.Details.Text = String.Format(Resources.SystemManagedMirroringMappingNotEnabled);
                            return OperationActionResult.Warning;
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException anywhere in the probe marks the step Skipped
                    // rather than failed.
                    return OperationActionResult.Skipped;
                }

                return OperationActionResult.Success;
            });

            SetMethod("Execution^AdjustUIFlow", (parent) =>
            {
                // Recomputes the skip flags and reshapes the EULA and services steps now that
                // InstallerBuild is known.
                AdjustUiFlow();
                return OperationActionResult.Success;
            });

            // Registers the certificate check handler under its own name key.
            CertificateAuthority2011();

            // Registers the VisualC redistributable check, which sets IsVisualCInstalled on
            // servers that the certificate check then skips.
            VisualC2015Redistributable();

            SetMethod("Execution^Backup", (parent) =>
                {
                    // Runs the backup once, on the initial server only.
                    BackupInstallAction action = new BackupInstallAction
                    {
                        ComputerName = Configuration.InitialServer.Host,
                        Credential = Configuration.InitialServer.Credential,
                    };

                    var result = action.Execute();
                    // FromResultState maps the action's ResultState onto the engine's result.
                    return FromResultState(result.State);
                }
                );

            // Each cleanup result is ignored, so this step reports Success whatever happens on the
            // hosts.
            SetMethod("Execution^CleanupVasaLogs", (parent) =>
            {
                // Remove vasa logs on all servers, vasa provider version is not checked since server group version is >= fpg
                foreach (var server in Configuration.Servers)
                {
                    // Unlike most steps, this one uses each server's own credential rather than
                    // the initial server's.
                    CleanUpVasaLogsInstallAction action = new CleanUpVasaLogsInstallAction()
                    {
                        ComputerName = server.Host,
                        Credential = server.Credential
                    };

                    action.Execute();
                }
                
                return OperationActionResult.Success;
            });

            // Points the shared cursor at the first server; every per-server handler below reads
            // CurrentServer, so this has to run before them. First throws when Servers is empty.
            SetMethod("Execution^Initialize", (parent) =>
            {
                // Set here and advanced only by MoveNextServer in the Finalize handler.
                Configuration.CurrentServer = Configuration.Servers.First();
                return OperationActionResult.Success;
            });

            // Registers the EULA gate under EulaActionNameKey, the action AdjustUiFlow maps the
            // EULA step to.
            VerifyEulaAccepted();

            // Registers the password gate under ServicesActionNameKey, the action AdjustUiFlow
            // maps the services step to.
            VerifyDcsAdminPassword();

            // Looks up "Execution^Update"; it is absent until UpdateExecutionFlow creates it, and
            // then no per-server handlers are registered.
            var updateAction = Parent.Actions.TryFindByNameKey(String.Format("{0}^{1}", ExecutionTag, UpdateTag));
            if ((updateAction != null) && (Configuration.Servers != null))
            {
                // Set per server execution
                foreach (var server in Configuration.Servers)
                {
                    // Per-server keys have the form "Execution^Update^<host>", e.g.
                    // "Execution^Update^srv1^Run" for the install step on host srv1.
                    var methodKey = String.Format("{0}^{1}", updateAction.NameKey, server.Host);
                    var serverAction = updateAction.TryFindByNameKey(methodKey);
                    // Hosts without a container action get no handlers; UpdateExecutionFlow calls
                    // SetMethods again after creating them.
                    if (serverAction == null)
                    {
                        continue;
                    }

                    // The handlers below close over configuration, not over this loop's host, so
                    // every host's copy works on whichever server is current.
                    SetMethod(String.Format("{0}^Finalize", methodKey), parent =>
                    {
                        // Succeeds on the last server; otherwise it succeeds only if
                        // MoveNextServer advances the cursor. With servers A, B, C, finalizing A
                        // moves to B, and finalizing C succeeds without moving.
                        return Configuration.Servers.Last().Id.Equals(Configuration.CurrentServer.Id) || ((UpdateTemplate) Parent).MoveNextServer()
                            ? OperationActionResult.Success
                            : OperationActionResult.Failure;
                    });

                    // Makes the dcsvasa service depend on the Dcsx service on the current host;
                    // hosts without dcsvasa are skipped.
                    SetMethod(String.Format("{0}^DcsVasaDependency", methodKey), parent =>
                    {
                        var addServiceDependencyInstallAction = new AddServiceDependencyInstallAction
                        {
                            ComputerName = Configuration.CurrentServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServiceName = DcsVasa,
                            Dependency = Dcsx,
                            SkipIfServiceNotFound = true,
                        };
                        var result = addServiceDependencyInstallAction.Execute();
                        return FromResultState(result.State);
                    });

                    // The stop request is sent to the initial server, naming the current host as
                    // the server to stop.
                    SetMethod(String.Format("{0}^StopVirtualization", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        // ServerName takes the current host name, while ComputerName is the
                        // initial server that carries out the stop.
                        var action = new ServerStopInstallAction
                        {
                            ComputerName = Configuration.InitialServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServerName = localhost
                        };

                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Sets Dcsx to manual start before the install; ExecutiveAutomatic sets it
                    // back to automatic afterwards.
                    SetMethod(String.Format("{0}^ExecutiveManual", methodKey), parent =>
                    {
                        var action = new WinServiceStartModeInstallAction
                        {
                            ComputerName = Configuration.CurrentServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServiceName = Dcsx,
                            StartMode = ServiceStartMode.Manual
                        };

                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Runs the certificate install action on the current host.
                    SetMethod(String.Format("{0}^Certificate", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new CertificateInstallAction
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                        };

                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Saves the CorePmf config file before the install; RestoreCorePMFdll restores
                    // it, and both must use the same file name.
                    SetMethod(String.Format("{0}^BackupCorePMFdll", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new BackupFileInstallAction
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                            File = "EvveVex.Executive.CorePmf.dll.config",
                        };

                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Runs the main installer in update mode on the current host with no practical
                    // timeout; the exit code is logged.
                    SetMethod(String.Format("{0}^Run", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new ExecutiveInstallAction
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                            Installer = Configuration.InstallerPath,
                            UpdateMode = true,
                            TimeOut = int.MaxValue,
                        };

                        // Any exception from the installer becomes a Failure with a generic
                        // message in the details, with the exception text written to the log.
                        try
                        {
                            var result = action.Execute();
                            Log.Write($"Installer {action.Installer} exit code on {action.ComputerName} is {result.ReturnCode}");

                            return FromResultState(result.State);
                        }
                        catch (Exception ex)
                        {
                            Log.Write($"Installer {action.Installer} failed on {action.ComputerName}: {ex.Message}");
                            parent.Details.Text = String.Format(Resources.SsvInstallerFailed);
                            return OperationActionResult.Failure;
                        }
                    });

                    // A missing hotfix or a failed hotfix check only warns, so the update
                    // continues.
                    SetMethod(String.Format("{0}^Hotfixes", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new SANsymphonyHotfixesPrerequisite
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                        };

                        ProductHotfixesPrerequisiteResult result;
                        try
                        {
                            result = action.Execute();
                        }
                        catch (Exception ex)
                        {
                            // The full exception is logged and the details name the host where
                            // validation failed.
                            Log.Write(ex.ToString());
                            parent.Details = String.Format(Resources.HotfixesValidationFailedOnMessage, localhost);
                            return OperationActionResult.Warning;
                        }

                        if (result.State != ResultState.Success)
                        {
                            // Joins hotfix names one per line; Aggregate without a seed needs at
                            // least one entry in the list.
                            var hotfixList = result.Hotfixes.Aggregate((x, y) => $"{x}\n{y}");
                            Log.Write($"Missing hotfixes on {localhost}:\n{hotfixList}");

                            // The message names the host, the product type's display name and the
                            // file path from the result.
                            parent.Details = String.Format(Resources.MissingHotfixesOnMessage, localhost, Helpers.ProductTypes.GetProductName(Configuration.ProductType), result.FilePath);
                            return OperationActionResult.Warning;
                        }
                        return OperationActionResult.Success;
                    });

                    // Puts back the CorePmf config saved before the install.
                    SetMethod(String.Format("{0}^RestoreCorePMFdll", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new RestoreFileInstallAction
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                            File = "EvveVex.Executive.CorePmf.dll.config",
                        };

                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Reboots the current host through the shared install fragment's reboot
                    // method.
                    SetMethod(String.Format("{0}^Reboot", methodKey), (parent) =>
                    {
                        var configuration = new RebootConfiguration
                        {
                            OperationalServer = new StorableConnectionData
                            {
                                Host = Configuration.CurrentServer.Host,
                                Credential = Configuration.InitialServer.Credential,
                            },
                        };

                        return InstallFragment.RebootMethod(configuration);
                    });

                    // Starts Dcsx and waits up to five minutes; exceptions are logged and turned
                    // into Failure.
                    SetMethod(String.Format("{0}^StartExecutive", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new StartWinServiceInstallAction
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                            ServiceName = Dcsx,
                            Timeout = TimeSpan.FromMinutes(5),
                        };

                        try
                        {
                            action.Execute();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                            // A service timeout reports that the service is still start-pending;
                            // any other exception reports a start failure.
                            parent.Details.Text = ex is System.ServiceProcess.TimeoutException
                                ? UpdateResources.UpdateServiceStatusStartPending
                                : UpdateResources.UpdateServiceStartFailed;
                            return OperationActionResult.Failure;
                        }

                        return OperationActionResult.Success;
                    });

                    // Skipped when AdjustUiFlow set SkipDcsAdminConfiguration; otherwise writes
                    // DcsAdminPassword on the current host.
                    SetMethod(String.Format("{0}^SetDcsAdminPassword", methodKey), parent =>
                    {
                        if (Configuration.SkipDcsAdminConfiguration)
                        {
                            return OperationActionResult.Skipped;
                        }

                        var action = new ExecutivePasswordInstallAction
                        {
                            ComputerName = Configuration.CurrentServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            Password = Configuration.DcsAdminPassword
                        };

                        var result = action.Execute();

                        return FromResultState(result.State);
                    });

                    // Checks that the service on the current host accepts a connection after the
                    // restart.
                    SetMethod(String.Format("{0}^ServiceAvailable", methodKey), parent =>
                    {
                        try
                        {
                            // Drops every cached proxy before the probe so it opens a new
                            // connection, and again in finally so none stays open after it.
                            ServiceProxy.DisconnectAll();

                            var localhost = Configuration.CurrentServer.Host;
                            var action = new ExecutiveConnectionPrerequisite
                            {
                                ComputerName = localhost,
                                Credential = Configuration.InitialServer.Credential,
                            };
                            return FromResultState(action.Execute().State);
                        }
                        finally
                        {
                            ServiceProxy.DisconnectAll();
                        }
                    });

                    // Port rescan runs on the initial server with the current host as ServerId.
                    SetMethod(String.Format("{0}^RescanPorts", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new RescanPortsInstallAction
                        {
                            ComputerName = Configuration.InitialServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServerId = localhost,
                        };
                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Mirror of StopVirtualization: the request goes to the initial server and
                    // names the current host.
                    SetMethod(String.Format("{0}^StartVirtualization", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        var action = new ServerStartInstallAction
                        {
                            ComputerName = Configuration.InitialServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServerName = localhost
                        };
                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Restores automatic start for Dcsx after the update on this host.
                    SetMethod(String.Format("{0}^ExecutiveAutomatic", methodKey), parent =>
                    {
                        var action = new WinServiceStartModeInstallAction
                        {
                            ComputerName = Configuration.CurrentServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServiceName = Dcsx,
                            StartMode = ServiceStartMode.Automatic
                        };

                        var result = action.Execute();
                        return FromResultState(result.State);
                    });

                    // Polls mirrored disk health from the initial server until Success or until
                    // WaitVirtualDisksDelay seconds pass; on timeout the details give the number
                    // of unhealthy disks.
                    SetMethod(String.Format("{0}^VirtualDiskHealth", methodKey), parent =>
                    {
                        var action = new MirroredDiskHealthPrerequisite
                        {
                            ComputerName = Configuration.InitialServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                        };

                        var result = action.WaitResultState(ResultState.Success, TimeSpan.FromSeconds(Configuration.WaitVirtualDisksDelay));

                        if (result.State != ResultState.Success)
                        {
                            parent.Details.Text = String.Format(UpdateResources.UpdateDiskOnlineFailed, result.UnhealthyDisks.Count);
                        }

                        return FromResultState(result.State);
                    });

                    // Waits up to 300 seconds (five minutes) for clients of the current server to
                    // reconnect; a timeout is downgraded to a Warning with the count of clients
                    // that are not connected.
                    SetMethod(String.Format("{0}^ClientConnection", methodKey), parent =>
                    {
                        var action = new ClientConnectionPrerequisite
                        {
                            ComputerName = Configuration.InitialServer.Host,
                            Credential = Configuration.InitialServer.Credential,
                            ServerId = Configuration.CurrentServer.Id,
                        };

                        var result = action.WaitResultState(ResultState.Success, TimeSpan.FromSeconds(300));

                        if (result.State != ResultState.Success)
                        {
                            parent.Details.Text = string.Format(UpdateResources.UpdateClientConnectionFailed, result.NotConnectedClients.Count);
                            return OperationActionResult.Warning;
                        }

                        return FromResultState(result.State);
                    });

                    // Blocks the engine thread for WaitHostsDelay seconds, e.g. 60 waits one
                    // minute; zero or a negative value skips the wait.
                    SetMethod(string.Format("{0}^WaitHostsRecovery", methodKey), (parent) =>
                    {
                        if (Configuration.WaitHostsDelay <= 0)
                        {
                            return OperationActionResult.Skipped;
                        }

                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Configuration.WaitHostsDelay));
                        return OperationActionResult.Success;
                    });

                    // Updates the VCP on the current host when a VCP installer path is set and the
                    // host is in the filtered mapping; an installer exception only warns.
                    SetMethod(String.Format("{0}^VCPExecution^Run", methodKey), parent =>
                    {
                        var localhost = Configuration.CurrentServer.Host;

                        if (SkipIfVCPInstallerPathNotSetOrHostNotCompatible(localhost))
                        {
                            return OperationActionResult.Skipped;
                        }

                        VCPInstallAction vcpInstallAction = new VCPInstallAction()
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                            Installer = Configuration.VCPInstallerPath,
                        };

                        VCPInstallResult vcpResult;
                        try
                        {
                            vcpResult = vcpInstallAction.Execute();
                        }
                        catch (Exception)
                        {
                            Log.LogWarning($"vCenter Plugin Update failed for {localhost}.");
                            return OperationActionResult.Warning;
                        }

                        // keep information about reboot request after VCP installation for passing to actual reboot action. 
                        // Decouples VCP from the general reboot configuration
                        Configuration.VCPUpdateConfiguration.RebootRequired = vcpResult.RebootRequired;
                        // Both flags are shared on VCPUpdateConfiguration; RebootRequired is read
                        // by the VCP Reboot step that follows for the same host.
                        Configuration.VCPUpdateConfiguration.IsInstallerLocked = true;
                        return OperationActionResult.Success;
                    });

                    // Reboots the current host after a VCP update, only if the installer asked for
                    // it; the same mapping check as Run applies.
                    SetMethod(String.Format("{0}^VCPExecution^Reboot", methodKey), (parent) =>
                    {
                        var localhost = Configuration.CurrentServer.Host;
                        if (SkipIfVCPInstallerPathNotSetOrHostNotCompatible(localhost))
                        {
                            return OperationActionResult.Skipped;
                        }
                        if (!Configuration.VCPUpdateConfiguration.RebootRequired)
                        {
                            return OperationActionResult.Skipped;
                        }
                        var configuration = new RebootConfiguration
                        {
                            OperationalServer = new StorableConnectionData
                            {
                                Host = localhost,
                                Credential = Configuration.InitialServer.Credential,
                            },
                        };

                        // The machine running this code is never rebooted here; the step returns
                        // Ignored instead.
                        if (RemoteAction<IRemoteActionResult>.IsLocal(localhost))
                        {
                            return OperationActionResult.Ignored;
                        }

                        // take a timestamp
                        var systemInfoAction = new GetSystemInfoInstallAction()
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                        };

                        // The reboot time is taken from the remote host's clock in WMI datetime
                        // form, so the boot-time comparison uses that host's clock.
                        var systemInfoResult = systemInfoAction.Execute();
                        // The configuration was created above without a request time, so this
                        // always takes the remote timestamp.
                        configuration.RebootRequestTime = configuration.RebootRequestTime ?? ManagementDateTimeConverter.ToDateTime(systemInfoResult.LocalDateTime);

                        // SkipIfBootUpAfter lets the action skip the reboot when the host has
                        // already booted after the request time.
                        var action = new RebootInstallAction
                        {
                            ComputerName = localhost,
                            Credential = Configuration.InitialServer.Credential,
                            SkipIfBootUpAfter = configuration.RebootRequestTime.Value,
                            NotWaitUntilBoot = configuration.NotWaitUntilBoot,
                        };

                        var rebootResult = action.Execute();
                        if (rebootResult.State == ResultState.Success)
                        {
                            configuration.RebootRequestTime = default(DateTime?);
                        }

                        Log.Write(string.Format("Remote reboot finished for Server: {0}, State: {1}", localhost, rebootResult.State));
                        // A reboot the action skipped is reported as Skipped; otherwise the result
                        // state is mapped.
                        return rebootResult.Skipped ? OperationActionResult.Skipped : FromResultState(rebootResult.State);
                    });
                }
            }
            #endregion
        }

        /// <summary>
        /// Returns false only when a VCP installer path is set, the mapping exists and contains the
        /// host; e.g. host srv2 missing from the mapping returns true, so the step is skipped.
        /// </summary>
        protected bool SkipIfVCPInstallerPathNotSetOrHostNotCompatible(string currentServer)
        {
            if (!SkipIfVCPInstallerPathNotSet() && Configuration.UpdateVCPServersMapping != null)
            {
                // The host name must match a mapping entry exactly, as Contains compares strings
                // ordinally.
                return !Configuration.UpdateVCPServersMapping.Select(x => x.Hostname).Contains(currentServer);
            }
            return true;
        }

        protected bool SkipIfVCPInstallerPathNotSet()
        {
            // A null or empty path counts as not set.
            return string.IsNullOrEmpty(Configuration.VCPInstallerPath);
        }

        protected bool SkipIfVCPInstallerPathNotExists()
        {
            // Returns the result of File.Exists on the configured VCP installer path.
            return File.Exists(Configuration.VCPInstallerPath);
        }

        #region Template Actions

        /// <summary>
        /// Update the workflow with new server folders
        /// </summary>
        internal void UpdateExecutionFlow()
        {
            // All changes to steps and actions sit between StartTemplateChange and
            // EndTemplateChange, and the finally block ends the change even if something throws.
            var engine = Parent.Engine;
            try
            {
                engine.StartTemplateChange();
                // The execution step is found by the "Execution_<marker>" key; the indexer
                // requires it to exist.
                var stepExecution = Steps[string.Format("{0}_{1}", ExecutionTag, ServerStepMarker)];
                var actionExecution = Actions.TryFindByNameKey(string.Format("{0}^{1}", ExecutionTag, UpdateTag));

                // Create new folder to hold the per host actions
                if (actionExecution == null)
                {
                    // Creates the "Execution^Update" container on first use; SetMethods looks up
                    // this container.
                    actionExecution = Actions[ExecutionTag].AddChild(new ContainerAction { Name = UpdateTag, Title = @"Update Server Group" });
                    actionExecution.Name = UpdateTag;
                }

                // remove previous execution flow
                var children = stepExecution.Children.SkipWhile(s => !s.Data.TriggersDeferredExecution).Skip(1).ToArray();
                foreach (var child in children)
                {
                    stepExecution.Children.Remove(child);
                    // Prefix match on NameKey also drops map entries for steps nested under the
                    // removed child.
                    StepActionMap.RemoveAll(t => t.Item1.NameKey.StartsWith(string.Format("{0}", child.NameKey)));
                }

                // Add new execution flow
                actionExecution.Children.Clear();
                foreach (var server in Configuration.Servers)
                {
                    // The step name joins the host and the marker with a NUL character.
                    var methodName = $@"{server.Host}{'\x0'}{ServerStepMarker}";
                    var stepUpdateServer = stepExecution.AddChild(new Step { Name = methodName, Title = server.Caption, TriggersAction = true, ShowProgress = true });
                    stepUpdateServer.Name = methodName;

                    var actionUpdateServer = actionExecution.AddChild(new ContainerAction { Name = server.Host, Title = server.Caption });
                    actionUpdateServer.Name = server.Host;

                    // Insert before the support bundle generation
                    var index = Parent.StepActionMap.FindIndex(t => t.Item2.NameKey.Equals(@"GenerateSupportBundle"));
                    Parent.StepActionMap.Insert(index, Tuple.Create(stepUpdateServer, actionUpdateServer));

                    // Fills the host's container from the server update fragment, giving the child
                    // actions that SetMethods binds per host.
                    InsertTemplate(actionUpdateServer.NameKey, Resources.ServerUpdate_fragment);
                }

                // Re-registers all handlers so the new per-host actions get their methods.
                Parent.SetMethods();
            }
            finally
            {
                engine.EndTemplateChange();
            }
        }

        /// <summary>
        /// Adjust the user interface flow based on the installer and server group version
        /// </summary>
        internal void AdjustUiFlow()
        {
            // Decides from ServerGroupVersion and InstallerBuild whether the EULA and
            // additional-services steps are needed, stores the skip flags, then reshapes the
            // steps.
            var engine = Parent.Engine;

            // Telemetry setup is skippable when the group already has Tmy support, or already has
            // telemetry and the installer lacks Tmy, or the installer lacks telemetry.
            var canSkipTelemetry = (Configuration.ServerGroupVersion >= UpdateConfiguration.MinTmyVersion) ||
                                   (Configuration.ServerGroupVersion >= UpdateConfiguration.MinTelemetryVersion && Configuration.InstallerBuild < UpdateConfiguration.MinTmyVersion) ||
                                   (Configuration.InstallerBuild < UpdateConfiguration.MinTelemetryVersion);

            // Example: a group at or above MinTelemetryVersion but below MinTmyVersion, with an
            // installer at or above MinTmyVersion, cannot skip telemetry but can skip the EULA, so
            // only the services step is added.
            var canSkipEula = canSkipTelemetry ||
                              (Configuration.ServerGroupVersion >= UpdateConfiguration.MinTelemetryVersion) ||
                              (Configuration.InstallerBuild < UpdateConfiguration.MinTelemetryVersion);

            Configuration.CanSkipEula = canSkipEula;
            // The chained assignment sets both flags to the same value; SetDcsAdminPassword and
            // VerifyDcsAdminPassword read SkipDcsAdminConfiguration.
            Configuration.CanSkipDcsAdminConfiguration = Configuration.SkipDcsAdminConfiguration = canSkipTelemetry;

            try
            {
                engine.StartTemplateChange();

                var stepExecution = Steps[string.Format("{0}_{1}", ExecutionTag, ServerStepMarker)];

                var stepEula = stepExecution.TryFindByNameKey(stepExecution.NameKey + "^" + EulaStepName);
                var stepAdditionalServices = stepExecution.TryFindByNameKey(stepExecution.NameKey + "^" + ServicesStepName);

                // When skippable, both steps and their map entries are removed; lookups that
                // returned null are ignored.
                if (canSkipTelemetry)
                {
                    // Remove steps and actions
                    foreach (var child in new[] { stepEula, stepAdditionalServices }.Where(s => s != null))
                    {
                        // Map entries are matched by step reference, so the entry goes before the
                        // step is detached.
                        StepActionMap.RemoveAll(t => t.Item1 == child);
                        stepExecution.Children.Remove(child);
                    }
                }
                else
                {
                    // Add back if missing
                    if (stepEula == null && !canSkipEula)
                    {
                        // The EULA step goes first among the execution step's children and is
                        // bound to the EulaActionNameKey action.
                        stepEula = stepExecution.AddChildFirst(new Step { Name = EulaStepName, Title = Resources.EulaStepTitle, TriggersAction = true, Tag = @"EULA" });
                        stepEula.Name = EulaStepName;

                        var actionEula = Actions.FindByNameKey(EulaActionNameKey);
                        StepActionMap.Add(Tuple.Create(stepEula, actionEula));
                    }

                    if (stepAdditionalServices == null)
                    {
                        var stepDefinition = new Step
                        {
                            Name = ServicesStepName,
                            Title = Resources.AdditionalServicesStepTitle,
                            TriggersAction = true,
                            ShowProgress = true,
                            Tag = @"Telemetry"
                        };

                        // Insert after eula in case it was not skipped.
                        stepAdditionalServices = stepEula != null ? stepExecution.AddChildAfter(stepEula, stepDefinition) : stepExecution.AddChildFirst(stepDefinition);
                        stepAdditionalServices.Name = ServicesStepName;

                        // FindByNameKey is used here, unlike the TryFind calls above, so the
                        // action is required to exist.
                        var actionAdditionalServices = Actions.FindByNameKey(ServicesActionNameKey);
                        StepActionMap.Add(Tuple.Create(stepAdditionalServices, actionAdditionalServices));
                    }
                }
            }
            finally
            {
                engine.EndTemplateChange();
            }
        }

        internal void CertificateAuthority2011()
        {
            // Checks on each older host that the certificate authority with the resource
            // thumbprint is present; missing or failed checks give a warning, not a failure.
            SetMethod("Execution^CertificateAuthority2011", parent =>
            {
                var failedHosts = new List<string>();
                var skippedHosts = new List<string>();
                foreach (var server in Configuration.Servers)
                {
                    // Hosts newer than 2008 R2, or already marked by the VisualC check, are
                    // skipped.
                    if (server.OsVersion > WindowsVersions.V2008R2 || server.IsVisualCInstalled)
                    {
                        skippedHosts.Add(server.Caption);
                        Log.Write($@"CertificateAuthority2011 check skipped on {server.Caption}.");
                        continue;
                    }

                    try
                    {
                        var prerequisite = new CertificateAuthorityPrerequisite()
                        {
                            ComputerName = server.Host,
                            Credential = Configuration.InitialServer.Credential,
                            Thumbprint = Resources.CertificateAuthority2011Thumbprint
                        };
                        var result = prerequisite.Execute();

                        if (result.State != ResultState.Success)
                        {
                            failedHosts.Add(server.Caption);
                        }
                    } catch(Exception ex)
                    {
                        // An exception on one host marks that host failed and moves on to the
                        // next.
                        Log.Write($@"Error CertificateAuthority2011 on {server.Caption}:/n{ex.ToString()}");
                        failedHosts.Add(server.Caption);
                        continue;
                    }
                }

                // When every host was skipped the step is Skipped; with an empty server list both
                // counts are zero, so it is also Skipped.
                if (skippedHosts.Count == Configuration.Servers.Count)
                {
                    Log.Write($@"CertificateAuthority2011 check skipped on all servers.");
                    return OperationActionResult.Skipped;
                }

                if (failedHosts.Any())
                {
                    // When all hosts failed the details use the all-servers message; otherwise
                    // they list the failed captions, e.g. "srv1, srv3".
                    parent.Details = failedHosts.Count == Configuration.Servers.Count
                        ? Resources.CertificateAuthority2011ValidationFailedOrMissingAllOnMessage
                        : string.Format(Resources.CertificateAuthority2011ValidationFailedOrMissingOnMessage, string.Join(", ", failedHosts.ToArray()));
                    return OperationActionResult.Warning;
                }

                return OperationActionResult.Success;
            });
        }

        internal void VisualC2015Redistributable()
        {
            // Checks both the x64 and x86 2015 redistributables on each remote host older than
            // 2016; the first host missing one fails the step and stops the loop.
            SetMethod("Execution^VisualC2015Redistributable", parent =>
            {
                var checkList = new List<Guid> {
                    VisualCPrerequisites.VisualC2015X64UpgradeCode,
                    VisualCPrerequisites.VisualC2015X86UpgradeCode,
                };

                foreach (var server in Configuration.Servers)
                {
                    // The local machine and hosts at 2016 or later are not checked and are not
                    // marked.
                    if (server.IsLocal || server.OsVersion >= WindowsVersions.V2016)
                    {
                        Log.Write($@"VisualC2015Redistributable check skipped on {server.Caption}.");
                        continue;
                    }

                    foreach (var upgradeCode in checkList)
                    {
                        // Each upgrade code must be present at the required version; the details
                        // name the missing product and the host.
                        if (!BaseOsTemplateFragment.VisualCRedistributableMethod(server.Host, Configuration.InitialServer.Credential, upgradeCode, VisualCPrerequisites.SsvVisualC2015Version))
                        {
                            var productName = VisualCPrerequisites.GetDisplayName(upgradeCode, VisualCPrerequisites.SsvVisualC2015Version);
                            parent.Details = String.Format(Resources.VisualCFailedOnMessage, productName, server.Caption);
                            return OperationActionResult.Failure;
                        }
                    }

                    // Skip if already installed
                    server.IsVisualCInstalled = true;
                }

                return OperationActionResult.Success;
            });
        }

        /// <summary>
        /// Add a check to verify that EULA was accepted.
        /// </summary>
        internal void VerifyEulaAccepted()
        {
            // Fails only when the EULA step could not be skipped and the EULA was not accepted.
            SetMethod(EulaActionNameKey, (parent) =>
            {
                if (!Configuration.CanSkipEula && !Configuration.EulaAccepted)
                {
                    parent.Details = Resources.EulaNotAcceptedMessage;
                    return OperationActionResult.Failure;
                }

                return OperationActionResult.Success;
            });
        }

        /// <summary>
        /// Add a check to verify that the DCS Administrator password has been provided.
        /// </summary>
        internal void VerifyDcsAdminPassword()
        {
            // Validates the password through the initial server unless AdjustUiFlow set the skip
            // flag.
            SetMethod(ServicesActionNameKey, (parent) =>
            {
                if (Configuration.SkipDcsAdminConfiguration)
                {
                    return OperationActionResult.Skipped;
                }

                // Validate administrator password
                var validationAction = new ExecutivePasswordPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential,
                    Password = Configuration.DcsAdminPassword,
                };

                // A result other than Success fails with the invalid-password message; on success
                // the state is mapped.
                ExecutivePasswordResult validationResult = validationAction.Execute();
                if (validationResult.State != ResultState.Success)
                {
                    parent.Details = Resources.InvalidPasswordMessage;
                    return OperationActionResult.Failure;
                }

                return FromResultState(validationResult.State);
            });
        }
        #endregion

        #region Static Fields

        /// <summary>
        /// Exposes the marker used in the execution step key "Execution_&lt;marker&gt;" and in each
        /// per-host step name.
        /// </summary>
        public static string ServerStepMarker
        {
            get { return ExecutionPostfix; }
        }

        #endregion

        #region Protected Fields and narrowed types

        /// <summary>
        /// Supplies RebootMethod for the per-server Reboot step.
        /// </summary>
        protected readonly TemplateFragment InstallFragment;

        #endregion

        #region Constants

        private const string ExecutionTag = "Execution";

        private const string UpdateTag = "Update";

        /// <summary>
        /// This is a unique step id to locate the the server update steps to clone for each server to update.
        /// </summary>
        private const string ExecutionPostfix = "0D6A7439-0BCC-4F08-8259-C4C2F5E46E77";

        private const string EulaStepName = "Eula";

        /// <summary>
        /// Shared by the handler registered in VerifyEulaAccepted and the step mapping in
        /// AdjustUiFlow, so both must keep the same key.
        /// </summary>
        private const string EulaActionNameKey = "Execution^Eula^VerifyEulaAccepted";

        private const string ServicesStepName = "AdditionalServices";

        /// <summary>
        /// Shared by VerifyDcsAdminPassword and the services step mapping in AdjustUiFlow.
        /// </summary>
        private const string ServicesActionNameKey = @"Execution^AdditionalServices^VerifyDcsAdminPassword";

        /// <summary>
        /// Windows service name used by the start-mode, start and dependency steps.
        /// </summary>
        private const string Dcsx = "Dcsx";

        /// <summary>
        /// Service that receives a dependency on Dcsx in the DcsVasaDependency step.
        /// </summary>
        private const string DcsVasa = "dcsvasa";

        #endregion
    }
}
