/*
 * Starts a workflow by handing the message body to JalnoVelClient.PublishWorkflow, together with
 * the domain, workflow type, publisher identity and custom properties from taskPropertiesJson.
 * Nothing is returned, and any exception from parsing the settings or from the client goes back to
 * the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class WorkflowPublisher : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for WorkflowPublisher cannot be NULL");
                }

                WFConfig taskProperties = JsonConvert.DeserializeObject<WFConfig>(taskPropertiesJson);

                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

                // Only the properties string is checked; each setting may reach the client as
                // null.
                client.PublishWorkflow(taskProperties.ApplicationDomainName, taskProperties.WorkflowTypeName, taskProperties.PublisherIdentity, 
                    taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties);

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// Workflow publish settings; marked with [JsonProperty] so Json.NET can set these internal
    /// properties.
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
