/*
 * Links a publisher to a task and message type; its own ID is hidden from property browsers and
 * the link IDs are read-only.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Publication : BaseDbObject
    {
        [Browsable(false)]
        public int idPublication { get; set; }

        [ReadOnly(true)]
        public int idPublisher { get; set; }

        [ReadOnly(true)]
        public int idTask { get; set; }

        [ReadOnly(true)]
        public int idMessageType { get; set; }
    }
}
