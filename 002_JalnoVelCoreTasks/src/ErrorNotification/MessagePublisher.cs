using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    /// <summary>
    /// Publishes the message body as a new message; errors are thrown to the caller.
    /// </summary>
    public class MessagePublisher : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage output = new TaskMessage();
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MessagePublisher cannot be NULL");
                }

                // No fields are checked here, so missing values go straight to the client call.
                PublisherConfig taskProperties = JsonConvert.DeserializeObject<PublisherConfig>(taskPropertiesJson);

                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

                client.PublishMessage(taskProperties.ApplicationDomainName, taskProperties.MessageTypeName, taskProperties.PublisherIdentity, taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// Properties are internal, so Json.NET does not bind them by default without attributes or
    /// custom settings.
    /// </summary>
    internal class PublisherConfig
    {
        internal string ConnectionString { get; set; }
        internal string ApplicationDomainName { get; set; }
        internal string MessageTypeName { get; set; }
        internal string PublisherIdentity { get; set; }
        internal string PublisherSecret { get; set; }
        internal Dictionary<string, string> CustomProperties { get; set; }
    }
}
