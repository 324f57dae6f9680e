/*
 * Converts every .xml file in a folder into a JSON message and deletes each file once it is
 * converted. Files are handled in turn. The first error stops the loop, keeps the earlier Success
 * messages and appends one Failure message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace JalnoVel.Core.Tasks.Publisher
{
    public class XmlMultiFileReader : IPublisherTask
    {
        public List<TaskMessage> Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for XmlMultiFileReader cannot be NULL");
                }
                FolderConfig taskConfig = JsonConvert.DeserializeObject<FolderConfig>(taskPropertiesJson);
                string[] files = Directory.GetFiles(taskConfig.DirectoryName, "*.xml");
                if (files != null)
                {
                    foreach (string file in files)
                    {
                        TaskMessage taskMessage = new TaskMessage();
                        string fileContent = File.ReadAllText(file);
                        XmlDocument doc = new XmlDocument();
                        // With no resolver set, external DTDs and entities are not fetched while
                        // loading.
                        doc.XmlResolver = null;
                        doc.LoadXml(fileContent);
                        // The root element becomes the top JSON property: <a><b>1</b></a> gives
                        // {"a":{"b":"1"}}, with element text as a JSON string.
                        taskMessage.MessageBodyJson = JsonConvert.SerializeXmlNode(doc.DocumentElement);
                        // Deletion follows conversion, so a file that fails to parse stays on
                        // disk.
                        File.Delete(file);
                        taskMessage.Status = TaskStatus.Success;
                        output.Add(taskMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                TaskMessage taskMessage = new TaskMessage();
                taskMessage.Status = TaskStatus.Failure;
                taskMessage.ErrorMessage = ex.Message;
                output.Add(taskMessage);
            }
            return output;
        }
    }
}
