// Stand-in: the actions library's changes to Windows services (start, stop, start mode,
// dependencies), made on the in-memory estate.
using System;
using System.Linq;
using System.ServiceProcess;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Makes the service <see cref="ServiceName"/> depend on <see cref="Dependency"/>. A missing
    /// service is Success when <see cref="SkipIfServiceNotFound"/>, else Failed; so is a missing
    /// dependency. A dependency already there is left as it is.
    /// </summary>
    public class AddServiceDependencyInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServiceName { get; set; }

        public string Dependency { get; set; }

        public bool SkipIfServiceNotFound { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (!machine.Services.TryGetValue(ServiceName ?? string.Empty, out var service))
                    return new RemoteActionResult { State = StateOf(SkipIfServiceNotFound) };
                if (!machine.Services.TryGetValue(Dependency ?? string.Empty, out var dependency))
                    return new RemoteActionResult { State = ResultState.Failed };
                if (!service.DependsOn.Contains(dependency.Name, StringComparer.OrdinalIgnoreCase))
                    service.DependsOn.Add(dependency.Name);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Starts the service <see cref="ServiceName"/> (and the services it needs) within
    /// <see cref="Timeout"/>; throws InvalidOperationException for a missing or disabled service.
    /// </summary>
    public class StartWinServiceInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServiceName { get; set; }

        public TimeSpan Timeout { get; set; }

        public override RemoteActionResult Execute()
        {
            Connect().StartService(ServiceName);
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Stops the service <see cref="ServiceName"/> (and the running services that need it)
    /// within <see cref="Timeout"/>; throws InvalidOperationException for a missing service.
    /// </summary>
    public class StopWinServiceInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServiceName { get; set; }

        public TimeSpan Timeout { get; set; }

        public override RemoteActionResult Execute()
        {
            Connect().StopService(ServiceName);
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Sets how the service <see cref="ServiceName"/> starts; Failed for a missing service.
    /// </summary>
    public class WinServiceStartModeInstallAction : RemoteAction<RemoteActionResult>
    {
        public string ServiceName { get; set; }

        public ServiceStartMode StartMode { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (!machine.Services.TryGetValue(ServiceName ?? string.Empty, out var service))
                    return new RemoteActionResult { State = ResultState.Failed };
                service.StartMode = StartMode;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
