/*
 * Re-plans how the scheduler's CPUs are spread over partitions. CalculateTargetConfiguration runs
 * one pass under a mutex. It caps usable CPUs by the memory limit, and AnalyzeSessionData splits
 * those CPUs by session share. AnalyzeHistoricData then turns each partition's document history
 * into per-extraction-process CPU shares, with a time-based hysteresis. SetTargetConfiguration
 * pushes the result to the partitions and the ResourceManager, after which the pass may adjust the
 * target batch processing count and tries to close partitions without sessions or CPU resources.
 * The CpuResourceConfiguration list from PartitionManager carries state between these steps and is
 * mutated and reordered along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using Galtarix.Mailroom.Application;
using Galtarix.Server.Scheduler.BatchProcessing;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.Partitions;
using Galtarix.Server.Scheduler.ResourceHandling;

namespace Galtarix.Server.Scheduler.LoadBalancer
{
	public class LoadBalancer
	{
		/// <summary>
		/// Holds the maximum amount of CPUs the scheduler may use.
		/// This value corresponds to the number of recognition process.
		/// </summary>
		private int _maxCpuResources = 1;

        private const string SERVER_SCHEDULER_SERVICE_PROCESS_NAME = "ServerSchedulerService";
        private const string EXTRACTION_PROCESS_NAME = "ExtractionProcess";
        private const string RECOGNITION_PROCESS_NAME = "RecognitionProcess";
        private const string MAILROOM_PROCESS_NAME = "MailroomProcess";

        /// <summary>
        /// Sums the working sets of every process on the machine whose name matches one of the four
        /// names above, regardless of which process started it. The total is compared against the
        /// configured memory limit in CalculateTargetConfiguration.
        /// </summary>
        private long MemoryInUse
        { 
            get
            { 
                long memoryInUse = 0;
                Process[] processList = Process.GetProcesses();

                foreach (Process p in processList)
                {
                    string name = p.ProcessName;
                    if (name == SERVER_SCHEDULER_SERVICE_PROCESS_NAME || name == EXTRACTION_PROCESS_NAME 
																	  || name == RECOGNITION_PROCESS_NAME || name == MAILROOM_PROCESS_NAME)
                    { 
                        memoryInUse += p.WorkingSet64;
                    }
                }
                return memoryInUse;
            }
        }

		/// <summary>
		/// Holds the currently usable CPUs. 
		/// Depending on the current memory usage this amount might be less than the maximum.
		/// </summary>
		private int _usableCpuResources = 1;
		/// <summary>
		/// Memory cap in megabytes from configuration; 0, which negative settings are also turned
		/// into, disables the memory-based CPU reduction.
		/// </summary>
		private int _maxMemoryUsageInMb;

		/// <summary>
		/// Idle minutes used both as the history window passed to PartitionManager and as the
		/// last-use threshold in AnalyzeBatchInfo.
		/// </summary>
		private const int TIME_BEFORE_TERMINATING_EPS = 1;
		/// <summary>
		/// Static, so it is shared by all instances; each constructor resets it, and a calculation
		/// pass does nothing while it is set.
		/// </summary>
		private static bool _stopLoadBalancer = false;

		private PartitionManager _partitionManager;
		private ResourceManager _resourceManager;
		private BatchProcessingManager _batchProcessingManager;
		/// <summary>
		/// Unnamed mutex, so it serialises calculation passes only within this process.
		/// </summary>
		private readonly Mutex _calculateMutex;
		private bool _initialized;
		private bool _autoStartBatchProcessingProcesses;
		/// <summary>
		/// Set from outside through HasPendingBatches; it decides whether
		/// AnalyzePartitionUtilization may grow the batch count or must reset it to 1.
		/// </summary>
		private bool _hasPendingBatches;

		private readonly SchedulerLogger _logger;

		public LoadBalancer()
		{
			_logger = SchedulerLogger.GetInstance();
			_stopLoadBalancer = false;
			_calculateMutex = new Mutex(false);
			_initialized = false;
		}

		/// <summary>
		/// Only the first call takes effect; later calls are ignored even with different managers.
		/// A core limit of 0 or less means all logical processors, and usable CPUs start at that
		/// maximum until a pass recalculates them.
		/// </summary>
		public void Initialize(PartitionManager partitionManager, ResourceManager resManager, BatchProcessingManager batchProcessingManager, bool autoStartBatchProcessingProcesses)
		{
			if (!_initialized)
			{
				_partitionManager = partitionManager;
				_resourceManager = resManager;
				_batchProcessingManager = batchProcessingManager;
				_autoStartBatchProcessingProcesses = autoStartBatchProcessingProcesses;

				_maxCpuResources = Configuration.Instance.RegistryKeyMaxUsedCores;
				if (_maxCpuResources <= 0)
				{
					_maxCpuResources = Environment.ProcessorCount;
				}
				_usableCpuResources = _maxCpuResources;

				_maxMemoryUsageInMb = Configuration.Instance.RegistryKeyMaxMemoryUsageInMb;
				if (_maxMemoryUsageInMb < 0)
				{
					_maxMemoryUsageInMb = 0;
				}
				_initialized = true;
			}
		}

		public int MaxCpuResources
		{
			get { return _maxCpuResources; }
			// A value of 0 or less means all logical processors, and a positive registry limit
			// caps the result: with 8 processors, registry limit 4 and value 0, the setter stores
			// 4.
			set
			{
				if (value <= 0 )
					value = Environment.ProcessorCount;

				int reg = Configuration.Instance.RegistryKeyMaxUsedCores;
				if (reg > 0 && value > reg )
					value = reg;

				_maxCpuResources = value;
			}
		}

		/// <summary>
		/// Overwritten at the start of every pass that runs, so a value set here lasts only until
		/// the next pass.
		/// </summary>
		public int UsableCpuResources
		{
			get { return _usableCpuResources; }
			set { _usableCpuResources = value; }
		}
		
		/// <summary>
		/// Write-only; the value is read only by AnalyzePartitionUtilization.
		/// </summary>
		public bool HasPendingBatches
		{
			set { _hasPendingBatches = value; }
		}

		/// <summary>
		/// Analyzes past histories and distibutes the maximum of CPUs over the existing partitions.
		/// </summary>
		public void CalculateTargetConfiguration()
		{
			//Extraction Process'es idle for TIME_BEFORE_TERMINATING_EPS minutes are considered for termination
			var minTimeBeforeTerminatingEP = new TimeSpan(0, TIME_BEFORE_TERMINATING_EPS, 0);

			// Serialises whole calculation passes. The mutex is released in finally, so an exception
			// does not leave it held.
			_calculateMutex.WaitOne();
			try
			{
				if (!_stopLoadBalancer)
				{
					bool havePendingSessions = false;
	                List<CpuResourceConfiguration> cpuResources = _partitionManager.GetPartitionResourceConfiguration(minTimeBeforeTerminatingEP);

					int currentBatchCount = _batchProcessingManager.GetCurrentBatchCount();
					int targetBatchCount = _batchProcessingManager.GetTargetBatchCount();
	                int currentSessionCount = cpuResources.Sum(t => t.SessionCount);

					// Fewer sessions than targeted batches means work is waiting;
					// AnalyzeSessionData then adds each partition's pending sessions into its
					// session count.
					if (currentSessionCount < targetBatchCount)
					{
						havePendingSessions = true;
					}

					// Each pass starts from the full maximum; the memory check below can only
					// lower it.
					_usableCpuResources = MaxCpuResources;

					if (_maxMemoryUsageInMb > 0)
					{
						long maxMemoryUsageInByte = _maxMemoryUsageInMb * 1024L * 1024L;
						long memoryInByte = MemoryInUse;
						// Scales CPUs by limit over usage, truncated and at least 1: 8 CPUs, a
						// 1000 MB limit and 2000 MB in use give 8 * 0.5 = 4.
						if (memoryInByte > maxMemoryUsageInByte)
						{
							double percentage = maxMemoryUsageInByte / (double)memoryInByte;
							_usableCpuResources = (int)(MaxCpuResources * percentage);
							_usableCpuResources = Math.Max(1, _usableCpuResources);
						}
					}

					_logger.LogLoadBalancer(LogLevel.Debug, "Start CalculateTargetConfiguration");
	                // Order matters: AnalyzeCpuResources fills TargetCpuCount,
	                // RecognitionProcessCounters, KeepTargetConfiguration and
	                // PartitionUtilization, which SetTargetConfiguration and
	                // AnalyzePartitionUtilization then read.
	                AnalyzeCpuResources(cpuResources, havePendingSessions);
	                SetTargetConfiguration(cpuResources);

					if (_autoStartBatchProcessingProcesses)
					{
						int newBppCount = AnalyzePartitionUtilization(cpuResources, currentBatchCount, targetBatchCount, currentSessionCount);

						if (newBppCount != targetBatchCount)
						{
							_logger.LogLoadBalancer(LogLevel.Fyi, string.Format("TargetBPPCount changed from {0} -> {1}", targetBatchCount.ToString(CultureInfo.InvariantCulture), newBppCount.ToString(CultureInfo.InvariantCulture)));
						}
						// The target is written every pass, even when unchanged; the log line
						// above only records changes.
						_batchProcessingManager.SetTargetBatchCount(newBppCount);
					}

					// Queries a fresh configuration instead of reusing cpuResources, whose session
					// counts AnalyzeSessionData may have raised by pending sessions.
					CloseIdlePartitions();
					int numberOfRecognitionProcesses = _partitionManager.GetPartitionsRecognitionCount();

					// Publishing the recognition process count is best effort; any exception from
					// the assignment is swallowed, so the pass still completes.
					try
					{
						SchedulerHelperClass.NumberOfRecognitionProcesses.RawValue = numberOfRecognitionProcesses;
					}
					catch
					{
						// ignored
					}
					_logger.LogLoadBalancer(LogLevel.Debug, "Stop CalculateTargetConfiguration");
				}
			}
			finally
			{
				_calculateMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Returns the new batch processing process count. Only partitions that received CPUs are
		/// checked: utilization below 0.8 marks idle, and above 10.0 with more than two sessions
		/// marks overload. Idle wins over overload. Idle adds one process only when the current
		/// count equals the target, batches are pending and fewer processes than usable CPUs run.
		/// Overload removes one, not below 1, when current equals target. Otherwise the current
		/// count, not the target, is returned.
		/// </summary>
		private int AnalyzePartitionUtilization(IEnumerable<CpuResourceConfiguration> vCpuResourceConfig, int currentBppCount, int targetBppCount, int currentSessionCount)
		{
			bool foundIdle = false;
			bool foundOverload = false;
			int newBppCount = currentBppCount;

			foreach (CpuResourceConfiguration vPartition in vCpuResourceConfig)
			{
				if (vPartition.TargetCpuCount > 0)
				{
					if (vPartition.PartitionUtilization < 0.8)
					{
						_logger.LogLoadBalancer(LogLevel.Debug, string.Format("Found idle situation: Partition {0}, PartitionUtilization {1}, TargetCPUCount {2}", vPartition.PartitionName, vPartition.PartitionUtilization.ToString(CultureInfo.InvariantCulture), vPartition.TargetCpuCount.ToString(CultureInfo.InvariantCulture)));
						foundIdle = true;
					}
					else if (vPartition.PartitionUtilization > 10.0 && vPartition.SessionCount > 2)
					{
						_logger.LogLoadBalancer(LogLevel.Debug, string.Format("Found overload situation: Partition {0}, PartitionUtilization {1}, TargetCPUCount {2}", vPartition.PartitionName, vPartition.PartitionUtilization.ToString(CultureInfo.InvariantCulture), vPartition.TargetCpuCount.ToString(CultureInfo.InvariantCulture)));
						foundOverload = true;
					}
				}
			}

			// Example: current 3, target 3, pending batches, 4 usable CPUs and one idle partition
			// give 4; with current 2 and target 3 the result stays 2.
			if (foundIdle)
			{
				if (currentBppCount == targetBppCount && _hasPendingBatches && currentBppCount < _usableCpuResources)
				{
					newBppCount = targetBppCount + 1;
				}
				_logger.LogLoadBalancer(LogLevel.Debug, string.Format("AnalyzePartitionUtilization: NewBPPCount={0} TargetBPPCount={1} CurrentBPPCount={2} CurrentSessionCount={3} HasPendingBatches={4}", newBppCount, targetBppCount, currentBppCount, currentSessionCount, _hasPendingBatches));
			}
			else if (foundOverload && (currentBppCount == targetBppCount))
			{
				newBppCount = targetBppCount - 1;
				newBppCount = Math.Max(1, newBppCount);
			}

			// With no pending batches and no sessions, the count falls back to a single process
			// whatever the branches above chose.
			if (!_hasPendingBatches && currentSessionCount == 0)
			{
				newBppCount = 1;
			}

			return newBppCount;
		}

		/// <summary>
		/// Uses TimeSpan.MinValue as the history window and attempts, through TryClosePartition, to
		/// close each partition that has no sessions and no CPU resources.
		/// </summary>
		private void CloseIdlePartitions()
		{
			//Closing of partitions should not depend on the time used
			List<CpuResourceConfiguration> cpuResources = _partitionManager.GetPartitionResourceConfiguration(TimeSpan.MinValue);

			foreach (CpuResourceConfiguration info in cpuResources)
			{
				if (info.SessionCount == 0 && !info.HasCpuResources)
				{
					_partitionManager.TryClosePartition(info.PartitionName);
				}
			}
		}

		/// <summary>
		/// Analyzes the current configuration.
		/// The new target configuration is written back to the given partition information.
		/// </summary>
		/// <param name="cpuResources">Current configuration from <see cref="PartitionManager.GetPartitionResourceConfiguration"/>.</param>
		/// <param name="havePendingSessions">true if there are sessions available for processing.</param>
		private void AnalyzeCpuResources(List<CpuResourceConfiguration> cpuResources, bool havePendingSessions)
		{
			// AnalyzeSessionData must run first because it sets TargetCpuCount, which
			// AnalyzeHistoricData branches on.
			bool systemIsIdle = AnalyzeSessionData(cpuResources, havePendingSessions, _usableCpuResources);
            AnalyzeHistoricData(cpuResources, systemIsIdle);
		}

		private void AnalyzeHistoricData(IEnumerable<CpuResourceConfiguration> partitionInfo, bool systemIsIdle)
		{
			foreach (CpuResourceConfiguration info in partitionInfo)
			{
				// All active history items of the partition are merged into one fresh
				// HistoricItem, so the estimate uses the whole active history rather than a single
				// item.
				Partition partition = _partitionManager.GetPartitionByName(info.PartitionName);
				List<HistoricItem> lHistItems = partition.GetActiveHistoryItems();
				var histItem = new HistoricItem();

				foreach (HistoricItem activeItem in lHistItems)
				{
					histItem.Append(activeItem);
				}

				AnalyzeBatchInfo(histItem, info, partition, systemIsIdle);
			}
		}

		/// <summary>
		/// Decides per partition whether to keep the existing configuration
		/// (KeepTargetConfiguration true, counters left null) or replace it with new counters,
		/// where an empty list means no extraction processes.
		/// </summary>
		private void AnalyzeBatchInfo(HistoricItem histItem, CpuResourceConfiguration info, Partition partition, bool systemIsIdle)
		{
			//We are conservative. If nothing is to be done, the existing configuration is not changed.
			info.RecognitionProcessCounters = null;

			if (info.TargetCpuCount == 0)
			{
				// The partition lost its CPUs. While the whole system is idle and the partition
				// still holds CPUs, it keeps running until unused for TIME_BEFORE_TERMINATING_EPS
				// minutes; otherwise it is emptied at once.
				if (info.CurrentCpuCount > 0 & systemIsIdle)
				{
					//if the session history is empty, simply let the partition run for a while
					TimeSpan diffToLastUsage = partition.GetLastUsed();
					// The whole idle time counts, not only its minute component.
					if (diffToLastUsage.TotalMinutes < TIME_BEFORE_TERMINATING_EPS)
					{
						info.KeepTargetConfiguration = true;
					}
					else
					{
						//no CPU power in a long time, close it!
						info.RecognitionProcessCounters = new List<int>();
						info.KeepTargetConfiguration = false;
					}
				}
				else
				{
					//the system is quite idle, close this CPU.
					info.RecognitionProcessCounters = new List<int>();
					info.KeepTargetConfiguration = false;
				}
			}
			else
			{
				double partitionUtilization;
				// Returns 0 for no CPUs, -1 for no document history, and otherwise a positive
				// count; it also reports the utilization that AnalyzePartitionUtilization checks
				// later.
				int targetEP = GetTargetExtractionProcessCount(histItem, partition, info.TargetCpuCount, out partitionUtilization);
				info.PartitionUtilization = partitionUtilization;
				_logger.LogLoadBalancer(LogLevel.Debug, string.Format("GetTargetExtractionProcessCount(DocCount={0}, CPUCount={1}, oPartition={2}) returned " + targetEP, histItem.DocumentCount, info.TargetCpuCount, partition.Id));
				
				if (targetEP == 0)
				{
					info.KeepTargetConfiguration = false;
					info.RecognitionProcessCounters = new List<int>();
					_logger.LogLoadBalancer(LogLevel.Warning, string.Format("AnalyzeBatchInfo: TargetCPUCount={0} Partition={1} TargetEPCount={2}", info.TargetCpuCount, partition.Id, targetEP));
				}
				else
				{
					if (targetEP < 0)
					{
						//indicates we have sessions for that configuration waiting so dont change configuration
						info.KeepTargetConfiguration = true;

						_logger.LogLoadBalancer(LogLevel.Debug, string.Format("Partition {0} with pending sessions, keep configuration",partition.Id));
					}
					else //figure out the RecognitionProcess configuration
					{
						if (targetEP > 0)
						{
							// A changed CPU count bypasses the hysteresis in GetFinalEpCount and
							// applies the new count directly.
							bool immediateSwitchRequired = (info.CurrentCpuCount != info.TargetCpuCount);
							int finalEpCount = GetFinalEpCount(targetEP, partition, immediateSwitchRequired);
						    _logger.LogLoadBalancer(LogLevel.Debug, string.Format("GetFinalEPCount(TargetEPCount={0}, oPartition={1}) returned {2}", targetEP, partition.Id, finalEpCount));

						    info.RecognitionProcessCounters = CalculateCpuListFromFinalExtractionProcessCount(finalEpCount, info.TargetCpuCount);
							info.KeepTargetConfiguration = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies hysteresis per partition through its PartitionConfigurationInfos list, which is
		/// mutated here and persists between passes. The new entry pairs the requested count with
		/// the partition's current target count; in the loop below, the newest entry adds nothing
		/// because no later entry follows it.
		/// </summary>
		private int GetFinalEpCount(int targetEpCount, Partition partition, bool immediateSwitchRequired)
		{
		    var newConfigInfo = new PartitionConfigurationInfo();
			List<PartitionConfigurationInfo> list = partition.PartitionConfigurationInfos;

			int currentEpCount = partition.TargetConfiguration.ExtractionProcessCount;

		    newConfigInfo.TargetEpCount = targetEpCount;
		    newConfigInfo.CurrentEpCount = currentEpCount;
		    newConfigInfo.Time = DateTime.Now;
			list.Add(newConfigInfo);

			double diffArea = 0;
		    PartitionConfigurationInfo old = list[0];

			// This accumulates how long the current count differed from the target, in
			// process-seconds, as a hysteresis measure. Each step weights the gap of the entry
			// that starts it by the time to the next entry.
			for (int i = 1; i < list.Count; i++)
			{
                PartitionConfigurationInfo current = list[i];
				double diffSeconds = (current.Time - old.Time).TotalSeconds;
				diffArea += (Math.Abs(old.CurrentEpCount - old.TargetEpCount) * diffSeconds);
				old = current;
			}

			// Example: entries (current 2, target 4) at 0 s and 2 s plus a new one at 4 s give 2*2
			// + 2*2 = 8 > 5, so 4 is returned; at 2 s the sum was only 4 and 2 was kept.
			int finalEpCount = immediateSwitchRequired ? targetEpCount : CalculateFinalEpCount(diffArea, currentEpCount, targetEpCount);

			// Reaching the target clears the history so the next divergence starts its area from
			// zero; when the current count is kept, the entries stay and keep accumulating.
			if (finalEpCount == targetEpCount)
            {
                list.Clear();
            }
			else if (finalEpCount == currentEpCount)
			{
                list[list.Count - 1].CurrentEpCount = finalEpCount;
            }
			else
            {
                if (list.Count > 1 && list[list.Count - 2].TargetEpCount != targetEpCount)
				{
					list.RemoveRange(0, list.Count - 1);
				}

			    foreach (PartitionConfigurationInfo itemInList in list)
			    {
			        itemInList.CurrentEpCount = currentEpCount;
			    }
			}
			return finalEpCount;
		}

		/// <summary>
		/// Returns the target at once when no process runs yet or the accumulated gap area exceeds
		/// 5 process-seconds, else keeps the current count.
		/// </summary>
		public static int CalculateFinalEpCount(double diffArea, int currentEpCount, int targetEpCount)
		{
			if (currentEpCount == 0)
				return targetEpCount;

			if (diffArea > 5.0)
				return targetEpCount;

			return currentEpCount;
		}

		/// <summary>
		/// Estimates how many extraction processes a partition with cpuCount CPUs should run, from
		/// page-group sizes in its merged history. Returns 0 for no CPUs and -1 for no history,
		/// which callers treat as keep the configuration. Returns 1 for a single CPU or a single
		/// multi-group document, and cpuCount for many small documents.
		/// </summary>
		public static int GetTargetExtractionProcessCount(HistoricItem histItem, Partition partition, int cpuCount, out double partitionUtilization)
		{
			int minDocumentStructure = int.MaxValue;
			int maxDocumentStructure = int.MinValue;
			int docCount = histItem.DocumentStructure.Count;
			int pageGroupsCount = 0;

			partitionUtilization = 0.0;

			if (cpuCount == 0)
			{
				return 0;
			}

			if (docCount == 0)
			{
				return -1;
			}

			for (int i = 0; i < docCount; i++)
			{
				int ds = histItem.DocumentStructure[i];
				minDocumentStructure = Math.Min(minDocumentStructure, ds);
				maxDocumentStructure = Math.Max(maxDocumentStructure, ds);
				pageGroupsCount += ds;
			}

			// The average keeps its fraction until the percentage scaling and the ceiling.
			double pageGroupsAverage = pageGroupsCount / (double)docCount;
			// The page-group average is scaled by the partition's ProcessedPageAverageInPercent
			// and rounded up; utilization is that value times the document count per CPU, e.g. 3
			// documents at a scaled average of 2 on 4 CPUs give 1.5.
			int averagePageGroups = Convert.ToInt32(Math.Ceiling(pageGroupsAverage * partition.ProcessedPageAverageInPercent));

			partitionUtilization = (averagePageGroups * docCount) / (double)cpuCount;

			if (cpuCount == 1)
			{
				return 1;
			}

			if (((docCount > (4 * cpuCount)) && (averagePageGroups <= 2)) || (averagePageGroups == 1))
			{
				return cpuCount;
			}
			else if ((docCount == 1) && (averagePageGroups > 1))
			{
				return 1;
			}

			// Grows the process count by one for four steps, then the divisor on the fifth, until
			// count times divisor covers the CPUs or both reach the document count and average.
			// Only the count is returned. Example: 8 CPUs, 3 documents, average 4: the count stops
			// at 3, the divisor climbs to 3, and 3*3 = 9 >= 8 ends the loop with 3.
			int targetEpCount = 0;
			int targetEpDiv = 1;
			int numberOfCpus = 0;
			int step = 1;
			while ((numberOfCpus < cpuCount) && (!((targetEpCount >= docCount) && (targetEpDiv >= averagePageGroups))))
			{
				if (step <= 4)
				{
					if (targetEpCount < docCount)
					{
						targetEpCount++;
					}
				}
				else
				{
					if (targetEpDiv < averagePageGroups)
					{
						targetEpDiv++;
					}
					step = 0;
				}
				numberOfCpus = targetEpCount * targetEpDiv;
				step++;
			}
			return targetEpCount;
		}

		/// <summary>
		/// Splits cpuCount as evenly as possible over finalEpCount entries, gives the remainder to
		/// the first ones, then turns every share of exactly 1 into 0. Example: 7 CPUs over 3 give
		/// 3,2,2; 4 CPUs over 3 give 2,1,1 and then 2,0,0. The list length becomes the extraction
		/// process count.
		/// </summary>
		public static List<int> CalculateCpuListFromFinalExtractionProcessCount(int finalEpCount, int cpuCount)
		{
			int div = 0;
			List<int> returnValue = new List<int>();

			if (finalEpCount > 0)
			{
				div = cpuCount / finalEpCount;
			}

			for (int i = 0; i < finalEpCount; i++)
			{
				returnValue.Add(div);
			}

			int rest = cpuCount - (finalEpCount * div);

			for (int i = 0; i < rest; i++)
			{
				returnValue[i]++;
			}

			for (int i = 0; i < finalEpCount; i++)
			{
				if (returnValue[i] == 1)
					returnValue[i] = 0;
			}

			return returnValue;
		}

		/// <summary>
		/// Splits usableCpuResources over partitions in proportion to session counts, writing
		/// TargetCpuCount and Remainder, and returns true when no sessions exist. Pending sessions
		/// are added into SessionCount itself, so the caller's objects change, and the list is
		/// re-sorted in place whenever CPUs are redistributed.
		/// </summary>
		public static bool AnalyzeSessionData(List<CpuResourceConfiguration> partitionInfo, bool havePendingSessions, int usableCpuResources)
		{
			int totalSessionCount = 0; bool systemIsIdle;

			foreach (CpuResourceConfiguration info in partitionInfo)
			{
				if (havePendingSessions)
				{ info.SessionCount += info.PendingSessionCount; }

				totalSessionCount += info.SessionCount;
			}

			systemIsIdle = (totalSessionCount <= 0);

			if (totalSessionCount > 0)
			{
				int allocatedCpuCount = 0;

				foreach (CpuResourceConfiguration info in partitionInfo)
				{
					double fraction = (double)info.SessionCount / totalSessionCount;
					double intermediate = (usableCpuResources * fraction);
					int cpusForPartition = (int)Math.Floor(intermediate);
					double temporaryRemainder = 0;
					// A partition with sessions but a share below one CPU still gets one, with no
					// remainder, so it cannot win a leftover CPU.
					if (cpusForPartition > 0)
					{
						temporaryRemainder = intermediate - cpusForPartition;
					}
					else
					{
						cpusForPartition = info.SessionCount > 0 ? 1 : 0;
					}
					allocatedCpuCount += cpusForPartition;
					info.TargetCpuCount = cpusForPartition;
					info.Remainder = temporaryRemainder;
				}

				// Leftover CPUs go one each to the partitions with the largest remainders: 4 CPUs
				// over sessions 1,1,1 give 1,1,1 and then one extra to the first entry after
				// sorting.
				if (usableCpuResources > allocatedCpuCount)
				{
					partitionInfo.Sort(SortByRemainder);
					int i = (usableCpuResources - allocatedCpuCount);
					do
					{
						partitionInfo[i - 1].TargetCpuCount++;
						i--;
					}while (i > 0);
				}
				else
				{
					// The minimum of one CPU per partition can overshoot. CPUs are then taken back
					// one at a time, sweeping from the largest allocation, and only from
					// partitions holding more than one; if all hold one, the overshoot stays.
					// Example: 4 CPUs over sessions 10,1,1 give 3,1,1, then 2,1,1.
					if (allocatedCpuCount > usableCpuResources)
					{
						int i = allocatedCpuCount - usableCpuResources;

						partitionInfo.Sort(SortByCpuCount);

						bool carriedOut;
						do
						{
							carriedOut = false;
							foreach (CpuResourceConfiguration item in partitionInfo)
							{
								if (item.TargetCpuCount > 1)
								{
									item.TargetCpuCount--;
									i--;
									carriedOut = true;
									if (i == 0)
										break;
								}
							}
						}while (i > 0 & carriedOut);
					}
				}
			}
			return systemIsIdle;
		}

		/// <summary>
		/// Totals extraction processes for the ResourceManager: replaced partitions count their new
		/// counters, while kept ones count their partition's existing target, because a kept
		/// entry's counters are null. Only non-kept entries become a partition's
		/// TargetConfiguration, and names the manager no longer resolves are skipped.
		/// </summary>
		private void SetTargetConfiguration(List<CpuResourceConfiguration> partitionInfo)
		{
			int targetExtractionProcessCount = 0;

			foreach (CpuResourceConfiguration info in partitionInfo.Where(info => !info.KeepTargetConfiguration))
			{
				targetExtractionProcessCount += info.ExtractionProcessCount;
			}

			foreach (CpuResourceConfiguration info in partitionInfo.Where(info => info.KeepTargetConfiguration))
			{
				Partition partition = _partitionManager.GetPartitionByName(info.PartitionName);
				if (partition != null)
				{
					targetExtractionProcessCount += partition.TargetConfiguration.ExtractionProcessCount;
				}
			}

			if (targetExtractionProcessCount != _resourceManager.TargetExtractionProcessCount)
			{
				_logger.LogLoadBalancer(LogLevel.Fyi, string.Format("TargetExtractionProcessCount changed {0} -> {1}", _resourceManager.TargetExtractionProcessCount.ToString(CultureInfo.InvariantCulture), targetExtractionProcessCount.ToString(CultureInfo.InvariantCulture)));
			}
			_resourceManager.TargetExtractionProcessCount = targetExtractionProcessCount;

			foreach (CpuResourceConfiguration info in partitionInfo)
			{
				if (!info.KeepTargetConfiguration)
				{
					Partition partition = _partitionManager.GetPartitionByName(info.PartitionName);
					if (partition != null)
					{
						partition.TargetConfiguration = info;
					}
				}
			}
		}

		/// <summary>
		/// Comparison for List.Sort that orders by descending remainder.
		/// </summary>
		private static int SortByRemainder(CpuResourceConfiguration x, CpuResourceConfiguration y)
		{
			if (x.Remainder.Equals(y.Remainder))
				return 0;
			if (x.Remainder > y.Remainder)
				return -1;
			return 1;
		}

		
		/// <summary>
		/// Comparison for List.Sort that orders by descending TargetCpuCount.
		/// </summary>
		private static int SortByCpuCount(CpuResourceConfiguration x, CpuResourceConfiguration y)
		{
			if (x.TargetCpuCount == y.TargetCpuCount)
				return 0;
			if (x.TargetCpuCount > y.TargetCpuCount)
				return -1;
			return 1;
		}
	}
}
