using System;
using Galtarix.Server.Scheduler.LoadBalancer;
using Galtarix.Server.Scheduler.Partitions;
using Galtarix.Server.Scheduler.ResourceHandling;
using Xunit;
using static Galtarix.Tests.TestSupport;

namespace Galtarix.Tests
{
    public class LoadBalancerTests
    {
        private static Partition NewPartition()
        {
            return new Partition(0, "P", new BatchSessionManager(), new ResourceManager());
        }

        [Fact]
        public void TheHysteresisWeightsEachGapByItsOwnTime()
        {
            Partition partition = NewPartition();
            DateTime now = DateTime.Now;
            partition.PartitionConfigurationInfos.Add(new PartitionConfigurationInfo { CurrentEpCount = 1, TargetEpCount = 1, Time = now.AddSeconds(-10) });
            partition.PartitionConfigurationInfos.Add(new PartitionConfigurationInfo { CurrentEpCount = 1, TargetEpCount = 2, Time = now.AddSeconds(-9) });
            // One process too few for 9 seconds is over the 5 process-seconds that make the switch.
            Assert.Equal(2, Call(new LoadBalancer(), "GetFinalEpCount", 2, partition, false));
        }

        [Fact]
        public void APartitionIdleForAnHourIsNotKept()
        {
            Partition partition = NewPartition();
            typeof(Partition).GetField("_lastUsed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(partition, DateTime.Now.AddMinutes(-60));
            var info = new CpuResourceConfiguration(0, "P", false) { CurrentCpuCount = 1 };
            Call(new LoadBalancer(), "AnalyzeBatchInfo", new HistoricItem(), info, partition, true);
            Assert.False(info.KeepTargetConfiguration);
            Assert.Empty(info.RecognitionProcessCounters);
        }
    }
}
