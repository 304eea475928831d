/*
 * Runs the scheduler service as one shared, concurrently called instance that fronts a
 * PartitionManager and a BatchProcessingManager. The constructor finds the executable paths from
 * the registry or from folders relative to the assembly and can start batch processing, but it
 * starts the partition manager only lazily, on the first CreateSession or ProcessTask. Each client
 * registers activation codes under its client id, and CreateSession links each new session to its
 * client. ProcessTask uses that link to look up the codes, and other components read codes through
 * the ActivationCodes property. Errors in service calls are logged and rethrown as FaultException
 * carrying the message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Galtarix.Mailroom.Application;
using Galtarix.OEM;
using Galtarix.Server.Scheduler.BatchProcessing;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.Partitions;
using Galtarix.Server.Scheduler.ResourceHandling;

namespace Galtarix.Server.Scheduler
{
    /// <summary>
    /// Singleton class for scheduler service
    /// </summary>
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single)]
    public class SchedulerImpl : IScheduler, IActivationCodesProvider
    {
        /// <summary>
        /// This is static and is set each time an instance is constructed.
        /// </summary>
        public static DateTime ServerStartTime { get; private set; }

        private readonly SchedulerLogger _logger;
        private readonly BatchProcessingManager _batchProcessingManager;
        private readonly PartitionManager _partitionManager;
        private readonly bool _autoStartBatchProcessingProcesses;
        /// <summary>
        /// Guards the one-time start of the partition manager in Initialize().
        /// </summary>
        private readonly Mutex _initializationMutex;
        /// <summary>
        /// Maps a client id to the activation object it registered. The entry is null if the client
        /// passed null.
        /// </summary>
        private readonly Dictionary<int, InitSchedulerObject> _clientActivationCodes = new Dictionary<int, InitSchedulerObject>();
        /// <summary>
        /// Maps a session id to the client that created it, so that ProcessTask can find that
        /// client's activation codes.
        /// </summary>
        private readonly Dictionary<int, int> _sessionClientMapping = new Dictionary<int, int>();
        /// <summary>
        /// One lock for both dictionaries and _rescueActivationCode, because the service allows
        /// concurrent calls.
        /// </summary>
        private readonly Mutex _activationObjectMutex = new Mutex();
        /// <summary>
        /// Holds the codes of the last client that was removed, so ActivationCodes still has a
        /// result after all clients have deinitialized.
        /// </summary>
        private InitSchedulerObject _rescueActivationCode;
        /// <summary>
        /// Read without the lock by CreateSession and ProcessTask. Initialize() checks it again
        /// under the mutex.
        /// </summary>
        private bool _schedulerInitialized;

        /// <summary>
        /// Constructor of Scheduler
        /// </summary>
        public SchedulerImpl()
        {
            // Instance and the provider registration are set before any step that can throw, so
            // they refer to this object even if construction later fails.
            Instance = this;
            //Register ActivationCodes Provider
            ExtractionProcessProxy.ActivationCodesProvider = this;
            _logger = SchedulerLogger.GetInstance();
            _logger.LogScheduler(LogLevel.Debug, "Scheduler Ctor");
            try
            {
                _logger.LogScheduler(LogLevel.Debug, "Scheduler InitPerformanceCounter Start");
                // A failure here is only logged. CreateSession and CloseSession therefore swallow
                // errors from the counters.
                SchedulerHelperClass.InitPerformanceCounter();
                _logger.LogScheduler(LogLevel.Debug, "Scheduler InitPerformanceCounter End");
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Creating Performance Counter failed: " + e.Message);
            }
            ServerStartTime = DateTime.Now;
            _logger.LogScheduler(LogLevel.Info,
                                 String.Format(
                
                                     "Start Scheduler (Components Version: {0})",
                                     OemInfo.ComponentGaltarixVersion));
            //determines if the PartitionManager should start
            // - BatchProcessingProcesses (Configuration/AutoStartBatchProcessing)
            _autoStartBatchProcessingProcesses = Configuration.Instance.RegistryKeyAutoStartBatchProcessing;
            _logger.LogScheduler(LogLevel.Trace,
                                 "AutoStartBatchProcessing = " + _autoStartBatchProcessingProcesses);
            // The default is 1 minute 30 seconds. A registry value such as "00:02:00" replaces it
            // with 2 minutes. A value that cannot be parsed is only traced and the default is
            // kept.
            var loadBalancerWakeUpTimeSpan = new TimeSpan(0, 1, 30);
            var wakeUpTimeSpanSetting = Configuration.Instance.RegistryKeyLoadBalancerWakeUpTimeSpan;
            if (!string.IsNullOrEmpty(wakeUpTimeSpanSetting))
            {
                TimeSpan registryKeyTimeSpan;
                if (!TimeSpan.TryParse(wakeUpTimeSpanSetting, out registryKeyTimeSpan))
                    _logger.LogScheduler(LogLevel.Trace, @"Registry key for LoadBalancerWakeUpTimeSpan can not be parsed!");
                else
                    loadBalancerWakeUpTimeSpan = registryKeyTimeSpan;
            }
            _logger.LogScheduler(LogLevel.Trace, "LoadBalancerWakeUpTimeSpan = " + loadBalancerWakeUpTimeSpan);
            _batchProcessingManager = new BatchProcessingManager();
            // The partition manager is built here but not started; Start is deferred to
            // Initialize().
            _partitionManager = new PartitionManager(_batchProcessingManager, _autoStartBatchProcessingProcesses, loadBalancerWakeUpTimeSpan);
            _schedulerInitialized = false;
            _initializationMutex = new Mutex();
            //enable inbuilt process event handling
            Process.GetCurrentProcess().EnableRaisingEvents = true;
            //set the extraction process path
            // - by registry (Configuration/ExtractionProcessFilePath)
            //else by assembly
            // - if Scheduler is in Codeline
            // - if Scheduler is in Installation
            //else exception

            var extractionProcessPath = Configuration.Instance.RegistryKeyExtractionProcessFilePath;
            // A registry path must point to an existing file, otherwise construction fails. It is
            // not checked against the assembly folder.
            if (extractionProcessPath != null)
            {
                _logger.LogScheduler(LogLevel.Trace,
                                     "Found ExtractionProcess.exe in registry. Path = " + extractionProcessPath);
                if (File.Exists(extractionProcessPath))
                {
                    ExtractionProcessProxy.ExtractionProcessPath = extractionProcessPath;
                }
                else
                {
                    //wrong path in registry for EP executable
                    _logger.LogScheduler(LogLevel.Error, "wrong ExtractionProcess Path in Registry");
                    throw new Exception("Could not find the Extraction Process Path in Registry");
                }
            }
            else
            {
                // If the assembly path is null, no extraction path is set here and construction
                // goes on.
                var path = SchedulerHelperClass.GetAssemblyPath();
                if (path != null)
                {
                    // This is a case-sensitive substring test on the whole path. For example,
                    // C:\x\Test\bin\Debug resolves to C:\x\Test\bin before the executable is
                    // looked up.
                    if (path.Contains("Test"))
                    {
                        //codeline test => ../../bin/
                        path = Path.Combine(path, @"..\..\bin");
                        path = Path.GetFullPath(path);
                    }
                    if (File.Exists(Path.Combine(path, "ExtractionProcess.exe")))
                    {
                        //the Extraction Process is in the assembly folder
                        ExtractionProcessProxy.ExtractionProcessPath = Path.Combine(path, "ExtractionProcess.exe");
                        _logger.LogScheduler(LogLevel.Trace,
                                             "Found ExtractionProcessExe with Assembly");
                    }
                    else
                    {
                        //input binaries are missing, cannot start anything
                        _logger.LogScheduler(LogLevel.Error, "Extraction Process not found");
                        throw new Exception("Could not find the Extraction Process Path in Registry");
                    }
                }
            }
            //start the BatchProcessingManager if AutoStartBatchProcessing is enabled
            if (_autoStartBatchProcessingProcesses)
            {
                //get the BatchProcessingProcess path
                // - by registry (Configuration/MailroomProcessFilePath)
                //else by assembly
                // - if Scheduler is in Codeline
                // - if Scheduler is in Installation
                //else exception
                var path = Configuration.Instance.RegistryKeyMailroomProcessFilePath;
                // The registry path for the batch process must exist; if it does not, construction
                // fails with no fallback to the assembly folder.
                if (path != null)
                {
                    //verify the path, if something is wrong throw exceptions
                    if (!File.Exists(path))
                    {
                        //wrong path in registry for BatchProcessingProcess executable
                        _logger.LogScheduler(LogLevel.Error,
                                             "wrong MailroomProcess Path in Registry");
                        throw new Exception("Could not find the Mailroom Process Path in Registry");
                    }
                    _logger.LogScheduler(LogLevel.Trace,
                                         "MailroomProcessExePath = " + path);
                }
                else
                {
                    path = SchedulerHelperClass.GetAssemblyPath();
                    if (path.Contains("Test"))
                    {
                        //codeline test => ../../bin/
                        path = Path.Combine(path, @"..\..\bin");
                        path = Path.GetFullPath(path);
                    }
                    //assembly lies in release folder
                    path = Path.Combine(path, @"..\..\Integration\Ascent7\Tourmalet\MailroomProcess\bin");
                    path = Path.GetFullPath(path);
                    path = Path.Combine(path, "MailroomProcess.exe");
                    if (File.Exists(path))
                    {
                        _logger.LogScheduler(LogLevel.Trace,
                                             "Found MailroomProcessExe with Assembly");
                    }
                    else
                    {
                        //not found at any spot
                        path = null;
                    }
                }
                if (path == null)
                {
                    //no BatchProcessingProcess path,
                    //therefore, PartitionManager will not start
                    //raise exception
                    _logger.LogScheduler(
                        LogLevel.Error,
                        "Cannot start BatchProcessingManager because path for BatchProcessingProcess is not initialized!");
                    throw
                        new Exception(
                            "Cannot start BatchProcessingManager because path for BatchProcessingProcess is not initialized!");
                }

                //start the BatchProcessingManager
                //set the path by backdoor variable
                BatchProcessingProxy.BatchProcessingProcessPath = path;
                // The batch processing manager is started only when auto-start is enabled and a
                // path was found. Otherwise it stays idle.
                _batchProcessingManager.Start();
            }
        }

        /// <summary>
        /// Double-checked start: callers test the flag without the lock, and this method tests it
        /// again under the mutex so that PartitionManager.Start runs only once. If Start throws,
        /// the flag stays false and the next call tries again. The error is returned as a
        /// FaultException, and the mutex is released in finally.
        /// </summary>
        private void Initialize()
        {
            try
            {
                _initializationMutex.WaitOne();
                if (!_schedulerInitialized)
                {
                    _partitionManager.Start();
                    _schedulerInitialized = true;
                }
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, e.Message);
                throw new FaultException(e.Message);
            }
            finally
            {
                _initializationMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Turn off service
        /// </summary>
        public void Close()
        {
            // Batch processing proxies are stopped first, then the partition manager. An error
            // from the first step skips the second.
            try
            {
                _logger.LogScheduler(LogLevel.Debug, "Close - Begin Stop all");
                Console.WriteLine("Finalize...");

                //stop BatchProcessingManager together with all
                //BatchProcessingProxies - also their processes
                _batchProcessingManager.StopAllBatchProcessingProxies();

                //trigger external StopAll for all PartitionManagers, their
                //WorkerPools and their Extraction Processes
                _partitionManager.StopAll();
                _logger.LogScheduler(LogLevel.Debug, "Close - End Stop all");
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Get the instance of the singleton
        /// </summary>
        public static SchedulerImpl Instance { get; private set; }

        /// <summary>
        /// Sets the activation codes.
        /// </summary>
        /// <param name="initSchedulerObject"></param>
        /// <param name="clientId"></param>
        public void Initialize(InitSchedulerObject initSchedulerObject, int clientId)
        {
            // A client id that is already registered keeps its first activation object; the new
            // one is ignored without error.
            try
            {
                AddActivationObject(clientId, initSchedulerObject);
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Initialize: " + e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// If this removes the last registered client, that client's codes become the rescue codes.
        /// </summary>
        public void Deinitialize(int clientId)
        {
            try
            {
                RemoveActivationObject(clientId);
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Deinitialize: " + e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Set BatchStructureInfo for the delivery of Stats and Forecast information
        /// </summary>
        /// <param name="batchStructureInfo">BatchStructureInfo</param>
        /// <param name="sessionId">Session ID</param>
        public void SetBatchInfo(BatchStructureInfo batchStructureInfo, int sessionId)
        {
            try
            {
                // A null BatchStructureInfo is ignored without error.
                if (batchStructureInfo != null)
                {
                    _partitionManager.SetBatchInfo(batchStructureInfo, sessionId);
                }
            }
            catch (Exception e)
            {
                throw new FaultException(e.Message);
            }
        }
        
        /// <summary>
        /// Returns the partition infos of the PartitionManager
        /// </summary>
        /// <returns></returns>
        public PartitionInfo[] GetPartitionInfos()
        {
            return _partitionManager.GetPartitionInfos();
        }

        /// <summary>
        /// Process task with given DocumentRequest
        /// </summary>
        /// <param name="schedulerTask"></param>
        /// <param name="sessionId"></param>
        public void ProcessTask(SchedulerTask schedulerTask, int sessionId)
        {
            try
            {
                // The first task can start the partition manager if no session has been created
                // yet.
                if (!_schedulerInitialized)
                {
                    Initialize();
                }
                var activationCodes = GetActivationCodes(sessionId);
                // This is true only when the session maps to a client whose codes are present and
                // marked empty. An unknown session, or a client with no entry, gives false. The
                // same flag is passed for both trailing arguments.
                var codesEmpty = activationCodes != null && activationCodes.CodesEmpty;
                // Metrics start just before the task is handed over, and WaitForTaskCompletion
                // stops them.
                schedulerTask.Metrics = MetricsExtensions.StartNew();
                _partitionManager.ProcessTask(schedulerTask, sessionId, codesEmpty, codesEmpty);
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Process Task: " + e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Wait for the PartitionManager to indicate a finished task,
        /// then return SchedulerTask for the client
        /// </summary>
        /// <param name="sessionId">ID of the session</param>
        /// <returns>SchedulerTask</returns>
        public SchedulerTask WaitForTaskCompletion(int sessionId)
        {
            SchedulerTask task;
            try
            {
                task = _partitionManager.WaitForTaskCompletion(sessionId);
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Process Task: " + e.Message);
                throw new FaultException(e.Message);
            }
            // The stop is done outside the try, so it runs only after a successful wait, and a
            // null task or a task without metrics is returned as is.
            if (task != null && task.Metrics != null)
            {
                task.Metrics.Stop();
            }
            return task;
        }

        /// <summary>
        /// Both getting and setting pass straight through to the partition manager.
        /// </summary>
        public int MaxUsedCores
        {
            get { return _partitionManager.MaxCpuCores; }
            set { _partitionManager.MaxCpuCores = value; }
        }

        /// <summary>
        /// Creates a new session
        /// </summary>
        /// <returns>Session ID</returns>
        public int CreateSession(string projectName, int processId, int clientId)
        {
            try
            {
                _logger.LogScheduler(LogLevel.Debug, "Begin CreateSession");
                //Service was not initialized yet and will now be initialized at first create session
                if (!_schedulerInitialized)
                {
                    // Creating a session is the usual point where the partition manager gets
                    // started.
                    Initialize();
                }
                //set performance counters
                try
                {
                    // Counter errors are swallowed so that missing performance counters cannot
                    // block session creation.
                    SchedulerHelperClass.NumberOfSessions.Increment();
                    SchedulerHelperClass.NumberOfBatchesProcessed.Increment();
                    SchedulerHelperClass.FloatAvgNumberOfBatches.Increment();
                }
                catch { }
                //create session
                var sessionId = _partitionManager.CreateSession(projectName, processId);
                _logger.LogScheduler(LogLevel.Debug, "End CreateSession: ID = " + sessionId);
                // The mapping is added only after the partition manager has returned an id; a
                // repeated session id keeps its first client.
                Map(sessionId, clientId);
                return sessionId;
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Create Session: " + e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Cancel the session, cancel a task in process, free associated DPPs
        /// </summary>
        /// <param name="sessionId">ID of the session</param>
        public void CancelSession(int sessionId)
        {
            try
            {
                _partitionManager.CancelSession(sessionId);
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Cancel Session: " + e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Close the session, free associated DPPs
        /// </summary>
        /// <param name="sessionId">ID of the session</param>
        public void CloseSession(int sessionId)
        {
            try
            {
                // The session counter is decremented before the close is tried, even if the close
                // later fails.
                SchedulerHelperClass.NumberOfSessions.Decrement();
            }
            catch { }
            try
            {
                _partitionManager.CloseSession(sessionId);
                // The mapping is removed only if the partition manager closed the session without
                // throwing.
                Unmap(sessionId);
            }
            catch (Exception e)
            {
                _logger.LogScheduler(LogLevel.Error, "Close Session: " + e.Message);
                throw new FaultException(e.Message);
            }
        }

        /// <summary>
        /// Sets the path to the ExtractionProcess executable
        /// If this path is set, the version found in the registry
        /// or in the assembly directory will not get into account
        /// </summary>
        /// <param name="epPath"></param>
        public void SetExtractionProcessPath(string epPath)
        {
            // This replaces the path chosen during construction; it does not check whether the
            // file exists.
            ExtractionProcessProxy.ExtractionProcessPath = epPath;
        }

        /// <summary>
        /// Sets the path to the BatchProcessingProcess executable
        /// If this path is set, the version found in the registry
        /// or in the assembly directory will not get into account
        /// </summary>
        /// <param name="bppPath"></param>
        public void SetBatchProcessingProcessPath(string bppPath)
        {
            // This replaces the static path that the constructor sets when auto-start is on; it
            // does not check whether the file exists.
            BatchProcessingProxy.BatchProcessingProcessPath = bppPath;
        }

        /// <summary>
        /// Chooses which codes to hand out. The first non-null client object found that has codes
        /// wins. If all non-null objects have empty codes, the last one enumerated is used. If
        /// there are none, the rescue codes are used, which may be null. For example, with client 1
        /// holding empty codes and client 2 holding real codes, client 2's object is returned.
        /// </summary>
        public InitSchedulerObject ActivationCodes
        {
            get
            {
                InitSchedulerObject candidateClientActivationCodes = null,
                    candidateEmptyActivationCodes = null;
                _activationObjectMutex.WaitOne();
                var existingClientIsos = _clientActivationCodes.Values.Where(iso => iso != null);
                foreach (var iso in existingClientIsos)
                {
                    if (!iso.CodesEmpty)
                    {
                        candidateClientActivationCodes = iso;
                        break;
                    }
                    candidateEmptyActivationCodes = iso;
                }
                _activationObjectMutex.ReleaseMutex();
                return candidateClientActivationCodes ?? candidateEmptyActivationCodes ?? _rescueActivationCode;
            }
        }

        /// <summary>
        /// Called only through Initialize(InitSchedulerObject, int); a null object is stored as is.
        /// </summary>
        private void AddActivationObject(int clientId, InitSchedulerObject activationObject)
        {
            _activationObjectMutex.WaitOne();
            if (!_clientActivationCodes.ContainsKey(clientId))
                _clientActivationCodes.Add(clientId, activationObject);
            _activationObjectMutex.ReleaseMutex();
        }

        private void RemoveActivationObject(int clientId)
        {
            // An unknown client id is ignored without error.
            _activationObjectMutex.WaitOne();
            if (_clientActivationCodes.ContainsKey(clientId))
            {
                // Only the object of the last remaining client is kept. Removing one of several
                // clients leaves _rescueActivationCode unchanged.
                if (_clientActivationCodes.Count == 1)
                {
                    _rescueActivationCode = _clientActivationCodes[clientId];
                }
                _clientActivationCodes.Remove(clientId);
            }
            _activationObjectMutex.ReleaseMutex();
        }

        /// <summary>
        /// Both the map and the unmap use the activation mutex, so lookups in GetActivationCodes
        /// see a consistent pair of dictionaries.
        /// </summary>
        private void Map(int sessionId, int clientId)
        {
            _activationObjectMutex.WaitOne();
            if (!_sessionClientMapping.ContainsKey(sessionId))
                _sessionClientMapping.Add(sessionId, clientId);
            _activationObjectMutex.ReleaseMutex();
        }

        private void Unmap(int sessionId)
        {
            _activationObjectMutex.WaitOne();
            if (_sessionClientMapping.ContainsKey(sessionId))
                _sessionClientMapping.Remove(sessionId);
            _activationObjectMutex.ReleaseMutex();
        }

        /// <summary>
        /// Looks up the session, then its client. This returns null if the session has no mapping,
        /// the client has deinitialized, or the client registered null.
        /// </summary>
        private InitSchedulerObject GetActivationCodes(int sessionId)
        {
            InitSchedulerObject iso = null;
            _activationObjectMutex.WaitOne();
            if (_sessionClientMapping.ContainsKey(sessionId))
            {
                var clientId = _sessionClientMapping[sessionId];
                if (_clientActivationCodes.ContainsKey(clientId))
                {
                    iso = _clientActivationCodes[clientId];
                }
            }
            _activationObjectMutex.ReleaseMutex();
            return iso;
        }
    }
}
