/*
 * Describes one service as a plain property bag. The System.ComponentModel attributes tell
 * property-grid style editors to show Name and ExeName read-only. Status uses the Windows service
 * state enumeration.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace JalnoVel.ManagementConsole.Models
{
    public class Service
    {

        public string ApplicationDomain { get; set; }

        [ReadOnly(true)]
        public string Name { get; set; }

        /// <summary>
        /// Browsable(false) hides the connection string from such editors, while code can still set
        /// it.
        /// </summary>
        [Browsable(false)]
        public string ConnectionString { get; set; }

        public ServiceControllerStatus Status { get; set; }

        [ReadOnly(true)]
        public string ExeName { get; set; }

    }
}
