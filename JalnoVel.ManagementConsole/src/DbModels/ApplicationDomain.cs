/*
 * Adds a read-only integer ID to the inherited name and timestamp.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class ApplicationDomain : BaseDbObject
    {
        [ReadOnly(true)]
        public int idApplicationDomain { get; set; }
    }
}
