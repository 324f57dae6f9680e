/*
 * Passes the current message body to the workflow client, using a client built from the task
 * properties, and returns the same input object with Status set. Any exception, including one
 * thrown by the client, is recorded as a Failure with its message, and MessageBodyJson is left
 * unchanged either way.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.Workflow
{
    /// <summary>
    /// Starts a workflow with the message body and reports the outcome in Status.
    /// </summary>
    public class WorkflowPublisher : IWorkflowTask
    {
        /// <summary>
        /// Because the input object is returned after being modified, the caller's reference sees
        /// the updated Status and ErrorMessage.
        /// </summary>
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage output = input;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for WorkflowPublisher cannot be NULL");
                }

                // Fields are not checked before the client call.
                WFConfig taskProperties = JsonConvert.DeserializeObject<WFConfig>(taskPropertiesJson);

                // A new client is created on each run from ConnectionString.
                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

                // CustomProperties is passed through as deserialized and can be null when it is
                // missing from the JSON.
                client.PublishWorkflow(taskProperties.ApplicationDomainName, taskProperties.WorkflowTypeName, taskProperties.PublisherIdentity,
                    taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties);
                output.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                output.Status = TaskStatus.Failure;
                // Only the exception text is kept, not the exception itself.
                output.ErrorMessage = ex.Message;
            }
            return output;
        }
    }
    /// <summary>
    /// The properties are internal, so JsonProperty is needed for Json.NET to populate them.
    /// </summary>
    internal class WFConfig
    {
        [JsonProperty]
        internal string ConnectionString { get; set; }
        [JsonProperty]
        internal string ApplicationDomainName { get; set; }
        [JsonProperty]
        internal string WorkflowTypeName { get; set; }
        [JsonProperty]
        internal string PublisherIdentity { get; set; }
        [JsonProperty]
        internal string PublisherSecret { get; set; }
        [JsonProperty]
        internal Dictionary<string, string> CustomProperties { get; set; }
    }
}
