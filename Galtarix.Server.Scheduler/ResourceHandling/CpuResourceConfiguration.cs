/*
 * Carries one partition's CPU allocation through a LoadBalancer pass: session counts go in, and
 * target CPUs, remainder, utilization and the keep flag come out. It also holds the recognition
 * process counter list, whose length is the extraction process count. Equality compares only that
 * counter list, element by element.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Galtarix.Server.Scheduler.ResourceHandling
{
    [Serializable]
    public class CpuResourceConfiguration
    {
        public readonly string PartitionName;
        public int CurrentCpuCount;
        public int TargetCpuCount;
        /// <summary>
        /// Fractional CPU share dropped when flooring; larger values win leftover CPUs first.
        /// </summary>
        public double Remainder;
        public int SessionCount;
        public int PendingSessionCount;
        public double PartitionUtilization; 
        /// <summary>
        /// Has at least 1 batch running?
        /// </summary>
        public readonly bool HasCpuResources;

        /// <summary>
        /// If true LoadBalancer should not change this partitions configuration.
        /// </summary>
        public bool KeepTargetConfiguration = false;

    	private List<int> _recognitionProcessCountList = new List<int>();

    	/// <summary>
    	/// Leaves PartitionName null; Empty uses this form.
    	/// </summary>
    	public CpuResourceConfiguration(List<int> recognitionProcessCountList)
        {
            _recognitionProcessCountList = recognitionProcessCountList;
        }

        /// <summary>
        /// The counter list starts as the field initializer's empty list.
        /// </summary>
        public CpuResourceConfiguration(int iSessionCount, string sPartitionName, bool bHasCpuResources)
        {
            SessionCount = iSessionCount;
            PartitionName = sPartitionName;
            HasCpuResources = bHasCpuResources;
        }

    	public int ExtractionProcessCount
        {
            get
            {
                if (null != _recognitionProcessCountList)
                    return _recognitionProcessCountList.Count;
                return 0;
            }
        }

		public List<int> RecognitionProcessCounters
		{
			get { return _recognitionProcessCountList; }
			set { _recognitionProcessCountList = value; }
		}

		/// <summary>
		/// Builds a new instance on each access, so changes to one do not affect another.
		/// </summary>
		public static CpuResourceConfiguration Empty
        {
            get
            { return new CpuResourceConfiguration(new List<int>()); }
        }

        /// <summary>
        /// Delegates to ==, so objects of another type compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this == obj as CpuResourceConfiguration;
        }

        [SuppressMessage("Microsoft.Usage", "CA2229:ImplementSerializationConstructors")]
        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Equal when both refer to the same object, both are null, or the counter lists match in
        /// length and values; PartitionName and all counts are ignored.
        /// </summary>
        public static bool operator ==(CpuResourceConfiguration conf1, CpuResourceConfiguration conf2)
        {
            if ((object)conf1 == (object)conf2)
            {
                return true;
            }

            if (((object)conf1 == null) || ((object)conf2 == null))
            {
                return false;
            }

            // Null counters count as none, as in ExtractionProcessCount, since RecognitionProcessCounters
            // can be set to null.
            if (conf1.ExtractionProcessCount != conf2.ExtractionProcessCount)
            {
                return false;
            }

            for (int i = 0; i < conf1.ExtractionProcessCount; i++)
            {
                if (conf1.RecognitionProcessCounters[i] != conf2.RecognitionProcessCounters[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(CpuResourceConfiguration conf1, CpuResourceConfiguration conf2)
        {
            return !(conf1 == conf2);
        }
    }
}
