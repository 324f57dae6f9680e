/*
 * Workflow step that converts the JSON message body to XML under a root element and writes it to
 * the configured file, leaving the body itself unchanged. Errors set Failure and ErrorMessage on
 * the returned message instead of being thrown.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace JalnoVel.Core.Tasks.Workflow
{
    public class XmlWriter : IWorkflowTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage output = input;
            try
            {
                // Default root name, replaced when RootElementName is non-empty.
                string rootName = "Root";
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for XmlWriter cannot be NULL");
                }
                XmlTaskConfiguration taskProperties = JsonConvert.DeserializeObject<XmlTaskConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskProperties.FileName))
                {
                    throw new Exception("TaskProperties.FileName for XmlWriter cannot be NULL");
                }
                if (!string.IsNullOrEmpty(taskProperties.RootElementName))
                {
                    rootName = taskProperties.RootElementName;
                }

                // The body's properties become children of the root: {"a":1} with the default root
                // gives <Root><a>1</a></Root>.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(input.MessageBodyJson, rootName);
                // WriteAllText replaces any existing file at that path.
                File.WriteAllText(taskProperties.FileName, doc.InnerXml);
                output.Status = TaskStatus.Success;
            }
            catch(Exception ex)
            {
                output.Status = TaskStatus.Failure;
                output.ErrorMessage = ex.Message;
            }

            return output;
        }
    }
}
