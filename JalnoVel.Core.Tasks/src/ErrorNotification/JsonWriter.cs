/*
 * Writes the message body text verbatim to the file named in taskPropertiesJson, overwriting it,
 * and rethrows any failure to the caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class JsonWriter : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonWriter cannot be NULL");
                }
                JsonTaskConfig taskProperties = JsonConvert.DeserializeObject<JsonTaskConfig>(taskPropertiesJson);
                // FileName is not checked first; a null or empty name makes WriteAllText throw,
                // and that propagates.
                File.WriteAllText(taskProperties.FileName, input.MessageBodyJson);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
}
