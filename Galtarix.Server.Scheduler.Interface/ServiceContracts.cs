/*
 * Declares the WCF contracts that scheduler clients, the scheduler and its two kinds of worker
 * process use to talk to each other. Clients call IScheduler on the endpoint that the scheduler
 * host opens. The extraction process hosts IExtractionProcess on the named-pipe address passed on
 * its command line.
 */
using System;
using System.ServiceModel;

namespace Galtarix.Server.Scheduler.Interface
{
    /// <summary>
    /// The scheduler service that clients call to run document tasks of their sessions.
    /// </summary>
    [ServiceContract]
    public interface IScheduler
    {
        [OperationContract]
        void Initialize(InitSchedulerObject initSchedulerObject, int clientId);

        [OperationContract]
        void Deinitialize(int clientId);

        [OperationContract]
        void SetBatchInfo(BatchStructureInfo batchStructureInfo, int sessionId);

        [OperationContract]
        PartitionInfo[] GetPartitionInfos();

        /// <summary>
        /// Returns nothing; the finished task is fetched with WaitForTaskCompletion for the same
        /// session id.
        /// </summary>
        [OperationContract]
        void ProcessTask(SchedulerTask schedulerTask, int sessionId);

        [OperationContract]
        SchedulerTask WaitForTaskCompletion(int sessionId);

        /// <summary>
        /// The returned int is the session id that the other session-scoped operations take.
        /// </summary>
        [OperationContract]
        int CreateSession(string projectName, int processId, int clientId);

        [OperationContract]
        void CancelSession(int sessionId);

        [OperationContract]
        void CloseSession(int sessionId);

        [OperationContract]
        void SetExtractionProcessPath(string epPath);

        [OperationContract]
        void SetBatchProcessingProcessPath(string bppPath);

        [OperationContract]
        void Close();
    }

    /// <summary>
    /// The extraction process that an ExtractionProcessProxy starts and hands tasks to.
    /// </summary>
    [ServiceContract]
    public interface IExtractionProcess
    {
        [OperationContract]
        void InitializeProcess(ExtractionProcessInfo info);

        [OperationContract]
        void SetNumberOfOCRProcesses(int count);

        /// <summary>
        /// The returned task carries the results that InternalSchedulerTask.CopyRequiredFromTask
        /// copies back.
        /// </summary>
        [OperationContract]
        SchedulerTask ProcessTask(SchedulerTask task, bool emptyActivationCodes);

        [OperationContract]
        void QuitProcess();
    }

    /// <summary>
    /// The batch processing process that a BatchProcessingProxy starts to fetch and run batches.
    /// </summary>
    [ServiceContract]
    public interface IBatchProcessingProcess
    {
        [OperationContract]
        void InitializeProcess(BatchProcessingInfo info);

        /// <summary>
        /// Returns at once; the outcome is read with WaitForBatchCompletion.
        /// </summary>
        [OperationContract]
        void StartProcessNextBatch();

        /// <summary>
        /// Reports BatchCompleted, NoBatches or TimeOutElapsed once the timeout has run out.
        /// </summary>
        [OperationContract]
        eBatchCompletionState WaitForBatchCompletion(TimeSpan timeout);

        [OperationContract]
        void CancelActiveBatch();

        [OperationContract]
        void QuitProcess();
    }
}
