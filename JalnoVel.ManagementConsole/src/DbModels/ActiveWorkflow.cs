/*
 * Holds one active workflow instance row: its IDs and type, current step, success and orphan
 * flags, retry count, split ID, and JSON body and custom properties.
 */
using Newtonsoft.Json.Linq;
using System;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class ActiveWorkflow
    {
        public string idWorkflow { get; set; }

        public string UniqueID { get; set; }

        public int idWorkflowType { get; set; }

        public JToken CustomProperties { get; set; }

        public DateTime Timestamp { get; set; }

        public string StepID { get; set; }

        public bool Success { get; set; }

        public JToken Body { get; set; }

        public bool Orphan { get; set; }

        public int Retries { get; set; }

        public string SplitID { get; set; }
    }
}
