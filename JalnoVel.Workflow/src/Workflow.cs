using Newtonsoft.Json.Linq;

namespace JalnoVel.Workflow
{
    /// <summary>
    /// Represents a Workflow and Contains a Group of Technical and Business Tasks
    /// This Class is Used as a Container of the Tasks being Processed by the Different Queue Process (Running Tasks OR Asynchronous Tasks)
    /// This Class Must be Kept at the Top Level of a Task Message
    /// </summary>

    public class Workflow
    {
        /// <summary>
        /// ID Uniquily Identifing the Provider Starting a Workflow
        /// </summary>
        public string WorkflowID { get; set; }

        /// <summary>
        /// Unique ID Assigned to the Workflow to Uniquely Identifiy all Tasks that Belong to a Given Workflow
        /// </summary>
        public string UniqueID { get; set; }

        /// <summary>
        /// ID of a Unique Workflow Type Identifing the Type of Messages a Given Workflow Should Process
        /// This ID Determines the BusinessLogic being ran for the Incomming Message and its Given Tasks
        /// 
        /// Example of Tasks that are Specific for a Particular Workflow Type Could be Routing Messages to Different Applications Based on the Incomming Message Type (FileDataService, ClaimantDataService, etc.)
        /// </summary>
        public int WorkflowTypeID { get; set; }

        /// <summary>
        /// Holds Dynamic Properties (CustomeProperties) as Defined by the Workflow Provider. This Will always be a Rabbit Message of Just Properties with the Exception of Node.ServiceKeyValueMappping
        /// </summary>
        public JObject CustomProperties { get; set; }

        /// <summary>
        /// Optional ID the Workflow Provider can Specify to Associate this Given Workflow with itself
        /// </summary>
        public string StepID { get; set; }

        /// <summary>
        /// Current Status of the Workflow
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Current Business Logic Being Processed by a Given Workflow 
        /// </summary>
        public JObject BusinessLogic { get; set; }

        /// <summary>
        /// Incomming Rabbit Message Body
        /// </summary>
        public JObject MessageBody { get; set; }

        /// <summary>
        /// Not in Use
        /// </summary>
        public string WorkflowTypeName { get; set; }

        /// <summary>
        /// Holds the CurrentRetries Indicator for a Given Workflow in Need of Retrying
        /// </summary>
        public int Retries { get; set; }

        /// <summary>
        /// When Present Indicates that the SplitTasks are Running
        /// This is the Origin WorkflowID that will Accept this Split Request
        /// </summary>
        public string SplitID { get; set; }
    }
}
