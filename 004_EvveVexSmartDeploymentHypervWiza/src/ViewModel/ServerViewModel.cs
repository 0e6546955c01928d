/*
 * Wraps one stored server record for display in the wizard, exposing its caption as the name and
 * an UpdateStatus that receives every status and current-task change through the two forwarding
 * methods.
 */
using System;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Common;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class ServerViewModel
    {
        public ServerViewModel(StorableServerData server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));

            Server = server;
            UpdateStatus = new UpdateStatus();
            // A new server shows Pending until the first SetStatus call.
            UpdateStatus.SetStatus(StepStatus.Pending);
        }

        public StorableServerData Server { get; }

        public string Name => Server.Caption;

        public UpdateStatus UpdateStatus { get; }

        public void SetStatus(StepStatus status, string details = null)
        {
            UpdateStatus.SetStatus(status, details);
        }

        public void SetCurrentTask(OperationAction action)
        {
            UpdateStatus.SetCurrentTask(action);
        }
    }
}
