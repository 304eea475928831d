using System;
using System.Collections.Generic;
using System.Linq;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.LoadBalancer;
using Galtarix.Server.Scheduler.ResourceHandling;

namespace Galtarix.Server.Scheduler.Partitions
{
    /// <summary>
    /// The work of one project: its sessions, its task queue, the history of its batches and the
    /// extraction processes it holds. TargetConfiguration, set by the load balancer, says how many
    /// extraction processes it holds and how many recognition processes each of them runs.
    /// </summary>
    public class Partition
    {
        private static readonly TimeSpan HistoryLifeTime = TimeSpan.FromHours(1);

        private readonly object _lock = new object();
        private readonly BatchSessionManager _batchSessionManager;
        private readonly ResourceManager _resourceManager;
        private readonly List<int> _sessions = new List<int>();
        private readonly List<ExtractionProcessProxy> _proxies = new List<ExtractionProcessProxy>();
        private readonly List<HistoricItem> _history = new List<HistoricItem>();
        private readonly ProcessedInfoCollector _processedInfoCollector = new ProcessedInfoCollector();
        private CpuResourceConfiguration _targetConfiguration;
        private DateTime _lastUsed = DateTime.Now;
        private bool _closed;

        public Partition(int id, string name, BatchSessionManager batchSessionManager, ResourceManager resourceManager)
        {
            Id = id;
            Name = name;
            _batchSessionManager = batchSessionManager;
            _resourceManager = resourceManager;
            TaskQueue = new TaskQueue();
            PartitionConfigurationInfos = new List<PartitionConfigurationInfo>();
            // Until the load balancer has a history to go by, one extraction process on one CPU.
            _targetConfiguration = new CpuResourceConfiguration(new List<int> { 0 }) { TargetCpuCount = 1 };
        }

        public int Id { get; private set; }

        public string Name { get; private set; }

        public TaskQueue TaskQueue { get; private set; }

        public List<PartitionConfigurationInfo> PartitionConfigurationInfos { get; private set; }

        /// <summary>The share of pages processed (1.0 for all of them).</summary>
        public double ProcessedPageAverageInPercent
        {
            get { lock (_lock) return _processedInfoCollector.ProcessedPageAverage; }
        }

        public CpuResourceConfiguration TargetConfiguration
        {
            get { lock (_lock) return _targetConfiguration; }
            set
            {
                lock (_lock)
                {
                    _targetConfiguration = value;
                    UpdateRecognitionProcesses();
                }
                // Waiting processes look at the new configuration; surplus ones leave through
                // MustTerminate, missing ones are fetched.
                TaskQueue.WakeUpAll();
                OnCpuResourceAvailable(this, EventArgs.Empty);
            }
        }

        internal void AddSession(int sessionId)
        {
            lock (_lock)
            {
                _sessions.Add(sessionId);
                _lastUsed = DateTime.Now;
            }
        }

        internal void RemoveSession(int sessionId)
        {
            lock (_lock) _sessions.Remove(sessionId);
        }

        internal void AddTask(InternalSchedulerTask task)
        {
            TaskQueue.Add(task);
            lock (_lock) _lastUsed = DateTime.Now;
        }

        internal void AddHistoricItem(HistoricItem item)
        {
            lock (_lock) _history.Add(item);
        }

        public List<HistoricItem> GetActiveHistoryItems()
        {
            lock (_lock)
            {
                _history.RemoveAll(item => DateTime.Now - item.CreationTime > HistoryLifeTime);
                return new List<HistoricItem>(_history);
            }
        }

        /// <summary>How long ago the partition got a session, a task or a result.</summary>
        public TimeSpan GetLastUsed()
        {
            lock (_lock) return DateTime.Now - _lastUsed;
        }

        public void ProcessedInfoFeedback(ProcessedInfo processedInfo)
        {
            lock (_lock)
            {
                _processedInfoCollector.AddProcessedInfo(processedInfo);
                _lastUsed = DateTime.Now;
            }
        }

