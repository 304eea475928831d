using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Galtarix.Server.Scheduler.Service
{
    /// <summary>
    /// Hosts the scheduler singleton as IScheduler on the endpoint that App.config sets, until Enter
    /// or the end of the input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var scheduler = new SchedulerImpl();
            var host = new ServiceHost(scheduler);
            host.Open();
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                Console.WriteLine("Scheduler listening on " + endpoint.Address.Uri);
            }
            Console.ReadLine();
            scheduler.Close();
            host.Close();
        }
    }
}
