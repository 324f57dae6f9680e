/*
 * Sends one HTTP request described by the task properties JSON and returns the response text
 * inside a single message. The properties are parsed into RESTConfig, with Url and Method checked
 * before the request is built. Headers and the optional body are then applied, and the response is
 * read in full. Every exception, whether from validation, the network or reading the response, is
 * caught and recorded on the message, so the returned list always holds exactly one TaskMessage.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;

namespace JalnoVel.Core.Tasks.Publisher
{
    /// <summary>
    /// Sends a request and wraps the response text in a single message.
    /// </summary>
    public class RESTConnector : IPublisherTask
    {
        /// <summary>
        /// Callers check Status on the one returned message instead of catching exceptions, since
        /// every error path ends in the catch block below.
        /// </summary>
        public List<TaskMessage> Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();
            TaskMessage taskMessage = new TaskMessage();
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                RESTConfig taskConfig = JsonConvert.DeserializeObject<RESTConfig>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskConfig.Url))
                {
                    throw new Exception("Url cannotbe NULL");
                }
                if (string.IsNullOrEmpty(taskConfig.Method))
                {
                    throw new Exception("Method cannotbe NULL");
                }
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(taskConfig.Url);
                // Content-Type is set through this property because it is a restricted header, so
                // a Headers entry named Content-Type makes Headers.Add throw.
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = taskConfig.Method;
                
                if (taskConfig.Headers != null)
                {
                    foreach (var header in taskConfig.Headers)
                    {
                        httpWebRequest.Headers.Add(header.Key, header.Value);
                    }
                }

                if (taskConfig.Body != null)
                {
                    // The method is upper-cased before comparing, so "post" also sends the body;
                    // for GET and other methods a configured Body is ignored rather than written.
                    if(taskConfig.Method.ToUpper() == "POST" || taskConfig.Method.ToUpper() == "PUT")
                    {
                        // The body has to be fully written before GetResponse sends the request;
                        // disposing the writer closes the request stream.
                        using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(taskConfig.Body);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                    }
                }

                // Non-success status codes throw here and become a failure message.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // Reading the whole stream buffers the entire response text in memory before it is
                // wrapped.
                var result = string.Empty;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
                // The body is a JSON object holding the response text as a string:
                // {"WebResponse":"<response text>"}.
                taskMessage.MessageBodyJson = JsonConvert.SerializeObject(new JObject { ["WebResponse"] = result });
                // Success is set only after the body is assigned, so a read failure leaves Status
                // as Failure.
                taskMessage.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                taskMessage.Status = TaskStatus.Failure;
                // Only the exception text is kept, not the exception type or its stack trace.
                taskMessage.ErrorMessage = ex.Message;
            }
            output.Add(taskMessage);
            return output;
        }
    }
    /// <summary>
    /// Json.NET fills these public properties by name; Headers and Body may be absent from the JSON
    /// and then stay null.
    /// </summary>
    internal class RESTConfig
    {
        public string Url { get; set; }

        public string Method { get; set; }

        public Dictionary<string,string> Headers { get; set; }

        public string Body { get; set; }
    }
}
