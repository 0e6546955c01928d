namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// What an action's method reports. Names that mean the same share a value: the successes, the
    /// warnings, the skips (the action had nothing to do), the failures, and the reboot requests
    /// (Reboot makes the action group stop and the engine reboot; PrepareReboot then records
    /// Rebooted).
    /// </summary>
    public enum OperationActionResult
    {
        None = 0,

        Success = 1,
        Succeeded = Success,
        Successful = Success,
        Completed = Success,
        Complete = Success,
        Passed = Success,
        ResultSuccess = Success,
        ResultSuccessful = Success,
        OperationActionSuccessful = Success,
        Executed = Success,
        Finished = Success,
        ActionComplete = Success,
        SUCCESS = Success,
        Good = Success,
        Done = Success,
        OK = Success,
        Ok = Success,
        Valid = Success,
        Continue = Success,
        SuccessContinue = Success,

        Warning = 2,
        Warninged = Warning,
        Successful_WithWarnings = Warning,
        FAIL_CONTINUE = Warning,
        FaultContinue = Warning,

        Skipped = 3,
        Skip = Skipped,
        OperationActionSkipped = Skipped,
        SkippedDueToRequisites = Skipped,
        NotRequired = Skipped,
        NoAction = Skipped,
        Disabled = Skipped,
        Cancelled = Skipped,
        ResultOptional = Skipped,
        NotChecked = Skipped,
        NotActive = Skipped,
        Ignored = Skipped,

        NotSelected = 4,
        UNSELECTED = NotSelected,

        NotApplicable = 5,

        Failed = 6,
        Failure = Failed,
        Fail = Failed,
        FAILED = Failed,
        Error = Failed,
        Bad = Failed,
        ResultFailed = Failed,
        OperationActionFailed = Failed,
        OperationActionTimeout = Failed,
        SlipstreamFailure = Failed,
        PrerequisiteFailure = Failed,
        Invalid = Failed,
        Stop = Failed,
        Exited = Failed,
        FAIL_SKIP = Failed,

        Terminated = 7,

        Reboot = 8,
        Restart = Reboot,
        SuccessReboot = Reboot,

        Rebooted = 9,

        Pending = 10
    }

    public enum OperationActionStatus
    {
        NotStarted = 0,
        InProgress = 1,
        Running = InProgress,
        Completed = 2,
        Complete = Completed,
        Finished = Completed
    }

    public enum OperationActionIgnoredStatus
    {
        NotIgnored = 0,
        Ignored = 1
    }

    /// <summary>
    /// Immediate actions run when their step runs, deferred ones when a later step that triggers
    /// deferred execution runs; both are done once they succeed. Managed actions run again every
    /// time their group runs.
    /// </summary>
    public enum OperationActionExecutionMode
    {
        Immediate = 0,
        Deferred = 1,
        Managed = 2
    }

    /// <summary>
    /// What an action asks of the engine when it returns: to cancel the rest of the block, or to
    /// load another template (the choice the configuration's NewTemplate holds).
    /// </summary>
    public enum ActionResultRequest
    {
        None = 0,
        Cancel = 1,
        CancelInstallation = Cancel,
        Template = 2,
        Refine = Template
    }

    public enum ActionDetailsType
    {
        Standard = 0,
        General = Standard,
        ActionLink = 1,
        Style = 2
    }
}
