using JalnoVel.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    /// <summary>
    /// Error handler that publishes the failed message body as a new message and reports the
    /// outcome in Status.
    /// </summary>
    public class MessagePublisher : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            // The input object is updated and returned.
            TaskMessage response = input;
            try
            {
                if(string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MessagePublisher cannot be NULL");
                }

                // Fields are not checked before the client call.
                PublisherConfig taskProperties = JsonConvert.DeserializeObject<PublisherConfig>(taskPropertiesJson);

                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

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
    /// Internal properties are not bound by Json.NET default settings, so values may arrive as
    /// null.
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
