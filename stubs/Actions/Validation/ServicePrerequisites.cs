// Stand-in: the actions library's checks of Windows services, on the in-memory estate.
using System.ServiceProcess;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// How the service starts, as found.
    /// </summary>
    public class WinServiceStartModeResult : RemoteActionResult
    {
        public ServiceStartMode ActualStartMode { get; set; }
    }

    /// <summary>
    /// Whether the service <see cref="ServiceName"/> starts as <see cref="StartMode"/>; Failed
    /// (with Disabled as the mode found) for a missing service.
    /// </summary>
    public class WinServiceStartModePrerequisite : RemoteAction<WinServiceStartModeResult>
    {
        public string ServiceName { get; set; }

        public ServiceStartMode StartMode { get; set; }

        public override WinServiceStartModeResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (!machine.Services.TryGetValue(ServiceName ?? string.Empty, out var service))
                    return new WinServiceStartModeResult { State = ResultState.Failed, ActualStartMode = ServiceStartMode.Disabled };
                return new WinServiceStartModeResult { State = StateOf(service.StartMode == StartMode), ActualStartMode = service.StartMode };
            }
        }
    }

    /// <summary>
    /// Whether the service <see cref="ServiceName"/> runs; Failed for a missing service.
    /// </summary>
    public class WinServiceStartedPrerequisite : RemoteAction<RemoteActionResult>
    {
        public string ServiceName { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var running = machine.Services.TryGetValue(ServiceName ?? string.Empty, out var service) && service.Status == ServiceControllerStatus.Running;
                return new RemoteActionResult { State = StateOf(running) };
            }
        }
    }
}
