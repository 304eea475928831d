using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Scheduler
{
    /// <summary>A client's task as the scheduler keeps it: with its task and session ids.</summary>
    public class InternalSchedulerTask : SchedulerTask
    {
        public InternalSchedulerTask(SchedulerTask task, int taskId, int sessionId, bool highPriority, bool emptyActivationCodes)
            : base(task)
        {
            TaskID = taskId;
            SessionID = sessionId;
            HighPriority = highPriority;
            EmptyActivationCodes = emptyActivationCodes;
        }

        public int TaskID { get; private set; }
        public int SessionID { get; private set; }
        public bool HighPriority { get; private set; }
        public bool EmptyActivationCodes { get; private set; }

        /// <summary>Takes the result fields of the task that the extraction process returned.</summary>
        public void CopyRequiredFromTask(SchedulerTask result)
        {
            TaskState = result.TaskState;
            ErrorCode = result.ErrorCode;
            ErrorMessage = result.ErrorMessage;
            PageCount = result.PageCount;
            ServerInstance = result.ServerInstance;
            ProcessedInfo = result.ProcessedInfo;
        }
    }
}
