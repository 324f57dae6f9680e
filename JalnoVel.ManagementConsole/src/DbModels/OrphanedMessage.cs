/*
 * Holds one orphaned message row, with the same fields as ActiveMessage except UniqueID.
 */
using Newtonsoft.Json.Linq;
using System;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class OrphanedMessage
    {
        public string idMessage { get; set; }

        public int idMessageType { get; set; }

        public int idPublisher { get; set; }

        public JToken Body { get; set; }

        public JToken CustomProperties { get; set; }

        public DateTime Timestamp { get; set; }

        public int idTask { get; set; }
    }
}
