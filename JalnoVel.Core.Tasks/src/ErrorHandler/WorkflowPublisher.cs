/*
 * Hands the current message body to JalnoVelClient.PublishWorkflow, with the connection, target
 * and publisher settings taken from the task properties, then reports the outcome on the same
 * message object. Any exception from deserializing or publishing is caught and recorded as
 * Failure.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    /// <summary>
    /// Republishes the unchanged message body to another workflow through JalnoVelClient.
    /// </summary>
    public class WorkflowPublisher : IErrorHandlerTask
    {

        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for WorkflowPublisher cannot be NULL");
                }

                WFConfig config = JsonConvert.DeserializeObject<WFConfig>(taskPropertiesJson);
                // A new client is created on every run from the configured connection string.
                JalnoVelClient client = new JalnoVelClient(config.ConnectionString);
                // Missing settings reach the client as null, because no check is made here.
                client.PublishWorkflow(config.ApplicationDomainName, config.WorkflowTypeName, config.PublisherIdentity, config.PublisherSecret, input.MessageBodyJson, config.CustomProperties);
                ret.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                ret.Status = TaskStatus.Failure;
                ret.ErrorMessage = ex.Message;
            }

            return ret;
        }
    }

    /// <summary>
    /// The properties are internal, so Json.NET fills them only because each carries JsonProperty;
    /// without that attribute they would stay null.
    /// </summary>
    class WFConfig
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
