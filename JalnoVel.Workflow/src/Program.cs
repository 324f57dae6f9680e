/*
 * Runs the process as a Windows service hosting one WorkflowService until it stops.
 */
using System.ServiceProcess;

namespace JalnoVel.Workflow
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new WorkflowService() });
        }
    }
}
