/*
 * Publishes the message body as-is through a JalnoVelClient built from the connection string in
 * taskPropertiesJson, as a notification step with no result. Any exception, from deserializing the
 * settings or from the client, is rethrown to the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class MessagePublisher : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MessagePublisher cannot be NULL");
                }

                PublisherConfig taskProperties = JsonConvert.DeserializeObject<PublisherConfig>(taskPropertiesJson);

                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

                // Only the properties string is validated; null settings reach the client
                // unchanged.
                client.PublishMessage(taskProperties.ApplicationDomainName, taskProperties.MessageTypeName, taskProperties.PublisherIdentity, taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// Publish settings for this namespace; [JsonProperty] is needed because Json.NET ignores
    /// non-public properties unless they are marked.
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
