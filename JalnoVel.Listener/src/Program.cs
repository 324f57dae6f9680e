using System.ServiceProcess;

namespace JalnoVel.Listener
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The host runs this single service; its installed name comes from ProjectInstaller.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ListenerService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
