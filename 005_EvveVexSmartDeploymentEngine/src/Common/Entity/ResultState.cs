namespace EvveVex.SmartDeployment.Common.Entity
{
    /// <summary>
    /// How a remote action or prerequisite ended. Names that mean the same share a value: an
    /// action that did its work, or a check that passed, is a success (and so is a result that is
    /// only informational); a timeout is a failure of its own.
    /// </summary>
    public enum ResultState
    {
        Success = 0,
        Succeeded = Success,
        Successful = Success,
        SUCCESSFUL = Success,
        OK = Success,
        Passed = Success,
        Good = Success,
        Completed = Success,
        DidAction = Success,
        Informational = Success,

        Failed = 1,
        Failure = Failed,
        UNSUCCESSFUL = Failed,

        Timeout = 2
    }
}
