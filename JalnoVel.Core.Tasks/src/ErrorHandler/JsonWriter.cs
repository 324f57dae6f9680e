/*
 * Writes the message body text as it is to the file named in the task properties, creating or
 * overwriting that file, and reports success or failure on the same message object.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class JsonWriter : IErrorHandlerTask
    {
        /// <summary>
        /// Explicit interface implementation, so Run is reachable only through an IErrorHandlerTask
        /// reference.
        /// </summary>
        TaskMessage IErrorHandlerTask.Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonWriter cannot be NULL");
                }

                JsonTaskConfig config = JsonConvert.DeserializeObject<JsonTaskConfig>(taskPropertiesJson);
                File.WriteAllText(config.FileName, input.MessageBodyJson);
                ret.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                ret.Status = TaskStatus.Failure;
                ret.ErrorMessage = ex.Message;
            }

            return ret;
        }
    }
}
