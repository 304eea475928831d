/*
 * Holds the serializable contracts passed between client sessions, the scheduler and its
 * extraction and batch processes. SchedulerTask is the unit of work. Its copy constructor lets a
 * derived scheduler task be built from a plain contract and turned back into one. TaskMetrics
 * times a task from StartNew until Stop. InitSchedulerObject and ExtractionProcessInfo carry the
 * same activation codes and retry settings, the first from the client and the second to an
 * extraction process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Galtarix.Server.Scheduler.Interface
{
    /// <summary>
    /// A document task of a client session. The project and document files tell the extraction
    /// process what to load.
    /// </summary>
    [DataContract]
    public class SchedulerTask
    {
        public SchedulerTask()
        {
        }

        /// <summary>
        /// Copies references only, so the new task shares the Data array and the ProcessedInfo and
        /// Metrics objects with the source.
        /// </summary>
        public SchedulerTask(SchedulerTask task)
        {
            Data = task.Data;
            ProjectFile = task.ProjectFile;
            DocumentFile = task.DocumentFile;
            TaskState = task.TaskState;
            ErrorCode = task.ErrorCode;
            ErrorMessage = task.ErrorMessage;
            PageCount = task.PageCount;
            ServerInstance = task.ServerInstance;
            ProcessedInfo = task.ProcessedInfo;
            Metrics = task.Metrics;
        }

        [DataMember] public byte[] Data { get; set; }
        [DataMember] public string ProjectFile { get; set; }
        [DataMember] public string DocumentFile { get; set; }
        [DataMember] public eTask TaskState { get; set; }
        [DataMember] public eReturnCode ErrorCode { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public int PageCount { get; set; }
        [DataMember] public int ServerInstance { get; set; }
        [DataMember] public ProcessedInfo ProcessedInfo { get; set; }
        [DataMember] public TaskMetrics Metrics { get; set; }
    }

    /// <summary>How long the scheduler held a task, from ProcessTask to WaitForTaskCompletion.</summary>
    [DataContract]
    public class TaskMetrics
    {
        [DataMember] public DateTime Started { get; set; }
        [DataMember] public TimeSpan Duration { get; set; }
        [DataMember] public bool IsRunning { get; set; }

        /// <summary>
        /// Only the first Stop after StartNew sets Duration, and later calls change nothing because
        /// IsRunning is already false. Metrics created with new and never started keep a zero
        /// Duration.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                // Stopping 3.5 seconds after Started gives a Duration of 00:00:03.5, measured on
                // the local clock.
                Duration = DateTime.Now - Started;
                IsRunning = false;
            }
        }
    }

    public static class MetricsExtensions
    {
        /// <summary>
        /// A plain static factory with no this parameter; the metrics it returns are already
        /// running.
        /// </summary>
        public static TaskMetrics StartNew()
        {
            return new TaskMetrics { Started = DateTime.Now, IsRunning = true };
        }
    }

    /// <summary>Activation codes of a client.</summary>
    [DataContract]
    public class InitSchedulerObject
    {
        [DataMember] public string ImageCode { get; set; }
        [DataMember] public string XDocCode { get; set; }
        [DataMember] public string ProjectCode { get; set; }
        [DataMember] public string RecognizerCode { get; set; }
        [DataMember] public string LicenseInfo { get; set; }
        [DataMember] public bool SupportHighAvailability { get; set; }
        [DataMember] public int MaxRetrySeconds { get; set; }
        [DataMember] public int MilliSecondsBetweenTries { get; set; }

        /// <summary>
        /// True only when all four codes are null or empty. LicenseInfo and the retry settings play
        /// no part. An empty ImageCode with a set XDocCode gives false.
        /// </summary>
        public bool CodesEmpty
        {
            get
            {
                return string.IsNullOrEmpty(ImageCode) && string.IsNullOrEmpty(XDocCode) &&
                       string.IsNullOrEmpty(ProjectCode) && string.IsNullOrEmpty(RecognizerCode);
            }
        }
    }

    /// <summary>What an extraction process gets when it is initialized.</summary>
    [DataContract]
    public class ExtractionProcessInfo
    {
        [DataMember] public string ImageCode { get; set; }
        [DataMember] public string XDocCode { get; set; }
        [DataMember] public string ProjectCode { get; set; }
        [DataMember] public string RecognizerCode { get; set; }
        [DataMember] public string LicenseInfo { get; set; }
        [DataMember] public bool SupportHighAvailability { get; set; }
        [DataMember] public int HAMaxRetrySeconds { get; set; }
        [DataMember] public int HAMilliSecondsBetweenTries { get; set; }
        [DataMember] public int ProcessID { get; set; }
    }

    /// <summary>What a batch processing process gets when it is initialized.</summary>
    [DataContract]
    public class BatchProcessingInfo
    {
        [DataMember] public int SchedulerProcessID { get; set; }
        [DataMember] public BatchMode BatchMode { get; set; }
    }

    /// <summary>How many pages of a document were processed.</summary>
    [DataContract]
    public class ProcessedInfo
    {
        [DataMember] public int TotalPageCount { get; set; }
        /// <summary>
        /// The extraction service sets this and TotalPageCount both to the document's page count.
        /// </summary>
        [DataMember] public int ProcessedPageCount { get; set; }
    }

    /// <summary>The page count of each document of a batch.</summary>
    [DataContract]
    public class BatchStructureInfo
    {
        /// <summary>
        /// One entry per document of the batch. PartitionManager.SetBatchInfo stores this list as a
        /// historic item of the session's partition.
        /// </summary>
        [DataMember] public List<int> DocumentPageCounts { get; set; }
    }

    /// <summary>State of one partition of the scheduler.</summary>
    [DataContract]
    public class PartitionInfo
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public int SessionCount { get; set; }
        [DataMember] public int QueuedTaskCount { get; set; }
        [DataMember] public int TargetCpuCount { get; set; }
        [DataMember] public int TargetExtractionProcessCount { get; set; }
        [DataMember] public int ExtractionProcessCount { get; set; }
    }
}
