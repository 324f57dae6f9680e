/*
 * Writes the message body text verbatim to the configured file, replacing any existing content;
 * errors propagate to the caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace JalnoVel.Core.Tasks.Subscriber
{
    public class JsonWriter : ISubscriberTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonWriter cannot be NULL");
                }
                JsonTaskConfig taskConfig = JsonConvert.DeserializeObject<JsonTaskConfig>(taskPropertiesJson);
                // FileName is not checked beforehand; a null path makes WriteAllText throw, and
                // the exception is rethrown.
                File.WriteAllText(taskConfig.FileName, input.MessageBodyJson);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
