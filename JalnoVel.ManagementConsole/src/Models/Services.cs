/*
 * Sorts service descriptions into three separate lists. Each list stays null until it is assigned.
 */
using System.Collections.Generic;

namespace JalnoVel.ManagementConsole.Models
{
    public class Services
    {
        public List<Service> Listeners { get; set; }
        public List<Service> Subscribers { get; set; }
        public List<Service> Workflows { get; set; }
    }
}
