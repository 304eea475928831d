/*
 * Keeps the scheduler's shared performance counters in static fields, which InitPerformanceCounter
 * fills by reflection, and five one-hour rolling sums held in FloatingAverageCounter objects. The
 * counter fields stay null until InitPerformanceCounter has run, so it must be called before any
 * of them is written. FloatingAverageCounter keeps a time-stamped queue behind a lock, so inserts
 * and reads may come from different threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Galtarix.Server.Scheduler
{
    /// <summary>
    /// The scheduler's performance counters (one custom category, a counter of each field's name)
    /// and its floating averages.
    /// </summary>
    public static class SchedulerHelperClass
    {
        public const string PerformanceCounterCategoryName = "Galtarix Server Scheduler";

        /// <summary>
        /// Null until InitPerformanceCounter runs. The field's name is also the counter's name and
        /// help text in the category, so renaming a field renames the counter.
        /// </summary>
        public static PerformanceCounter NumberOfSessions;
        public static PerformanceCounter NumberOfBatchesProcessed;
        public static PerformanceCounter NumberOfPagesProcessed;
        public static PerformanceCounter NumberOfDocumentsProcessed;
        public static PerformanceCounter NumberOfDocumentsProcessedServer1;
        public static PerformanceCounter NumberOfDocumentsProcessedServer2;
        public static PerformanceCounter AvgNumberOfPagesProcessed;
        public static PerformanceCounter AvgNumberOfDocumentsProcessed;
        public static PerformanceCounter AvgNumberOfDocumentsProcessedServer1;
        public static PerformanceCounter AvgNumberOfDocumentsProcessedServer2;
        public static PerformanceCounter UtilizationOfExtractionProcessInPercent;
        public static PerformanceCounter NumberOfActiveExtractionProcesses;
        public static PerformanceCounter NumberOfRecognitionProcesses;
        public static PerformanceCounter NumberOfExtractionProcesses;
        public static PerformanceCounter NumberOfAutomaticRestartsOfExtractionProcess;
        public static PerformanceCounter NumberOfMailroomProcesses;
        public static PerformanceCounter NumberOfAutomaticRestartsOfMailroomProcess;
        public static PerformanceCounter NumberOfAutomaticRestartsOfMailroomProcessWithError;

        public static readonly FloatingAverageCounter FloatAvgNumberOfBatches = new FloatingAverageCounter();
        public static readonly FloatingAverageCounter FloatAvgNumberOfPages = new FloatingAverageCounter();
        public static readonly FloatingAverageCounter FloatAvgNumberOfDocuments = new FloatingAverageCounter();
        public static readonly FloatingAverageCounter FloatAvgNumberOfDocumentsServer1 = new FloatingAverageCounter();
        public static readonly FloatingAverageCounter FloatAvgNumberOfDocumentsServer2 = new FloatingAverageCounter();

        /// <summary>Creates the category when it is missing and opens every counter at 0.</summary>
        public static void InitPerformanceCounter()
        {
            // Every public static PerformanceCounter field, 18 here, becomes one counter. Fields
            // of other types, such as the FloatingAverageCounter ones, are skipped.
            FieldInfo[] counters = typeof(SchedulerHelperClass).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.FieldType == typeof(PerformanceCounter)).ToArray();
            // The category is built only when it is absent, so its counters are fixed when it is
            // first created. A field added later has no counter in an existing category, and
            // opening it below fails until the category is deleted and created again.
            if (!PerformanceCounterCategory.Exists(PerformanceCounterCategoryName))
            {
                var data = new CounterCreationDataCollection();
                foreach (FieldInfo counter in counters)
                {
                    data.Add(new CounterCreationData(counter.Name, counter.Name, PerformanceCounterType.NumberOfItems32));
                }
                PerformanceCounterCategory.Create(PerformanceCounterCategoryName, "Galtarix server scheduler", PerformanceCounterCategoryType.SingleInstance, data);
            }
            foreach (FieldInfo counter in counters)
            {
                // Opened with readOnly false so that RawValue can be set. Setting it to 0 clears
                // any value the shared counter still holds from before.
                counter.SetValue(null, new PerformanceCounter(PerformanceCounterCategoryName, counter.Name, false) { RawValue = 0 });
            }
        }

        public static string GetAssemblyPath()
        {
            return Path.GetDirectoryName(typeof(SchedulerHelperClass).Assembly.Location);
        }
    }

    /// <summary>Sums the items inserted within the last hour.</summary>
    public class FloatingAverageCounter
    {
        private readonly Queue<KeyValuePair<DateTime, double>> _items = new Queue<KeyValuePair<DateTime, double>>();

        public void Increment()
        {
            InsertItem(1);
        }

        public void InsertItem(double value)
        {
            lock (_items)
            {
                _items.Enqueue(new KeyValuePair<DateTime, double>(DateTime.Now, value));
            }
        }

        /// <summary>
        /// Returns a sum, not a mean, so with Increment alone it is the number of events in the
        /// past hour. Old entries are dropped only here, so without reads the queue keeps growing.
        /// Example: entries at 10:00, 10:30 and 11:10, read at 11:20, give a limit of 10:20; the
        /// first entry is dropped and the result is 2.
        /// </summary>
        public double GetFloatingAverageCounterPerHour()
        {
            lock (_items)
            {
                DateTime limit = DateTime.Now.AddHours(-1);
                // Pruning stops at the first entry that is not older than the hour, relying on the
                // queue holding entries in insertion order, oldest first.
                while (_items.Count > 0 && _items.Peek().Key < limit)
                {
                    _items.Dequeue();
                }
                return _items.Sum(item => item.Value);
            }
        }
    }
}
