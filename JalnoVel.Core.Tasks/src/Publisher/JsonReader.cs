/*
 * Reads one JSON file named in the configuration, returns its raw text as a single message, and
 * deletes the file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace JalnoVel.Core.Tasks.Publisher
{
    public class JsonReader : IPublisherTask
    {
        public List<TaskMessage> Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();

            TaskMessage taskMessage = new TaskMessage();
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonReader cannot be NULL");
                }
                JsonTaskConfig taskConfig = JsonConvert.DeserializeObject<JsonTaskConfig>(taskPropertiesJson);
                // The text is not checked to be JSON. A missing FileName makes ReadAllText throw,
                // and that becomes a Failure message.
                taskMessage.MessageBodyJson = File.ReadAllText(taskConfig.FileName);
                // A file is deleted only after it has been read; on any error the file stays and
                // one Failure message is returned.
                File.Delete(taskConfig.FileName);
                taskMessage.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                taskMessage.Status = TaskStatus.Failure;
                taskMessage.ErrorMessage = ex.Message;
            }
            output.Add(taskMessage);
            return output;
        }
    }
}
