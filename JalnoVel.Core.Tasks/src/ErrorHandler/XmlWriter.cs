/*
 * Converts the JSON message body to XML under a root element and writes it to the configured file,
 * reporting success or failure on the same message object.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class XmlWriter : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;
            try
            {
                string rootElement = "Root";
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for XmlWriter cannot be NULL");
                }

                XmlTaskConfiguration config = JsonConvert.DeserializeObject<XmlTaskConfiguration>(taskPropertiesJson);

                if (string.IsNullOrEmpty(config.FileName))
                {
                    throw new Exception("TaskProperties.FileName for XmlWriter cannot be NULL");
                }

                if (!string.IsNullOrEmpty(config.RootElementName))
                {
                    rootElement = config.RootElementName;
                }

                // With the root Root, a body {"a":1} becomes <Root><a>1</a></Root>; the root wraps
                // the body, so JSON with several top-level properties still forms one XML
                // document.
                XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(input.MessageBodyJson, rootElement);
                // InnerXml carries no XML declaration, and an existing file is overwritten.
                File.WriteAllText(config.FileName, xmlDoc.InnerXml);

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
