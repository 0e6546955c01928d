/*
 * Registers feature-install, verification, after-reboot and reboot steps on action keys, all
 * driven by the install Configuration. FeatureInstall installs a feature unless it is listed in
 * SkipFeatures. When the install reports a restart is needed, FeatureInstall hands off to
 * RebootMethod, and the same SkipFeatures check decides whether the check step and the
 * after-reboot step run. RebootMethod returns Restart for the local host. For a remote host it
 * reboots the machine itself and keeps RebootRequestTime in the shared configuration between
 * attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.Install
{
	public class TemplateFragment : TemplateFragmentBase
	{
		public TemplateFragment(MetaTemplate parent)
			: base(parent)
		{
		}

		/// <summary>
		/// Only a Success state from the prerequisite gives Finished; every other state gives
		/// Cancelled, which is how a missing feature shows up after install or reboot.
		/// </summary>
		public static OperationActionResult FeatureCheckMethod(ServerComponent featureId, Configuration config)
		{
			var prerequisite =
				new ServerFeaturePrerequisite
				{
					ComputerName = config.OperationalServer.Host,
					Feature = featureId
				};

			var result =
				prerequisite.Execute();

			return (result.State == ResultState.Success) ? OperationActionResult.Finished : OperationActionResult.Cancelled;
		}

		public void FeatureInstall(
			// ReSharper disable once ParameterTypeCanBeEnumerable.Local
			string[] actionKeys,
			ServerComponent featureId,
			Configuration config)
		{
			SetMethodWithCheck(
				actionKeys,
				delegate(OperationAction parent)
				{
					// A skipped feature is neither installed nor rebooted for and reports
					// NotSelected.
					if (config.SkipFeatures != null && config.SkipFeatures.Contains(featureId))
						return OperationActionResult.NotSelected;

                    var invokeInstall =
						new ServerFeatureInstallAction
						{
							ComputerName = config.OperationalServer.Host,
							Feature = featureId
						};

					var invokeInstallResult =
						invokeInstall.Execute();

				    Log.Write($"{featureId} - RestartRequired: {invokeInstallResult.RestartRequired}.");

					// When a restart is required the step's result comes from the reboot, not from
					// the install state.
					if (invokeInstallResult.RestartRequired)
					{
						return RebootMethod(
							config);
					}

					return FromResultState(
							invokeInstallResult.State);
				},
				delegate(OperationAction parent)
				{
					return (config.SkipFeatures == null || !config.SkipFeatures.Contains(featureId))
						        ? 
						        FeatureCheckMethod(featureId, config) 
						        : 
						        OperationActionResult.NotSelected;
				});

			// After a reboot the feature is verified again through the same check, so a skipped
			// feature stays NotSelected here too.
			SetAfterRebootMethod(
				actionKeys,
				delegate(OperationAction parent)
				{
					return (config.SkipFeatures == null || !config.SkipFeatures.Contains(featureId))
						        ? 
						        FeatureCheckMethod(featureId, config) 
						        : 
						        OperationActionResult.NotSelected;
				});
		}

        public OperationActionResult RebootMethod(IRebootConfiguration config)
        {
            // The local host is not rebooted here: Restart is returned, and RebootRequestTime is
            // left untouched.
            if (RemoteAction<IRemoteActionResult>.IsLocal(config.OperationalServer.Host))
                return OperationActionResult.Restart;

            Log.Write($"Remote reboot started for Server: {config.OperationalServer}");

			var invokeSystemInfo =
				new GetSystemInfoInstallAction
				{
					ComputerName = config.OperationalServer.Host,
					Credential = config.OperationalServer.Credential
				};

			var invokeSystemInfoResult =
				invokeSystemInfo.Execute();

            // The time comes from the target's own clock and is set only when empty, so a repeated
            // call keeps the time of the first request and passes it as SkipIfBootUpAfter.
            if (config.RebootRequestTime == null)
                config.RebootRequestTime = ManagementDateTimeConverter.ToDateTime(invokeSystemInfoResult.LocalDateTime);

			var invokeReboot =
				new RebootInstallAction
				{
					ComputerName = config.OperationalServer.Host,
					Credential = config.OperationalServer.Credential,
					SkipIfBootUpAfter = (DateTime) config.RebootRequestTime,
                    NotWaitUntilBoot = config.NotWaitUntilBoot
                };

			var invokeRebootResult =
				invokeReboot.Execute();

            // Cleared only on success, so after a failed reboot the next attempt reuses the same
            // request time.
            if (invokeRebootResult.State == ResultState.Success)
                config.RebootRequestTime = null;

			Log.Write($"Remote reboot finished for Server: {config.OperationalServer.Host}, State: {invokeRebootResult.State}");

			// A skipped reboot reports NotSelected; otherwise the reboot state is mapped through
			// FromResultState.
			return (invokeRebootResult.Skipped) 
				? OperationActionResult.NotSelected 
				: FromResultState(
					invokeRebootResult.State);
		}

        public void RebootFeatures(IEnumerable<string> actionKeys, Configuration config)
        {
            SetMethod(
                actionKeys,
                delegate (OperationAction parent)
                {
                    // Any answer other than NoRebootIsPending triggers a reboot, not just a
                    // confirmed pending one.
                    if (HostContext.GetHostPendingReboot(config.OperationalServer.Host) != HostContext.PendingRebootResponse.NoRebootIsPending)
                        return RebootMethod(
                            config);

                    parent.Details = BaseOsResources.NoRebootNeeded;
                    return OperationActionResult.NotSelected;
                });
        }
	}

}
