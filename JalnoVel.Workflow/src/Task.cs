using Newtonsoft.Json.Linq;

using System.Collections.Generic;

namespace JalnoVel.Workflow
{
    /// <summary>
    /// Represents a Task (Either Technical or Business) that Comes as a Simple Schema Type from a Provider Implementation
    /// </summary>

    public class Task
    {
        /// <summary>
        /// When Not Null it Indicates that this Task is a Business Task and Holds a Unique Identifier for a Business Task
        /// This Unique Identifier is Used to Determine the Next List of Business Tasks and Hold the Execution State of the Task in the DB
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Holds any Properties Defined for this Task (Dynamic Per Developer and Task)
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public JObject TaskProperties { get; set; }

        /// <summary>
        /// When a TaskID Is Assigned to a Conditional Routing it Indicates that the Current Task is Sequenced and the Conditional Routing Will Dictate the Next Sequence
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public JObject RunCondition { get; set; }

        /// <summary>
        /// Used to indicate the TaskID a Next Technical Task will Use to Access its Assembly (Dynamically Loaded) Inside the Shared Folder 
        /// </summary>
        public int TaskID { get; set; }

        /// <summary>
        /// When Not Null The Value Stored in this Property Indicates the Current Task is Asynchronous and has a NextIdentifier (List of Active Business Tasks OR Terminal Task)
        /// </summary>
        public List<string> Next { get; set; }

        /// <summary>
        /// When Not Null the Value Stored in this Property Indicates the Task is Sequential and Will Run the OnFailure Task When this Task Returns with a Non 0 Code
        /// </summary>
        public string OnFailure { get; set; }

        /// <summary>
        /// Indicates the Number of Retries per Task the Workflow Should Allow
        /// </summary>
        public int TaskRetries { get; set; }

        /// <summary>
        /// Internal Property Used to Hold the Previous Tasks Dynamic Object Properties
        /// 
        /// Previous Tasks NOT Limited to DB BusinessTasks Identifiers ONLY, Claim Tasks and Technical Tasks Must Also Contain a Unique Identifier
        /// to the current assembly being loaded and ran by the workflow
        /// </summary>
        public int IncommingTaskID { get; set; }

        /// <summary>
        /// Holds the Dynamic Object Message of the Incomming Task Message
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public JObject IncommingTaskProperties { get; set; }
    }
}
