/*
 * Sends one HTTP request per message, with URL, method, headers and body all taken from the task
 * configuration. Success means GetResponse returned, and the response content is discarded.
 * Errors, including missing settings and network failures, propagate to the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;

namespace JalnoVel.Core.Tasks.Subscriber
{
    public class RESTConnector : ISubscriberTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                // Url and Method are required; Headers and Body are optional.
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
                // Content-Type is always application/json, regardless of Body.
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = taskConfig.Method;

                if (taskConfig.Headers != null)
                {
                    foreach (var header in taskConfig.Headers)
                    {
                        // Headers come only from configuration; none are taken from the message's
                        // MessageCustomProperties.
                        httpWebRequest.Headers.Add(header.Key, header.Value);
                    }
                }

                if (taskConfig.Body != null)
                {
                    // Body is written only for POST or PUT, compared case-insensitively, so "put"
                    // matches; for other methods a configured Body is not sent.
                    if (taskConfig.Method.ToUpper() == "POST" || taskConfig.Method.ToUpper() == "PUT")
                    {
                        // The request stream has to be obtained and written before GetResponse is
                        // called; disposing the writer closes the stream.
                        using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(taskConfig.Body);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                    }
                }

                // The response is not read but is closed, so its connection goes back to the pool;
                // a non-success status makes GetResponse throw.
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
    /// Separate from Outgoing.RESTConfig, though it has the same fields.
    /// </summary>
    internal class RESTConfig
    {
        public string Url { get; set; }

        public string Method { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public string Body { get; set; }
    }
}
