/*
 * Converts the message's JSON body to XML under a named root element and writes it to the
 * configured file, replacing existing content; errors propagate to the caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Xml;

namespace JalnoVel.Core.Tasks.Subscriber
{
    public class XmlWriter : ISubscriberTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                string rootElementName = "Root";
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for XmlWriter cannot be NULL");
                }
                XmlTaskConfiguration taskConfig = JsonConvert.DeserializeObject<XmlTaskConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskConfig.FileName))
                {
                    throw new Exception("TaskProperties.FileName for XmlWriter cannot be NULL");
                }

                // An absent or empty RootElementName keeps the default "Root".
                if (!string.IsNullOrEmpty(taskConfig.RootElementName))
                {
                    rootElementName = taskConfig.RootElementName;
                }
                // The root wraps the JSON properties: {"a":1} with the default gives
                // <Root><a>1</a></Root>.
                XmlDocument data = JsonConvert.DeserializeXmlNode(input.MessageBodyJson, rootElementName);
                // InnerXml is written as one unindented string.
                File.WriteAllText(taskConfig.FileName, data.InnerXml);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
