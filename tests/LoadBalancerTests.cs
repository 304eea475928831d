/*
 * Tests the load balancer's arithmetic through its static methods and its private steps through
 * Call, on partitions made with a new BatchSessionManager and ResourceManager. The cases cover
 * CPUs shared by session count, CPUs split among processes, configuration equality, recovery after
 * a failed pass, hysteresis and dropping an idle partition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        public void CpusAreSharedBySessionsWithTheRemainderToTheLargestShares()
        {
            var partitions = new List<CpuResourceConfiguration>
            {
                new CpuResourceConfiguration(1, "A", true), new CpuResourceConfiguration(2, "B", true), new CpuResourceConfiguration(0, "C", true)
            };
            // Session counts 1, 2 and 0 share 4 CPUs as 1.33, 2.67 and 0. The one CPU left over by
            // the whole parts 1 and 2 goes to B, giving 1, 3, 0, and the method returns false.
            Assert.False(LoadBalancer.AnalyzeSessionData(partitions, false, 4));
            Assert.Equal(new[] { 1, 3, 0 }, new[] { "A", "B", "C" }.Select(name => partitions.Single(p => p.PartitionName == name).TargetCpuCount));
            // One CPU at least for a partition with sessions, taken back from the largest.
            partitions = new List<CpuResourceConfiguration> { new CpuResourceConfiguration(10, "A", true), new CpuResourceConfiguration(1, "B", true), new CpuResourceConfiguration(1, "C", true) };
            LoadBalancer.AnalyzeSessionData(partitions, false, 4);
            Assert.Equal(new[] { 2, 1, 1 }, partitions.Select(p => p.TargetCpuCount));
            Assert.True(LoadBalancer.AnalyzeSessionData(new List<CpuResourceConfiguration> { new CpuResourceConfiguration(0, "A", true) }, false, 2));
        }

        [Fact]
        public void ProcessesSplitTheCpusAndOneCpuCountsAsNone()
        {
            // 7 CPUs over 3 processes is 2 each with 1 left over, which goes to the first. 2 CPUs
            // over 2 processes gives one each, and a single CPU is listed as 0.
            Assert.Equal(new[] { 3, 2, 2 }, LoadBalancer.CalculateCpuListFromFinalExtractionProcessCount(3, 7));
            Assert.Equal(new[] { 0, 0 }, LoadBalancer.CalculateCpuListFromFinalExtractionProcessCount(2, 2));
            double utilization;
            Partition partition = NewPartition();
            // With no history the count is -1. Two one-page entries get all 4, while a single
            // entry of 5 gets 1; only that last call's utilization is checked.
            Assert.Equal(-1, LoadBalancer.GetTargetExtractionProcessCount(new HistoricItem(), partition, 4, out utilization));
            Assert.Equal(4, LoadBalancer.GetTargetExtractionProcessCount(new HistoricItem(new List<int> { 1, 1 }, 0), partition, 4, out utilization));
            Assert.Equal(1, LoadBalancer.GetTargetExtractionProcessCount(new HistoricItem(new List<int> { 5 }, 0), partition, 4, out utilization));
            Assert.Equal(1.25, utilization);
        }

        [Fact]
        public void ConfigurationsWithoutCountersCompareAsHavingNone()
        {
            var none = new CpuResourceConfiguration(new List<int> { 0 }) { RecognitionProcessCounters = null };
            Assert.True(none == CpuResourceConfiguration.Empty);
            Assert.False(none == new CpuResourceConfiguration(new List<int> { 0 }));
        }

        [Fact]
        public void AFailedPassDoesNotBlockTheNextOne()
        {
            var loadBalancer = new LoadBalancer();
            // A LoadBalancer with nothing set up is expected to throw. The second pass runs on
            // another thread, so a lock left held by the failed pass would block it even if that
            // lock were re-entrant. Join gives false after 5 seconds, IsBackground keeps a hung
            // thread from holding the test process open, and Record.Exception swallows whatever
            // the second pass throws.
            Assert.ThrowsAny<Exception>(() => loadBalancer.CalculateTargetConfiguration());
            var next = new System.Threading.Thread(() => Record.Exception(() => loadBalancer.CalculateTargetConfiguration())) { IsBackground = true };
            next.Start();
            Assert.True(next.Join(5000));
        }

        [Fact]
        public void TheHysteresisWeightsEachGapByItsOwnTime()
        {
            Partition partition = NewPartition();
            DateTime now = DateTime.Now;
            partition.PartitionConfigurationInfos.Add(new PartitionConfigurationInfo { CurrentEpCount = 1, TargetEpCount = 1, Time = now.AddSeconds(-10) });
            // The first entry adds no gap for its 1 second. The second lacks one process from 9
            // seconds ago until now, which is 1 x 9 = 9 process-seconds.
            partition.PartitionConfigurationInfos.Add(new PartitionConfigurationInfo { CurrentEpCount = 1, TargetEpCount = 2, Time = now.AddSeconds(-9) });
            // One process too few for 9 seconds is over the 5 process-seconds that make the switch.
            Assert.Equal(2, Call(new LoadBalancer(), "GetFinalEpCount", 2, partition, false));
        }

        [Fact]
        public void APartitionIdleForAnHourIsNotKept()
        {
            Partition partition = NewPartition();
            // Set by reflection to an hour before now. With an empty history, the partition is
            // then expected to drop its target and all its counters.
            typeof(Partition).GetField("_lastUsed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(partition, DateTime.Now.AddMinutes(-60));
            var info = new CpuResourceConfiguration(0, "P", false) { CurrentCpuCount = 1 };
            Call(new LoadBalancer(), "AnalyzeBatchInfo", new HistoricItem(), info, partition, true);
            Assert.False(info.KeepTargetConfiguration);
            Assert.Empty(info.RecognitionProcessCounters);
        }
    }
}
