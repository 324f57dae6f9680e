/*
 * Links a task to a message type; its own ID is hidden from property browsers, the link IDs shown
 * read-only.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Listener : BaseDbObject
    {
        [Browsable(false)]
        public int idListener { get; set; }

        [ReadOnly(true)]
        public int idTask { get; set; }

        [ReadOnly(true)]
        public int idMessageType { get; set; }
    }
}
