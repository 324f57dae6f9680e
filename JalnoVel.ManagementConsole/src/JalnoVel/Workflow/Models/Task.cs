using System.Collections.Generic;

namespace JalnoVel.Workflow.Models
{
    /// <summary>
    /// Flattened copy of a workflow task in which the settings fields hold JSON text rather than
    /// objects.
    /// </summary>
    public class Task
    {
        public string Identifier { get; set; }
        public string TaskProperties { get; set; }
        public string RunCondition { get; set; }
        public int TaskID { get; set; }
        public List<string> Next { get; set; }
        public string OnFailure { get; set; }
        public int TaskRetries { get; set; }
        public int IncommingTaskID { get; set; }
        public string IncommingTaskProperties { get; set; }
    }
}
