/*
 * Holds one active message row: its IDs, publisher, task, unique ID, timestamp, and JSON body and
 * custom properties.
 */
using Newtonsoft.Json.Linq;
using System;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class ActiveMessage
    {
        public string idMessage { get; set; }

        public int idMessageType { get; set; }

        public int idPublisher { get; set; }

        /// <summary>
        /// As a JToken, Body can hold any JSON shape.
        /// </summary>
        public JToken Body { get; set; }

        public JToken CustomProperties { get; set; }

        public DateTime Timestamp { get; set; }

        public string UniqueID { get; set; }

        public int idTask { get; set; }
    }
}
