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

                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);

                client.PublishWorkflow(taskProperties.ApplicationDomainName, taskProperties.WorkflowTypeName, taskProperties.PublisherIdentity,
                    taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties);
                output.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                output.Status = TaskStatus.Failure;
                output.ErrorMessage = ex.Message;
            }
            return output;
        }
    }
    /// <summary>
    /// Internal properties are not bound by Json.NET default settings.
    /// </summary>
    internal class WFConfig
    {
        internal string ConnectionString { get; set; }
        internal string ApplicationDomainName { get; set; }
        internal string WorkflowTypeName { get; set; }
        internal string PublisherIdentity { get; set; }
        internal string PublisherSecret { get; set; }
        internal Dictionary<string, string> CustomProperties { get; set; }
    }
}
