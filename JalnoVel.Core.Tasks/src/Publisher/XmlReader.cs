/*
 * Loads the XML file named by FileName in the task properties, serializes its root element to JSON
 * as the message body, then deletes the file; any exception along the way becomes a failure
 * message carrying the exception text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace JalnoVel.Core.Tasks.Publisher
{
    /// <summary>
    /// Converts one XML file to JSON and deletes the file only after conversion succeeds.
    /// </summary>
    public class XmlReader : IPublisherTask
    {
        public List<TaskMessage> Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();

            // The message is created outside the try, so both success and failure paths return
            // exactly one message.
            TaskMessage taskMessage = new TaskMessage();
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for XmlReader cannot be NULL");
                }
                // A null FileName makes ReadAllText throw, which ends in a failure message rather
                // than an exception to the caller.
                JsonTaskConfig taskConfig = JsonConvert.DeserializeObject<JsonTaskConfig>(taskPropertiesJson);
                string fileContent = File.ReadAllText(taskConfig.FileName);
                XmlDocument doc = new XmlDocument();
                // External resources are not resolved while loading.
                doc.XmlResolver = null;
                doc.LoadXml(fileContent);
                taskMessage.MessageBodyJson = JsonConvert.SerializeXmlNode(doc.DocumentElement);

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
