/*
 * Runs another workflow as one step of the current workflow and hands it the current message body.
 * Run deserializes the task properties JSON into SyncWFConfig and builds a JalnoVelClient from its
 * connection string. It then calls RunWorkflow with the domain, workflow type, publisher
 * credentials, custom properties and step identifier. Any exception is caught and recorded as
 * Failure with its message, and the input message is returned either way.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.Workflow
{
    /// <summary>
    /// Runs another workflow through the client and reports the outcome in Status.
    /// </summary>
    public class SyncWorkflowRunner : IWorkflowTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            // The input is returned as the output, with only Status and ErrorMessage set.
            TaskMessage output = input;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for SyncWorkflowRunner cannot be NULL");
                }
                // Fields are not checked before the call; StepIdentifier may be null.
                SyncWFConfig taskProperties = JsonConvert.DeserializeObject<SyncWFConfig>(taskPropertiesJson);
                JalnoVelClient client = new JalnoVelClient(taskProperties.ConnectionString);
                // The call's result is not read, so the message body passes on unchanged.
                client.RunWorkflow(taskProperties.ApplicationDomainName, taskProperties.WorkflowTypeName, taskProperties.PublisherIdentity,
                    taskProperties.PublisherSecret, input.MessageBodyJson, taskProperties.CustomProperties,taskProperties.StepIdentifier);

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
    /// The [JsonProperty] attributes let Json.NET fill these internal properties. CustomProperties
    /// is read from a JSON object with string values and stays null if the key is absent.
    /// </summary>
    internal class SyncWFConfig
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
        [JsonProperty]
        internal string StepIdentifier { get; set; }
    }

}
