using System;
using System.Collections.Generic;
using System.Threading;
using Galtarix.Mailroom.Application;
using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Scheduler.BatchProcessing
{
  /// <summary>
  /// Carries the proxy ID and the owning manager to the static thread-pool callback, which takes a
  /// single object argument.
  /// </summary>
  internal class BppWaitArgs
  {
    public readonly int Id;
    public readonly BatchProcessingManager Bpm;

    public BppWaitArgs(int id, BatchProcessingManager bpm)
    {
      Id = id;
      Bpm = bpm;
    }
  }

  /// <summary>  
  /// Manages the batch processing proxies which are used to process batches on seperate processes.
  /// </summary>
  public class BatchProcessingManager
  {
    #region Private Members
    /// <summary>
    /// Proxies that run batches, keyed by proxy ID; the pool size is compared with
    /// _targetBatchCount to decide when to shrink.
    /// </summary>
    private readonly Dictionary<int, BatchProcessingProxy> _activeProxyPool;
    /// <summary>
    /// Proxies removed from the active pool but not yet stopped and disposed; entries live here
    /// only while InternalWaitForBppTermination runs.
    /// </summary>
    private readonly Dictionary<int, BatchProcessingProxy> _stoppedProxyPool;
    private readonly Mutex _mutex;
    private readonly SchedulerLogger _logger;
    
    private int _targetBatchCount;
    private int _minBatches = 1;
    private int _maxBatches = int.MaxValue;
    #endregion

    #region Constructors
    /// <summary>Initializes a new instance of the <see cref="BatchProcessingManager"/> class.</summary>
    public BatchProcessingManager()
    {
      _logger = SchedulerLogger.GetInstance();
      _activeProxyPool = new Dictionary<int, BatchProcessingProxy>();
      _stoppedProxyPool = new Dictionary<int, BatchProcessingProxy>();

      _logger.LogBatchProcessingManager(LogLevel.Trace, "Create BatchProcessingManager");

      _targetBatchCount = 0;
      _mutex = new Mutex(false);

    }
    #endregion

    #region Public Methods
    /// <summary>Sets the number of batch processing proxies which shall be running concurrently.</summary>
    /// <param name="newValue">The (desired) number of concurrently running batch processing proxies.</param>
    public void SetTargetBatchCount(int newValue)
    {
      // The mutex keeps proxies and StopAllBatchProcessingProxies from seeing the target before it
      // is clamped, or from running between the clamp and the start of new proxies.
      _mutex.WaitOne();
      try
      {
        // Clamped to [_minBatches, _maxBatches]. Example: with Min=1 and Max=4, a request of 10
        // becomes 4 and a request of 0 becomes 1.
        _targetBatchCount = newValue;

        LimitTargetBatchCount();

        if (_targetBatchCount != newValue)
        {
          _logger.LogBatchProcessingManager(LogLevel.Trace, string.Format("TargetBPPCount out of limits: {0} -> {1}, Min={2}, Max={3}", newValue, _targetBatchCount, _minBatches, _maxBatches));
        }

        int newBatchesCount = _targetBatchCount - _activeProxyPool.Count;
        // Only growth takes effect here. Shrinking happens later, when each proxy finishes a batch
        // and MustStopProxy sees more active proxies than the target.
        if (newBatchesCount > 0)
        {
          _logger.LogBatchProcessingManager(LogLevel.Trace, string.Format("SetTargetBatchCount: Start {0} additional batch processing processes.", newBatchesCount));
          CreateBatchProcessingProxies(newBatchesCount);
        }
        else if (newBatchesCount < 0)
        {
          _logger.LogBatchProcessingManager(LogLevel.Trace, string.Format("SetTargetBatchCount: Stop {0} batch processing processes.", -newBatchesCount));
        }
      }
      finally
      {
        _mutex.ReleaseMutex();
      }
    }

    /// <summary>Gets the number of batch processing proxy which shall be running concurrently.</summary>
    public int GetTargetBatchCount()
    {
      return _targetBatchCount;
    }

    /// <summary>Gets the current number of batch processing proxy which are running concurrently.</summary>
    public int GetCurrentBatchCount()
    {
      return _activeProxyPool.Count;
    }

    /// <summary>Starts the batch processing proxies that are necessary to process batches.</summary>
    public void Start()
    {
      _logger.LogBatchProcessingManager(LogLevel.Trace, "Begin BatchProcessingManager.Start()");

      _minBatches = Configuration.Instance.RegistryKeyMinBatches;
      _maxBatches = Configuration.Instance.RegistryKeyMaxBatches;

      // A limit of zero or less means the default: at least one process and no upper bound.
      if (_minBatches <= 0)
      {
        _minBatches = 1;
      }

      if (_maxBatches <= 0)
      {
        _maxBatches = int.MaxValue;
      }

      // A minimum above the maximum is pulled down to the maximum, so clamping can always succeed.
      if (_minBatches > _maxBatches)
      {
        _minBatches = _maxBatches;
      }

      // The default target is two processes on machines with 4 or more logical processors and one
      // otherwise, before the configured limits are applied.
      _targetBatchCount = Environment.ProcessorCount >= 4 ? 2 : 1;

      int targetBatchCount = _targetBatchCount;

      LimitTargetBatchCount();

      if (_targetBatchCount != targetBatchCount)
      {
        _logger.LogBatchProcessingManager(LogLevel.Trace, string.Format("TargetBPPCount out of limits: {0} -> {1}, Min={2}, Max={3}", targetBatchCount, _targetBatchCount, _minBatches, _maxBatches));
      }

      CreateBatchProcessingProxies(_targetBatchCount);

      _logger.LogBatchProcessingManager(LogLevel.Trace, "End BatchProcessingManager.Start()");
    }

    /// <summary>Stops crating new mailroom processes and terminates running mailroom processes.</summary>
    /// <remarks>This function can be called during shutdown of the task manager partition to prevent new mailroom
    /// process from beeing created and to force running mailroom processes to shutdown.</remarks>
    public void StopAllBatchProcessingProxies()
    {
      _logger.LogBatchProcessingManager(LogLevel.Trace, "Begin: StopAll");

      _mutex.WaitOne();

      // A target and limits of zero make every proxy's next MustStopProxy check return true, and
      // later SetTargetBatchCount calls cannot start new processes.
      _targetBatchCount = 0;
      _maxBatches = 0;
      _minBatches = 0;

      foreach (BatchProcessingProxy bpp in _activeProxyPool.Values)
      {
        // This only sets a flag; each proxy cancels its running batch and removes itself from the
        // pool on its own thread.
        bpp.RequestStoppingBatchProcessingProxy();
      }

      _mutex.ReleaseMutex();

      int count;

      //Do until all mailroom processes terminated.
      do
      {
        // Polls once a second until every proxy has left the active pool. If a proxy never leaves,
        // this loop never ends.
        Thread.Sleep(1000);
        _mutex.WaitOne();
        count = _activeProxyPool.Count;
        _mutex.ReleaseMutex();
      } while (count > 0);
    
      _logger.LogBatchProcessingManager(LogLevel.Trace, "End: StopAll");
    }
    #endregion

    #region Private Implementation
    private void CreateBatchProcessingProxies(int numberOfNewProxies)
    {
      for (int i = 0; i < numberOfNewProxies; i++)
      {
        AddAndStartProxy(new BatchProcessingProxy(this));
      }
    }

    private void AddAndStartProxy(BatchProcessingProxy proxy)
    {
      _mutex.WaitOne();
      try
      {
        // If Start throws, the proxy is never added to the pool, so the count and the target stay
        // out of step until the next SetTargetBatchCount call.
        proxy.Start();
        _activeProxyPool[proxy.Id] = proxy;
      }
      finally
      {
        _mutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// Checks if the given proxy must be stopped because the current
    /// number of BatchProcessingProxies is greater than the configured one.
    /// If the proxy must be stopped there is a 
    /// ThreadPool.QueueUserWorkItem call in order to wait
    /// for the termination of the Thread.
    /// </summary>
    /// <returns><c>true</c> if the batch processing proxy has to be stopped because currently the
    ///  number of <see cref="Galtarix.Server.Scheduler.BatchProcessing.BatchProcessingManager" /> is greater than the configured one.</returns>
    public bool MustStopProxy(int id, bool bForceStop)
    {
      bool bRetVal = false;

      _mutex.WaitOne();
      try
      {
        // At most one proxy is retired per call, and only when the pool is larger than the target,
        // so several proxies finishing at once shrink the pool one at a time.
        if (bForceStop || _targetBatchCount < _activeProxyPool.Count)
        {
          bRetVal = true;
          // The ID must be in the active pool; the dictionary lookup throws KeyNotFoundException
          // otherwise, and that error is logged and rethrown.
          BatchProcessingProxy processProxy = _activeProxyPool[id];
          _activeProxyPool.Remove(id);
          _stoppedProxyPool.Add(id, processProxy);

          // Stopping joins the proxy's own thread. The proxy calls this method from that thread,
          // so the stop is handed to the thread pool to avoid the thread joining itself.
          ThreadPool.QueueUserWorkItem(WaitForBppTermination, new BppWaitArgs(id, this));
        }
      }
      catch (Exception ex)
      {
        _logger.LogBatchProcessingManager(LogLevel.Error, string.Format("MustStopProxy: {0}", ex.Message));
        throw;
      }
      finally
      {
        _mutex.ReleaseMutex();
      }
      return bRetVal;
    }

    private static void WaitForBppTermination(object arg)
    {
      BppWaitArgs bppArgs = (BppWaitArgs)arg;
      bppArgs.Bpm.InternalWaitForBppTermination(bppArgs.Id);
    }

    private void InternalWaitForBppTermination(int id)
    {
      try
      {
        _logger.LogBatchProcessingManager(LogLevel.Trace, string.Format("Start InternalWaitForBPPTermination: {0}", id));
        _mutex.WaitOne();
        BatchProcessingProxy processProxy = _stoppedProxyPool[id];
        _mutex.ReleaseMutex();

        // Runs without the mutex held, so the join and process shutdown do not block other
        // proxies' MustStopProxy calls.
        processProxy.Stop();
        _mutex.WaitOne();
        _stoppedProxyPool.Remove(id);
        _mutex.ReleaseMutex();

        processProxy.Dispose();
        _logger.LogBatchProcessingManager(LogLevel.Trace, string.Format("End InternalWaitForBPPTermination: {0}", id));
      }
      catch (Exception ex)
      {
        SchedulerLogger.GetInstance().LogBatchProcessingManager(LogLevel.Error, ex.Message);
      }
    }

    private void LimitTargetBatchCount()
    {
      if (_targetBatchCount > _maxBatches)
      {
        _targetBatchCount = _maxBatches;
      }

      if (_targetBatchCount < _minBatches)
      {
        _targetBatchCount = _minBatches;
      }
    }
    #endregion
  }
}
