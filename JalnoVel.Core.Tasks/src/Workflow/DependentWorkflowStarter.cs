/*
 * Restarts dependent workflows from inside a running workflow and forwards the current message
 * body to them. Run deserializes the task properties JSON into DependentWorkflowStarterConfig and
 * validates it. It then builds a JalnoVelClient from the connection string and calls either the
 * single-workflow restart or the by-property restart. Any exception, from validation or from the
 * client, is caught and turned into a Failure status with its message, so Run does not throw for
 * these.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.Workflow
{
    /// <summary>
    /// Restarts either one workflow by ID or all workflows matching a custom property, passing the
    /// message body.
    /// </summary>
    public class DependentWorkflowStarter : IWorkflowTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            // The input message is returned as the response, with only Status and ErrorMessage set
            // and the body left as received.
            TaskMessage response = input;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for DependentWorkflowStarter cannot be NULL");
                }

                // If the JSON is the literal null, Json.NET returns null here, so the next check
                // throws a NullReferenceException, which the catch reports as a failure.
                DependentWorkflowStarterConfig taskProperties = JsonConvert.DeserializeObject<DependentWorkflowStarterConfig>(taskPropertiesJson);
                // WorkflowID takes precedence; CustomPropertyName is used only when WorkflowID is
                // empty.
                if (string.IsNullOrEmpty(taskProperties.WorkflowID) && string.IsNullOrEmpty(taskProperties.CustomPropertyName))
                {
                    throw new Exception("Either WorkflowID or CustomPropertyName has to be present.");
                }
                // ConnectionString is not validated, and the client is built only after the ID
                // checks pass.
                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);
                if(!string.IsNullOrEmpty(taskProperties.WorkflowID))
                {
                    // SplitID defaults to "1" when not set.
                    client.RestartWorkflow(taskProperties.PublisherIdentity,taskProperties.PublisherSecret,input.MessageBodyJson,taskProperties.WorkflowID,(!string.IsNullOrEmpty(taskProperties.SplitID))?taskProperties.SplitID:"1");
                }
                else
                {
                    // CustomPropertyValue is not checked and may be null.
                    client.RestartWorkflowsByProperty(taskProperties.PublisherIdentity, taskProperties.PublisherSecret, taskProperties.CustomPropertyName, taskProperties.CustomPropertyValue, input.MessageBodyJson);
                }
                response.Status = TaskStatus.Success;
            }
            catch(Exception ex)
            {
                response.Status = TaskStatus.Failure;
                response.ErrorMessage = ex.Message;
            }
            return response;
        }
    }
    /// <summary>
    /// The [JsonProperty] attributes let Json.NET set these internal properties, which it otherwise
    /// skips as non-public, and keys absent from the JSON leave them null.
    /// </summary>
    internal class DependentWorkflowStarterConfig
    {
        [JsonProperty]
        internal string ConnectionString { get; set; }
        [JsonProperty]
        internal string PublisherIdentity { get; set; }
        [JsonProperty]
        internal string PublisherSecret { get; set;}
        [JsonProperty]
        internal string SplitID { get; set; }
        [JsonProperty]
        internal string WorkflowID { get; set; }
        [JsonProperty]
        internal string CustomPropertyName { get; set; }
        [JsonProperty]
        internal string CustomPropertyValue { get; set; }
    }

}
