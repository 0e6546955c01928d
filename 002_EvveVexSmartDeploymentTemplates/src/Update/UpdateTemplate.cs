/*
 * Builds the update workflow for an UpdateConfiguration by registering named handlers that run
 * against the configured initial server. The constructor attaches a validation fragment and an
 * execution fragment, and each fragment adds its own handlers from within SetMethods. The
 * connectivity handler can run an optional strict host-name check before opening the executive
 * connection, and it records whether that connection succeeded and whether the host is local.
 * MoveNextServer walks Configuration.Servers through CurrentServer. The static
 * GetUpdateAvailability probes the installed build and install path without needing a template
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Update;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Update.Execution;
using EvveVex.SmartDeployment.Templates.Update.Validation;

namespace EvveVex.SmartDeployment.Templates.Update
{
    public class UpdateTemplate : ActionTemplate<UpdateConfiguration>
    {
        /// <summary>
        /// Keys into Fragments; UpdateExecutionFlow and AdjustUiFlow cast the entry under Execution
        /// to UpdateExecutionFragment, so that key must keep holding that type or the cast throws.
        /// </summary>
        private const string Validation = "_validation";
        private const string Execution = "_execution";

        internal readonly IDictionary<string, UpdateTemplateFragment> Fragments =
            new Dictionary<string, UpdateTemplateFragment>();

        public UpdateTemplate()
        {
            Fragments.Add(Validation, new UpdateValidationFragment(this));
            Fragments.Add(Execution, new UpdateExecutionFragment(this));
        }

        public override string[] Meta => ApplyFragments(new[] { Resources.Update });

        /// <summary>
        /// Returns Failed only when the host the server reports differs from the configured one,
        /// and message is set only in that case. A failed connection or any other exception is
        /// logged and returns Skipped, which leaves the connection error to the
        /// ExecutiveConnectionPrerequisite step that follows in the caller.
        /// </summary>
        private OperationActionResult PerformStrictNetworkValidation(out string message)
        {
            message = "";
            try
            {
                // A host that parses as an IP address goes to IPHostVerificationPrerequisite;
                // anything else is treated as a host name and checked through
                // ConnectionPrerequisite.
                if (!IPAddress.TryParse(Configuration.InitialServer.Host, out var f_Address))
                {
                    var f_Hostname = Configuration.InitialServer.Host;
                    Log.Write($"Hostname Specified for Initial Server: {f_Hostname}");
                    // For localhost no connection or name comparison is made.
                    if (string.Equals(f_Hostname, "localhost", StringComparison.OrdinalIgnoreCase))
                        return OperationActionResult.Skipped;

                    var f_ResultServer = new ConnectionPrerequisite
                    {
                        ComputerName = f_Hostname,
                        Credential = Configuration.InitialServer.Credential
                    }.Execute();

                    // A non-successful state is turned into an exception that the catch below
                    // logs, so the method still returns Skipped.
                    if (f_ResultServer.State == EvveVex.SmartDeployment.Common.Entity.ResultState.Successful)
                    {
                        var f_HostnameFromClient = f_ResultServer.SystemInfo.FullyQualifiedName;
                        Log.Write($"Connecting to host: {f_Hostname}. Connected to host: {f_HostnameFromClient}. " +
                            $"Result: {f_ResultServer.State}.");
                        // Compares the fully qualified name the server reports with the name given
                        // in the configuration.
                        if (!IPHostVerificationPrerequisite.CheckIfHostNamesAreSame(f_HostnameFromClient, f_Hostname))
                        {
                            message = string.Format(BaseOsResources.HostMismatched, f_Hostname, f_HostnameFromClient);
                            return OperationActionResult.Failed;
                        }
                        
                    }
                    else
                        throw new Exception(f_ResultServer.FailReason);                  
                }
                else
                {
                    Log.Write($"IP Specified for Initial Server: {Convert.ToString(f_Address)}");
                    // On the IP path any non-successful state is reported as a host mismatch,
                    // using DeploymentId as the name the server reported.
                    var f_ResultServer = new IPHostVerificationPrerequisite
                    {
                        ComputerName = Configuration.InitialServer.Host,
                        Credential = Configuration.InitialServer.Credential
                    }.Execute();
                    Log.Write($"Connecting to host: {Configuration.InitialServer.Host}. Connected to host: {f_ResultServer.DeploymentId}." +
                        $"Result: {f_ResultServer.State}.");
                    if (f_ResultServer.State != EvveVex.SmartDeployment.Common.Entity.ResultState.Successful)
                    {
                        message = string.Format(BaseOsResources.HostMismatched, Configuration.InitialServer.Host,
                            f_ResultServer.DeploymentId);
                        return OperationActionResult.Failed;
                    }
                }
                return OperationActionResult.Skipped;
            }
            catch (Exception f_E)
            {
                Log.Write(f_E.Message);
                return OperationActionResult.Skipped;
            }
        }
        public override void SetMethods()
        {
            SetMethod("ServerGroup^Connectivity", parent =>
            {
                // Strict validation runs only when the wizard flag is on. With the flag off, the
                // handler goes straight to the executive connection.
                if (WizardFlags.StrictNetworkValidationEnabled())
                {
                    var f_MessageString = "";
                    var f_Result = PerformStrictNetworkValidation(out f_MessageString);
                    if (f_Result == OperationActionResult.Failed)
                    {
                        parent.Details.Text = f_MessageString;
                        return f_Result;
                    }
                }
                else
                {
                    Log.Write("Strict Network Validation Skipped.");
                    
                }
                // Reset before the attempt so that a failed connection leaves Succeeded false
                // rather than keeping a value from an earlier run.
                Configuration.InitialServer.Succeeded = false;
                var f_Connection = new ExecutiveConnectionPrerequisite
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };

                try
                {
                    // Failure is signalled by an exception. Succeeded and IsLocal are therefore
                    // set only after Execute returns.
                    f_Connection.Execute();
                    Configuration.InitialServer.Succeeded = true;
                    Configuration.InitialServer.IsLocal =
                        EvveVex.SmartDeployment.Common.Entity.RemoteAction<EvveVex.SmartDeployment.Common.Entity.IRemoteActionResult>.IsLocal(
                            Configuration.InitialServer.Host);

                    Log.Write($"connected to host: {Configuration.InitialServer.Host}");
                }
                catch (Exception f_Ex)
                {
                    Log.Write(f_Ex.Message);
                    // break early
                    parent.Details.Text = $"{f_Ex.Message}";
                    return OperationActionResult.Failed;
                }

                // Skipped is the normal completion value used by the handlers in this template.
                return OperationActionResult.Skipped;
            });

            // Fragment handlers are registered after the connectivity handler and before
            // GenerateExecutionFlow.
            foreach (var f_Fragment in Fragments.Values)
            {
                f_Fragment.SetMethods();
            }

            SetMethod("GenerateExecutionFlow", parent =>
            {
                UpdateExecutionFlow();

                return OperationActionResult.Skipped;
            });

            SetMethod("GenerateSupportBundle", parent =>
            {
                var f_Action = new CollectSupportBundleInstallAction
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential
                };
                
                var f_ActionResult = f_Action.Execute();
                // FromResultState maps the action's result state onto the operation result instead
                // of relying on an exception.
                return FromResultState(f_ActionResult.State);
            });

            SetMethod("TmyLog^WriteTmyLog", parent =>
            {
                // When upload is off, the handler reports Disabled and copies nothing.
                if (!Configuration.UploadTmyData)
                {
                    return OperationActionResult.Disabled;
                }

                // Overwrite true with SkipIfExists false means an existing destination file is
                // replaced.
                var f_Action = new DistributeFileInstallAction
                {
                    ComputerName = Configuration.InitialServer.Host,
                    Credential = Configuration.InitialServer.Credential,
                    DestinationPath = Configuration.TmyDataDestinationFilePath,
                    SourcePath = Configuration.TmyDataSourceFilePath,
                    Overwrite = true,
                    SkipIfExists = false
                };

                try
                {
                    f_Action.Execute();
                }
                catch (Exception f_Ex)
                {
                    Log.Write(f_Ex.ToString());
                    // The full exception text goes to the log, while the step details get only the
                    // message, converted through the ActionDetails cast.
                    parent.Details = (ActionDetails)f_Ex.Message;
                    return OperationActionResult.Error;
                }

                return OperationActionResult.Skipped;
            });
        }

        internal void UpdateExecutionFlow()
        {
            ((UpdateExecutionFragment) Fragments[Execution]).UpdateExecutionFlow();
        }

        internal void AdjustUiFlow()
        {
            ((UpdateExecutionFragment) Fragments[Execution]).AdjustUiFlow();
        }

        /// <summary>
        /// Advances CurrentServer through Configuration.Servers and returns whether it moved. The
        /// first call, with CurrentServer null, selects the first server; an empty list then throws
        /// on the index. Later calls find the current server by case-insensitive Id. With three
        /// servers and the current one at index 2, the test 2 &lt; 2 fails, so the method returns
        /// false and CurrentServer stays on the last server.
        /// </summary>
        internal bool MoveNextServer()
        {
            var f_Result = false;
            var f_Servers = Configuration.Servers.ToList();

            if (Configuration.CurrentServer == null)
            {
                Configuration.CurrentServer = f_Servers[0];
                f_Result = true;
            }
            else
            {
                var f_Index =
                    f_Servers.FindIndex(s => s.Id.Equals(Configuration.CurrentServer.Id, StringComparison.OrdinalIgnoreCase));
                if (-1 == f_Index)
                {
                    // A CurrentServer whose Id is no longer in the list cannot be advanced from,
                    // so this is treated as an error.
                    throw new InvalidOperationException("if (-1 == index)");
                }

                if (f_Index < Configuration.Servers.Count - 1)
                {
                    Configuration.CurrentServer = f_Servers[f_Index + 1];
                    f_Result = true;
                }
            }

            return f_Result;
        }

        /// <summary>
        /// Convenience overload that discards the outputs; any exception, including the
        /// missing-directory case, becomes Unknown.
        /// </summary>
        public static UpdateAvailability GetUpdateAvailability()
        {
            try
            {
                return GetUpdateAvailability(out var _, out var _);
            }
            catch (Exception)
            {
                return UpdateAvailability.Unknown;
            }
        }

        public static UpdateAvailability GetUpdateAvailability(out Version currentBuild, out string installPath)
        {
            // The probe is created with zero-valued Version and BuildNumber; only
            // ActualBuildNumber and InstallPath from its result are used.
            var f_Prerequisite = new ExecutivePrerequisite {Version = new Version(0, 0), BuildNumber = new Version()};

            var f_ActionResult = f_Prerequisite.Execute();
            currentBuild = f_ActionResult.ActualBuildNumber;
            installPath = string.Empty;

            // A missing build or a major version of 0 counts as not installed; for example, 0.5
            // gives NotAvailable.
            if (currentBuild == null || currentBuild.Major == 0)
            {
                return UpdateAvailability.NotAvailable;
            }
            // Version comparison works component by component, so any build below
            // UpdateConfiguration.MinSupportedBuild gives NotSupported.
            if (currentBuild < UpdateConfiguration.MinSupportedBuild)
            {
                return UpdateAvailability.NotSupported;
            }
            // installPath stays empty on every return except Available. A reported path that does
            // not exist throws instead of returning a value.
            if (!Directory.Exists(f_ActionResult.InstallPath))
            {
                throw new DirectoryNotFoundException();
            }

            installPath = f_ActionResult.InstallPath;
            return UpdateAvailability.Available;
        }
    }
}
