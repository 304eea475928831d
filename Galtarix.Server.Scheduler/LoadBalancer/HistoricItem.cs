/*
 * Holds a list of page counts, one per document, with a session id and the local time the object
 * was built. Append merges the counts of another item into this one.
 */
using System;
using System.Collections.Generic;

namespace Galtarix.Server.Scheduler.LoadBalancer
{
    public class HistoricItem
    {
        private readonly List<int> _documentPageCount;

        /// <summary>
        /// The given list is stored by reference, not copied, so later changes to it through the
        /// caller or DocumentStructure show up in DocumentCount.
        /// </summary>
        public HistoricItem(List<int> documentPageCount, int sessionId)
        {
            _documentPageCount = documentPageCount;
            SessionId = sessionId;
            CreationTime = DateTime.Now;
        }

        /// <summary>
        /// Without arguments the item has no documents and session id -1.
        /// </summary>
        public HistoricItem()
        {
            _documentPageCount = new List<int>();
            SessionId = -1;
            CreationTime = DateTime.Now;
        }

        public int SessionId { get; private set; }

        public DateTime CreationTime { get; private set; }

        public int DocumentCount
        {
            get { return _documentPageCount.Count; }
        }

        public List<int> DocumentStructure
        {
            get { return _documentPageCount; }
        }

        /// <summary>
        /// Only the other item's page counts are added, at the end; its SessionId and CreationTime
        /// are ignored.
        /// </summary>
        public void Append(HistoricItem oHistItem)
        {
            _documentPageCount.AddRange(oHistItem.DocumentStructure);
        }
    }
}
