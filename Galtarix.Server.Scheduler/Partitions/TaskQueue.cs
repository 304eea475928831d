using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Scheduler.Partitions
{
  /// <summary>Provides an ordered list of scheduling tasks of the task manager partitions.</summary>
  public class TaskQueue : IDisposable
  {
    #region Private Members 

    /// <summary>
    /// Shared by every TaskQueue in the process, so task IDs are unique across instances; the first
    /// ID handed out is 1.
    /// </summary>
    private static int _nextTaskId;
    private readonly Semaphore _semaphore;
    private readonly Mutex _mutex;
    /// <summary>
    /// Number of threads blocked in Get that no Add has signalled yet; read and written only under
    /// _mutex, except by WaitCounter.
    /// </summary>
    private int _threadSleepCounter;
    private readonly SchedulerLogger _logger;
    private Queue<InternalSchedulerTask> _lowQueue;
    private Queue<InternalSchedulerTask> _highQueue;

    // Flag: Has Dispose already been called? 
    private bool _disposed;


    #endregion
    #region Constructors
    /// <summary>Initializes a new instance of the <see cref="TaskQueue"/> class.</summary>
    public TaskQueue()
    {
      _logger = SchedulerLogger.GetInstance();
      _logger.LogTaskManager(LogLevel.Trace, "Create TaskQueue");

      _highQueue = new Queue<InternalSchedulerTask>();
      _lowQueue = new Queue<InternalSchedulerTask>();
      _mutex = new Mutex(false);
      // Starts at zero so that a waiting thread blocks until Add or WakeUpAll releases it.
      _semaphore = new Semaphore(0, int.MaxValue);

    }
    #endregion

    #region Public Methods
    /// <summary>Gets the number of threads waiting for tasks.</summary>
    public int WaitCounter
    {
      get
      {
        return _threadSleepCounter;
      }
    }

    /// <summary>Adds a new task to the end of the queue.</summary>
    /// <param name="oSchedulerTask">The scheduling task to add.</param>
    public void Add(InternalSchedulerTask oSchedulerTask)
    {
      _mutex.WaitOne();
      try
      {
        ValidateTask(oSchedulerTask);


        // A task in the ReleasingTrigger state goes ahead of normal work even when it is not
        // flagged high priority.
        if (oSchedulerTask.HighPriority || oSchedulerTask.TaskState == eTask.ReleasingTrigger)
        {
          _highQueue.Enqueue(oSchedulerTask);
        }
        else
        {
          _lowQueue.Enqueue(oSchedulerTask);
        }

        // Wakes at most one sleeper per added task, and only if one is counted; the counter drops
        // here so that a second Add does not release the same sleeper twice.
        if (_threadSleepCounter > 0)
        {
          _threadSleepCounter--;
          _semaphore.Release(1);
        }

      }
      finally
      {
        _mutex.ReleaseMutex();
      }
    }

    /// <summary>Retrieves the first task from the queue and removes it.</summary>
    /// <returns>The first task.</returns>
    public InternalSchedulerTask Get()
    {

      // Get never blocks while a task is ready; a null return means the caller was woken and
      // should call Get again or stop.
      InternalSchedulerTask oSchedulerTask = null;

      _mutex.WaitOne();

      if (_highQueue.Count > 0)
      {
        oSchedulerTask = _highQueue.Dequeue();
      }
      else if (_lowQueue.Count > 0)
      {
        oSchedulerTask = _lowQueue.Dequeue();
      }

      if (oSchedulerTask == null)
      {
        _threadSleepCounter++;
        // Releasing the mutex and starting the wait happen in one step, so an Add cannot slip in
        // between and signal before this thread waits. The mutex is not taken again after waking.
        WaitHandle.SignalAndWait(_mutex, _semaphore);
        // The woken thread does not dequeue the task that woke it; it returns null and must call
        // Get again to fetch it.
        return null;
      }

      _mutex.ReleaseMutex();

      return oSchedulerTask;
    }

    /// <summary>Resumes all waiting threads. The threads receive a <see langword="null"/> reference after resume.</summary>
    internal void WakeUpAll()
    {

      try
      {
        _mutex.WaitOne();

        if (_threadSleepCounter > 0)
        {
          // Releases every counted sleeper at once; each of them returns null from Get.
          _semaphore.Release(_threadSleepCounter);
        }

        _threadSleepCounter = 0;

      }
      finally
      {
        _mutex.ReleaseMutex();
      }

    }

    /// <summary>Cancels a pending session.</summary>
    /// <remarks>This will remove all tasks associated to the ID from the queue.</remarks>
    /// <param name="sessionId">The ID of the session to cancel.</param>
    public List<InternalSchedulerTask> CancelSession(int sessionId)
    {
      _logger.LogTaskManager(LogLevel.Trace, "Begin: Cancel Session with ID: " + sessionId.ToString(CultureInfo.InvariantCulture));
      _mutex.WaitOne();

      List<InternalSchedulerTask> removedTasks = new List<InternalSchedulerTask>();

      try
      {
        // From Highpriority Queue
        if (_highQueue.Count > 0)
        {
          // The queue is rebuilt rather than edited in place, which keeps the order of the
          // remaining tasks; the removed tasks are returned in high-then-low order.
          Queue<InternalSchedulerTask> newQueue = new Queue<InternalSchedulerTask>();

          foreach (InternalSchedulerTask insSchedulerTask in _highQueue)
          {
            if (insSchedulerTask.SessionID != sessionId)
            {
              newQueue.Enqueue(insSchedulerTask);
            }
            else
            {
              removedTasks.Add(insSchedulerTask);
            }
          }

          _highQueue = newQueue;
        }


        // From Lowpriority Queue
        if (_lowQueue.Count > 0)
        {
          Queue<InternalSchedulerTask> newQueue = new Queue<InternalSchedulerTask>();
          foreach (InternalSchedulerTask insSchedulerTask in _lowQueue)
          {
            if (insSchedulerTask.SessionID != sessionId)
            {
              newQueue.Enqueue(insSchedulerTask);
            }
            else
            {
              removedTasks.Add(insSchedulerTask);
            }
          }

          _lowQueue = newQueue;
        }
      }
      catch (Exception ex)
      {
        _logger.LogTaskManager(LogLevel.Error, ex.Message);
        throw ex;
      }
      finally
      {
        _mutex.ReleaseMutex();
        _logger.LogTaskManager(LogLevel.Trace, "End: Cancel Session with ID: " + sessionId.ToString(CultureInfo.InvariantCulture));
      }
      return removedTasks;
    }

    /// <summary>Retrieves the next task id.</summary>
    /// <returns>The task id.</returns>
    public int GetNextTaskID()
    {
      // Atomic, so concurrent callers never get the same ID; after int.MaxValue calls the value
      // wraps to a negative number.
      return Interlocked.Increment(ref _nextTaskId);
    }
    /// <summary>Retrieves the current number of documents in the queue.</summary>
    /// <returns>The number of documents based on the state of the queue.</returns>
    public int GetCurrentNumberOfDocuments()
    {
      _mutex.WaitOne();
      // Both counts are read under the mutex, so the sum matches a single moment even while other
      // threads add or remove tasks.
      int count = _highQueue.Count;
      count += _lowQueue.Count;
      _mutex.ReleaseMutex();
      return count;
    }

    /// <summary>Checks the validity of a task for the queue.</summary>
    /// <param name="oSchedulerTask">The task to check.</param>
    public static void ValidateTask(InternalSchedulerTask oSchedulerTask)
    {
      // Rejects a task whose state is Undefined before it enters either queue; Add calls this
      // while holding the mutex, which the finally block releases.
      if (oSchedulerTask.TaskState == eTask.Undefined)
      {
        throw (new Exception("The given key is not in the TaskQueue priority list. Check the TaskState. Given state: " + oSchedulerTask.TaskState));
      }
    }

    #region IDisposable Member
    /// <summary>Releases used resources.</summary>
    /// <remarks>This method is called by applications to release used resources.</remarks>
    public void Dispose() 
    {
      // Do not change this code. Put cleanup code in Dispose(bool) below.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion
    #endregion

    #region Private Methods


    /// <summary>Releases used resources.</summary>
    /// <remarks>This method is called by the public Dispose method.
    /// Note: The parameter <paramref name="disposing"/> determines whether managed resources should be released.</remarks>
    /// <param name="disposing">Indicates whether managed resources should be released.</param>
    private void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!this._disposed)
      {
        // If disposing equals true, dispose all managed resources.
        if (disposing)
        {
          // Release managed resources.
          this._semaphore.Dispose();
          // Threads still blocked in Get are not woken here; call WakeUpAll first so they are not
          // left waiting on a disposed handle.
          this._mutex.Dispose();
        }

        // Note: disposing has been done.
        this._disposed = true;
      }
    }
    #endregion

  }
}
