/*
 * Builds the workflow that upgrades SMP provider installs on the configured hosts from one MSI
 * package. The fixed steps pass results forward through each provider's Succeeded, DnsName and
 * DetectedBuild. Connection fills these values, and Unique, Detect and ProvidersVersion return
 * Skipped while any provider has Succeeded false. The Provider^GenerateExecutionFlow step rebuilds
 * the children of the node tagged ENTRYPOINT as one install step per provider. SetDynamicMethods
 * then binds each of those steps to an MSI install on its provider's host.
 */
using System;
using System.Linq;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderUpdateTemplate : ActionTemplate<SmpProviderUpdateConfiguration>
    {
        public override string[] Meta => ApplyFragments(new[] { Resources.SmpProviderUpdate });

        public override void SetMethods()
        {
            SetMethod("Provider^Connection", parent =>
            {
                // Every flag is reset first. A failure on one host therefore leaves that host and
                // all later ones false, and the steps that test Succeeded then return Skipped.
                Configuration.Providers.ForEach(p => p.Succeeded = false);

                foreach (var provider in Configuration.Providers)
                {
                    var action = new GetSystemInfoInstallAction
                    {
                        ComputerName = provider.Host,
                        Credential = provider.Credential
                    };

                    try
                    {
                        var result = action.Execute();
                        provider.DnsName = result.FullyQualifiedName;
                        provider.Succeeded = true;
                        Log.Write($"Connected to host {provider.Host}");
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        parent.Details.Text = $"{provider.Host}: {e.Message}";
                        // Stops at the first host that cannot be reached. The full exception goes
                        // to the log, and only the host and the message go to the step details.
                        return OperationActionResult.Failed;
                    }
                }

                return OperationActionResult.Done;
            });

            SetMethod("Provider^Unique", parent =>
            {
                if (Configuration.Providers.Any(p => !p.Succeeded))
                    return OperationActionResult.Skipped;

                foreach (var provider in Configuration.Providers)
                    if (Configuration.Providers.Count(p => p.DnsName.Equals(provider.DnsName, StringComparison.OrdinalIgnoreCase)) > 1)
                    {
                        parent.Details.Text = string.Format(Resources.HostAlreadyExistsMessage, provider.Host);
                        return OperationActionResult.Failed;
                    }

                return OperationActionResult.Done;
            });

            SetMethod("Provider^Detect", parent =>
            {
                if (Configuration.Providers.Any(p => !p.Succeeded))
                    return OperationActionResult.Skipped;

                foreach (var provider in Configuration.Providers)
                {
                    var action = new ProductPrerequisite
                    {
                        ComputerName = provider.Host,
                        Credential = provider.Credential,
                        MsiPackageUpgradeCode = SmpProviderInfo.MsiPackageUpgradeCode
                    };

                    var actionResult = action.Execute();
                    // Any state other than Success fails the step, and the host is named by the
                    // DNS name found during Connection.
                    if (actionResult.State != ResultState.Success)
                    {
                        parent.Details.Text = string.Format(SmpResources.ProviderNotDetectedOnMessage, provider.DnsName);
                        return OperationActionResult.Failed;
                    }

                    provider.DetectedBuild = actionResult.DetectedVersion;

                    Log.Write(string.Format(SmpResources.ProviderDetectedOnMessage, actionResult.DetectedVersion, provider.DnsName));
                }

                return OperationActionResult.Done;
            });

            SetMethod("Provider^ProvidersVersion", parent =>
            {
                if (Configuration.Providers.Any(p => !p.Succeeded))
                    return OperationActionResult.Skipped;

                // A single provider has nothing to compare with, so the step is skipped rather
                // than passed.
                if (Configuration.Providers.Count < 2)
                    return OperationActionResult.Skipped;

                // Every build must be non-null and equal to the first provider's build. For
                // example, builds 3.2, 3.2 and 3.1 fail the step.
                if (Configuration.Providers.All(p => p.DetectedBuild != null && p.DetectedBuild.Equals(Configuration.Providers[0].DetectedBuild)))
                    return OperationActionResult.Done;

                return OperationActionResult.Failed;
            });

            SetMethod("Installation^InstallerValid", parent =>
            {
                var msiResult = new GetMsiPropertiesInstallAction { MsiPackage = Configuration.InstallerPath }.Execute();

                Guid? upgradeCode = null;
                // A missing or unparsable UpgradeCode leaves upgradeCode null. That fails the
                // check below in the same way as a package for another product.
                if (msiResult.Properties.ContainsKey("UpgradeCode") && Guid.TryParse((string)msiResult.Properties["UpgradeCode"], out var installerUpgradeCode))
                    upgradeCode = installerUpgradeCode;

                if (!upgradeCode.HasValue || upgradeCode.Value != SmpProviderInfo.MsiPackageUpgradeCode)
                {
                    parent.Details.Text = $"{Resources.InvalidMsiPackage}";
                    return OperationActionResult.Failed;
                }

                var packageVersion = Version.Parse((string)msiResult.Properties["ProductVersion"]);

                Log.Write($"Installer package version is {packageVersion}");

                // The package must be strictly newer than every detected build. For example,
                // package 3.3 against builds 3.2 and 3.3 fails, because 3.3 is not greater than
                // 3.3.
                if (Configuration.Providers.All(p => packageVersion > p.DetectedBuild) == false)
                {
                    parent.Details.Text = string.Format(SmpResources.ProviderVersionMessage, packageVersion);
                    return OperationActionResult.Failed;
                }

                parent.Details.Text = $"{packageVersion}";
                return OperationActionResult.Done;
            });

            SetMethod("Provider^GenerateExecutionFlow", parent =>
            {
                // Rebuilds the per-provider install steps from the DNS names found by Connection.
                // It then registers handlers for the new step names, which are freshly generated
                // and had no handlers before.
                GenerateExecutionFlow();
                SetDynamicMethods();
                
                return OperationActionResult.Done;
            });

            // set methods for generated install tree
            SetDynamicMethods();
        }

        /// <summary>
        /// Replaces the children of the ENTRYPOINT node with one install step per provider and
        /// keeps StepActionMap in line. Old child entries are removed first, and new ones are
        /// inserted right after the entry point's own entry, in provider order. For example, [A, E,
        /// e1, B] with providers P1 and P2 becomes [A, E, P1, P2, B]. Each step gets a fresh
        /// 32-digit GUID name and the provider's DnsName as its tag. The template change is closed
        /// in finally, even when First throws because no node is tagged ENTRYPOINT.
        /// </summary>
        public virtual void GenerateExecutionFlow()
        {
            var engine = (EngineBase)Engine;
            var actions = Actions;

            try
            {
                engine.StartTemplateChange();

                var entryPoint = actions.AllNodes.First(s => "ENTRYPOINT".Equals(s.Data.Tag));
                var map = StepActionMap.First(t => t.Item2 == entryPoint);

                entryPoint.Children.Clear();

                StepActionMap.RemoveAll(t => t.Item2.Parent == entryPoint);

                var n = StepActionMap.IndexOf(map) + 1;

                foreach (var provider in Configuration.Providers)
                {
                    var itemName = Guid.NewGuid().ToString("N");
                    var node = entryPoint.AddChild(new InstallationAction
                    {
                        Name = itemName,
                        Title = provider.DnsName,
                        NoRetry = true
                    });
                    node.Name = itemName;
                    node.Data.Tag = provider.DnsName;

                    StepActionMap.Insert(n++, Tuple.Create(map.Item1, node));
                }
            }
            finally
            {
                engine.EndTemplateChange(null, null);
            }
        }

        /// <summary>
        /// Registers one install handler for each current child of the ENTRYPOINT node, keyed by
        /// the child's NameKey. SetMethods calls it for whatever children the tree already has, and
        /// the GenerateExecutionFlow step calls it again after the rebuild.
        /// </summary>
        public virtual void SetDynamicMethods()
        {
            foreach (var n in Actions.AllNodes.First(s => "ENTRYPOINT".Equals(s.Data.Tag)).Children)
            {
                SetMethod(n.NameKey, parent =>
                {
                    // Finds the provider whose DnsName matches the step's tag, ignoring case. If
                    // several names match, the first one wins.
                    var provider = Configuration.Providers.First(p => parent.Tag.Equals(p.DnsName, StringComparison.OrdinalIgnoreCase));

                    var action = new InstallMsiPackageInstallAction
                    {
                        ComputerName = provider.Host,
                        Credential = provider.Credential,
                        MsiPackage = Configuration.InstallerPath,
                        AllUsers = true
                    };

                    try
                    {
                        action.Execute();
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.Message);
                        // An install error fails only this step, with the host's DNS name in the
                        // details. Only the exception message is logged.
                        parent.Details = string.Format(Resources.InstallerFailed, provider.DnsName);
                        return OperationActionResult.Failed;
                    }

                    return OperationActionResult.Done;
                });
            }
        }

        /// <summary>
        /// Returns true when the management service reports a StorageManagementProvider product.
        /// </summary>
        public static bool Detect() => new Integrations.Common.Management.EvveVexManagementService().GetProduct<Integrations.Common.Management.StorageManagementProvider>() != null;
    }
}
