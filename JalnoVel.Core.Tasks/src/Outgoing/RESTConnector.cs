/*
 * Sends one HTTP request built entirely from the task configuration: URL, method, extra headers
 * and an optional JSON body. The incoming message is passed in, but the request is made from
 * configuration alone. Success means the call returned without throwing, and the response content
 * is discarded. Any failure, from missing settings to a network error, propagates to the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace JalnoVel.Core.Tasks.Outgoing
{
    public class RESTConnector : IOutgoingTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                // Url and Method are required; Headers and Body may be absent.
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
                // Content-Type is always application/json, whatever Body holds.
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
                    // The body is sent only for POST or PUT, compared case-insensitively through
                    // ToUpper, so "post" matches; for GET or DELETE a configured Body is ignored.
                    if (taskConfig.Method.ToUpper() == "POST" || taskConfig.Method.ToUpper() == "PUT")
                    {
                        using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(taskConfig.Body);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                    }
                }

                // The response is not read but is closed, so its connection goes back to the pool;
                // error statuses throw.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                httpResponse.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// This RESTConfig is a separate type from the one in the Subscriber namespace, although both
    /// hold the same fields.
    /// </summary>
    internal class RESTConfig
    {
        public string Url { get; set; }

        public string Method { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public string Body { get; set; }
    }
}
