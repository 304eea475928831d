/*
 * Runs one external extraction process and feeds it scheduler tasks over a named-pipe WCF channel.
 * Run starts a worker thread whose task loop launches the child if needed, waits on a machine-wide
 * named event until the child signals readiness, opens the channel, and initializes the child with
 * activation codes and the OCR process count. The loop then takes tasks from the TaskQueue, sends
 * a copy of each to the child, writes the result back and hands the task to the
 * BatchSessionManager. Failed calls, and reaching a configured count of unfinished tasks, trigger
 * Restart, which is Stop followed by Start. Document and page counters and busy time are shared
 * with ResetTimerAndValues under one mutex, and the Partition decides after each round whether the
 * loop ends.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Galtarix.Mailroom.Application;
using Galtarix.OEM;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.Partitions;

namespace Galtarix.Server.Scheduler.ResourceHandling
{
    /// <summary>
    /// Proxy object for an extraction process.
    /// </summary>
    public class ExtractionProcessProxy : IDisposable
    {
        /// <summary>
        /// The {0} slot receives the full GUID in its default hyphenated form, so each start gets a
        /// fresh pipe address.
        /// </summary>
        private const string PIPE_NAME_TEMPLATE = @"net.pipe://localhost/Scheduler-{0}";
        /// <summary>
        /// The Global\ prefix puts the event in the machine-wide namespace; the {0} slot receives
        /// the same GUID in "N" form, 32 hex digits without hyphens.
        /// </summary>
        private const string EVENT_NAME_TEMPLATE = @"Global\Scheduler-Extraction-Process-{0}";

        #region Members

        readonly SchedulerLogger _logger;
        /// <summary>
        /// Limits read once in the constructor: _restartCounterLimit is the count of unfinished
        /// tasks after which TaskLoop restarts the child, _extractionTimeout is the channel send
        /// timeout in minutes, and _retryOnErrorCounterLimit is how many restarts DoTask tries for
        /// one task; zero or less turns that restarting or retrying off.
        /// </summary>
        readonly int _restartCounterLimit;
        readonly int _extractionTimeout;
        readonly int _retryOnErrorCounterLimit;
        /// <summary>
        /// Unique per proxy via GetUniqueId and written into every log line.
        /// </summary>
        readonly int _id;

        /// <summary>
        /// Null before the first Start, after a failed Start and after Stop; TaskLoop calls Start
        /// only when it is null.
        /// </summary>
        Process _process;
        IExtractionProcess _extractionProcess;
        Thread _proxyThread;
        TaskQueue _taskQueue;
        BatchSessionManager _batchSessionManager;
        ChannelFactory<IExtractionProcess> _factory;
        /// <summary>
        /// Counts unfinished tasks taken since the last restart and is reset to zero when it
        /// reaches _restartCounterLimit.
        /// </summary>
        int _restartCounter;
        Partition _partition;
        int _numberOfOcrProcesses;
        /// <summary>
        /// Set when MaximumRecognitionProcesses changes and cleared once DoTask has sent the new
        /// count to the child.
        /// </summary>
        bool _numberOfOcrProcessesChanged;
        /// <summary>
        /// Counters for the current measurement window, read and zeroed by ResetTimerAndValues; the
        /// two instance counters count finished documents whose ServerInstance is 0 or 1.
        /// </summary>
        int _pageCounter;
        int _docCounterInst1;
        int _docCounterInst2;
        /// <summary>
        /// _startTime opens the window, _currentTaskStartTime is the later of the current task's
        /// start and the last reset, and _runTime is busy time accumulated in the window.
        /// </summary>
        DateTime _startTime;
        DateTime _currentTaskStartTime;
        TimeSpan _runTime;
        /// <summary>
        /// Guards the counters, timestamps and state changes shared between the task-loop thread
        /// and the thread that calls ResetTimerAndValues.
        /// </summary>
        readonly Mutex _performanceTimerMutex;
        /// <summary>
        /// Stays ProcessInitialization until TaskLoop first waits for a task.
        /// </summary>
        private ExtractionProcessState _internalState = ExtractionProcessState.ProcessInitialization;

        /// <summary>
        /// Returns the path to the extraction process.
        /// </summary>
        static public string ExtractionProcessPath;

        /// <summary>
        /// Returns the provider of the activation codes.
        /// </summary>
        static public IActivationCodesProvider ActivationCodesProvider;

        #endregion

        #region .ctor

        /// <summary>
        /// Standard constructor.
        /// </summary>
        public ExtractionProcessProxy()
        {
            _logger = SchedulerLogger.GetInstance();

            // Ids start at 1 and grow across all instances.
            _id = GetUniqueId();
            _performanceTimerMutex = new Mutex();
            // Read as minutes when the binding's SendTimeout is built in Start.
            _extractionTimeout = Configuration.Instance.RegistryKeyExtractionProcessTimeout;
            _restartCounterLimit = Configuration.Instance.RegistryKeyExtractionProcessRestartCounter;
            _retryOnErrorCounterLimit = Configuration.Instance.RegistryKeyExtractionProcessRetryOnError;

            _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, "Create ExtractionProcessProxy");
        }

        #endregion

        #region Properties
        /// <summary>
        /// Returns the number of the process (lfd)
        /// </summary>
        public int Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Reset the internal timer
        /// </summary>
        /// <param name="docCountInst1"></param>
        /// <param name="docCountInst2"></param>
        /// <param name="pageCount"></param>
        /// <param name="utilisation"></param>
        /// <param name="ocrCount"></param>
        /// <param name="isActive"></param>
        public void ResetTimerAndValues(out int docCountInst1, out int docCountInst2, out int pageCount, out double utilisation, out int ocrCount, out bool isActive)
        {
            // The mutex is held for the whole snapshot so the task loop cannot add counters or
            // busy time between reading and zeroing.
            _performanceTimerMutex.WaitOne();

            utilisation = 0;
            isActive = false;

            docCountInst1 = _docCounterInst1;
            docCountInst2 = _docCounterInst2;
            pageCount = _pageCounter;

            _docCounterInst1 = 0;
            _docCounterInst2 = 0;
            _pageCounter = 0;

            DateTime now = DateTime.Now;
            // If a task is running, the time since it started, or since the last reset, is added
            // now so it counts toward the window being closed.
            if (_internalState == ExtractionProcessState.ProcessingTask)
            {
                _runTime = _runTime + (now - _currentTaskStartTime);
                isActive = true;
            }

            // Utilisation is busy time over window length: a 10 s window with 4 s spent in tasks
            // gives 0.4; a zero or negative window leaves it at 0.
            TimeSpan diff = now - _startTime;
            if (diff.TotalMilliseconds > 0)
            {
                utilisation = (_runTime.TotalMilliseconds) / (diff.TotalMilliseconds);
            }

            ocrCount = _numberOfOcrProcesses;

            _startTime = now;
            _runTime = new TimeSpan();
            // With the task start moved to the reset time, the task loop adds only the part of the
            // running task that falls after this reset when it finishes.
            _currentTaskStartTime = now; //necessary if task is active at the moment

            _performanceTimerMutex.ReleaseMutex();
        }

        /// <summary>
        /// Gets and sets the number of AKO recognition processes.
        /// </summary>
        public int MaximumRecognitionProcesses
        {
            get
            {
                return _numberOfOcrProcesses;
            }
            set
            {
                // Only a real change sets the flag, so assigning the current count causes no call
                // to the child.
                if (_numberOfOcrProcesses != value)
                {
                    _numberOfOcrProcesses = value;
                    _numberOfOcrProcessesChanged = true;
                }
            }
        }

        /// <summary>
        /// Sets the partition resources.
        /// </summary>
        public Partition Partition
        {
            set { _partition = value; }
        }

        /// <summary>
        /// Cleared when the worker thread starts TaskLoop and set when an exception escapes it,
        /// after which that thread has ended.
        /// </summary>
        public bool IsInErrorState { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Start the extraction process using a new thread.
        /// </summary>
        void Start()
        {
            try
            {
                // One GUID names both the pipe and the event, so the two names given to the child
                // belong to the same start.
                Guid guid = Guid.NewGuid();
                string pipeName = String.Format(CultureInfo.InvariantCulture, PIPE_NAME_TEMPLATE, guid);
                string eventName = String.Format(CultureInfo.InvariantCulture, EVENT_NAME_TEMPLATE, guid.ToString("N"));

                _logger.LogExtractionProxy(LogLevel.LogLevelImportant, _id, string.Format("Starting process {0} ...", pipeName));

                // The event is created before the child is launched so it already exists when the
                // child signals it; it is disposed as soon as the wait ends.
                using (EventWaitHandle extractionProcessEventHandle = CreateExtractionProcessEventHandle(eventName))
                {
                    _process = CreateProcess(ExtractionProcessPath, pipeName, eventName);

                    // Waits up to 300 seconds for the child to signal that its service is ready.
                    if (!extractionProcessEventHandle.WaitOne(TimeSpan.FromSeconds(300)))
                    {
                        string message = String.Format(CultureInfo.InvariantCulture, "Failed to start service hosting process ({0}). The process exited on start (or crashed).", _process.Id);

                        try
                        {
                            // WaitForExit(0) tests without waiting: an exited child, or a failure
                            // to query it, gives the "exited on start" message, while a child
                            // still running gives the "waiting time exceeded" message.
                            if (_process.WaitForExit(0))
                            {
                                throw new ApplicationException(message);
                            }
                        }
                        catch
                        {
                            throw new ApplicationException(message);
                        }

                        throw new ApplicationException(String.Format(CultureInfo.InvariantCulture, "Failed to start service hosting process ({0}). Initialization waiting time is exceeded.", _process.Id));
                    }
                }

                _logger.LogExtractionProxy(LogLevel.LogLevelImportant, _id, string.Format("Start new Process with PID: {0}, Pipename: {1}, ExtractionProcessPath: {2}", _process.Id, pipeName, ExtractionProcessPath));

                // E.g. a configured value of 10 lets each call to the child run up to 10 minutes
                // before it times out.
                var binding = new NetNamedPipeBinding { SendTimeout = new TimeSpan(0, _extractionTimeout, 0) };
                _factory = new ChannelFactory<IExtractionProcess>(binding, new EndpointAddress(pipeName));
                _extractionProcess = _factory.CreateChannel();

                // Must follow channel creation and come before any task, since the child gets its
                // activation codes and OCR count here.
                InitExtractionProcess();

            }
            catch (Exception e)
            {
                _logger.LogExtractionProxy(LogLevel.LogLevelError, _id, e.Message);

                // The child is killed and _process cleared, so the next Start launches a fresh
                // process; the exception goes on to TaskLoop, Restart or DoTask.
                if (_process != null)
                {
                    try
                    {
                        _process.Kill();
                    }
                    catch (System.Exception)
                    {
                    }
                    _process = null;
                }

                //Retrow exception to restart procedure
                throw;
            }
            finally
            {
                // The process counter is incremented whether Start succeeded or not, and Stop
                // decrements it; counter errors are ignored.
                try
                {
                    SchedulerHelperClass.NumberOfExtractionProcesses.Increment();
                }
                catch
                {
                }
            }
        }

        private static EventWaitHandle CreateExtractionProcessEventHandle(string eventName)
        {
            // Grants the World SID wait and set rights, so a process under any account can open
            // and signal the event.
            var rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(rule);
            // Manual reset and initially unsignaled; if an event with that name already exists it
            // is opened instead, and the created flag is discarded.
            return new EventWaitHandle(false, EventResetMode.ManualReset, eventName, out bool _, security);
        }

        static Process CreateProcess(string fileName, string pipeName, string eventName)
        {
            // The child gets the pipe address and event name as two space-separated arguments;
            // both are built from a GUID and contain no spaces.
            string arguments = $"{pipeName} {eventName}";
            var extractionProcess = new Process
            {
                StartInfo = { FileName = fileName, Arguments = arguments },
                EnableRaisingEvents = true
            };

            extractionProcess.Start();

            return extractionProcess;
        }

        /// <summary>
        /// The method stops the extraction process.
        /// </summary>
        public void Stop(bool restart)
        {
            // Order: ask the child to quit, close the channel, then kill the child if it is still
            // running; _process ends null in every case.
            try
            {
                _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"On stopping gracefully the extraction process '{_process.Id}'");
                // Started before QuitProcess so the log shows how long the child takes to
                // disappear, including after the kill below.
                StartThreadTrackingProcessEnd(_process.Id);
                _extractionProcess.QuitProcess();
            }
            catch (Exception e)
            {
                _logger.LogExtractionProxy(restart ? LogLevel.LogLevelWarning : LogLevel.LogLevelError, _id, $"Failed to stop properly the extraction process '{_process?.Id}' Error: {e.Message}");
            }
            finally
            {
                try
                {
                    if (_factory != null)
                    {
                        _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"Close the connection to the extraction process '{_process?.Id}'");
                        // Close gets one second; if it throws, Abort drops the channel without
                        // waiting.
                        _factory.Close(new TimeSpan(0, 0, 1));
                    }
                }
                catch
                {
                    try
                    {
                        if (_factory != null)
                        {
                            _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"Aborting the connection to the extraction process '{_process?.Id}'");
                            _factory.Abort();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"Aborting the connection to the extraction process '{_process?.Id}' failed with following error: {e.Message}");
                    }
                }

                try
                {
                    // Null here means Start never succeeded or the process was already stopped.
                    if (_process == null)
                    {
                        _logger.LogExtractionProxy(LogLevel.LogLevelWarning, _id, "Stop: trying to stop a deleted process.");
                    }
                    else if (_process.HasExited)
                    {
                        _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, "Stop: Process already exited.");
                    }
                    else
                    {
                        _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, "Stop: Killing process.");
                        // Runs right after QuitProcess, so a child that has not exited by now is
                        // ended here.
                        _process.Kill();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"Exception while trying to kill the extraction process: {e.Message}");
                }
                finally
                {
                    _process = null;
                }

                try
                {
                    // Balances the increment made in Start's finally block.
                    SchedulerHelperClass.NumberOfExtractionProcesses.Decrement();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Polls once a second on its own thread so Stop does not wait for the child; the loop ends
        /// when the id no longer belongs to a running process.
        /// </summary>
        private void StartThreadTrackingProcessEnd(int extractionProcessId)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    int elapseInSeconds = 0;
                    while (IsProcessRunning(extractionProcessId))
                    {
                        Thread.Sleep(1000);
                        elapseInSeconds++;
                        _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"Waiting for the extraction process '{extractionProcessId}' to be closed for {elapseInSeconds}s");
                    }

                    _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"The extraction process '{extractionProcessId}' has been closed within {elapseInSeconds}s");
                }
                catch (Exception e)
                {
                    _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"An error occurred in the thread tracking the termination from the extraction process '{extractionProcessId}. Error: {e.Message}.");
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Check whether a process is still running by the process id
        /// </summary>
        private static bool IsProcessRunning(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // read as not running; other exceptions reach the thread's handler.
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// This method starts a thread that processes the tasks assigned to this ExtractionProcessProxy.
        /// </summary>
        /// <param name="taskQueue">Reference to the corresponding task queue.</param>
        /// <param name="batchSessionManager">Reference to the corresponding batch session manager.</param>
        public void Run(TaskQueue taskQueue, BatchSessionManager batchSessionManager)
        {
            // Stored before the thread starts so TaskLoop sees both references.
            _taskQueue = taskQueue;
            _batchSessionManager = batchSessionManager;

            _proxyThread = new Thread(RunLoop) {Name = "ExtractionProcessProxy"};
            // The proxy itself is the thread parameter because RunLoop is static.
            _proxyThread.Start(this);
        }

        #endregion

        #region Private methods

        private static void RunLoop(object parameter)
        {
            var extractionProcessProxy = parameter as ExtractionProcessProxy;
            try
            {
                // Any exception escaping TaskLoop ends the worker thread and marks the proxy as in
                // error; only its message is logged.
                extractionProcessProxy.IsInErrorState = false;
                extractionProcessProxy.TaskLoop();
            }
            catch (Exception e)
            {
                extractionProcessProxy.IsInErrorState = true;
                SchedulerLogger.GetInstance().LogExtractionProxy(LogLevel.LogLevelError, extractionProcessProxy._id, e.Message);
            }
        }

        private void InitExtractionProcess()
        {
            _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, "InitExtractionProcess. Thread " + Thread.CurrentContext.ContextID.ToString(CultureInfo.InvariantCulture));
            // The activation codes are copied field by field into ExtractionProcessInfo, along
            // with the scheduler's own process id.
            IActivationCodesProvider dongle = ActivationCodesProvider;
            InitSchedulerObject dongleInfo = dongle.ActivationCodes;
            ExtractionProcessInfo info = new ExtractionProcessInfo
            {
                ImageCode = dongleInfo.ImageCode,
                XDocCode = dongleInfo.XDocCode,
                ProjectCode = dongleInfo.ProjectCode,
                RecognizerCode = dongleInfo.RecognizerCode,
                LicenseInfo = dongleInfo.LicenseInfo,
                SupportHighAvailability = dongleInfo.SupportHighAvailability,
                HAMaxRetrySeconds = dongleInfo.MaxRetrySeconds,
                HAMilliSecondsBetweenTries = dongleInfo.MilliSecondsBetweenTries,
                ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id
            };

            _extractionProcess.InitializeProcess(info);

            // Sends the current count; if the flag is still set, DoTask sends it again before the
            // next task.
            _extractionProcess.SetNumberOfOCRProcesses(_numberOfOcrProcesses);
        }

        private void TaskLoop()
        {
            _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, "Start TaskLoop. Thread " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));

            // The first run starts the child here; a failed Start throws out to RunLoop.
            if (_process == null)
            {
                Start();
            }

            bool bForceTermination;
            do
            {
                SchedulerTask result = null;

                // Get may block; the switch to ProcessingTask and the start time are then set
                // together under the mutex so ResetTimerAndValues sees them consistently.
                _internalState = ExtractionProcessState.WaitingForTask;
                var task = _taskQueue.Get();

                _performanceTimerMutex.WaitOne();
                _internalState = ExtractionProcessState.ProcessingTask;
                _currentTaskStartTime = DateTime.Now;
                _performanceTimerMutex.ReleaseMutex();

                if (task != null)
                {
                    // Every task still to be done counts towards the restart limit.
                    if (task.TaskState != eTask.eTaskDone)
                    {
                        _restartCounter++;
                    }
                    try
                    {
                        // The child receives a copy; the original task changes only through the
                        // error fields or CopyRequiredFromTask below.
                        SchedulerTask taskCopy = new SchedulerTask(task);

                        result = DoTask(taskCopy, task.EmptyActivationCodes);

                        // The result tells whether the task was done; taskCopy is only the copy that was
                        // sent. The counters change under the mutex that ResetTimerAndValues takes.
                        if (result.TaskState == eTask.eTaskDone)
                        {
                            _performanceTimerMutex.WaitOne();
                            // A ServerInstance other than 0 or 1 adds its pages but no document
                            // count.
                            if (result.ServerInstance == 0)
                                _docCounterInst1++;
                            if (result.ServerInstance == 1)
                                _docCounterInst2++;

                            _pageCounter += result.PageCount;
                            _performanceTimerMutex.ReleaseMutex();
                        }

                        // On an error result only the code and message are carried back to the
                        // task.
                        if (result.ErrorCode != eReturnCode.eOK)
                        {
                            _logger.LogExtractionProxy(LogLevel.LogLevelError, _id, "Error in TaskLoop: Thread " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + "Message: " + result.ErrorMessage);
                            task.ErrorCode = result.ErrorCode;
                            task.ErrorMessage = result.ErrorMessage;
                        }
                        else
                        {
                            // Copy fields of result to task. This fields should be the same in some cases because it will
                            // serialized via Remoting. Do not use Reflection, because this is very slow from 0,5 seconds for 500 
                            // copy actions to 5 seconds. We know how many fields we have to copy.
                            task.CopyRequiredFromTask(result);
                        }
                    }
                    catch (FaultException ex)
                    {
                        task.ErrorMessage = ex.Message;
                        task.ErrorCode = eReturnCode.eTaskFailed;
                        _logger.LogExtractionProxy(LogLevel.LogLevelError, _id, "FaultException in TaskLoop: Thread " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + "Message: " + task.ErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        task.ErrorMessage = ex.Message;
                        task.ErrorCode = eReturnCode.eException;
                        _logger.LogExtractionProxy(LogLevel.LogLevelError, _id, "Exception in TaskLoop: Thread " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + "Message: " + task.ErrorMessage);
                    }

                    // Busy time runs from _currentTaskStartTime, which a reset may have moved: a
                    // task from 12:00:00 to 12:00:08 with a reset at 12:00:05 adds 5 s to the old
                    // window and 3 s here.
                    DateTime nowTime = DateTime.Now;

                    _performanceTimerMutex.WaitOne();
                    _internalState = ExtractionProcessState.InternalManagement;
                    TimeSpan diff = nowTime.Subtract(_currentTaskStartTime);
                    _runTime = _runTime.Add(diff);
                    _performanceTimerMutex.ReleaseMutex();

                    // The task is marked done whether it succeeded or not; failures are carried in
                    // its error fields.
                    _batchSessionManager.MarkTaskAsDone(task);

                    //ReSharper disable once ConditionIsAlwaysTrueOrFalse
                    if ((result != null) && (result.ProcessedInfo != null))
                        _partition.ProcessedInfoFeedback(result.ProcessedInfo);
                }

                bForceTermination = false;
                // With a limit of 100, the 100th unfinished task taken resets the counter and
                // restarts the child; a failed restart sets the force flag passed to the
                // partition.
                if (_restartCounterLimit > 0)
                {
                    if (_restartCounter >= _restartCounterLimit)
                    {
                        _restartCounter = 0;
                        try
                        {
                            Restart();
                        }
                        catch
                        {
                            bForceTermination = true;
                        }
                    }
                }
            }
            while (!MustTerminate(bForceTermination));
        }

        /// <summary>
        /// Returns the child's result for the task, retrying in a restarted child on error results
        /// or exceptions up to _retryOnErrorCounterLimit restarts.
        /// </summary>
        private SchedulerTask DoTask(SchedulerTask task, bool emptyActivationCodes)
        {
            SchedulerTask result = null;
            int retryCounter = 0;
            while (result == null)
            {
                try
                {
                    // The flag is cleared only after the call succeeds, so a failed send is tried
                    // again on the next attempt.
                    if (_numberOfOcrProcessesChanged)
                    {
                        _logger.LogExtractionProxy(LogLevel.LogLevelImportant, _id, $"Changing Recognition Processes count to {_numberOfOcrProcesses}");
                        _extractionProcess.SetNumberOfOCRProcesses(_numberOfOcrProcesses);
                        _numberOfOcrProcessesChanged = false;
                    }

                    result = _extractionProcess.ProcessTask(task, emptyActivationCodes);

                    //Wenn das Dokument aufgrund von internen Fehlern (z.B. Exception, nicht verfügbare ORs)  fehlgeschlagen ist, dann wird es wiederholt in einem neu gestarteten Prozess bearbeitet.
                    //Wenn das Dokument aufgrund einer Trennung (z.B. durch Server Absturz, Netzwerkfehler, Timeout)  fehlgeschlagen ist, wird es auch wiederholt in einem neu gestarteten Prozess bearbeitet.
                    if (result.ErrorCode != eReturnCode.eOK)
                    {
                        retryCounter++;
                        // With a limit of 2, the first and second error results restart and retry;
                        // the third (counter 3) leaves the loop and the error result is returned.
                        // With a limit of 0 the first error result is returned.
                        if (_retryOnErrorCounterLimit > 0 && retryCounter <= _retryOnErrorCounterLimit)
                        {
                            Restart();
                            result = null;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures of the Restart in the error branch also land here. The child is
                    // restarted before the limit check, so even the last failed attempt leaves a
                    // fresh child before the exception is rethrown; if this Restart throws, that
                    // exception leaves DoTask instead.
                    retryCounter++;
                    Restart();
                    result = null;

                    // if RetryOnErrorCounterLimit <= 0 do no retry (because of an unexpected condition), just throw
                    // the exception
                    if (_retryOnErrorCounterLimit <= 0 || retryCounter > _retryOnErrorCounterLimit)
                    {
                        Console.WriteLine(ex.Message);
                        throw;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Method calls the mustTerminate method of the Partition
        /// </summary>
        /// <returns>True, if the partition requests the termination.</returns>
        bool MustTerminate(bool bForceTermination)
        {
            // The partition gets this proxy and the force flag and decides whether the loop ends.
            return _partition.MustTerminate(this, bForceTermination);
        }

        /// <summary>
        /// Internal method to restart the extraction process.
        /// </summary>
        private void Restart()
        {
            _logger.LogExtractionProxy(LogLevel.LogLevelVerbose, _id, $"on restarting the extraction process '{Id}'");
            // Stop(true) logs its failures as warnings; if Start then throws, the exception
            // reaches the caller and the restart counter is not incremented.
            Stop(true);
            Start();

            try
            {
                SchedulerHelperClass.NumberOfAutomaticRestartsOfExtractionProcess.Increment();
            }
            catch (Exception e)
            {
                _logger.LogExtractionProxy(LogLevel.LogLevelWarning, _id, "An error occurred while incrementing the performance counter 'NumberOfAutomaticRestartsOfExtractionProcess': " + e.Message + ".");
            }
        }

        private static int _uid;
        /// <summary>
        /// Interlocked keeps ids distinct even when proxies are created on several threads at once;
        /// the first id is 1.
        /// </summary>
        private static int GetUniqueId()
        {
            return Interlocked.Increment(ref _uid);
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only the Process handle is released here; the child is not stopped, which
                    // Stop does.
                    if (_process != null)
                    {
                        _process.Dispose();
                        _process = null;
                    }

                    _performanceTimerMutex.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion
    }
}
