/*
 * Holds one history entry for a message or workflow and can render it as a JSON-like string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class History
    {
        public string idMessage { get; set; }
        public JToken Body { get; set; }
        public JToken CustomProperties { get; set; }
        public JToken Event { get; set; }
        public DateTime Timestamp { get; set; }
        public int idMessageType { get; set; }
        public int idWorkflowType { get; set; }
        public string idWorkflow { get; set; }
        public string SplitID { get; set; }

        /// <summary>
        /// Only Event, Timestamp, Body and CustomProperties are written; a null Body or
        /// CustomProperties prints the bare word NULL, as in "Body":NULL, and Timestamp goes in
        /// unquoted via DateTime.ToString() in the current culture's format.
        /// </summary>
        public override string ToString()
        {
            return "{\"Event\" :" + JsonConvert.SerializeObject(Event) +
                ", \"Timestamp\":" + Timestamp.ToString() +
                ", \"Body\":" + (Body != null ? JsonConvert.SerializeObject(Body) : "NULL") +
                ", \"CustomProperties\":" + (CustomProperties != null ? JsonConvert.SerializeObject(CustomProperties) : "NULL") + "}";
        }
    }
}
