/*
 * Forwards the message body unchanged to a JalnoVelClient publish call, passing the connection,
 * domain, message type, identity and custom properties read from taskPropertiesJson. Errors
 * anywhere, including a bad connection string or a failed publish, become Failure with the
 * exception message on the returned message.
 */
using JalnoVel.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class MessagePublisher : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage response = input;
            try
            {
                if(string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MessagePublisher cannot be NULL");
                }

                PublisherConfig taskProperties = JsonConvert.DeserializeObject<PublisherConfig>(taskPropertiesJson);

                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

                // No setting is checked here beyond the JSON string itself; missing values reach
                // the client as null.
                client.PublishMessage(taskProperties.ApplicationDomainName, taskProperties.MessageTypeName, taskProperties.PublisherIdentity, taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties);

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
    /// Holds the publish settings read from taskPropertiesJson; the [JsonProperty] attributes let
    /// Json.NET fill these non-public properties, which it skips by default.
    /// </summary>
    internal class PublisherConfig
    {
        [JsonProperty]
        internal string ConnectionString { get; set; }
        [JsonProperty]
        internal string ApplicationDomainName { get; set; }
        [JsonProperty]
        internal string MessageTypeName { get; set; }
        [JsonProperty]
        internal string PublisherIdentity { get; set; }
        [JsonProperty]
        internal string PublisherSecret { get; set; }
        [JsonProperty]
        internal Dictionary<string, string> CustomProperties { get; set; }
    }
}