        /// <summary>
        /// Called by an extraction process proxy after each task: a surplus or failed process, or
        /// any process of a closed partition, goes back to the resource manager.
        /// </summary>
        public bool MustTerminate(ExtractionProcessProxy proxy, bool forceTermination)
        {
            bool terminate;
            lock (_lock)
            {
                terminate = forceTermination || _closed || _proxies.Count > _targetConfiguration.ExtractionProcessCount;
                if (terminate)
                {
                    _proxies.Remove(proxy);
                    UpdateRecognitionProcesses();
                }
            }
            if (terminate)
            {
                _resourceManager.ReleaseCPUResource(proxy, forceTermination);
            }
            return terminate;
        }

        /// <summary>Fetches the extraction processes that the target configuration lacks.</summary>
        public void OnCpuResourceAvailable(object sender, EventArgs e)
        {
            lock (_lock)
            {
                int needed = _closed ? 0 : _targetConfiguration.ExtractionProcessCount - _proxies.Count;
                if (needed <= 0)
                {
                    return;
                }
                ExtractionProcessProxy[] fetched = _resourceManager.FetchCPUResources(needed);
                _proxies.AddRange(fetched);
                UpdateRecognitionProcesses();
                foreach (ExtractionProcessProxy proxy in fetched)
                {
                    proxy.Partition = this;
                    proxy.Run(TaskQueue, _batchSessionManager);
                }
            }
        }

        /// <summary>
        /// The partition's state for the load balancer. Processes whose proxy failed go back to
        /// the resource manager to be replaced.
        /// </summary>
        internal CpuResourceConfiguration GetResourceConfiguration(TimeSpan minTimeBeforeTerminatingEP)
        {
            ExtractionProcessProxy[] failed;
            CpuResourceConfiguration info;
            lock (_lock)
            {
                failed = _proxies.Where(proxy => proxy.IsInErrorState).ToArray();
                _proxies.RemoveAll(failed.Contains);
                bool hasCpuResources = _proxies.Count > 0 || DateTime.Now - _lastUsed < minTimeBeforeTerminatingEP;
                info = new CpuResourceConfiguration(_sessions.Count, Name, hasCpuResources)
                {
                    CurrentCpuCount = _targetConfiguration.TargetCpuCount,
                    // Sessions of recent batches that have closed: more of them may come.
                    PendingSessionCount = _history.Select(item => item.SessionId).Distinct().Count(id => !_sessions.Contains(id))
                };
            }
            foreach (ExtractionProcessProxy proxy in failed)
            {
                _resourceManager.ReleaseCPUResource(proxy, true);
            }
            return info;
        }

        internal int RecognitionProcessCount
        {
            get { lock (_lock) return _proxies.Sum(proxy => proxy.MaximumRecognitionProcesses); }
        }

        internal PartitionInfo GetPartitionInfo()
        {
            lock (_lock)
            {
                return new PartitionInfo
                {
                    Id = Id,
                    Name = Name,
                    SessionCount = _sessions.Count,
                    QueuedTaskCount = TaskQueue.GetCurrentNumberOfDocuments(),
                    TargetCpuCount = _targetConfiguration.TargetCpuCount,
                    TargetExtractionProcessCount = _targetConfiguration.ExtractionProcessCount,
                    ExtractionProcessCount = _proxies.Count
                };
            }
        }

        /// <summary>Closes the partition when it has neither sessions nor processes.</summary>
        internal bool TryClose()
        {
            lock (_lock)
            {
                if (_sessions.Count > 0 || _proxies.Count > 0)
                {
                    return false;
                }
                _closed = true;
            }
            TaskQueue.Dispose();
            return true;
        }

        /// <summary>Closes the partition; its processes leave through MustTerminate.</summary>
        internal void Close()
        {
            lock (_lock) _closed = true;
            TaskQueue.WakeUpAll();
        }

        private void UpdateRecognitionProcesses()
        {
            List<int> counters = _targetConfiguration.RecognitionProcessCounters;
            for (int i = 0; i < _proxies.Count; i++)
            {
                _proxies[i].MaximumRecognitionProcesses = i < counters.Count ? counters[i] : 0;
            }
        }
    }
}
