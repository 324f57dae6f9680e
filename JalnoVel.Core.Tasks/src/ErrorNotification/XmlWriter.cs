/*
 * Converts the JSON message body to XML under a named root element and writes the XML text to the
 * configured file, rethrowing any failure.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Xml;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class XmlWriter : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                // Used when RootElementName is null or empty.
                string rootName = "Root";
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for XmlWriter cannot be NULL");
                }
                XmlTaskConfiguration taskProperties = JsonConvert.DeserializeObject<XmlTaskConfiguration>(taskPropertiesJson);
                if(string.IsNullOrEmpty(taskProperties.FileName))
                {
                    throw new Exception("TaskProperties.FileName for XmlWriter cannot be NULL");
                }
                if(!string.IsNullOrEmpty(taskProperties.RootElementName))
                {
                    rootName = taskProperties.RootElementName;
                }

                // Json.NET wraps the body's properties in the root element: body {"a":1} with the
                // default root gives <Root><a>1</a></Root>.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(input.MessageBodyJson,rootName);
                // WriteAllText replaces any existing file at that path.
                File.WriteAllText(taskProperties.FileName, doc.InnerXml);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
}
