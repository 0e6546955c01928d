// Stand-in: the base shapes of the actions library's remote actions (an action run against a
// Windows machine by name and credential, and its result), working on the in-memory estate.
using System.Net;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Common.Entity
{
    /// <summary>
    /// What every remote action returns: how it ended.
    /// </summary>
    public interface IRemoteActionResult
    {
        ResultState State { get; set; }
    }

    /// <summary>
    /// The plain result of an action, as the templates that import this namespace name it (the
    /// templates that write Common.ActionResult reach EvveVex.SmartDeployment.Common.ActionResult,
    /// which this one is).
    /// </summary>
    public class ActionResult : Common.ActionResult
    {
    }

    /// <summary>
    /// The plain result of a remote action.
    /// </summary>
    public class RemoteActionResult : ActionResult
    {
        /// <summary>
        /// True when <paramref name="computerName"/> names the machine this runs on.
        /// </summary>
        public static bool IsLocal(string computerName) => Estate.IsLocalName(computerName);
    }

    /// <summary>
    /// An action run on the machine <see cref="ComputerName"/> (this machine when empty) with
    /// <see cref="Credential"/> (the caller's own account when null). Execute connects to the
    /// machine first: an unknown or unreachable machine throws a COMException, a wrong credential
    /// an UnauthorizedAccessException; a check that finds the machine lacking returns Failed.
    /// </summary>
    public abstract class RemoteAction<T> where T : IRemoteActionResult
    {
        public string ComputerName { get; set; }

        public NetworkCredential Credential { get; set; }

        /// <summary>
        /// Runs the action and tells how it went.
        /// </summary>
        public abstract T Execute();

        /// <summary>
        /// True when <paramref name="computerName"/> names the machine this runs on.
        /// </summary>
        public static bool IsLocal(string computerName) => Estate.IsLocalName(computerName);

        /// <summary>
        /// The estate machine of ComputerName, after the access check.
        /// </summary>
        protected EstateMachine Connect() => Estate.Current.Connect(ComputerName, Credential);

        /// <summary>
        /// The cluster that the machine of ComputerName is a node of; InvalidOperationException if none.
        /// </summary>
        protected EstateCluster ConnectCluster() => Estate.Current.ConnectCluster(ComputerName, Credential);

        /// <summary>Success when <paramref name="passed"/>, else Failed.</summary>
        protected static ResultState StateOf(bool passed) => passed ? ResultState.Success : ResultState.Failed;
    }
}

namespace EvveVex.SmartDeployment.Common
{
    /// <summary>
    /// The plain result of an action: how it ended.
    /// </summary>
    public class ActionResult : Entity.IRemoteActionResult
    {
        public Entity.ResultState State { get; set; }
    }
}
