/*
 * Runs SchedulerImpl and its parts inside the test process. Each test writes the settings it needs
 * through Settings, builds the scheduler with Start, and reads or sets private state through the
 * Field, SetField and Call helpers. Program paths are set to MissingProgram, so tasks move through
 * the queues by hand or through an in-test IExtractionProcess. xUnit makes a new instance for each
 * test and calls Dispose after it, which closes any scheduler the test left open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using Galtarix.Server.Scheduler;
using Galtarix.Server.Scheduler.BatchProcessing;
using Galtarix.Server.Scheduler.Interface;
using Galtarix.Server.Scheduler.Partitions;
using Galtarix.Server.Scheduler.ResourceHandling;
using Xunit;
using static Galtarix.Tests.TestSupport;

namespace Galtarix.Tests
{
    public class SchedulerTests : IDisposable
    {
        /// <summary>
        /// The test process's own id serves as the client, so the client stays alive for the whole
        /// test. A client that exits has its sessions removed, as the sleep case shows.
        /// </summary>
        private static readonly int ClientProcessId = Process.GetCurrentProcess().Id;
        private SchedulerImpl _scheduler;

        /// <summary>
        /// Settings come as name, value pairs, as in Start("MaxUsedCores", 4). The path is set
        /// after construction, because the constructor rejects MissingProgram as the registry path.
        /// </summary>
        private SchedulerImpl Start(params object[] settings)
        {
            Settings(settings);
            _scheduler = new SchedulerImpl();
            _scheduler.SetExtractionProcessPath(MissingProgram);
            return _scheduler;
        }

        public void Dispose()
        {
            if (_scheduler != null) _scheduler.Close();
        }

        private PartitionManager Partitions { get { return Field<PartitionManager>(_scheduler, "_partitionManager"); } }

        private PartitionInfo Info(string name)
        {
            return _scheduler.GetPartitionInfos().SingleOrDefault(info => info.Name == name);
        }

        private static SchedulerTask Task(eTask state = eTask.eTaskProcess)
        {
            return new SchedulerTask { TaskState = state, Data = new byte[] { 1 } };
        }

        [Fact]
        public void StartReadsTheRegistryCreatesCountersAndCloseStopsAll()
        {
            // Only the path setting is written, and it names MissingProgram, so construction is
            // expected to fail with this registry message.
            Settings("ExtractionProcessFilePath", MissingProgram);
            Exception error = Assert.Throws<Exception>(() => new SchedulerImpl());
            Assert.Equal("Could not find the Extraction Process Path in Registry", error.Message);

            Start();
            Assert.True(PerformanceCounterCategory.Exists(SchedulerHelperClass.PerformanceCounterCategoryName));
            _scheduler.CreateSession("P1", ClientProcessId, 1);
            Assert.Equal(1, SchedulerHelperClass.NumberOfSessions.RawValue);
            // A new partition gets its first extraction process before it has any history.
            Assert.True(WaitFor(() => Info("P1").ExtractionProcessCount == 1));
            _scheduler.Close();
            Assert.Empty(_scheduler.GetPartitionInfos());
            Assert.False(Field<bool>(Field<ResourceManager>(Partitions, "_resourceManager"), "_run"));
            _scheduler = null;
        }

        [Fact]
        public void ActivationCodesPreferAClientsCodesAndHandEmptyCodesOnToTheTask()
        {
            Start();
            var empty = new InitSchedulerObject();
            var codes = new InitSchedulerObject { ImageCode = "I", XDocCode = "X" };
            // The second argument tells the registrations apart. The codes from 2 replace the
            // empty set while they are registered, and once both are gone the empty set stays
            // current.
            _scheduler.Initialize(empty, 1);
            Assert.Same(empty, _scheduler.ActivationCodes);
            _scheduler.Initialize(codes, 2);
            Assert.Same(codes, _scheduler.ActivationCodes);
            _scheduler.Deinitialize(2);
            Assert.Same(empty, _scheduler.ActivationCodes);
            _scheduler.Deinitialize(1);
            Assert.Same(empty, _scheduler.ActivationCodes);

            _scheduler.Initialize(empty, 1);
            int session = _scheduler.CreateSession("P1", ClientProcessId, 1);
            // The queued task is expected to carry EmptyActivationCodes, because the current codes
            // are the empty set.
            _scheduler.ProcessTask(Task(), session);
            InternalSchedulerTask queued = Partitions.GetPartitionByName("P1").TaskQueue.Get();
            Assert.True(queued.EmptyActivationCodes);
        }

        [Fact]
        public void SessionsGetPartitionsAndCanBeCancelledAndClosed()
        {
            Start();
            int first = _scheduler.CreateSession("P1", ClientProcessId, 1);
            int second = _scheduler.CreateSession("P2", ClientProcessId, 1);
            Assert.NotEqual(first, second);
            Assert.Equal(new[] { "P1", "P2" }, _scheduler.GetPartitionInfos().Select(info => info.Name).OrderBy(name => name));
            // No session has this id, so the call fails with a WCF FaultException instead of
            // returning null.
            Assert.Throws<FaultException>(() => _scheduler.WaitForTaskCompletion(second + 100));

            _scheduler.ProcessTask(Task(), first);
            _scheduler.CancelSession(first);
            Assert.Equal(0, Info("P1").QueuedTaskCount);
            // After cancelling, waiting gives null, since no task of the session is left.
            Assert.Null(_scheduler.WaitForTaskCompletion(first));
            _scheduler.CloseSession(first);
            Assert.Equal(0, Info("P1").SessionCount);
            Assert.Throws<FaultException>(() => _scheduler.CancelSession(first));

            // sleep 1 is a client process that exits after about a second, and a sleep command
            // must be on the PATH. Once it has gone, its session is dropped without any
            // CloseSession call, so the count falls from 2 to 1 and the id is no longer known.
            Process client = Process.Start("sleep", "1");
            int third = _scheduler.CreateSession("P2", client.Id, 1);
            Assert.Equal(2, Info("P2").SessionCount);
            Assert.True(WaitFor(() => Info("P2").SessionCount == 1));
            Assert.Throws<FaultException>(() => _scheduler.CancelSession(third));
        }

        [Fact]
        public void ATaskGoesThroughItsPartitionQueueAndComesBackWithItsResult()
        {
            Start();
            int session = _scheduler.CreateSession("P1", ClientProcessId, 1);
            // A task in the Undefined state is refused with a fault and is not queued; the count
            // below shows only the one valid task.
            Assert.Throws<FaultException>(() => _scheduler.ProcessTask(Task(eTask.Undefined), session));
            _scheduler.ProcessTask(Task(), session);
            Assert.Equal(1, Info("P1").QueuedTaskCount);

            // What an extraction process proxy does with the task.
            InternalSchedulerTask task = Partitions.GetPartitionByName("P1").TaskQueue.Get();
            // The result's state, page count and processed info are copied onto the queued task.
            // MarkTaskAsDone then hands the task to its waiting session.
            task.CopyRequiredFromTask(new SchedulerTask { TaskState = eTask.eTaskDone, PageCount = 3, ProcessedInfo = new ProcessedInfo { TotalPageCount = 3, ProcessedPageCount = 3 } });
            Field<BatchSessionManager>(Partitions, "_batchSessionManager").MarkTaskAsDone(task);

            SchedulerTask result = _scheduler.WaitForTaskCompletion(session);
            // The caller gets a plain SchedulerTask, not the internal queue object. It comes
            // without its input Data and with its Metrics stopped. Each result is handed out once,
            // so a second wait gives null.
            Assert.IsNotType<InternalSchedulerTask>(result);
            Assert.Equal(eTask.eTaskDone, result.TaskState);
            Assert.Equal(eReturnCode.eOK, result.ErrorCode);
            Assert.Equal(3, result.PageCount);
            Assert.Equal(3, result.ProcessedInfo.ProcessedPageCount);
            Assert.Null(result.Data);
            Assert.False(result.Metrics.IsRunning);
            Assert.Null(_scheduler.WaitForTaskCompletion(session));
        }

        /// <summary>An extraction process that does each task, returning a copy as the pipe does.</summary>
        private class DoingExtractionProcess : IExtractionProcess
        {
            public bool Quit;
            public void InitializeProcess(ExtractionProcessInfo info) { }
            public void SetNumberOfOCRProcesses(int count) { }
            /// <summary>
            /// Returns a new object, as a reply over a pipe would, so the proxy has to use the
            /// returned task rather than the one it passed.
            /// </summary>
            public SchedulerTask ProcessTask(SchedulerTask task, bool emptyActivationCodes) { return new SchedulerTask(task) { TaskState = eTask.eTaskDone, PageCount = 3 }; }
            public void QuitProcess() { Quit = true; }
        }

        [Fact]
        public void AProxyCountsTheDoneTasksAndRestartsItsProcessAfterTheLimit()
        {
            // A limit of 2 done tasks, after which the proxy restarts its process.
            Settings("ExtractionProcessRestartCounter", 2);
            ExtractionProcessProxy.ExtractionProcessPath = MissingProgram;
            var sessions = new BatchSessionManager();
            int session = sessions.CreateSession(ClientProcessId);
            var partition = new Partition(0, "P", sessions, new ResourceManager());
            var process = new DoingExtractionProcess();
            var proxy = new ExtractionProcessProxy { Partition = partition };
            // The proxy gets a live process (sleep 60) and the in-test IExtractionProcess through
            // its private fields, so it runs without starting a program.
            SetField(proxy, "_process", Process.Start("sleep", "60"));
            SetField(proxy, "_extractionProcess", process);
            proxy.Run(partition.TaskQueue, sessions);
            try
            {
                for (int i = 1; i <= 2; i++)
                {
                    var task = new InternalSchedulerTask(Task(), i, session, false, false);
                    sessions.AddTask(task);
                    partition.TaskQueue.Add(task);
                    Assert.Equal(3, sessions.WaitForTaskCompleted(session).PageCount);
                    if (i == 1)
                    {
                        // After the first task, the proxy reports 1 document with 3 pages.
                        proxy.ResetTimerAndValues(out int documents, out int _, out int pages, out double _, out int _, out bool _);
                        Assert.Equal(new[] { 1, 3 }, new[] { documents, pages });
                    }
                }
                // The second task reaches the limit: the process is told to quit, and as no new one
                // starts here, the proxy leaves its partition.
                Assert.True(Field<System.Threading.Thread>(proxy, "_proxyThread").Join(10000));
                Assert.True(process.Quit);
            }
            finally
            {
                Call(partition, "Close");
            }
        }

        [Fact]
        public void HighPriorityAndReleasingTasksGoFirstAndCancellingKeepsTheOrder()
        {
            // Tasks 1 to 5 belong to sessions 1, 2, 1, 1 and 2. Task 4 is a releasing trigger, and
            // task 5 is the only one built with true as its fourth argument.
            var queue = new TaskQueue();
            queue.Add(new InternalSchedulerTask(Task(), 1, 1, false, false));
            queue.Add(new InternalSchedulerTask(Task(), 2, 2, false, false));
            queue.Add(new InternalSchedulerTask(Task(), 3, 1, false, false));
            queue.Add(new InternalSchedulerTask(Task(eTask.ReleasingTrigger), 4, 1, false, false));
            queue.Add(new InternalSchedulerTask(Task(), 5, 2, true, false));
            // Cancelling session 1 returns its tasks with the releasing trigger first and the rest
            // in the order they were added. That leaves tasks 2 and 5, and 5 comes out first.
            Assert.Equal(new[] { 4, 1, 3 }, queue.CancelSession(1).Select(task => task.TaskID));
            Assert.Equal(5, queue.Get().TaskID);
            Assert.Equal(2, queue.Get().TaskID);
            Assert.Equal(0, queue.GetCurrentNumberOfDocuments());
        }

        [Fact]
        public void TheLoadBalancerSharesTheCpusOutBySessionsAndClosesUnusedPartitions()
        {
            // A one-second wake-up lets the load balancer run several passes within the waits
            // below, and 4 cores are shared out.
            Start("LoadBalancerWakeUpTimeSpan", "00:00:01", "MaxUsedCores", 4);
            int[] p1 = { _scheduler.CreateSession("P1", ClientProcessId, 1), _scheduler.CreateSession("P1", ClientProcessId, 1), _scheduler.CreateSession("P1", ClientProcessId, 1) };
            int p2 = _scheduler.CreateSession("P2", ClientProcessId, 1);
            // Three sessions in P1 against one in P2 split the 4 cores as 3 and 1. Batch info of
            // one-page documents is set for only one session of each partition.
            _scheduler.SetBatchInfo(new BatchStructureInfo { DocumentPageCounts = new List<int> { 1, 1, 1 } }, p1[0]);
            _scheduler.SetBatchInfo(new BatchStructureInfo { DocumentPageCounts = new List<int> { 1 } }, p2);

            Assert.True(WaitFor(() => Info("P1").TargetCpuCount == 3 && Info("P2").TargetCpuCount == 1));
            Assert.Equal(3, Info("P1").TargetExtractionProcessCount);
            Assert.Equal(1, Info("P2").TargetExtractionProcessCount);
            var resources = Field<ResourceManager>(Partitions, "_resourceManager");
            Assert.Equal(4, resources.TargetExtractionProcessCount);
            Assert.True(WaitFor(() => Info("P1").ExtractionProcessCount > 0));

            _scheduler.CloseSession(p2);
            // Once its last session is closed, P2 is removed, and P1 then gets all 4 cores, which
            // is also the resource manager's total.
            Assert.True(WaitFor(() => Info("P2") == null));
            Assert.True(WaitFor(() => Info("P1").TargetCpuCount == 4 && resources.TargetExtractionProcessCount == 4));
        }

        [Fact]
        public void MaxUsedCoresIsCappedByTheSetting()
        {
            Start("MaxUsedCores", 4);
            Assert.Equal(4, _scheduler.MaxUsedCores);
            _scheduler.MaxUsedCores = 8;
            // 8 leaves the value at the configured 4, while 2, which is below it, is taken.
            Assert.Equal(4, _scheduler.MaxUsedCores);
            _scheduler.MaxUsedCores = 2;
            Assert.Equal(2, _scheduler.MaxUsedCores);
        }

        [Fact]
        public void BatchProcessingKeepsItsTargetWithinMinAndMaxBatches()
        {
            Settings("MinBatches", 2, "MaxBatches", 3);
            BatchProcessingProxy.BatchProcessingProcessPath = MissingProgram;
            var manager = new BatchProcessingManager();
            // Start fails because no batch processing program can be started, but the target is
            // already the minimum, 2.
            Assert.ThrowsAny<Exception>(() => manager.Start());
            Assert.Equal(2, manager.GetTargetBatchCount());
            // Each set fails for the same reason, yet the target is still clamped into the range 2
            // to 3: 10 becomes 3 and 0 becomes 2.
            Assert.ThrowsAny<Exception>(() => manager.SetTargetBatchCount(10));
            Assert.Equal(3, manager.GetTargetBatchCount());
            Assert.ThrowsAny<Exception>(() => manager.SetTargetBatchCount(0));
            Assert.Equal(2, manager.GetTargetBatchCount());
            // A proxy left without a process by a failed start stops cleanly.
            var proxy = new BatchProcessingProxy(manager);
            Assert.ThrowsAny<Exception>(() => proxy.Start());
            proxy.Stop();
        }
    }
}
