/*
 * Starts the scheduler service as a mono child process, reads its listening address from the first
 * line it prints, and drives one session through a NetTcp channel with no security. The session
 * goes through initialisation, creation, batch info, one queued task, cancellation and closing.
 * The test then writes a blank line to the service's input and expects it to exit, killing the
 * process in the finally block if it has not.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using Galtarix.Server.Scheduler.Interface;
using Xunit;
using static Galtarix.Tests.TestSupport;

namespace Galtarix.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void AClientRunsASessionOverTheServiceEndpoint()
        {
            Settings();
            string service = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ServerSchedulerService.exe");
            var host = Process.Start(new ProcessStartInfo("mono", service) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                // The first output line is expected to read "Scheduler listening on " followed by
                // the endpoint address, so removing that prefix leaves the address the channel
                // factory needs.
                string address = host.StandardOutput.ReadLine().Replace("Scheduler listening on ", "");
                var factory = new ChannelFactory<IScheduler>(new NetTcpBinding(SecurityMode.None), address);
                IScheduler scheduler = factory.CreateChannel();
                scheduler.SetExtractionProcessPath(MissingProgram);
                scheduler.Initialize(new InitSchedulerObject { ImageCode = "I" }, 1);
                int session = scheduler.CreateSession("P1", Process.GetCurrentProcess().Id, 1);
                scheduler.SetBatchInfo(new BatchStructureInfo { DocumentPageCounts = new List<int> { 2 } }, session);
                scheduler.ProcessTask(new SchedulerTask { TaskState = eTask.eTaskProcess }, session);
                PartitionInfo partition = Assert.Single(scheduler.GetPartitionInfos());
                Assert.Equal("P1", partition.Name);
                // The single ProcessTask call above leaves exactly one task queued in partition
                // P1.
                Assert.Equal(1, partition.QueuedTaskCount);
                scheduler.CancelSession(session);
                // After cancellation, waiting on the session is expected to return null rather
                // than a completed task.
                Assert.Null(scheduler.WaitForTaskCompletion(session));
                scheduler.CloseSession(session);
                // Closing a session that is already closed must reach the client as a service
                // fault.
                Assert.ThrowsAny<FaultException>(() => scheduler.CloseSession(session));
                factory.Close();
                // The blank line tells the service to shut down, and the test allows it 30000 ms
                // to exit.
                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(30000));
            }
            finally
            {
                // This runs on every failure path, so a failed assertion does not leave the
                // service process running.
                if (!host.HasExited) host.Kill();
            }
        }
    }
}
