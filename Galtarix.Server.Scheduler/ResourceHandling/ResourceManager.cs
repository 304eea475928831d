/*
 * Keeps a pool of extraction process proxies sized toward TargetExtractionProcessCount and lends
 * them to partitions. Each proxy id sits in _available or _used under _resourceMutex.
 * FetchCPUResources moves ids to used, and ReleaseCPUResource moves them back or stops the proxy.
 * Start, every fetch and every release queue ControlPool on the thread pool, which adds proxies or
 * stops idle ones toward the target, then raises CPUResourceAvailable to subscribed partitions
 * while any proxy is idle. IsSpaceForNewConsumer caps partitions by the configured maximum and
 * usable CPUs, and UpdatePerformanceCounter sums per-proxy figures into shared counters.
 */
using Galtarix.Mailroom.Application;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.LoadBalancer;
using Galtarix.Server.Scheduler.Partitions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Galtarix.Server.Scheduler.ResourceHandling
{
    public class ResourceManager
    {
        private LoadBalancer.LoadBalancer _loadBalancer;
        /// <summary>
        /// Replaced in Start from configuration. A value of 0 or less leaves only the CPU cap in
        /// IsSpaceForNewConsumer.
        /// </summary>
        private int _maxPartitions = 1;
           
        private readonly Dictionary<int, ExtractionProcessProxy> _resourcePool = new Dictionary<int, ExtractionProcessProxy>();
        private readonly List<Partition> _partitions = new List<Partition>();

        private readonly Mutex _consumerMutex = new Mutex();
        /// <summary>
        /// Fetches and stops always take _available[0], and ids are appended at the end, so the id
        /// idle longest goes first.
        /// </summary>
        private readonly List<int> _available = new List<int>();
        private readonly List<int> _used = new List<int>();
        private readonly Mutex _resourceMutex = new Mutex();
        /// <summary>
        /// Set by Start and cleared by StopAll. While false, fetches return nothing, released
        /// proxies are stopped, and ControlPool does not resize.
        /// </summary>
        private bool _run;

        private readonly SchedulerLogger _logger;

        public ResourceManager()
        {
            _logger = SchedulerLogger.GetInstance();
            _logger.LogExtractionManager(LogLevel.LogLevelDev, "Create ResourceManager");

            TargetExtractionProcessCount = 1;
        }

        /// <summary>
        /// Must run before CanCreateCPUResourceConsumer is read, since that uses the load balancer
        /// set here. The first Provide grows the pool from 0 toward the target.
        /// </summary>
        public void Start(LoadBalancer.LoadBalancer loadBalancer)
        {
            _loadBalancer = loadBalancer;    
            _maxPartitions = Configuration.Instance.RegistryKeyMaxPartitions;
            _logger.LogScheduler(LogLevel.LogLevelInfo, string.Format("Start resource manager with MaxPartitions={0}", _maxPartitions));
            _run = true;
            Provide();
        }

        /// <summary>
        /// Stops only idle proxies; lent ones are stopped later in ReleaseCPUResource, which then
        /// sees _run false. The loop ends because StopAndRemoveResource takes the id out of
        /// _available.
        /// </summary>
        public void StopAll()
        {
            _resourceMutex.WaitOne();
            _run = false;
            while (_available.Count > 0)
            {
                var resource = _resourcePool[_available[0]];
                StopAndRemoveResource(resource);
            }
            _resourceMutex.ReleaseMutex();
        }
            
        public bool CanCreateCPUResourceConsumer
        {
            get
            {
                return IsSpaceForNewConsumer();
            }
        }

        /// <summary>
        /// Returns at most countNeeded proxies, or fewer or none when too few are idle or after
        /// StopAll. For example, 2 idle with 3 asked yields 2, and countNeeded 0 or less yields an
        /// empty array.
        /// </summary>
        public ExtractionProcessProxy[] FetchCPUResources(int countNeeded)
        {
            var resources = new List<ExtractionProcessProxy>();

            _resourceMutex.WaitOne();
            if (_run)
            {
                while (resources.Count < countNeeded && _available.Count > 0)
                {
                    var resource = _resourcePool[_available[0]];
                    _available.Remove(resource.Id);
                    _used.Add(resource.Id);
                    resources.Add(resource);
                }
            }
            _resourceMutex.ReleaseMutex();

            // Queues a pass that refills the pool after the lend. That pass takes _resourceMutex
            // itself on a pool thread.
            Provide();

            return resources.ToArray();
        }
        /// <summary>
        /// The id goes back to _available first, so StopAndRemoveResource can take it out of both
        /// the list and the pool. With bDispose false and the manager running, the proxy is simply
        /// idle again for the next fetch.
        /// </summary>
        public void ReleaseCPUResource(ExtractionProcessProxy cpuResource, bool bDispose)
        {
            _resourceMutex.WaitOne();
            _used.Remove(cpuResource.Id);
            _available.Add(cpuResource.Id);
            if (bDispose || !_run) 
            {
                StopAndRemoveResource(cpuResource);
            }
            _resourceMutex.ReleaseMutex();
            
            Provide();
        }

        /// <summary>
        /// The target is _maxPartitions, capped at UsableCpuResources and replaced by it when 0 or
        /// less. With 4 usable CPUs, a maximum of 0 gives 4, 8 gives 4, and 2 gives 2. Space
        /// remains while fewer partitions are registered than the target.
        /// </summary>
        private bool IsSpaceForNewConsumer()
        {
            _consumerMutex.WaitOne();
            var targetNow = _maxPartitions;
            if (targetNow <= 0 || targetNow > _loadBalancer.UsableCpuResources)
                targetNow = _loadBalancer.UsableCpuResources;
            var hasSpace = _partitions.Count < targetNow;
            _consumerMutex.ReleaseMutex();
            return hasSpace;
        }

        /// <summary>
        /// Returns without waiting for ControlPool. A failure to queue is only logged, and the pool
        /// is corrected at the next Provide.
        /// </summary>
        private void Provide()
        {
            try
            {
                ThreadPool.QueueUserWorkItem(ProvideMethod, this);
            }
            catch (Exception ex) 
            { 
                _logger.LogResourceManager(LogLevel.LogLevelError, ex.Message);
            }
        }

        private static void ProvideMethod(object state)
        {
            // Provide always passes this instance as state.
            var resourceManager = state as ResourceManager;
            resourceManager.ControlPool();
        }

        /// <summary>
        /// Each pass corrects the pool once; if the target was not met on entry, it sleeps 500 ms
        /// and queues another pass. Example: with target 4 and pool 1, the first pass adds 3 and
        /// queues a second, which finds difference 0 and stops.
        /// </summary>
        private void ControlPool()
        {
            try
            {
                _resourceMutex.WaitOne();

                int difference = 0;
                // The mutex is released in finally, so an exception here does not leave it held.
                try
                {
                    if (_run)
                    {
                        difference = TargetExtractionProcessCount - _resourcePool.Count;

                        if (difference != 0)
                        {
                            if (difference > 0)
                            {
                                _logger.LogResourceManager(LogLevel.LogLevelInfo, string.Format("Start {0} new extraction processes.", difference));
                                for (int i = 0; i < difference; i++)
                                {
                                    // AddAndStartResource puts the new proxy into the pool and at
                                    // the end of _available, once per missing proxy.
                                    AddAndStartResource(new ExtractionProcessProxy());
                                }
                            }
                            else if (difference < 0)
                            {
                                int count = -difference;
                                // Only idle proxies are stopped, never lent ones. Example: target
                                // 1 and pool 3 with 1 idle stops 1. The following passes see -1
                                // with none idle and repeat every 500 ms until a lent proxy comes
                                // back.
                                count = Math.Min(count, _available.Count);

                                _logger.LogResourceManager(LogLevel.LogLevelInfo, string.Format("Stop {0} extraction processes.", count.ToString(CultureInfo.InvariantCulture)));
                                for (int i = 0; i < count; i++)
                                {
                                    var resource = _resourcePool[_available[0]];
                                    StopAndRemoveResource(resource);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    _resourceMutex.ReleaseMutex();
                }

                // Partitions are told on every pass while any proxy is idle, even when the pool
                // size did not change.
                if (_available.Count > 0) 
                    NotifyCPUResourceAvailable();

                // The extraction manager is too slow, responsible for control process start and stop.
                // We move through this loop until the target is reached. So we should wait.
                if (_run && difference != 0)
                {
                    Thread.Sleep(500);
                    Provide();
                }
            }
            catch (Exception ex)
            {
                _logger.LogScheduler(LogLevel.LogLevelError, string.Format("Exception in ControlPool, {0}", ex.ToString()));
            }
        }

        private void AddAndStartResource(ExtractionProcessProxy resource)
        {
            // The indexer overwrites any pooled entry with the same Id.
            _resourcePool[resource.Id] = resource;
            _available.Add(resource.Id);
        }

        /// <summary>
        /// The Id leaves _available and the pool before the stop, so a failure in Stop, which is
        /// logged, cannot keep it there.
        /// </summary>
        private void StopAndRemoveResource(ExtractionProcessProxy resource)
        {
            try
            {
                _available.Remove(resource.Id);
                _resourcePool.Remove(resource.Id);
                resource.Stop(false);
                resource.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogScheduler(LogLevel.LogLevelError, string.Format("Exception in StopAndRemoveResource, {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Subscribing and counting under _consumerMutex keeps the partition count read by
        /// IsSpaceForNewConsumer in step with the event's subscribers.
        /// </summary>
        internal void OnPartitionAdded(Partition oNewPartition)
        {
            _consumerMutex.WaitOne();
            CPUResourceAvailable += oNewPartition.OnCpuResourceAvailable;
            _partitions.Add(oNewPartition);
            _consumerMutex.ReleaseMutex();
        }
        internal void OnPartitionRemoved(Partition oRemovedPartition)
        {
            _consumerMutex.WaitOne();
            CPUResourceAvailable -= oRemovedPartition.OnCpuResourceAvailable;
            _partitions.Remove(oRemovedPartition);
            _consumerMutex.ReleaseMutex();
        }

        /// <summary>
        /// Read by ControlPool on each pass. Setting it changes the pool only at the next Provide,
        /// which a fetch or release triggers.
        /// </summary>
        public int TargetExtractionProcessCount { get; set; }

        public event EventHandler CPUResourceAvailable;

        private void NotifyCPUResourceAvailable()
        {
            OnCPUResourceAvailable(EventArgs.Empty);
        }

        /// <summary>
        /// Calls each subscriber on its own. One that throws is unsubscribed and the rest are still
        /// called; the loop walks the array from GetInvocationList, so removing a handler does not
        /// disturb it.
        /// </summary>
        private void OnCPUResourceAvailable(EventArgs e)
        {
            if (CPUResourceAvailable != null)
            {
                foreach (EventHandler handler in CPUResourceAvailable.GetInvocationList())
                    try
                    {
                        handler(this, e);
                    }
                    catch (Exception)
                    {
                        CPUResourceAvailable -= handler;
                    }
            }
        }

        /// <summary>
        /// Gathers every proxy's figures through ResetTimerAndValues under _resourceMutex, then
        /// publishes them after the lock is released. An exception in either part is swallowed; if
        /// the loop throws, the totals gathered before it are still published.
        /// </summary>
        public void UpdatePerformanceCounter()
        {
            int numberOfPagesProcessed = 0;
            int numberOfDocumentsProcessedServer1 = 0;
            int numberOfDocumentsProcessedServer2 = 0;
            double utilizationOfExtractionProcess = 0;
            int ocrCountSum = 0;
            int activeExtractionProcesses = 0;

            _resourceMutex.WaitOne();
            try
            {
                foreach (var kvp in _resourcePool)
                {
                    int numberOfDocsProcessedServer1;
                    int numberOfDocsProcessedServer2;
                    int numberOfPagesProc;
                    double utilization;
                    int ocrCount;
                    bool active;
                    kvp.Value.ResetTimerAndValues(out numberOfDocsProcessedServer1,
                                                  out numberOfDocsProcessedServer2,
                                                  out numberOfPagesProc,
                                                  out utilization,
                                                  out ocrCount,
                                                  out active);
                    // A count of 0 stands for one CPU and is counted as 1, so the process still
                    // takes part in the weighted average.
                    if (ocrCount == 0)
                        ocrCount = 1;
                    numberOfDocumentsProcessedServer1 += numberOfDocsProcessedServer1;
                    numberOfDocumentsProcessedServer2 += numberOfDocsProcessedServer2;
                    numberOfPagesProcessed += numberOfPagesProc;
                    // Utilisation is weighted by the number of recognition processes. Example: 0.5
                    // with 1 and 1.0 with 3 gives (0.5*1+1.0*3)/4 = 0.875.
                    utilizationOfExtractionProcess += (utilization * ocrCount);
                    ocrCountSum += ocrCount;
                    if (active) activeExtractionProcesses++;
                }
                // An empty pool has a sum of 0 and keeps a utilisation of 0.
                if (ocrCountSum > 0)
                    utilizationOfExtractionProcess /= ocrCountSum;
            }
            catch
            {
            }
            // Released after the try, so the lock is given up even when the loop throws.
            _resourceMutex.ReleaseMutex();

            try
            {
                SchedulerHelperClass.NumberOfPagesProcessed.IncrementBy(numberOfPagesProcessed);
                // The document total is the sum of the two servers' counts.
                SchedulerHelperClass.NumberOfDocumentsProcessed.IncrementBy(numberOfDocumentsProcessedServer1 + numberOfDocumentsProcessedServer2);
                SchedulerHelperClass.NumberOfDocumentsProcessedServer1.IncrementBy(numberOfDocumentsProcessedServer1);
                SchedulerHelperClass.NumberOfDocumentsProcessedServer2.IncrementBy(numberOfDocumentsProcessedServer2);
                SchedulerHelperClass.FloatAvgNumberOfPages.InsertItem(numberOfPagesProcessed);
                SchedulerHelperClass.FloatAvgNumberOfDocuments.InsertItem(numberOfDocumentsProcessedServer1 + numberOfDocumentsProcessedServer2);
                SchedulerHelperClass.FloatAvgNumberOfDocumentsServer1.InsertItem(numberOfDocumentsProcessedServer1);
                SchedulerHelperClass.FloatAvgNumberOfDocumentsServer2.InsertItem(numberOfDocumentsProcessedServer2);
                double average = SchedulerHelperClass.FloatAvgNumberOfPages.GetFloatingAverageCounterPerHour();
                // Hourly floating averages are rounded to the nearest whole number for the integer
                // counter, so 12.6 becomes 13.
                SchedulerHelperClass.AvgNumberOfPagesProcessed.RawValue = Convert.ToInt32(Math.Round(average));
                average = SchedulerHelperClass.FloatAvgNumberOfDocuments.GetFloatingAverageCounterPerHour();
                SchedulerHelperClass.AvgNumberOfDocumentsProcessed.RawValue = Convert.ToInt32(Math.Round(average));
                average = SchedulerHelperClass.FloatAvgNumberOfDocumentsServer1.GetFloatingAverageCounterPerHour();
                SchedulerHelperClass.AvgNumberOfDocumentsProcessedServer1.RawValue = Convert.ToInt32(Math.Round(average));
                average = SchedulerHelperClass.FloatAvgNumberOfDocumentsServer2.GetFloatingAverageCounterPerHour();
                SchedulerHelperClass.AvgNumberOfDocumentsProcessedServer2.RawValue = Convert.ToInt32(Math.Round(average));
                // The cast truncates, so a weighted utilisation of 0.875 is shown as 87 percent.
                SchedulerHelperClass.UtilizationOfExtractionProcessInPercent.RawValue = (int)(utilizationOfExtractionProcess * 100);
                SchedulerHelperClass.NumberOfActiveExtractionProcesses.RawValue = activeExtractionProcesses;
            }
            catch
            {
            }
        }
    }
}
