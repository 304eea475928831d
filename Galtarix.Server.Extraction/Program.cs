using System;
using System.ServiceModel;
using System.Threading;
using Galtarix.Server.Scheduler.Interface;

namespace Galtarix.Server.Extraction
{
    /// <summary>
    /// Started by the scheduler's ExtractionProcessProxy as "ExtractionProcess pipeAddress eventName":
    /// hosts IExtractionProcess on the pipe, sets the event once it is ready and runs until
    /// QuitProcess.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ExtractionProcess <pipe address> <event name>");
                return 2;
            }
            var service = new ExtractionProcessService(new ToolkitLicensing());
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IExtractionProcess), new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue }, args[0]);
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
}
