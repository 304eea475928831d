// Stand-in for the batch processing process (MailroomProcess.exe) that BatchProcessingProxy starts
// as "MailroomProcess pipeAddress eventName". The real one fetches batches from a capture system
// that these machines lack; this one hosts IBatchProcessingProcess the same way and never has a
// batch.
using System;
using System.ServiceModel;
using System.Threading;
using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Stubs.MailroomProcess
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: MailroomProcess <pipe address> <event name>");
                return 2;
            }
            var service = new BatchProcessingProcess();
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IBatchProcessingProcess), new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue }, args[0]);
            host.Open();
            EventWaitHandle ready;
            if (!EventWaitHandle.TryOpenExisting(args[1], out ready))
            {
                Console.Error.WriteLine("Cannot open the start-up event " + args[1]);
                host.Abort();
                return 1;
            }
            ready.Set();
            ready.Dispose();
            service.QuitRequested.WaitOne();
            host.Close();
            return 0;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class BatchProcessingProcess : IBatchProcessingProcess
    {
        public readonly ManualResetEvent QuitRequested = new ManualResetEvent(false);

        public BatchProcessingInfo Info { get; private set; }

        public void InitializeProcess(BatchProcessingInfo info)
        {
            Info = info;
        }

        /// <summary>With no capture system there is no batch to start.</summary>
        public void StartProcessNextBatch()
        {
        }

        public eBatchCompletionState WaitForBatchCompletion(TimeSpan timeout)
        {
            return eBatchCompletionState.NoBatches;
        }

        /// <summary>No batch is ever active.</summary>
        public void CancelActiveBatch()
        {
        }

        public void QuitProcess()
        {
            QuitRequested.Set();
        }
    }
}
