/*
 * Maps sessions to per-project partitions and drives the periodic load balancing. CreateSession
 * finds or creates the project's partition and registers the session with the shared batch session
 * manager. For a new partition it also fetches the first extraction processes. Tasks then go to
 * both the session manager and the partition's queue, and results are collected through the
 * session manager. A one-shot timer, rearmed after each run, lets the load balancer recompute
 * targets. One lock guards both dictionaries and the partition id counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Galtarix.Server.Scheduler.BatchProcessing;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.LoadBalancer;
using Galtarix.Server.Scheduler.ResourceHandling;

namespace Galtarix.Server.Scheduler.Partitions
{
    /// <summary>
    /// The scheduler's core: one partition per project, one session manager for all sessions, the
    /// resource manager's pool of extraction processes, and the load balancer, which runs every
    /// wake-up time span and shares the CPUs out over the partitions.
    /// </summary>
    public class PartitionManager
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by project name, so all sessions of one project share a single partition.
        /// </summary>
        private readonly Dictionary<string, Partition> _partitions = new Dictionary<string, Partition>();
        /// <summary>
        /// Lets later calls find the partition from the session id alone; CloseSession removes the
        /// entry.
        /// </summary>
        private readonly Dictionary<int, Partition> _sessionPartitions = new Dictionary<int, Partition>();
        private readonly BatchSessionManager _batchSessionManager = new BatchSessionManager();
        private readonly ResourceManager _resourceManager = new ResourceManager();
        private readonly LoadBalancer.LoadBalancer _loadBalancer = new LoadBalancer.LoadBalancer();
        private readonly TimeSpan _loadBalancerWakeUpTimeSpan;
        private readonly SchedulerLogger _logger = SchedulerLogger.GetInstance();
        private Timer _loadBalancerTimer;
        /// <summary>
        /// Incremented only under _lock, so ids are unique within this manager and are not reused
        /// after TryClosePartition.
        /// </summary>
        private int _nextPartitionId;

        public PartitionManager(BatchProcessingManager batchProcessingManager, bool autoStartBatchProcessingProcesses, TimeSpan loadBalancerWakeUpTimeSpan)
        {
            _loadBalancerWakeUpTimeSpan = loadBalancerWakeUpTimeSpan;
            _loadBalancer.Initialize(this, _resourceManager, batchProcessingManager, autoStartBatchProcessingProcesses);
        }

        public int MaxCpuCores
        {
            get { return _loadBalancer.MaxCpuResources; }
            set { _loadBalancer.MaxCpuResources = value; }
        }

        public void Start()
        {
            _resourceManager.Start(_loadBalancer);
            // The period is infinite, so the timer fires once. OnLoadBalancerWakeUp rearms it
            // after each run, so runs never overlap, even when one takes longer than the wake-up
            // span.
            _loadBalancerTimer = new Timer(OnLoadBalancerWakeUp, null, _loadBalancerWakeUpTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public void StopAll()
        {
            // Null when Start was never called.
            if (_loadBalancerTimer != null)
            {
                _loadBalancerTimer.Dispose();
            }
            _resourceManager.StopAll();
            lock (_lock)
            {
                foreach (Partition partition in _partitions.Values)
                {
                    // Each partition leaves the resource manager before it is closed. Close only
                    // marks it closed and wakes waiting processes, which then leave through
                    // MustTerminate.
                    _resourceManager.OnPartitionRemoved(partition);
                    partition.Close();
                }
                _partitions.Clear();
            }
        }

        private void OnLoadBalancerWakeUp(object state)
        {
            try
            {
                // True when any partition has a queued document: partitions with 0 and 3 queued
                // documents give true.
                _loadBalancer.HasPendingBatches = GetPartitions().Any(partition => partition.TaskQueue.GetCurrentNumberOfDocuments() > 0);
                _loadBalancer.CalculateTargetConfiguration();
                _resourceManager.UpdatePerformanceCounter();
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so one failing run does not end the cycle;
                // the timer is still rearmed below.
                _logger.LogScheduler(LogLevel.Error, "Load balancing failed: " + e.Message);
            }
            try
            {
                // After StopAll has disposed the timer, Change throws ObjectDisposedException;
                // ignoring it ends the cycle quietly.
                _loadBalancerTimer.Change(_loadBalancerWakeUpTimeSpan, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public int CreateSession(string projectName, int processId)
        {
            Partition partition;
            bool newPartition = false;
            int sessionId;
            lock (_lock)
            {
                // An existing project is always accepted, and only a new project needs room for
                // another partition. The check comes before the session is created, so a refusal
                // leaves no session behind.
                if (!_partitions.TryGetValue(projectName, out partition) && !_resourceManager.CanCreateCPUResourceConsumer)
                {
                    throw new Exception("No partition can be added for project " + projectName + ": the maximum number of partitions is reached.");
                }
                sessionId = _batchSessionManager.CreateSession(processId);
                // When the client process exits, the handler cancels and closes its session;
                // CloseSession removes the subscription.
                _batchSessionManager.GetSessionById(sessionId).BatchSessionProxyExited += OnSessionProcessExited;
                if (partition == null)
                {
                    partition = new Partition(_nextPartitionId++, projectName, _batchSessionManager, _resourceManager);
                    _partitions.Add(projectName, partition);
                    _resourceManager.OnPartitionAdded(partition);
                    newPartition = true;
                }
                partition.AddSession(sessionId);
                _sessionPartitions.Add(sessionId, partition);
            }
            if (newPartition)
            {
                // Runs after _lock is released, so other session calls are not blocked while
                // processes are fetched from the resource manager.
                partition.OnCpuResourceAvailable(this, EventArgs.Empty);
            }
            return sessionId;
        }

        private void OnSessionProcessExited(object sender, int sessionId)
        {
            _logger.LogSessionManager(LogLevel.Warning, "The client process of session " + sessionId.ToString(CultureInfo.InvariantCulture) + " exited.");
            try
            {
                // Queued tasks are cancelled before the session and its partition link are
                // removed. Any exception, for example KeyNotFoundException for a session already
                // closed, is only logged.
                CancelSession(sessionId);
                CloseSession(sessionId);
            }
            catch (Exception e)
            {
                _logger.LogSessionManager(LogLevel.Error, e.Message);
            }
        }

        public void ProcessTask(SchedulerTask schedulerTask, int sessionId, bool highPriority, bool emptyActivationCodes)
        {
            Partition partition = GetPartitionOfSession(sessionId);
            // Task ids come from the partition's queue, so they are numbered per partition.
            // Validation comes before the task is added to either the session manager or the
            // queue.
            var task = new InternalSchedulerTask(schedulerTask, partition.TaskQueue.GetNextTaskID(), sessionId, highPriority, emptyActivationCodes);
            TaskQueue.ValidateTask(task);
            _batchSessionManager.AddTask(task);
            partition.AddTask(task);
        }

        public SchedulerTask WaitForTaskCompletion(int sessionId)
        {
            InternalSchedulerTask task = _batchSessionManager.WaitForTaskCompleted(sessionId);
            // A null result passes straight through. Otherwise the copy constructor turns the
            // internal task back into a plain SchedulerTask, so only contract fields are returned.
            return task == null ? null : new SchedulerTask(task);
        }

        public void CancelSession(int sessionId)
        {
            Partition partition = GetPartitionOfSession(sessionId);
            // The partition's queue cancels the session's queued tasks, and its result is passed
            // on to the session manager.
            _batchSessionManager.CancelSession(sessionId, partition.TaskQueue.CancelSession(sessionId));
        }

        public void CloseSession(int sessionId)
        {
            // The whole teardown runs under _lock, so other lookups never see a session half
            // removed. GetPartitionOfSession takes the same lock again, which Monitor allows.
            lock (_lock)
            {
                Partition partition = GetPartitionOfSession(sessionId);
                // Tasks still queued belong to nobody once the session is gone.
                partition.TaskQueue.CancelSession(sessionId);
                _batchSessionManager.GetSessionById(sessionId).BatchSessionProxyExited -= OnSessionProcessExited;
                _batchSessionManager.CloseSession(sessionId);
                partition.RemoveSession(sessionId);
                _sessionPartitions.Remove(sessionId);
            }
        }

        public void SetBatchInfo(BatchStructureInfo batchStructureInfo, int sessionId)
        {
            // An unknown session throws KeyNotFoundException through GetPartitionOfSession, before
            // any history is added.
            GetPartitionOfSession(sessionId).AddHistoricItem(new HistoricItem(batchStructureInfo.DocumentPageCounts, sessionId));
        }

        public PartitionInfo[] GetPartitionInfos()
        {
            return GetPartitions().Select(partition => partition.GetPartitionInfo()).ToArray();
        }

        public List<CpuResourceConfiguration> GetPartitionResourceConfiguration(TimeSpan minTimeBeforeTerminatingEP)
        {
            // While building its configuration, each partition also hands its failed processes
            // back to the resource manager.
            return GetPartitions().Select(partition => partition.GetResourceConfiguration(minTimeBeforeTerminatingEP)).ToList();
        }

        public int GetPartitionsRecognitionCount()
        {
            return GetPartitions().Sum(partition => partition.RecognitionProcessCount);
        }

        public Partition GetPartitionByName(string name)
        {
            lock (_lock)
            {
                Partition partition;
                return _partitions.TryGetValue(name, out partition) ? partition : null;
            }
        }

        public void TryClosePartition(string name)
        {
            lock (_lock)
            {
                Partition partition;
                // The partition is removed only when TryClose succeeds, that is, when it has no
                // sessions and no processes; otherwise nothing changes.
                if (_partitions.TryGetValue(name, out partition) && partition.TryClose())
                {
                    _partitions.Remove(name);
                    _resourceManager.OnPartitionRemoved(partition);
                    _logger.LogScheduler(LogLevel.Info, "Closed partition " + name);
                }
            }
        }

        private Partition[] GetPartitions()
        {
            // Returns a snapshot, so callers can iterate without holding _lock while partitions
            // are added or removed.
            lock (_lock) return _partitions.Values.ToArray();
        }

        private Partition GetPartitionOfSession(int sessionId)
        {
            lock (_lock)
            {
                Partition partition;
                // An unknown or already closed session id throws KeyNotFoundException, which the
                // public session calls pass on to their caller.
                if (!_sessionPartitions.TryGetValue(sessionId, out partition))
                {
                    throw new KeyNotFoundException("Unknown session ID " + sessionId.ToString(CultureInfo.InvariantCulture));
                }
                return partition;
            }
        }
    }
}
