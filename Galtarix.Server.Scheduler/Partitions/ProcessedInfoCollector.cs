/*
 * Keeps the latest 100 ProcessedInfo records and reports the share of their pages that were
 * processed, pooled over all of them.
 */
using Galtarix.Server.Scheduler.Interface;
using System.Collections.Generic;

namespace Galtarix.Server.Scheduler.Partitions
{
    public class ProcessedInfoCollector
    {
        private readonly LinkedList<ProcessedInfo> _collector = new LinkedList<ProcessedInfo>();

        private const int MAX_SIZE = 100;

        /// <summary>
        /// Pages are pooled rather than each record's ratio averaged. 10 of 20 and 30 of 30 give
        /// 40/50 = 0.8, not 0.75. With no records the value is 1.0.
        /// </summary>
        public double ProcessedPageAverage
        {
            get
            {
                if (_collector.Count == 0) return 1.0;
                int totalPages = 0;
                int processed = 0;
                foreach(ProcessedInfo info in _collector)
                {
                    totalPages += info.TotalPageCount;
                    processed += info.ProcessedPageCount;
                }
                return processed / (double)totalPages;
            }
        }

        public void AddProcessedInfo(ProcessedInfo processedInfo)
        {
            _collector.AddLast(processedInfo);
            // A 101st record pushes out the oldest, so at most 100 remain.
            if(_collector.Count > MAX_SIZE)
            {
                _collector.RemoveFirst();
            }
        }

        public void Clear()
        {
            _collector.Clear();
        }
    }
}
