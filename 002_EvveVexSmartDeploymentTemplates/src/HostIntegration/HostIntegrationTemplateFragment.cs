/*
 * Builds and registers the handlers for a deployment template that installs an integration kit on
 * a list of hosts and can also register each host with one or more server groups. SetMethod binds
 * handlers by key. Fixed validation keys check connectivity, uniqueness, OS, disk space and
 * prerequisites; execution handlers are bound by node name under the ENTRYPOINT action.
 * UpdateExecutionFlow rebuilds the per-host and per-server-group steps and actions. The
 * step-to-action map it fills is what GetHost and GetServerGroup later read to find the host
 * behind a running action. Data flows through Configuration: connection checks set Succeeded,
 * DnsName, OsVersion and IsLocal, detection sets build and component flags, and the installer
 * check sets InstallerBuild, which later handlers and the skip rules read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using EvveVex.Executive;
using EvveVex.Executive.iSCSI;
using EvveVex.Executive.Scsi;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.CIMV2;
using EvveVex.Integrations.Common.Management.root.WMI;
using EvveVex.Integrations.Common.Pattern;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Common.Management;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Install;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.HostIntegration
{
    public class HostIntegrationTemplateFragment : TemplateFragmentBase
    {
        /// <summary>
        /// Used only by the Reboot handler, which hands the actual restart to this fragment's
        /// RebootMethod.
        /// </summary>
        protected readonly EvveVex.SmartDeployment.Templates.Install.TemplateFragment InstallFragment;

        public HostIntegrationTemplateFragment(MetaTemplate parent) : base(parent)
        {
            InstallFragment = new EvveVex.SmartDeployment.Templates.Install.TemplateFragment(parent);
        }

        /// <summary>
        /// Cast with "as", so it is null when the parent's configuration is not a host integration
        /// configuration, and every handler that reads it would then throw.
        /// </summary>
        public virtual IHostIntegrationConfiguration Configuration
        {
            get { return Parent.Configuration as IHostIntegrationConfiguration; }
        }

        /// <summary>
        /// The three markers are passed as the last argument of FormatTag, so steps for a host, its
        /// restart and its server group registration carry different tags.
        /// </summary>
        public static string HostStepMarker { get { return "HOST"; } }

        public static string RebootStepMarker { get { return "REBOOT"; } }

        public static string ServerGroupStepMarker { get { return "SERVERGROUP"; } }

        /// <summary>
        /// Order matters here: the EULA and validation handlers are fixed keys, while the execution
        /// loop binds handlers only to nodes that exist under ENTRYPOINT at the moment it runs.
        /// </summary>
        public virtual void SetMethods()
        {
            AcceptEula();
            SetValidationMethods();
            SetExecutionMethods();
        }

        private void AcceptEula()
        {
            // Fails the whole run when the EULA flag is off; nothing is checked on any host first.
            SetMethod("Eula", parent =>
            {
                if (!Configuration.EulaAccepted)
                {
                    parent.Details = Resources.EulaNotAcceptedMessage;
                    return OperationActionResult.Failed;
                }

                return OperationActionResult.Succeeded;
            });
        }

        private void SetValidationMethods()
        {
            // Must run before the other host validations. They all return NotActive unless every
            // host has Succeeded set, and only this handler sets that flag.
            SetMethod(@"Validation^Host^Connection", parent =>
            {
                // Resets every flag before checking, so a rerun after one host failed does not
                // keep stale success from an earlier pass.
                Configuration.Hosts.ForEach(h => h.Succeeded = false);

                foreach (var hostData in Configuration.Hosts)
                {
                    var prerequisite = new ConnectionPrerequisite()
                    {
                        ComputerName = hostData.Host,
                        Credential = hostData.Credential,
                    };

                    try
                    {
                        // Any failed state is turned into an exception, so the catch below handles
                        // both "result not succeeded" and a thrown connection error the same way.
                        var result = prerequisite.Execute();
                        if (result.State != ResultState.Succeeded)
                            throw new Exception(result.FailReason);

                        // DnsName feeds the uniqueness check and client registration; OsVersion
                        // and IsLocal decide whether the certificate and redistributable checks
                        // skip this host.
                        hostData.DnsName = result.SystemInfo.FullyQualifiedName;
                        hostData.OsVersion = result.SystemInfo.Version;
                        hostData.Succeeded = true;
                        hostData.IsLocal = RemoteActionResult.IsLocal(hostData.Host);

                        Log.Write(@"connected: " + hostData.Caption);
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.Message);
                        parent.Details.Text = hostData.Caption + @": " + exc.Message;
                        // Stops at the first unreachable host; later hosts in the list keep
                        // Succeeded false and are not tried.
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            // Compares resolved DNS names, not the typed names, so "srv1" and "SRV1.domain.local"
            // that resolve to the same machine count as duplicates.
            SetMethod(@"Validation^Host^UniqueHost", parent =>
            {
                if (Configuration.Hosts.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var hostData in Configuration.Hosts)
                {
                    // Counts matches for each host in turn, case-insensitively. The first host
                    // that has a twin is the one named in the message.
                    if (Configuration.Hosts.Count(h => h.DnsName.Equals(hostData.DnsName, StringComparison.OrdinalIgnoreCase)) > 1)
                    {
                        parent.Details.Text = string.Format(Resources.HostAlreadyExistsMessage, hostData.Host);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Host^Version", parent =>
            {
                if (Configuration.Hosts.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                // The OS must be at least V2008, and exactly V2008 needs service pack 2.0 or
                // later. For example, V2008 with SP 1.0 fails, V2008 SP2 passes, and any later
                // version passes regardless of service pack.
                var reqVersion = WindowsVersions.V2008;
                var reqServicePackVersion = new Version(2, 0);
                foreach (var hostData in Configuration.Hosts)
                {
                    var systemInfo = new GetSystemInfoInstallAction
                    {
                        ComputerName = hostData.Host,
                        Credential = hostData.Credential
                    }.Execute();

                    if ((systemInfo.Version < reqVersion) ||
                        (systemInfo.Version == reqVersion && systemInfo.ServicePackVersion < reqServicePackVersion))
                    {
                        parent.Details.Text = string.Format(Resources.NotSupportedSystemOnMessage, hostData.Host);
                        return OperationActionResult.Failed;
                    }

                    // Client editions fail with the same message as too-old versions, so the text
                    // alone does not tell which rule failed.
                    if (!systemInfo.IsServer)
                    {
                        parent.Details.Text = string.Format(Resources.NotSupportedSystemOnMessage, hostData.Host);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Host^Architecture", parent =>
            {
                if (Configuration.Hosts.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var hostData in Configuration.Hosts)
                {
                    var systemInfo = new GetSystemInfoInstallAction
                    {
                        ComputerName = hostData.Host,
                        Credential = hostData.Credential
                    }.Execute();

                    // Only V2008 is tested for 64-bit here; 32-bit installs of other versions pass
                    // this check.
                    if (systemInfo.Version == WindowsVersions.V2008 && !systemInfo.Is64Bit)
                    {
                        parent.Details.Text = string.Format(Resources.NotSupportedArchitecture64OnMessage, hostData.Host);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });


            // Stops the run when a server product is already installed on a host. If an
            // integration kit is installed, it records that kit's build and component flags
            // instead.
            SetMethod(@"Validation^Host^Detect", parent =>
            {
                if (Configuration.Hosts.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var hostData in Configuration.Hosts)
                {
                    var service = GetHostService(hostData);
                    if (service.ServerInstalled)
                    {
                        // Tries one product type and then a second one, and falls back to a
                        // generic name when neither is found. This only affects the wording of the
                        // failure message.
                        var dcProduct = service.GetProduct<SANsymphony>() ?? service.GetProduct<MaxParallel>();
                        var productName = (dcProduct != null) ? dcProduct.ProductName : Resources.UnknowProductName;

                        var msg = string.Format(Resources.NoEvveVexSoftwareMessage, productName, service.FullyQualifiedName);
                        parent.Details.Text = msg;
                        Log.Write(msg);
                        return OperationActionResult.Failed;
                    }

                    var hik = service.GetProduct<IntegrationKit>();
                    if (hik != null)
                    {
                        // These values drive SkipInstallation and the Run handler's component
                        // choice; hosts without a kit keep a null DetectedBuild and are always
                        // installed.
                        hostData.DetectedBuild = hik.ProductBuild;
                        hostData.MpioInstalled = hik.MpioInstalled;
                        hostData.ProviderInstalled = hik.VssInstalled;
                        Log.Write(string.Format(@"Integration Kit version {0} detected on {1}", hik.ProductBuild, hostData.Host));
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Host^DiskSpace", parent =>
            {
                if (Configuration.Hosts.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var hostData in Configuration.Hosts)
                {
                    // 200 * 1024 * 1024 is 209,715,200 bytes. The "200 MB" text in the message
                    // below is separate and has to be kept in step with this number by hand.
                    var freeSpaceValidation = new DiskFreeSpacePrerequisite
                    {
                        ComputerName = hostData.Host,
                        Credential = hostData.Credential,
                        FreeSpace = 200 * 1024 * 1024
                    }.Execute();

                    if (freeSpaceValidation.State != ResultState.Succeeded)
                    {
                        parent.Details.Text = string.Format(Resources.NotEnoughSpaceOnMessage, @"200 MB", hostData.Host);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Host^NetFx", parent =>
            {
                if (Configuration.Hosts.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var hostData in Configuration.Hosts)
                {
                    var validation = new NetFxPrerequisite
                    {
                        ComputerName = hostData.Host,
                        Credential = hostData.Credential
                    }.Execute();

                    // Fails either when the check itself did not succeed or when the reported
                    // release is below the kit's minimum; the message names the minimum as a
                    // version string looked up from its release number.
                    if (validation.State != ResultState.Succeeded || validation.Release < Prerequisites.WikNetFxRelease)
                    {
                        parent.Details =
                            string.Format(Resources.NetFrameworkVersionFailedOnMessage,
                                Prerequisites.NetFxReleaseVersions[Prerequisites.WikNetFxRelease], hostData.Host);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            // NotActive with no server groups, so a host-only deployment passes straight through
            // all the server group validations.
            SetMethod(@"Validation^Executive^Connection", parent =>
            {
                if (!Configuration.ServerGroups.Any())
                    return OperationActionResult.NotActive;

                Configuration.ServerGroups.ForEach(h => h.Succeeded = false);

                foreach (var registrationData in Configuration.ServerGroups)
                {
                    var prerequisite = new ExecutiveConnectionPrerequisite()
                    {
                        ComputerName = registrationData.Host,
                        Credential = registrationData.Credential,
                    };

                    try
                    {
                        var result = prerequisite.Execute();
                        // The group id is what the uniqueness check compares. The alias is only
                        // used in later messages.
                        registrationData.ServerGroupId = result.ServerGroup.Id;
                        registrationData.ServerGroupAlias = result.ServerGroup.Alias;
                        registrationData.Succeeded = true;

                        Log.Write(string.Format(@"connected: {0}", registrationData.Host));
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.Message);
                        parent.Details.Text = string.Format("{0}: {1}", registrationData.Host, exc.Message);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            // Two entries that connect to different machines but report the same server group id
            // are duplicates; the message names the host of the first one found.
            SetMethod(@"Validation^Executive^UniqueExecutive", parent =>
            {
                if (!Configuration.ServerGroups.Any() || Configuration.ServerGroups.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var serverGroup in Configuration.ServerGroups)
                {
                    if (Configuration.ServerGroups.Count(s => s.ServerGroupId.Equals(serverGroup.ServerGroupId)) > 1)
                    {
                        parent.Details.Text = string.Format(Resources.HostAlreadyExistsMessage, serverGroup.Host);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Executive^Version", parent =>
            {
                if (!Configuration.ServerGroups.Any() || Configuration.ServerGroups.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var configuration in Configuration.ServerGroups)
                {
                    // Compares the build reported for each server group host against a fixed
                    // minimum and stops at the first one below it.
                    if (SSVHelper.GetVersion(configuration.Host, configuration.Credential) <
                        HostIntegrationConfiguration.MinExecutiveBuild)
                    {
                        parent.Details.Text = string.Format(Resources.MinBuildFailedMessage, configuration.Host,
                            HostIntegrationConfiguration.MinExecutiveBuild);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Executive^UserRole", parent =>
            {
                if (!Configuration.ServerGroups.Any() || Configuration.ServerGroups.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var configuration in Configuration.ServerGroups)
                {
                    // The credential given for each server group must belong to the owners role;
                    // the message names the group by the alias recorded during connection.
                    var validation = new UserInRolePrerequisite
                    {
                        ComputerName = configuration.Host,
                        Credential = configuration.Credential,
                        UserRoleId = DcsUserRoleInfo.OwnersRoleId,
                    }.Execute();

                    if (validation.State != ResultState.Succeeded)
                    {
                        parent.Details.Text = string.Format(Resources.OwnerRoleFailedMesage, configuration.ServerGroupAlias);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Validation^Executive^FrontendPort", parent =>
            {
                if (!Configuration.ServerGroups.Any() || Configuration.ServerGroups.Any(c => !c.Succeeded))
                    return OperationActionResult.NotActive;

                foreach (var configuration in Configuration.ServerGroups)
                {
                    // Queries the group with a freshly generated 32-digit hex name, one attempt
                    // and no wait. Only the returned ActualPorts list is used.
                    var validation = new PortPresentedPrerequisite
                    {
                        ComputerName = configuration.Host,
                        Credential = configuration.Credential,
                        PhysicalNameList = new[] { Guid.NewGuid().ToString("N") },
                        RetryCount = 1,
                        SleepSeconds = 0,
                    }.Execute();

                    // Passes when at least one port of known type has the Frontend bit in its role
                    // flags. Only that bit is masked, so a port with Frontend plus other roles
                    // still counts.
                    if (!validation.ActualPorts.Any((p) => p.PortType != ScsiPortType.Unknown && (p.ServerPortProperties.Role & PortRole.Frontend) == PortRole.Frontend))
                    {
                        parent.Details.Text = string.Format(Resources.FrontEndRoleFailedMessage, configuration.ServerGroupAlias);
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Succeeded;
            });
        }

        private void SetExecutionMethods()
        {
            // Rebuilds the per-host tree from the current configuration. Its position in the
            // template decides when the host list is frozen into steps.
            SetMethod(@"Execution^GenerateExecutionFlow", (parent) =>
            {
                UpdateExecutionFlow();
                return OperationActionResult.Succeeded;
            });

            SetMethod(@"Execution^Installer^InstallerValid", parent =>
            {
                // SHA-1 of the installer, written as 40 uppercase hex characters (two per byte for
                // its 20 bytes). A match in KitBuildTable sets InstallerBuild directly and skips
                // the other checks.
                using (var sha1 = SHA1.Create())
                {
                    using (var fileStream = new System.IO.FileStream(Configuration.InstallerPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        var hash = sha1.ComputeHash(fileStream)
                            .Select(b => b.ToString(@"X2"))
                            .Aggregate((h, b) => h + b);

                        if (HostIntegrationConfiguration.KitBuildTable.ContainsKey(hash))
                        {
                            Configuration.InstallerBuild = HostIntegrationConfiguration.KitBuildTable[hash];
                            return OperationActionResult.Succeeded;
                        }
                    }
                }

                var fileInfo = new FileInfo(Configuration.InstallerPath);
                // Installers not found in the table and last written before this fixed tick count
                // are rejected as an unsupported build; the message shows "3.0".
                if (fileInfo.LastWriteTimeUtc.Ticks < 635587986757084710)
                {
                    parent.Details.Text = string.Format(Resources.NotSupportedBuild, "3.0");
                    return OperationActionResult.Failed;
                }

                try
                {
                    // Otherwise the version is read from the installer itself. The install path is
                    // built from the local Program Files folder. Any exception becomes an "unknown
                    // build" failure carrying the exception text.
                    var action = new ProductVersionInstallAction
                    {
                        Installer = Configuration.InstallerPath,
                        InstallPath =
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvveVex",
                                "Host Integration Kit"),
                    };

                    // InstallerBuild set here, or from the table above, is read by
                    // SkipInstallation and by the redistributable check's build threshold.
                    Configuration.InstallerBuild = action.Execute().Version;
                }
                catch (Exception ex)
                {
                    parent.Details.Text = string.Format(Resources.UnknownBuildMessage, ex.Message);
                    return OperationActionResult.Failed;
                }

                return OperationActionResult.Succeeded;
            });

            // Both register fixed-key handlers; they are separate internal methods but are bound
            // here like the rest of the execution handlers.
            CertificateAuthority2011();
            VisualC2015Redistributable();

            // Binds by node name but registers under each node's NameKey, so every copy of a
            // fragment action gets its own handler. Each handler finds its host through the action
            // it is called with.
            foreach (var n in this.Actions.AllNodes.First(s => @"ENTRYPOINT".Equals(s.Data.Tag)).AllNodes)
            {
                switch (n.Name)
                {
                    case @"Certificate":
                        SetMethod(n.NameKey, parent =>
                        {
                            // Installation handlers in this switch, apart from Cleanup, return
                            // NotActive when SkipInstallation says the host is skipped, already
                            // newer, or already has the same build with the requested components.
                            var hostData = GetHost(parent);
                            if (SkipInstallation(hostData))
                                return OperationActionResult.NotActive;

                            var action = new CertificateInstallAction()
                            {
                                ComputerName = hostData.Host,
                            };

                            // The install action runs inside Exec, so it runs under the host's
                            // credential rather than the process identity.
                            Exec(() => action.Execute(), hostData.Credential);

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"Distribute":
                        SetMethod(n.NameKey, (parent =>
                        {
                            var hostData = GetHost(parent);
                            if (SkipInstallation(hostData))
                                return OperationActionResult.NotActive;

                            var hostService = GetHostService(hostData);
                            // Builds a path on the host's system drive inside a new GUID folder,
                            // such as "C:\<guid>\WindowsIntegrationKit.exe". Run later uses this
                            // path as the installer location on the host.
                            var installer = new FileInfo(string.Format(@"{0}:\{1}\{2}",
                                hostService.SystemDrive[0], Guid.NewGuid(), @"WindowsIntegrationKit.exe"));

                            hostData.LocalInstaller = installer.FullName;

                            Exec(() =>
                            {
                                // The copy goes to RemoteInstaller, not LocalInstaller. The
                                // directory is created, marked hidden and overwritten if present,
                                // all under the host credential through Exec.
                                var installerPath = new FileInfo(hostData.RemoteInstaller);
                                installerPath.Directory.Create();
                                installerPath.Directory.Attributes |= FileAttributes.Hidden;
                                File.Copy(Configuration.InstallerPath, installerPath.FullName, true);
                            }, hostData.Credential);

                            return OperationActionResult.Succeeded;
                        }));
                        break;

                    case @"Run":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            if (SkipInstallation(hostData))
                                return OperationActionResult.NotActive;

                            var wikInstallation = new IntegrationKitInstallAction
                            {
                                ComputerName = hostData.Host,
                                Credential = hostData.Credential,
                                Installer = hostData.LocalInstaller,
                                InstallMpio = hostData.MpioInstalled || hostData.InstallMpio,
                                InstallProvider = hostData.ProviderInstalled || hostData.InstallProvider,
                            };

                            try
                            {
                                var result = wikInstallation.Execute();
                                // A returned state is mapped straight to an action result. Only a
                                // thrown exception produces the installer-failed message.
                                return FromResultState(result.State);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.Message);
                                parent.Details = string.Format(Resources.WikInstallerFailed, hostData.Host);
                                return OperationActionResult.Failed;
                            }
                        });
                        break;

                    case @"Cleanup":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            // No skip check here: the installer folder is removed whenever one was
                            // recorded, and NotActive when Distribute never set a path.
                            if (string.IsNullOrWhiteSpace(hostData.RemoteInstaller))
                                return OperationActionResult.NotActive;

                            var installer = new FileInfo(hostData.RemoteInstaller);

                            System.Action exec = () =>
                            {
                                if (installer.Directory != null && installer.Directory.Exists)
                                    installer.Directory.Delete(true);
                            };

                            try
                            {
                                Exec(exec, hostData.Credential);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.Message);
                                return OperationActionResult.Warninged; // best effort
                            }

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"Hotfixes":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            if (SkipInstallation(hostData))
                                return OperationActionResult.NotActive;

                            var hotfixesValidation = new IntegrationKitHotfixesPrerequisite
                            {
                                ComputerName = hostData.Host,
                                Credential = hostData.Credential,
                            };

                            ProductHotfixesPrerequisiteResult result;
                            try
                            {
                                // A failed check is logged and reported as a warning, so missing
                                // or unverifiable hotfixes never stop the deployment.
                                result = hotfixesValidation.Execute();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.ToString());
                                parent.Details = string.Format(Resources.HotfixesValidationFailedOnMessage, hostData.Host);
                                return OperationActionResult.Warninged;
                            }

                            if (result.State != ResultState.Succeeded)
                            {
                                // Joins the missing hotfix names one per line; for example "KB1"
                                // and "KB2" become "KB1\nKB2" in the log.
                                var hotfixes = result.Hotfixes.Aggregate((x, y) => string.Format("{0}\n{1}", x, y));
                                Log.Write(string.Format("Missing hotfixes on {0}:\n{1}", hostData.Host, hotfixes));
                                parent.Details = string.Format(Resources.MissingHotfixesOnMessage, hostData.Host, HostIntegrationResources.IntegrationKitProductName, result.FilePath);
                                return OperationActionResult.Warninged;
                            }

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"Reboot":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            // SkipReboot applies only to this step; a host skipped for
                            // installation is never restarted.
                            if (SkipInstallation(hostData) || hostData.SkipReboot)
                                return OperationActionResult.NotActive;

                            var rebootConfiguration = new RebootConfiguration()
                            {
                                OperationalServer = hostData,
                                NotWaitUntilBoot = true
                            };

                            return InstallFragment.RebootMethod(rebootConfiguration);
                        });
                        break;

                    case @"Discovery":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            var serverGroup = GetServerGroup(parent);

                            if (SkipRegistration(hostData, serverGroup))
                                return OperationActionResult.NotActive;

                            var hostService = GetHostService(hostData);
                            // The host's identities are its FC port names plus its iSCSI node
                            // name, the latter only when not blank.
                            var ports = hostService.FcPorts
                                .Select(p => p.PortName)
                                .Concat(new[] { hostService.iSCSINodeName }.Where(name => !string.IsNullOrWhiteSpace(name)));

                            var discovery = new PortPresentedPrerequisite
                            {
                                ComputerName = serverGroup.Host,
                                Credential = serverGroup.Credential,
                                PhysicalNameList = new[] { Guid.NewGuid().ToString("N") },
                                RetryCount = 1,
                                SleepSeconds = 0
                            }.Execute();

                            // A matching port that already has a HostId means the host is
                            // registered with this group. Recording the pair in
                            // RegisteredServerGroups makes SkipRegistration true for all the
                            // following registration steps of this host and group.
                            if (discovery.AllPorts.Any((p) => !string.IsNullOrWhiteSpace(p.HostId) && ports.Contains(p.PortName, StringComparer.OrdinalIgnoreCase)))
                            {
                                Configuration.RegisteredServerGroups.Add(new StorableHostServerGroupData()
                                {
                                    Host = hostData.Host,
                                    ServerGroup = serverGroup.Host
                                });
                                parent.Details.Text = string.Format(Resources.HostAlreadyRegisteredMessage, hostService.FullyQualifiedName, serverGroup.ServerGroupAlias);
                                return OperationActionResult.NotActive;
                            }

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"iSCSIInitiator":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            var serverGroup = GetServerGroup(parent);

                            if (SkipRegistration(hostData, serverGroup))
                                return OperationActionResult.NotActive;

                            var hostService = GetHostService(hostData);
                            var iSCSIService = hostService.GetWinService("MSiSCSI");
                            // A service in a pending state fails the step at once, with no details
                            // text and no waiting.
                            if (iSCSIService.InPendingSate)
                            {
                                return OperationActionResult.Failed;
                            }

                            // The start mode and state are taken from one snapshot. A service set
                            // to automatic here is still started below if that snapshot showed it
                            // stopped.
                            if (iSCSIService.StartMode != ServiceStartMode.Automatic)
                            {
                                hostService.ChangeWinServiceStartMode(iSCSIService.Name, ServiceStartMode.Automatic);
                            }

                            if (iSCSIService.State == ServiceControllerStatus.Stopped)
                            {
                                hostService.StartWinService(iSCSIService.Name);
                                // Waits up to ten minutes for Running and fails if the service
                                // does not get there.
                                if (!hostService.WaitForWinServiceState(iSCSIService.Name, ServiceControllerStatus.Running, TimeSpan.FromMinutes(10)))
                                    return OperationActionResult.Failed;
                            }

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"iSCSIConnect":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            var serverGroup = GetServerGroup(parent);

                            if (SkipRegistration(hostData, serverGroup))
                                return OperationActionResult.NotActive;

                            var discovery = new PortPresentedPrerequisite
                            {
                                ComputerName = serverGroup.Host,
                                Credential = serverGroup.Credential,
                                PhysicalNameList = new[] { Guid.NewGuid().ToString("N") },
                                RetryCount = 1,
                                SleepSeconds = 0
                            }.Execute();

                            var hostService = GetHostService(hostData);
                            // Connects only to iSCSI ports with the Frontend role, and for each
                            // one only to the first configured portal address.
                            foreach (var port in discovery.ActualPorts.Where((p) => (p.ServerPortProperties.Role & PortRole.Frontend) == PortRole.Frontend).OfType<ServeriScsiPortData>())
                            {
                                var address = port.PortConfigInfo.PortalsConfig[0].Address;
                                hostService.QuikIscsiConnect(address);
                            }

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"Rediscovery":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            var serverGroup = GetServerGroup(parent);

                            if (SkipRegistration(hostData, serverGroup))
                                return OperationActionResult.NotActive;

                            var hostService = GetHostService(hostData);
                            var ports = hostService.FcPorts
                                .Select(p => p.PortName)
                                .Concat(new[] { hostService.iSCSINodeName });

                            // Unlike Discovery, this query tries twice with 15 seconds between
                            // tries, giving newly connected ports time to appear on the group.
                            var discovery = new PortPresentedPrerequisite
                            {
                                ComputerName = serverGroup.Host,
                                Credential = serverGroup.Credential,
                                PhysicalNameList = new[] { Guid.NewGuid().ToString("N") },
                                RetryCount = 2,
                                SleepSeconds = 15,
                            }.Execute();

                            // Succeeds only when at least one of the host's names shows up on the
                            // group as a port with no HostId, that is, seen but not yet tied to a
                            // host. Otherwise it fails with the rediscovery message.
                            if (!discovery.AllPorts.Any((p) => string.IsNullOrWhiteSpace(p.HostId) && ports.Contains(p.PortName, StringComparer.OrdinalIgnoreCase)))
                            {
                                parent.Details.Text = string.Format(Resources.RediscoverPortsFailedMessage, hostService.FullyQualifiedName, serverGroup.ServerGroupAlias);
                                return OperationActionResult.Failed;
                            }

                            return OperationActionResult.Succeeded;
                        });
                        break;

                    case @"Client":
                        SetMethod(n.NameKey, parent =>
                        {
                            var hostData = GetHost(parent);
                            var serverGroup = GetServerGroup(parent);

                            if (SkipRegistration(hostData, serverGroup))
                                return OperationActionResult.NotActive;

                            var hostService = GetHostService(hostData);
                            var ports = hostService.FcPorts
                                .Select(p => p.PortName)
                                .Concat(new[] { hostService.iSCSINodeName });

                            // Registers the host on the group under its resolved DNS name with all
                            // its port names; any exception from Execute propagates out of the
                            // handler.
                            new RegisterClientInstallAction
                            {
                                ComputerName = serverGroup.Host,
                                Credential = serverGroup.Credential,
                                Name = hostData.DnsName,
                                Ports = ports.ToArray(),
                            }.Execute();

                            return OperationActionResult.Succeeded;
                        });
                        break;
                }
            }
        }

        internal void UpdateExecutionFlow()
        {
            // Template edits are bracketed by StartTemplateChange and EndTemplateChange, and the
            // finally block makes sure the end call runs even if building the tree throws.
            var engine = Parent.Engine as EngineBase;
            try
            {
                engine.StartTemplateChange();

                var step = Steps.AllNodes.First(s => @"ENTRYPOINT".Equals(s.Data.Tag));
                var action = this.Actions.AllNodes.First(s => @"ENTRYPOINT".Equals(s.Data.Tag));

                // Every step below the entry step is collected before Children is cleared, so
                // their map entries can still be found and removed. Otherwise stale step-to-action
                // pairs would be left in StepActionMap.
                var removeSeed = step
                    .AllNodes.Where(s => s != step).ToList();

                StepActionMap.RemoveAll(t => removeSeed.Contains(t.Item1));
                step.Children.Clear();

                action.Children.Clear();

                foreach (var hostData in Configuration.Hosts)
                {
                    var param = step.AddChildOperation(
                        new Step()
                        {
                            Title = hostData.Caption,
                            TriggersAction = true,
                        });
                    // Tag data for a host step is the host name followed by the marker. GetHost
                    // reads element 0 to find the host.
                    param.Data.FormatTag(hostData.Host, HostStepMarker);

                    var mainParam = action.AddChildOperation(
                        new ContainerAction()
                        {
                            Title = hostData.Caption,
                        });

                    StepActionMap.Add(Tuple.Create(param, mainParam));
                    // Fills the host container with the host template's actions; their node names
                    // are the names matched by the switch in SetExecutionMethods.
                    InsertTemplate(mainParam.NameKey, Resources.Host_fragment);

                    if (Configuration.ServerGroups.Count != 0)
                    {
                        var registrationParam = param.AddChildOperation(
                            new Step()
                            {
                                Title = Resources.Register,
                                NoPage = true,
                            });

                        // The Register container goes before the container's current last child,
                        // so the template's final action stays last and can be mapped to the
                        // restart step below.
                        var registrationMainParam = mainParam.AddChildOperationBefore(mainParam.Last(),
                            new ContainerAction()
                            {
                                Title = Resources.Register,
                            });

                        foreach (var serverGroup in Configuration.ServerGroups)
                        {
                            var regParam = registrationParam.AddChildOperation(
                                new Step()
                                {
                                    Title = serverGroup.Caption,
                                    TriggersAction = true,
                                });
                            // Tag data here is host, server group host, then marker, which is why
                            // GetServerGroup reads element 1.
                            regParam.Data.FormatTag(hostData.Host, serverGroup.Host, ServerGroupStepMarker);

                            var regMainParam = registrationMainParam.AddChildOperation(
                                new ContainerAction()
                                {
                                    Title = serverGroup.Caption,
                                });

                            Parent.StepActionMap.Add(Tuple.Create(regParam, regMainParam));
                            InsertTemplate(regMainParam.NameKey, Resources.HostRegistration_fragment);
                        }
                    }

                    var rebootParam = param.AddChildOperation(
                        new Step()
                        {
                            Title = Resources.Restart,
                            TriggersAction = true,
                        });
                    rebootParam.Data.FormatTag(hostData.Host, RebootStepMarker);

                    // The restart step maps to the last child of the host container, whatever the
                    // inserted template placed there.
                    StepActionMap.Add(Tuple.Create(rebootParam, mainParam.Last()));
                }

                // Binding runs again over the rebuilt tree. SetExecutionMethods only binds nodes
                // present when it runs, so actions inserted above have no handler until this call.
                Parent.SetMethods();
            }
            finally
            {
                engine.EndTemplateChange();
            }
        }

        internal void CertificateAuthority2011()
        {
            SetMethod(@"Execution^Installer^CertificateAuthority2011", parent =>
            {
                var missingHosts = new List<String>();
                var skippedHosts = new List<String>();

                // Hosts newer than V2008R2, or already marked as having the redistributable, are
                // skipped. IsVisualCInstalled is set by the redistributable handler, so a host it
                // already handled is skipped here.
                foreach (var hostData in Configuration.Hosts)
                {
                    if (hostData.OsVersion > WindowsVersions.V2008R2 || hostData.IsVisualCInstalled)
                    {
                        skippedHosts.Add(hostData.Caption);
                        Log.Write(string.Format(@"CertificateAuthority2011 check skipped on {0}.", hostData.Caption));
                        continue;
                    }

                    try
                    {
                        var hosExec = new CertificateAuthorityPrerequisite
                        {
                            ComputerName = hostData.Host,
                            Credential = hostData.Credential,
                            Thumbprint = Resources.CertificateAuthority2011Thumbprint
                        }.Execute();

                        if (hosExec.State != ResultState.Succeeded)
                        {
                            missingHosts.Add(hostData.Caption);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format(@"Error CertificateAuthority2011 on {0}:/n{1}", hostData.Caption,
                            ex.ToString()));
                        // A check that throws counts the host as missing, the same as a check that
                        // reports a failed state.
                        missingHosts.Add(hostData.Caption);
                    }
                }

                // NotActive when every host was skipped, and also when the host list is empty,
                // since both counts are then 0.
                if (skippedHosts.Count == Configuration.Hosts.Count)
                {
                    Log.Write(string.Format(@"CertificateAuthority2011 check skipped on all servers."));
                    return OperationActionResult.NotActive;
                }

                if (missingHosts.Any())
                {
                    // For example, with three hosts, one skipped and two missing, the count is 2,
                    // not 3, so the message lists the two hosts by name. Either way the result is
                    // only a warning.
                    if (missingHosts.Count == Configuration.Hosts.Count)
                    {
                        parent.Details = Resources.CertificateAuthority2011ValidationFailedOrMissingAllOnMessage;
                    }
                    else
                    {
                        parent.Details = string.Format(Resources.CertificateAuthority2011ValidationFailedOrMissingOnMessage,
                            string.Join(@", ", missingHosts.ToArray()));
                    }
                    return OperationActionResult.Warninged;
                }

                return OperationActionResult.Succeeded;
            });
        }

        internal void VisualC2015Redistributable()
        {
            SetMethod(@"Execution^Installer^VisualC2015Redistributable", parent =>
            {
                // Runs only when the installer build is known and at least the minimum kit build
                // that needs the 2015 redistributable.
                if (Configuration.InstallerBuild == null || Configuration.InstallerBuild < HostIntegrationConfiguration.MinKitBuildWithVisualC2015)
                    return OperationActionResult.NotActive;

                var guid = VisualCPrerequisites.VisualC2015X64UpgradeCode;
                foreach (var hostData in Configuration.Hosts)
                {
                    // Local hosts and hosts at V2016 or later are skipped and are not marked as
                    // installed.
                    if (hostData.IsLocal || hostData.OsVersion >= WindowsVersions.V2016)
                    {
                        Log.Write(String.Format("VisualC2015Redistributable check skipped on {0}.", hostData.Caption));
                        continue;
                    }

                    // Stops at the first host where the redistributable check fails; hosts after
                    // it are not checked or marked.
                    if (!BaseOsTemplateFragment.VisualCRedistributableMethod(hostData.Host, hostData.Credential, guid, VisualCPrerequisites.WikVisualC2015Version))
                    {
                        var displayName = VisualCPrerequisites.GetDisplayName(guid, VisualCPrerequisites.WikVisualC2015Version);
                        parent.Details = String.Format(Resources.VisualCFailedOnMessage, displayName, hostData.Caption);
                        return OperationActionResult.Failed;
                    }

                    hostData.IsVisualCInstalled = true;
                }

                return OperationActionResult.Succeeded;
            });
        }

        public IEvveVexManagementService GetHostService(StorableConnectionData connection)
        {
            // Opens a new management connection on every call; nothing is cached here, so handlers
            // that call it twice connect twice.
            return ManagementProxy.Connect(connection.Host, connection.Credential);
        }

        private StorableHostIntegrationData GetHost(OperationAction parent)
        {
            // Finds the action node for the running action, then the first step mapped to it.
            // First throws if either is missing, and the host name match is a case-sensitive
            // Equals on tag element 0.
            var current = this.Actions.AllNodes.First(a => a.Data == parent);
            var step = StepActionMap.GetSteps(current).First();
            return Configuration.Hosts.First(h => h.Host.Equals(step.Data.TagData()[0]));
        }

        private bool SkipInstallation(StorableHostIntegrationData hostData)
        {
            // Skips when the host already has a newer kit, or the same build with every requested
            // component present. For example, same build with InstallProvider true but
            // ProviderInstalled false still installs, to add the provider.
            var olderHost = hostData.DetectedBuild != null && hostData.DetectedBuild > Configuration.InstallerBuild;
            var alreadyInstalled = hostData.DetectedBuild != null && hostData.DetectedBuild == Configuration.InstallerBuild &&
                                   (!hostData.InstallProvider || hostData.ProviderInstalled) && (!hostData.InstallMpio || hostData.MpioInstalled);

            return hostData.Skip || olderHost || alreadyInstalled;
        }

        private StorableRegistrationData GetServerGroup(OperationAction parent)
        {
            var current = this.Actions.AllNodes.First(a => a.Data == parent);
            var step = StepActionMap.GetSteps(current).First();
            // Same lookup as GetHost, but reads tag element 1, which only registration steps
            // carry. Calling it from a host-level action would fail on the index.
            return Configuration.ServerGroups.First(s => s.Host.Equals(step.Data.TagData()[1]));
        }

        private bool SkipRegistration(StorableHostIntegrationData hostData, StorableRegistrationData registrationData)
        {
            // Host names are compared with == (case-sensitive), while server group names are
            // compared ignoring case.
            var skipServerGroup = Configuration.SkipServerGroups.Where(item => item.Host == hostData.Host)
                .Select(secondItem => secondItem.ServerGroup).Contains(registrationData.Host, StringComparer.OrdinalIgnoreCase);

            var alreadyRegistered = Configuration.RegisteredServerGroups.Where(item => item.Host == hostData.Host)
                .Select(secondItem => secondItem.ServerGroup).Contains(registrationData.Host, StringComparer.OrdinalIgnoreCase);

            // Registration is skipped when turned off globally, when the host is skipped, when the
            // pair is listed to skip, or when Discovery found the host already registered.
            return !Configuration.Registration || hostData.Skip || skipServerGroup || alreadyRegistered;
        }

        private static void Exec(System.Action action, NetworkCredential credential)
        {
            // Runs the delegate on this machine under the given credential; exceptions from the
            // delegate or the impersonation reach the caller, which Cleanup turns into a warning.
            new ImpersonateRunInstallAction()
            {
                Delegate = action,
                Credential = credential,
            }.Execute();
        }
    }
}
