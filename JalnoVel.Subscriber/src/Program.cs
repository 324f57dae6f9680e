using System.ServiceProcess;

namespace JalnoVel.Subscriber
{
    /// <summary>
    /// Hosts SubscriberService under the service control manager; it cannot be run directly as a
    /// console program.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SubscriberService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
