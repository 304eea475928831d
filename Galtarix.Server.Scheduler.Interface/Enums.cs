namespace Galtarix.Server.Scheduler.Interface
{
    /// <summary>State of a scheduler task.</summary>
    public enum eTask
    {
        Undefined = 0,
        eTaskProcess = 1,
        eTaskDone = 2,
        ReleasingTrigger = 3
    }

    /// <summary>Result of a scheduler task.</summary>
    public enum eReturnCode
    {
        eOK = 0,
        eTaskFailed = 1,
        eException = 2,
        Timeout = 3
    }

    /// <summary>Outcome of waiting for a batch of a batch processing process.</summary>
    public enum eBatchCompletionState
    {
        BatchCompleted = 0,
        NoBatches = 1,
        TimeOutElapsed = 2
    }

    /// <summary>How a batch processing process runs its batches.</summary>
    public enum BatchMode
    {
        Default = 0
    }
}
