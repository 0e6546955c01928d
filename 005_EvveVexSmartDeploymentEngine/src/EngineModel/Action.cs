using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// A node of a template's action tree. Stored, an action writes its kind (Container,
    /// Installation or Validation) first, and a stored action is restored into a new action of
    /// that kind; a meta line without a kind is a container.
    /// </summary>
    public class Action : StorableItem, INamedItem
    {
        public const string ContainerKind = "Container";
        public const string InstallationKind = "Installation";
        public const string ValidationKind = "Validation";

        public string Name { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Tells repeated actions apart, such as the same action run on several hosts.
        /// </summary>
        public string AltTitle { get; set; }

        public string Tag { get; set; }

        public string Caption => string.IsNullOrEmpty(AltTitle) ? Title : $"{Title} ({AltTitle})";

        public virtual string Kind => ContainerKind;

        public override StorableItem OfKind(string kind)
        {
            switch (kind)
            {
                case null:
                case ContainerKind: return new ContainerAction();
                case InstallationKind: return new InstallationAction();
                case ValidationKind: return new ValidationAction();
                default: throw new FormatException($"'{kind}' is not a kind of action.");
            }
        }

        public override void Store(StringBuilder storage)
        {
            StorePair(storage, NTree<Action>.KindField, Kind);
            StoreString(storage, nameof(Title), Title);
            if (AltTitle != null)
                StoreString(storage, nameof(AltTitle), AltTitle);
            if (Tag != null)
                StoreString(storage, nameof(Tag), Tag);
        }

        public override bool Restore(string name, string value)
        {
            switch (name)
            {
                case nameof(Title): Title = RestoreString(value); break;
                case nameof(AltTitle): AltTitle = RestoreString(value); break;
                case nameof(Tag): Tag = RestoreString(value); break;
                default: return false;
            }
            return true;
        }

        public override string ToString() => Caption ?? Name;
    }

    /// <summary>
    /// An action that takes part in the workflow: a container or an operation.
    /// </summary>
    public class Operation : Action
    {
    }

    /// <summary>
    /// Groups other actions; it does nothing itself.
    /// </summary>
    public class ContainerAction : Operation
    {
    }

    /// <summary>
    /// An action that does something: the method bound to it by the template. A check bound with
    /// the method confirms its work: it runs after a method that succeeded, and a bad check result
    /// is the action's result.
    /// An action whose method asked for a reboot is complete once the machine is back: its next
    /// run calls the after-reboot method, if one is bound, instead of the method.
    /// </summary>
    public abstract class OperationAction : Operation
    {
        public delegate OperationActionResult MethodDelegate(OperationAction parent, ActionResultArguments e);

        public delegate OperationActionResult MethodSimpleDelegate(OperationAction parent);

        private ActionDetails _details = new ActionDetails();

        public MethodDelegate Method { get; set; }

        public MethodSimpleDelegate Check { get; set; }

        public MethodSimpleDelegate AfterRebootMethod { get; set; }

        public OperationActionStatus Status { get; private set; }

        public OperationActionResult Result { get; private set; }

        public ActionDetails Details
        {
            get => _details;
            set => _details = value ?? new ActionDetails();
        }

        public OperationActionIgnoredStatus IgnoredStatus { get; set; }

        public bool CanIgnore { get; set; }

        public OperationActionExecutionMode ExecutionMode { get; set; }

        public DateTime? Started { get; private set; }

        /// <summary>
        /// Set by PrepareReboot: the next run is the one after the reboot.
        /// </summary>
        public bool RebootPending { get; private set; }

        public bool IsDeferred => ExecutionMode == OperationActionExecutionMode.Deferred;

        public bool IsImmediate => !IsDeferred;

        public bool IsBad => IgnoredStatus != OperationActionIgnoredStatus.Ignored && IsBadResult(Result);

        public bool IsSuccessful => IgnoredStatus == OperationActionIgnoredStatus.Ignored || IsSuccessfulResult(Result);

        public static bool IsBadResult(OperationActionResult result)
        {
            return result == OperationActionResult.Failed || result == OperationActionResult.Terminated;
        }

        public static bool IsSuccessfulResult(OperationActionResult result)
        {
            switch (result)
            {
                case OperationActionResult.Success:
                case OperationActionResult.Warning:
                case OperationActionResult.Skipped:
                case OperationActionResult.NotSelected:
                case OperationActionResult.NotApplicable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the action and gives its result; an exception of the method fails the action with
        /// the exception's message as details. An action with no method bound has nothing to do.
        /// </summary>
        public OperationActionResult Do(ActionResultArguments e)
        {
            try
            {
                if (RebootPending)
                {
                    RebootPending = false;
                    return AfterRebootMethod?.Invoke(this) ?? OperationActionResult.Success;
                }

                var result = Method?.Invoke(this, e) ?? OperationActionResult.Skipped;
                if (Check != null && IsSuccessfulResult(result))
                {
                    var checkResult = Check(this);
                    if (IsBadResult(checkResult))
                        return checkResult;
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Write($"Action {this} failed: {ex}");
                Details = ex.Message;
                return OperationActionResult.Failed;
            }
        }

        public void SetStatus(OperationActionStatus status, OperationActionResult result)
        {
            if (status == OperationActionStatus.InProgress && Status != OperationActionStatus.InProgress)
                Started = DateTime.UtcNow;
            Status = status;
            Result = result;
        }

        /// <summary>
        /// Makes the action not started again, before it runs again.
        /// </summary>
        public void Reset()
        {
            Status = OperationActionStatus.NotStarted;
            Result = OperationActionResult.None;
            Details = new ActionDetails();
            IgnoredStatus = OperationActionIgnoredStatus.NotIgnored;
            Started = null;
        }

        /// <summary>
        /// Records that the action asked for a reboot; it stays in progress until the run after
        /// the reboot.
        /// </summary>
        public void PrepareReboot()
        {
            Result = OperationActionResult.Rebooted;
            RebootPending = true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(ExecutionMode), ExecutionMode);
            StoreValue(storage, nameof(CanIgnore), CanIgnore);
            StoreValue(storage, nameof(Status), Status);
            StoreValue(storage, nameof(Result), Result);
            StoreValue(storage, nameof(IgnoredStatus), IgnoredStatus);
            StoreValue(storage, nameof(RebootPending), RebootPending);
            StoreString(storage, nameof(Details), Details.Text);
            if (Details.Link != null)
                StoreString(storage, nameof(Details.Link), Details.Link);
            StoreValue(storage, nameof(Details.Type), Details.Type);
            if (Started.HasValue)
                StoreValue(storage, nameof(Started), Started.Value);
        }

        public override bool Restore(string name, string value)
        {
            switch (name)
            {
                case nameof(ExecutionMode): ExecutionMode = RestoreValue<OperationActionExecutionMode>(value); break;
                case nameof(CanIgnore): CanIgnore = RestoreValue<bool>(value); break;
                case nameof(Status): Status = RestoreValue<OperationActionStatus>(value); break;
                case nameof(Result): Result = RestoreValue<OperationActionResult>(value); break;
                case nameof(IgnoredStatus): IgnoredStatus = RestoreValue<OperationActionIgnoredStatus>(value); break;
                case nameof(RebootPending): RebootPending = RestoreValue<bool>(value); break;
                case nameof(Details): Details.Text = RestoreString(value); break;
                case nameof(Details.Link): Details.Link = RestoreString(value); break;
                case nameof(Details.Type): Details.Type = RestoreValue<ActionDetailsType>(value); break;
                case nameof(Started): Started = RestoreValue<DateTime>(value); break;
                default: return base.Restore(name, value);
            }
            return true;
        }
    }

    /// <summary>
    /// An operation that changes something; a group of them stops at the first that fails.
    /// </summary>
    public class InstallationAction : OperationAction
    {
        public override string Kind => InstallationKind;

        /// <summary>
        /// An action that must not simply be run again after it failed.
        /// </summary>
        public bool NoRetry { get; set; }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(NoRetry), NoRetry);
        }

        public override bool Restore(string name, string value)
        {
            if (name != nameof(NoRetry))
                return base.Restore(name, value);
            NoRetry = RestoreValue<bool>(value);
            return true;
        }
    }

    /// <summary>
    /// An operation that checks something; a group of them runs again whole until all succeed.
    /// </summary>
    public class ValidationAction : OperationAction
    {
        public override string Kind => ValidationKind;

        public ValidationAction()
        {
            ExecutionMode = OperationActionExecutionMode.Managed;
        }
    }
}
