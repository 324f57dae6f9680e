using System.Collections.Generic;

namespace JalnoVel.Workflow
{
    /// <summary>
    /// Indicates the Business Logic for a Given Workflow WorkflowTypeID
    /// </summary>
    public class BusinessLogic
    {
        /// <summary>
        /// Default Workflow Retries Per Task is to retry 0 times
        /// </summary>
        public int TaskRetries { get; set; }

        /// <summary>
        /// String Indicating the Technical Task to Run when a Workflow Task retries was exceeded and OnFailure was defined
        /// </summary>
        public string OnFailure { get; set; }

        /// <summary>
        /// The Starting Point of the Workflow which Indicates a Technical Task to Start With
        /// </summary>
        public Task Start { get; set; }

        /// <summary>
        /// Contains a List of All the Tasks in the Workflow
        /// </summary>
        public List<Task> Tasks { get; set; }
    }
}
