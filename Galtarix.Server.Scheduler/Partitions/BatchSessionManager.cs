/*
 * Tracks batch sessions. Each session is tied to a client process id and holds the tasks submitted
 * for it, plus a queue of finished tasks that a caller can wait on. BatchSessionManager hands out
 * rising integer ids and keeps the sessions in a dictionary under its own mutex. It forwards
 * AddTask, MarkTaskAsDone, CancelSession and WaitForTaskCompleted to the session found by id. Each
 * BatchSession guards its lists with a second mutex and wakes a waiting caller through a one-slot
 * semaphore when a task is marked done. A session raises BatchSessionProxyExited with its id when
 * its client process exits, until CloseSession disposes it.
 */
using System;
using System.Collections.Generic;
using Galtarix.Server.Scheduler.Interface;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace Galtarix.Server.Scheduler.Partitions
{
    /// <summary>
    /// _taskList, _taskDoneQueue and _threadSleepCounter are only read or changed while _mutex is
    /// held, in every method that touches them.
    /// </summary>
    internal class BatchSession : IDisposable
    {
        public delegate void BatchSessionProxyExitedEventHandler(object sender, int id);

        /// <summary>
        /// The int passed to subscribers is the session id, not the process id.
        /// </summary>
        public event BatchSessionProxyExitedEventHandler BatchSessionProxyExited;

        private void SessionProcessExited(object sender, EventArgs e)
        {
            if (BatchSessionProxyExited != null)
                BatchSessionProxyExited(this, _sessionId);
        }

        private readonly Semaphore _semaphore;
        private readonly Mutex _mutex;
        /// <summary>
        /// Counts WaitForTaskCompleted calls that are about to wait on _semaphore. MarkTaskAsDone
        /// lowers it once per release, so it releases only when a waiter has been counted.
        /// </summary>
        private int _threadSleepCounter;
        private readonly List<InternalSchedulerTask> _taskList;
        private readonly Queue<InternalSchedulerTask> _taskDoneQueue;
        private readonly SchedulerLogger _logger;
        private readonly int _sessionId;
        private readonly Process _sessionProcess;

        public BatchSession(int processId, int sessionId)
        {
            _logger = SchedulerLogger.GetInstance();
            _sessionId = sessionId;

            _mutex = new Mutex();
            // Starts unsignalled with a maximum count of 1. It carries only the wake-up; the
            // finished task itself is read from _taskDoneQueue.
            _semaphore = new Semaphore(0, 1);

            _taskList = new List<InternalSchedulerTask>();
            _taskDoneQueue = new Queue<InternalSchedulerTask>();

            _logger.LogSessionProxy(LogLevel.LogLevelDev, _sessionId, "Create BatchSession: ProcessID " + processId.ToString(CultureInfo.InvariantCulture) + " SessionID " + sessionId.ToString(CultureInfo.InvariantCulture));

            try
            {
                // GetProcessById fails when no process has this id, and setting
                // EnableRaisingEvents can fail without enough rights. Either failure is logged and
                // rethrown as a plain Exception naming administration rights, without the original
                // as inner exception.
                _sessionProcess = Process.GetProcessById(processId);
                _sessionProcess.EnableRaisingEvents = true;
                // When the client process exits, BatchSessionProxyExited passes on this session's
                // Id, until Dispose stops watching it.
                _sessionProcess.Exited += SessionProcessExited;
            }
            catch (Exception ex)
            {
                _logger.LogSessionProxy(LogLevel.LogLevelWarning, _sessionId, "Could not access EnableRaiseEvents. Administration rights required. Message: " + ex.Message);
                throw new Exception("Could not run without administration rights");
            }
        }

        /// <summary>
        /// While the list is non-empty, WaitForTaskCompleted waits instead of returning null.
        /// </summary>
        public void Add(InternalSchedulerTask oTask)
        {
            _mutex.WaitOne();
            _taskList.Add(oTask);
            _mutex.ReleaseMutex();
            _logger.LogSessionProxy(LogLevel.LogLevelDev, _sessionId, "Add Task with ID: " + oTask.TaskID.ToString(CultureInfo.InvariantCulture));
        }

        internal void MarkTaskAsDone(InternalSchedulerTask oTask)
        {
            _mutex.WaitOne();
            // A task missing from the list is logged as an error but is still cleared and queued,
            // so a waiter still receives it.
            if (!_taskList.Remove(oTask))
            {
                _logger.LogSessionProxy(LogLevel.LogLevelError, _sessionId, "Remove task from task list failed.");
            }
            oTask.Data = null;
            _taskDoneQueue.Enqueue(oTask);
            // The counter is lowered here under the mutex, so the waiter's timeout path can tell a
            // late signal from none.
            if (_threadSleepCounter > 0)
            {
                _threadSleepCounter--;
                _semaphore.Release(1);
            }
            _mutex.ReleaseMutex();
            _logger.LogSessionProxy(LogLevel.LogLevelDev, _sessionId, "MarkTaskAsDone - ID: " + oTask.TaskID.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns one of three things. It gives the oldest finished task first. It gives null once
        /// nothing is finished or outstanding. After 30 seconds with no finished task, it gives a
        /// new task whose ErrorCode is Timeout, and the session's tasks stay outstanding for the
        /// next call.
        /// </summary>
        public InternalSchedulerTask WaitForTaskCompleted()
        {
            InternalSchedulerTask task;
            while (true)
            {
                _mutex.WaitOne();
                if (_taskDoneQueue.Count > 0)
                {
                    task = _taskDoneQueue.Dequeue();
                    // The mutex is still held after break and is released after the loop.
                    break;
                }
                // The done queue is checked first, so finished tasks are handed out even after the
                // outstanding list is empty.
                if (_taskList.Count == 0)
                {
                    _mutex.ReleaseMutex();
                    return null;
                }

                var timeSpan = new TimeSpan(0, 0, 30);
                _threadSleepCounter++;
                // SignalAndWait releases the mutex and starts the wait in one step, so a
                // MarkTaskAsDone between unlock and wait cannot be missed. The mutex is not held
                // on return in either outcome.
                bool haveBeenSignaled = WaitHandle.SignalAndWait(_mutex, _semaphore, timeSpan, false);

                // After a wake-up the loop locks again and rereads the queue rather than assuming
                // a task is there.
                if (haveBeenSignaled) continue;

                // On a timeout the counter is lowered here, unless a MarkTaskAsDone came after the
                // timeout: it lowered the counter already, and its signal is taken and its task read.
                _mutex.WaitOne();
                bool signaledAfterTimeout = _semaphore.WaitOne(0);
                if (!signaledAfterTimeout) _threadSleepCounter--;
                _mutex.ReleaseMutex();
                if (signaledAfterTimeout) continue;

                var taskItem = new SchedulerTask {ErrorCode = eReturnCode.Timeout};
                return new InternalSchedulerTask(taskItem, -1, -1, false, false);
            }

            _mutex.ReleaseMutex();
            return task;
        }

        /// <summary>
        /// Drops the given tasks from the outstanding list without queueing them as done. Tasks not
        /// in the list are skipped by List.Remove.
        /// </summary>
        public void CancelSession(IEnumerable<InternalSchedulerTask> removedTasks)
        {
            try
            {
                _mutex.WaitOne();
                _logger.LogSessionProxy(LogLevel.LogLevelDev, _sessionId, "CancelSession");
                foreach (var oTask in removedTasks)
                {
                    _taskList.Remove(oTask);
                }
            }
            catch (Exception ex)
            {
                _logger.LogSessionProxy(LogLevel.LogLevelError, _sessionId, ex.Message);
                throw;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        private bool _disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Exited is unhooked before the process is disposed, so no exit is reported afterwards.
        /// _disposed turns repeated calls into no-ops.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _sessionProcess.Exited -= SessionProcessExited;
                    _sessionProcess.Dispose();
                    _semaphore.Dispose();
                    _mutex.Dispose();
                }
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// _mutex guards the dictionary and the id counter. It is held only for lookups and changes,
    /// never during a session's wait.
    /// </summary>
    public class BatchSessionManager
    {
        private readonly Dictionary<int, BatchSession> _batchSessions;
        private int _nextSessionId;
        private readonly Mutex _mutex;

        private readonly SchedulerLogger _logger;

        public BatchSessionManager()
        {
            _logger = SchedulerLogger.GetInstance();
            _logger.LogSessionManager(LogLevel.LogLevelDev, "Create BatchSessionManager");

            _batchSessions = new Dictionary<int, BatchSession>();
            _mutex = new Mutex();
        }

        public int CreateSession(int processId)
        {
            _logger.LogSessionManager(LogLevel.LogLevelDev, "Begin: CreateSession");
            _mutex.WaitOne();
            int sessionId;
            try
            {
                // The id is taken before the session is built, so a failed construction still uses
                // it up. If building session 3 throws, the next session gets 4. Ids are never
                // reused after CloseSession.
                sessionId = _nextSessionId++;
                var session = new BatchSession(processId, sessionId);
                _batchSessions.Add(sessionId, session);
                _logger.LogSessionManager(LogLevel.LogLevelInfo, "CreateSession, SessionID: " + sessionId.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, e.Message);
                throw;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            _logger.LogSessionManager(LogLevel.LogLevelDev, "End: CreateSession");
            return sessionId;
        }

        public void CancelSession(int sessionId, IEnumerable<InternalSchedulerTask> removedTasks)
        {
            try
            {
                BatchSession session = InternalGetSessionById(sessionId);

                _logger.LogSessionManager(LogLevel.LogLevelDev, "Begin: Cancel Session with ID: " + sessionId.ToString(CultureInfo.InvariantCulture));

                if (session != null)
                {
                    session.CancelSession(removedTasks);
                }
                _logger.LogSessionManager(LogLevel.LogLevelInfo, "Session Canceled, ID: " + sessionId.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, e.Message);
                throw;
            }
        }


        public void CloseSession(int sessionId)
        {
            _mutex.WaitOne();
            try
            {
                _logger.LogSessionManager(LogLevel.LogLevelDev, "Begin: Close Session with ID: " + sessionId.ToString(CultureInfo.InvariantCulture));
                // An unknown id makes the indexer throw KeyNotFoundException before anything is
                // removed. The catch logs and rethrows it, and finally still releases the mutex.
                var session = _batchSessions[sessionId];
                _batchSessions.Remove(sessionId);
                session.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, e.Message);
                throw;
            }
            finally
            {
                _mutex.ReleaseMutex();
                _logger.LogSessionManager(LogLevel.LogLevelDev, "End: Close Session with ID: " + sessionId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// An unknown id throws KeyNotFoundException, which is logged and rethrown. Every caller
        /// therefore gets a session or an exception, and the mutex covers only the dictionary read.
        /// </summary>
        private BatchSession InternalGetSessionById(int sessionId)
        {
            BatchSession session = null;
            _mutex.WaitOne();

            try
            {
                session = _batchSessions[sessionId];
            }
            catch (Exception e)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, e.Message);
                throw;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            return session;
        }

        public void AddTask(InternalSchedulerTask task)
        {
            try
            {
                var session = InternalGetSessionById(task.SessionID);
                session.Add(task);
            }
            catch (Exception ex)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, ex.Message);
                throw;
            }
        }

        public void MarkTaskAsDone(InternalSchedulerTask task)
        {
            try
            {
                var session = InternalGetSessionById(task.SessionID);
                session.MarkTaskAsDone(task);
            }
            catch (Exception ex)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, "MarkTaskAsDone: " + ex.Message);
                throw;
            }
        }
        
        /// <summary>
        /// The manager mutex is released once the lookup returns. A wait of up to 30 seconds per
        /// pass in one session therefore does not hold up calls for other sessions.
        /// </summary>
        public InternalSchedulerTask WaitForTaskCompleted(int sessionId)
        {
            try
            {
                var session = InternalGetSessionById(sessionId);
                _logger.LogSessionManager(LogLevel.LogLevelDev, "Session " + sessionId.ToString(CultureInfo.InvariantCulture) + " WaitForTaskCompleted - Start");
                var task = session.WaitForTaskCompleted();
                _logger.LogSessionManager(LogLevel.LogLevelDev, "Session " + sessionId.ToString(CultureInfo.InvariantCulture) + " WaitForTaskCompleted - End");
                return task;
            }
            catch (Exception e)
            {
                _logger.LogSessionManager(LogLevel.LogLevelError, e.Message);
                throw;
            }
        }

        public bool IsValidSessionId(int sessionId)
        {
            _mutex.WaitOne();
            try
            {
                return _batchSessions.ContainsKey(sessionId);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        public int SessionCount()
        {
            return _batchSessions.Count;
        }

        public bool HasSessions
        {
            get
            {
                return _batchSessions.Count > 0;
            }
        }

        internal BatchSession GetSessionById(int sessionId)
        {
            return InternalGetSessionById(sessionId);
        }
    }
}
