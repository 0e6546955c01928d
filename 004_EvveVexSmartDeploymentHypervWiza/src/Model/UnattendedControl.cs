/*
 * Declares callback signatures for unattended deployment: one reports a DeploymentStateEnum
 * change, one reports cluster progress text, and one returns a bool decision for an nslookup
 * failure given an OperationAction. DeploymentStateEnum lists three states.
 */
using System.Windows;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Common;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public delegate void DeploymentStateChangedEventHandler(DeploymentStateEnum state);
    public delegate void ClusterProgressChangedEventHandler(string status);
    public delegate bool NslookupFailureHandler(OperationAction action);

    public enum DeploymentStateEnum
    {
        FirstTry,
        InProgress,
        Finished
    }
}
