/*
 * Calls an HTTP endpoint configured in the task properties and appends the response text to the
 * message body under the task identifier. The request always declares a JSON content type and adds
 * any configured headers, and Body is written only for POST or PUT. The same message object is
 * returned with its Status set; any exception, whether from validation, the call or the merge,
 * becomes Failure with its message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class RESTConnector : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }

                RESTConfig config = JsonConvert.DeserializeObject<RESTConfig>(taskPropertiesJson);

                if (string.IsNullOrEmpty(config.Url))
                {
                    throw new Exception("Url cannotbe NULL");
                }

                if (string.IsNullOrEmpty(config.Method))
                {
                    throw new Exception("Method cannotbe NULL");
                }

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(config.Url);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = config.Method;
                if (config.Headers != null)
                {
                    foreach (var eachHeader in config.Headers)
                    {
                        // Headers that HttpWebRequest reserves for its own properties, such as
                        // Content-Type, make Add throw.
                        httpWebRequest.Headers.Add(eachHeader.Key, eachHeader.Value);
                    }
                }

                if (config.Body != null)
                {
                    // The method check ignores case, so "post" also sends the body; for GET or
                    // DELETE a configured Body is not sent.
                    if (config.Method.ToUpper() == "POST" || config.Method.ToUpper() == "PUT")
                    {
                        using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(config.Body);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                    }
                }

                // GetResponse throws a WebException for error status codes such as 404 or 500, so
                // those responses end as Failure.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                string result = null;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }

                JToken jObject = JToken.Parse(ret.MessageBodyJson);
                // The response text becomes a JSON string value rather than parsed JSON, so a
                // reply of {"a":1} is stored as an escaped string.
                JToken jOut = JToken.FromObject(result);
                if (jOut != null)
                {
                    // Requires the body to be a JSON object; a duplicate property name throws.
                    ((JContainer)jObject).Add(new JProperty(input.TaskIdentifier, jOut));
                }
                else
                {
                    ((JContainer)jObject).Add(new JProperty(input.TaskIdentifier, result));
                }
                ret.MessageBodyJson = JsonConvert.SerializeObject(jObject);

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
    /// <summary>
    /// Settings read from the task properties; Url and Method are required, while Headers and Body
    /// are optional.
    /// </summary>
    class RESTConfig
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
    }
}
