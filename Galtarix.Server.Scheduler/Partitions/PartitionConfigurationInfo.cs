using System;

namespace Galtarix.Server.Scheduler.Partitions
{
    /// <remarks>
    /// A class containing information of the new extraction
    /// partition configuration
    /// </remarks>
    public class PartitionConfigurationInfo
    {
        /// <summary>
        /// Ep counts refer to extraction processes.
        /// </summary>
        public int TargetEpCount;
        public int CurrentEpCount;
        public DateTime Time;
    }
}
