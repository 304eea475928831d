/*
 * Formats each log entry as one line and passes it to Trace through one shared instance. Each
 * method fixes the component name. Only the three proxy methods take an id; the others always
 * write 0.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Galtarix.Server.Scheduler
{
    /// <summary>
    /// Writes one line an entry (time, level, component, id, message) through
    /// System.Diagnostics.Trace; the listeners in the service's App.config say where it goes.
    /// </summary>
    public class SchedulerLogger
    {
        private static readonly SchedulerLogger _instance = new SchedulerLogger();

        public static SchedulerLogger GetInstance()
        {
            return _instance;
        }

        public void LogScheduler(LogLevel level, string message) { Write(level, "Scheduler", 0, message); }
        public void LogBatchProcessingManager(LogLevel level, string message) { Write(level, "BatchProcessingManager", 0, message); }
        public void LogLoadBalancer(LogLevel level, string message) { Write(level, "LoadBalancer", 0, message); }
        public void LogSessionManager(LogLevel level, string message) { Write(level, "SessionManager", 0, message); }
        public void LogTaskManager(LogLevel level, string message) { Write(level, "TaskManager", 0, message); }
        public void LogExtractionManager(LogLevel level, string message) { Write(level, "ExtractionManager", 0, message); }
        public void LogResourceManager(LogLevel level, string message) { Write(level, "ResourceManager", 0, message); }
        public void LogBatchProcessingProxy(LogLevel level, int id, string message) { Write(level, "BatchProcessingProxy", id, message); }
        public void LogSessionProxy(LogLevel level, int id, string message) { Write(level, "SessionProxy", id, message); }
        public void LogExtractionProxy(LogLevel level, int id, string message) { Write(level, "ExtractionProxy", id, message); }

        /// <summary>
        /// The time is local, to the millisecond. InvariantCulture keeps the separators the same on
        /// every machine, because ':' in a custom format is the culture's time separator. The level
        /// is written through its ToString, and the fields are separated by single spaces.
        /// </summary>
        private static void Write(LogLevel level, string component, int id, string message)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3} {4}", DateTime.Now, level, component, id, message));
        }
    }
}
