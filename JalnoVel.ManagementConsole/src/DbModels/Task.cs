/*
 * Describes a task by assembly name, class name and version; only TaskProperties lacks the
 * read-only mark, so it alone is editable in a property grid.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Task : BaseDbObject
    {
        [ReadOnly(true)]
        public int idTask { get; set; }

        [ReadOnly(true)]
        public string AssemblyName { get; set; }

        [ReadOnly(true)]
        public string ClassName { get; set; }

        [ReadOnly(true)]
        public string AssemblyVersion { get; set; }

        public string TaskProperties { get; set; }
    }
}
