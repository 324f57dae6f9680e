/*
 * Supplies the Name and Timestamp shared by the configuration models, both marked read-only for
 * property grids.
 */
using System;
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class BaseDbObject
    {
        [ReadOnly(true)]
        public String Name { get; set; }

        [ReadOnly(true)]
        public DateTime Timestamp { get; set; }
    }
}
