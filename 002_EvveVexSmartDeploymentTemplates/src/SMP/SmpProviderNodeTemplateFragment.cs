/*
 * Registers the step handlers that install the storage management provider on one node: EULA
 * acceptance, node checks, shared folder checks and the installer run. Each handler is a lambda
 * stored with SetMethod under a caret-separated key. It returns Good, Bad or NotChecked and writes
 * a reason to parent.Details when it fails. Registering runs nothing. The handlers share state
 * through the configuration object: the Connection step records whether the host was reached and
 * whether it is local, and later node checks return NotChecked unless that connection succeeded.
 */
using System;
using System.IO;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.SMP;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderNodeTemplateFragment : TemplateFragmentBase
    {
        public SmpProviderNodeTemplateFragment(MetaTemplate parent) : base(parent)
        {
        }

        public virtual void InstallNode(ISmpProviderNodeConfiguration configuration)
        {
            // Passing null as the key prefix yields unprefixed keys such as Eula and
            // Node^Connection.
            InstallNode(null, configuration);
        }

        public virtual void InstallNode(string actionKey, ISmpProviderNodeConfiguration configuration)
        {
            AcceptEula(actionKey, configuration);
            // Trim('^') drops the separator left by an empty prefix: null + "^Node" is "^Node" and
            // trims to "Node", while prefix "A" gives "A^Node". Sub-step names are appended
            // afterwards, giving keys such as "A^Node^Connection".
            ValidateNode((actionKey + "^Node").Trim('^'), configuration);
            ValidateSharedFolder((actionKey + "^SharedFolder").Trim('^'), configuration);
            RunInstaller((actionKey + "^Installer").Trim('^'), configuration);
        }

        private void AcceptEula(string actionKey, ISmpProviderNodeConfiguration configuration)
        {
            SetMethod((actionKey + "^Eula").Trim('^'), parent =>
            {
                // Fails until the user has set EulaAccepted; nothing else is checked here.
                if (!configuration.EulaAccepted)
                {
                    parent.Details = Resources.EulaNotAcceptedMessage;
                    return OperationActionResult.Bad;
                }

                return OperationActionResult.Good;
            });
        }

        private void ValidateNode(string actionKey, ISmpProviderNodeConfiguration configuration)
        {
            SetMethod(actionKey + "^Connection", parent =>
            {
                // Reset before trying, so a failed retry does not leave an earlier success in
                // place for the Detect, Version and DiskSpace steps.
                configuration.NodeConnection.Succeeded = false;
                var connectionAction = new GetSystemInfoInstallAction
                {
                    ComputerName = configuration.NodeConnection.Host,
                    Credential = configuration.NodeConnection.Credential,
                };
                try
                {
                    connectionAction.Execute();
                    configuration.NodeConnection.Succeeded = true;
                    // IsLocal is set only after a successful connection; ValidateSharedFolder in
                    // the node configuration reads it to decide whether the UNC host check
                    // applies.
                    configuration.NodeConnection.IsLocal = RemoteAction<IRemoteActionResult>.IsLocal(configuration.NodeConnection.Host);
                    Log.Write(string.Format("connected to host: {0}", configuration.NodeConnection.Host));
                }
                catch (Exception ex)
                {
                    // Any failure to query the host becomes a Bad result, with the exception
                    // message as details, instead of propagating.
                    Log.Write(ex.Message);
                    parent.Details.Text = string.Format("{0}", ex.Message);
                    return OperationActionResult.Bad;
                }

                return OperationActionResult.Good;
            });

            SetMethod(actionKey + "^Detect", parent =>
            {
                if (!configuration.NodeConnection.Succeeded)
                    return OperationActionResult.NotChecked;

                var result = new ProductPrerequisite
                {
                    ComputerName = configuration.NodeConnection.Host,
                    Credential = configuration.NodeConnection.Credential,
                    MsiPackageUpgradeCode = SmpProviderInfo.MsiPackageUpgradeCode
                }.Execute();

                // A Good state from the upgrade-code check, which carries a detected version,
                // makes this step Bad; any other state passes.
                if (result.State == ResultState.Good)
                {
                    parent.Details.Text = string.Format(SmpResources.DetectInstalledSoftwareFailed, result.DetectedVersion);
                    Log.Write(string.Format("DetectedVersion: {0}", result.DetectedVersion));
                    return OperationActionResult.Bad;
                }

                return OperationActionResult.Good;
            });

            SetMethod(actionKey + "^Version", parent =>
            {
                if (!configuration.NodeConnection.Succeeded)
                    return OperationActionResult.NotChecked;

                var systemInfoResult = new GetSystemInfoInstallAction
                {
                    ComputerName = configuration.NodeConnection.Host,
                    Credential = configuration.NodeConnection.Credential,
                }.Execute();
                // Hosts older than WindowsVersions.V2012 fail without a details message.
                if (systemInfoResult.Version < WindowsVersions.V2012)
                    return OperationActionResult.Bad;

                return OperationActionResult.Good;
            });

            SetMethod(actionKey + "^DiskSpace", parent =>
            {
                if (!configuration.NodeConnection.Succeeded)
                    return OperationActionResult.NotChecked;

                // Requires 200 * 1024 * 1024 = 209,715,200 bytes free; the failure text states
                // this as "200 MB", so both must be changed together.
                var result = new DiskFreeSpacePrerequisite
                {
                    ComputerName = configuration.NodeConnection.Host,
                    Credential = configuration.NodeConnection.Credential,
                    FreeSpace = 200 * 1024 * 1024
                }.Execute();

                if (result.State != ResultState.Good)
                {
                    parent.Details.Text = string.Format(Resources.NotEnoughSpaceMessage, "200 MB");
                    return OperationActionResult.Bad;
                }

                return OperationActionResult.Good;
            });
        }

        private void ValidateSharedFolder(string actionKey, ISmpProviderNodeConfiguration configuration)
        {
            SetMethod(actionKey + "^Validate", parent =>
            {
                // The shared folder is optional; a blank value here also means the Run step passes
                // no SHAREFOLDER property.
                if (string.IsNullOrWhiteSpace(configuration.SharedFolder))
                    return OperationActionResult.Good;

                // The Uri constructor throws on a malformed path rather than returning Bad. Only
                // UNC paths are checked further, and a local path passes as is.
                var uri = new Uri(configuration.SharedFolder, UriKind.Absolute);
                if (uri.IsUnc)
                {
                    // Both checks run their delegate through this action with the node's
                    // credential, and the action's Result is cast to bool.
                    var action = new ImpersonateRunInstallAction
                    {
                        Delegate = new Func<bool>(() => Directory.Exists(uri.LocalPath)),
                        Credential = configuration.NodeConnection.Credential
                    };

                    if (!(bool)action.Execute().Result)
                    {
                        parent.Details.Text = string.Format(SmpResources.SharedFolderNotExists, uri.LocalPath);
                        return OperationActionResult.Bad;
                    }

                    // The same action is reused with a new delegate, keeping the credential.
                    action.Delegate = new Func<bool>(() =>
                    {
                        // A GUID-based .sdwtmp name avoids colliding with files already in the
                        // share.
                        var tempUri = new Uri(Path.Combine(uri.ToString(), String.Format("{0}.sdwtmp", Guid.NewGuid())));

                        try
                        {
                            // Creating and closing the file is enough to show write access, and
                            // DeleteOnClose removes it on close. Only UnauthorizedAccessException
                            // counts as no permission; other IO errors propagate out of the
                            // delegate.
                            using (File.Create(tempUri.LocalPath, 1, FileOptions.DeleteOnClose))
                            { }

                            return true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            return false;
                        }
                    });

                    if (!(bool)action.Execute().Result)
                    {
                        parent.Details.Text = string.Format(SmpResources.SharedFolderNoWritePermission, uri.LocalPath);
                        return OperationActionResult.Bad;
                    }
                }

                return OperationActionResult.Good;
            });
        }

        private void RunInstaller(string actionKey, ISmpProviderNodeConfiguration configuration)
        {
            SetMethod(actionKey + "^Validate", parent =>
            {
                // The MSI properties are read from InstallerPath without a ComputerName, unlike
                // the other actions here, which target the node.
                var propertiesResult = new GetMsiPropertiesInstallAction
                {
                    MsiPackage = configuration.InstallerPath
                }.Execute();

                Guid? upgradeCode = null;
                Guid code;
                // A missing or unparsable UpgradeCode leaves upgradeCode null, and null never
                // equals the expected GUID, so the package is rejected.
                if (propertiesResult.Properties.ContainsKey("UpgradeCode") && Guid.TryParse((string)propertiesResult.Properties["UpgradeCode"], out code))
                    upgradeCode = code;

                if (!(upgradeCode == SmpProviderInfo.MsiPackageUpgradeCode))
                {
                    parent.Details.Text = string.Format("{0}", Resources.InvalidMsiPackage);
                    return OperationActionResult.Bad;
                }

                // Version.Parse throws on a malformed value such as "abc"; a value like "3.1.0"
                // parses and becomes the details text.
                var packageVersion = Version.Parse((string)propertiesResult.Properties["ProductVersion"]);
                Log.Write(string.Format("packageVersion: {0}", packageVersion));

                parent.Details.Text = string.Format("{0}", packageVersion);
                return OperationActionResult.Good;
            });

            SetMethod(actionKey + "^Run", parent =>
            {
                // Embedded quotes are doubled for the MSI command line: a folder C:\A"B becomes
                // SHAREFOLDER="C:\A""B". A blank folder gives empty options.
                var sharedFolder = !string.IsNullOrWhiteSpace(configuration.SharedFolder) ? string.Format("SHAREFOLDER=\"{0}\"", configuration.SharedFolder.Replace("\"", "\"\"")) : "";
                var action = new InstallMsiPackageInstallAction
                {
                    ComputerName = configuration.NodeConnection.Host,
                    Credential = configuration.NodeConnection.Credential,
                    MsiPackage = configuration.InstallerPath,
                    Options = string.Format("{0}", sharedFolder),
                    AllUsers = true
                };

                try
                {
                    action.Execute();
                }
                catch (Exception ex)
                {
                    Log.Write(ex.Message);
                    // The exception message goes only to the log; the details name the host that
                    // failed.
                    parent.Details = string.Format(Resources.InstallerFailed, configuration.NodeConnection.Host);
                    return OperationActionResult.Bad;
                }

                return OperationActionResult.Good;
            });

            SetMethod(actionKey + "^GrantSmpConfigAccess", parent =>
            {
                var action = new GrantLocalSmpConfigAccessInstallAction
                {
                    ComputerName = configuration.NodeConnection.Host,
                    Credential = configuration.NodeConnection.Credential
                };

                // Exceptions from this action are not caught here, unlike in the Run step, so they
                // leave the handler instead of producing Bad.
                action.Execute();

                return OperationActionResult.Good;
            });
        }
    }
}
