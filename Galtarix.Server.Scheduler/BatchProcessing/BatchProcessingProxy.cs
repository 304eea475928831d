using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Galtarix.Mailroom.Application;
using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Scheduler.BatchProcessing
{
  /// <summary>Proxy for a batch processing process.</summary>
  public class BatchProcessingProxy : IDisposable
  {
    #region Constants
    /// <summary>
    /// A new GUID for each start keeps pipe names unique across proxies and restarts.
    /// </summary>
    private const string PIPE_NAME_TEMPLATE = "net.pipe://localhost/Scheduler-{0}";
    /// <summary>
    /// The Global prefix puts the named event in the machine-wide namespace, so the child process
    /// can open it even from another session.
    /// </summary>
    private const string EVENT_NAME_TEMPLATE = @"Global\Scheduler-Batch-Processing-Process-{0}";
    #endregion

    #region Private Members
    private readonly int _id;
    private readonly BatchProcessingManager _batchProcessingManager;
    private readonly SchedulerLogger _logger;

    private readonly int _regRestartBatchesLimit;
    private readonly int _regRetryOnErrorLimit;

    private readonly BatchMode _batchMode;

    private Process _process;
    private IBatchProcessingProcess _batchProcessingProcess;

    private bool _stopBatchProcessingProxy;
    private bool _forceStoppingBatchProcessingProxy;

    private Thread _proxyThread;
    private ChannelFactory<IBatchProcessingProcess> _factory;

    private long _batchCounter;
    private int _restartCounter;

    /// <summary>Specifies the path of the batch processing process executable.</summary>
    [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
    public static string BatchProcessingProcessPath;

    private static int _uid;

    // Flag: Has Dispose already been called? 
    private bool _disposed;

    #endregion

    #region Constructors
    /// <summary>Initializes a new instance of the <see cref="BatchProcessingProxy"/> class.</summary>
    /// <param name="batchProcessingManager">The owner <see cref="BatchProcessingManager"/>.</param>
    public BatchProcessingProxy(BatchProcessingManager batchProcessingManager)
    {
      // True until Run starts the worker thread, so the batch loop cannot run before startup is
      // complete.
      _stopBatchProcessingProxy = true;
      _logger = SchedulerLogger.GetInstance();

      _id = GetNextId();
      _batchProcessingManager = batchProcessingManager;
      // Zero or less turns off the periodic restart after N batches (see BatchLoop).
      _regRestartBatchesLimit = Configuration.Instance.RegistryKeyMailroomProcessRestartCounter;
      _regRetryOnErrorLimit = Configuration.Instance.RegistryKeyMailroomProcessRetryOnError;
      _batchMode = Configuration.Instance.RegistryKeyBatchMode;
    }

    #endregion

    #region Public Methods
    /// <summary>Gets the ID.</summary>
    public int Id
    {
      get
      {
        return _id;
      }
    }

    /// <summary>Starts the <see cref="BatchProcessingProxy"/>.</summary>
    public void Start()
    {
      try
      {
        SchedulerHelperClass.NumberOfMailroomProcesses.Increment();
      }
      catch { }

      StartInternal(true);
    }


    private void StartInternal(bool bStartThread)
    {
      try
      {
        Guid pipeNameGuid = Guid.NewGuid();
        string pipeName = string.Format(CultureInfo.InvariantCulture, PIPE_NAME_TEMPLATE, pipeNameGuid);
        string eventName = string.Format(CultureInfo.InvariantCulture, EVENT_NAME_TEMPLATE, pipeNameGuid.ToString("N"));

        _logger.LogBatchProcessingProxy(LogLevel.Info, _id, string.Format("Starting process {0} ...", pipeName));

        using (EventWaitHandle ewh = CreateBatchProcessingProcessEventHandle(eventName))
        {
          // On a restart the previous, stopped child's handle is released before it is replaced.
          _process?.Dispose();
          _process = CreateProcess(
            BatchProcessingProcessPath,
            pipeName, eventName);

          // The child process signals the named event once its pipe host is ready. The wait allows
          // up to 300 seconds before startup counts as failed.
          if (!ewh.WaitOne(TimeSpan.FromSeconds(300)))
          {
            // Check if process is alive.
            string message = string.Format(CultureInfo.InvariantCulture, "Failed to start service hosting process ({0}). The process exited on start (or crashed).", _process.Id);
            try
            {
              // A zero timeout only checks whether the child has already exited; it does not wait.
              if (_process.WaitForExit(0))
              {
                throw new ApplicationException(message);
              }
            }
            catch
            {
              // _process is disposed ...
              throw new ApplicationException(message);
            }

            // ServiceHostingProcess seem to be ok. However, event named 'eventName' was not set. We will interpret this
            // situation as failure to initialize service hosting process.
            throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, "Failed to start service hosting process ({0}). Initialization waiting time is exceeded.", _process.Id));
          }
        }
        _logger.LogBatchProcessingProxy(LogLevel.Info, _id, string.Format("Start new Process with PID: {0}, Pipename: {1}, BatchProcesingProcessPath: {2}, BatchMode: {3}", _process.Id, pipeName, BatchProcessingProcessPath, _batchMode));

        // A 24-hour send timeout allows long blocking calls such as WaitForBatchCompletion over
        // the pipe.
        var binding = new NetNamedPipeBinding
        {
          SendTimeout = new TimeSpan(24, 0, 0)
        };

        _factory = new ChannelFactory<IBatchProcessingProcess>(binding, new EndpointAddress(pipeName));
        _batchProcessingProcess = _factory.CreateChannel();

        InitProcess();
        if (bStartThread)
        {
          Run();
        }
      }
      catch (Exception ex)
      {
        _logger.LogBatchProcessingProxy(LogLevel.Error, _id, ex.Message);

        if (_process != null)
        {
          try
          {
            // A half-started child is killed so that a failed start does not leave an orphan
            // process; the exception is still passed to the caller.
            _process.Kill();
          }
          catch (Exception)
          {
          }
          _process = null;
        }

        throw;
      }
    }

    private static EventWaitHandle CreateBatchProcessingProcessEventHandle(string eventName)
    {
      // Grants Everyone the right to set and wait on the event, so the child can signal it
      // whatever account it runs under.
      var ewarRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                   EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                                                   AccessControlType.Allow);

      var ewSecurity = new EventWaitHandleSecurity();
      ewSecurity.AddAccessRule(ewarRule);

      bool createdNew;
      // Manual reset keeps the event set once signalled, so a signal sent before WaitOne starts is
      // not lost.
      return new EventWaitHandle(false, EventResetMode.ManualReset, eventName, out createdNew, ewSecurity);
    }

    private static Process CreateProcess(string fileName, string pipeName, string eventName)
    {
      // The child receives the pipe address and the event name as two arguments separated by a
      // space, so neither may contain spaces; a GUID-based name never does.
      string arguments = string.Format("{0} {1}", pipeName, eventName);
      var process = new Process
      {
        StartInfo = { FileName = fileName, Arguments = arguments },
        EnableRaisingEvents = true
      };
      process.Start();

      return process;
    }

    /// <summary>Stops the <see cref="BatchProcessingProxy"/>.</summary>
    public void Stop()
    {
      StopInternal(true);
      try
      {
        SchedulerHelperClass.NumberOfMailroomProcesses.Decrement();
      }
      catch { }
    }

    /// <summary>Requests to terminate the batch processing process.</summary>
    /// <remarks>This will result must stop to be <see langword="true"/>.</remarks>
    internal void RequestStoppingBatchProcessingProxy()
    {
      _logger.LogBatchProcessingProxy(LogLevel.Info, _id, "Rquest termination from the batch processing process.");
      _forceStoppingBatchProcessingProxy = true;
    }

    private void StopInternal(bool bStopThread)
    {
      try
      {
        _logger.LogBatchProcessingProxy(LogLevel.Info, _id, "Terminate the batch processing process.");

        if (bStopThread)
        {
          _stopBatchProcessingProxy = true;
          // The join must not run on the proxy thread itself. MustStopProxy hands this call to the
          // thread pool for that reason.
          _proxyThread.Join();
        }
        _batchProcessingProcess.QuitProcess();
      }
      catch (Exception ex)
      {
        _logger.LogBatchProcessingProxy(LogLevel.Warning, _id, ex.Message);
      }
      finally
      {
        // Runs even if QuitProcess failed, so the child process never outlives Stop. A failed start
        // or restart leaves no process to kill.
        if (_process != null && !_process.HasExited)
        {
          _process.Kill();
        }
      }
      try
      {
        if (_factory != null)
        {
          // A one-second graceful close; on failure the factory is aborted instead.
          _factory.Close(new TimeSpan(0, 0, 1));
        }
      }
      catch
      {
        // If Close fails abort it
        try
        {
          if (_factory != null)
          {
            _factory.Abort();
          }
        }
        catch (Exception ex)
        {
          _logger.LogBatchProcessingProxy(LogLevel.Warning, _id, ex.Message);
        }
      }

    }
    #endregion

    #region Private Methods

    private void Run()
    {
      _stopBatchProcessingProxy = false;
      _proxyThread = new Thread(RunLoop) { Name = "BatchProcessingProxy" };
      _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, "Start worker Thread");
      _proxyThread.Start(this);
    }

    private void Restart()
    {
      _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, "Restart");

      // Passes false because this runs on the proxy thread, which must not join itself; the thread
      // keeps running after the restart and uses the new channel.
      StopInternal(false);

      try
      {
        SchedulerHelperClass.NumberOfAutomaticRestartsOfMailroomProcess.Increment();
      }
      catch { }

      StartInternal(false);
    }

    private static void RunLoop(object parameter)
    {
      var bpp = parameter as BatchProcessingProxy;

      try
      {
        bpp.BatchLoop();
      }
      catch (Exception ex)
      {
        SchedulerLogger.GetInstance().LogBatchProcessingProxy(LogLevel.Error, bpp._id, ex.Message);
      }
    }

    private void BatchLoop()
    {
      // True when MustStopProxy already moved this proxy out of the active pool; skips the second
      // call after the loop, which would fail to find the ID.
      bool selfInitiatedExit = false;
      bool noMoreBatchLogged = false;

      const int WAIT_BEFORE_TERMINATION = 10;

      _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, "Start BatchLoop");
      
      var timeout = new TimeSpan(0, 0, WAIT_BEFORE_TERMINATION);

      while (!_stopBatchProcessingProxy)
      {
        try
        {
          eBatchCompletionState state;

          bool cancelTransmitted = false;

          if (!noMoreBatchLogged)
          {
            _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, "Batch processing started");
          }

          _batchProcessingProcess.StartProcessNextBatch();
          do
          {
            state = _batchProcessingProcess.WaitForBatchCompletion(timeout);
            // The cancel is sent only once per batch; later timeouts keep waiting for the batch to
            // finish.
            if (state == eBatchCompletionState.TimeOutElapsed && _forceStoppingBatchProcessingProxy && !cancelTransmitted)
            {
              // If stopping was requested and the batch processing process is still running
              // the batch, cancel the active batch.
              _batchProcessingProcess.CancelActiveBatch();
              cancelTransmitted = true;
              continue;
            }

            // Pool size is checked only after a real outcome, never on a timeout, so a running
            // batch is not abandoned.
            if (state != eBatchCompletionState.TimeOutElapsed && _batchProcessingManager.MustStopProxy(_id, false))
            {
              _stopBatchProcessingProxy = true;
              selfInitiatedExit = true;
              break;
            }

            if (state == eBatchCompletionState.NoBatches)
            {
              if (!noMoreBatchLogged)
              {
                _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, "No more batches");
              }

              noMoreBatchLogged = true;

              // Sleep if the last batch completion state is eBatchCompletionState.NoBatches.
              // In this case this client has started to call StartProcessNextBatch
              // and in the meantime another document was added to the
              // task queue. In this case it may happen that multiple batches are started because
              // another client has seen the new document faster. Use Sleep here to force the thread
              // to switch and to let the other client have the document.
              Thread.Sleep(10000);
            }

            if (state == eBatchCompletionState.BatchCompleted)
            {
              noMoreBatchLogged = false;
              // Example: with a limit of 50, the child process is replaced after every 50th
              // completed batch.
              if (_regRestartBatchesLimit > 0)
              {
                _batchCounter++;
                if (_batchCounter >= _regRestartBatchesLimit)
                {
                  _batchCounter = 0;
                  Restart();
                }
              }
              _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, @"Batch processing finished");
            }
          } while (state == eBatchCompletionState.TimeOutElapsed);
          // Any successful round resets the error count, so only consecutive failures count
          // against the retry limit.
          _restartCounter = 0;
        }
        catch (Exception ex)
        {
          _restartCounter++;
          // Example: with a limit of 3, the fourth failure in a row ends the loop instead of
          // restarting. If Restart itself throws, the exception leaves BatchLoop and is only
          // logged by RunLoop.
          if (_restartCounter <= _regRetryOnErrorLimit)
          {
            _logger.LogBatchProcessingProxy(LogLevel.Warning, _id, ex.Message);
            try
            {
              SchedulerHelperClass.NumberOfAutomaticRestartsOfMailroomProcessWithError.Increment();
            }
            catch { }
            Restart();
          }
          else
          {
            _logger.LogBatchProcessingProxy(LogLevel.Error, _id, ex.Message);
            break;
          }
        }
      }

      if (!selfInitiatedExit)
      {
        // Forces removal when the child has exited or a restart left none; otherwise the proxy is
        // removed only if the pool is above the target.
        _batchProcessingManager.MustStopProxy(_id, _process == null || _process.HasExited);
      }
      _logger.LogBatchProcessingProxy(LogLevel.Trace, _id, "End BatchLoop");
    }

    private void InitProcess()
    {
      var initInfo = new BatchProcessingInfo
      {
        SchedulerProcessID = Process.GetCurrentProcess().Id,
        BatchMode = _batchMode
      };

      // Must follow channel creation and come before the first StartProcessNextBatch; both
      // StartInternal paths keep this order.
      _batchProcessingProcess.InitializeProcess(initInfo);
    }

    private int GetNextId()
    {
      return Interlocked.Increment(ref _uid);
    }

    #region IDisposable Member
    /// <summary>The IDispose implementation.</summary>
    /// <remarks>This method is called by applications to release used resources.</remarks>
    public void Dispose()
    {
      // Do not change this code. Put cleanup code in Dispose(bool) below.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>Releases used resources.</summary>
    /// <remarks>This method is called by the public Dispose method.
    /// Note: The parameter <paramref name="disposing"/> determines whether managed resources should be released.</remarks>
    /// <param name="disposing">Indicates whether managed resources should be released.</param>
    private void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!_disposed)
      {
        // If disposing equals true, dispose all managed resources.
        if (disposing)
        {
          if (_process != null)
          {
            _process.Dispose();
            _process = null;
          }
        }

        // Note: disposing has been done.
        _disposed = true;
      }
    }
    #endregion
  }
}
