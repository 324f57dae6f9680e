/*
 * Sends one HTTP request to a configured URL with a JSON content type, optional headers and a body
 * taken from either the configured Body or the message body, then closes the response without
 * reading it. The request counts as done once GetResponse returns. HttpWebRequest throws a
 * WebException for error status codes, and that exception, like validation errors, is rethrown to
 * the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class RESTConnector : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                RESTConfig taskProperties = JsonConvert.DeserializeObject<RESTConfig>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskProperties.Url))
                {
                    throw new Exception("Url cannotbe NULL");
                }
                if (string.IsNullOrEmpty(taskProperties.Method))
                {
                    throw new Exception("Method cannotbe NULL");
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(taskProperties.Url);
                request.ContentType = "application/json";
                // Method is passed on as configured; the comparisons below upper-case it, so
                // "post" and "POST" choose the same body.
                request.Method = taskProperties.Method;
                if (taskProperties.Headers != null)
                {
                    foreach (var header in taskProperties.Headers)
                    {
                        // Headers have to be added before GetRequestStream is called below, after
                        // which the request can no longer be changed.
                        request.Headers.Add(header.Key, header.Value);
                    }
                }
                // The configured Body is written only for POST or PUT, in any case.
                if (taskProperties.Body != null)
                {
                    // Examples: POST with Body "{}" sends "{}"; POST with a null Body sends the
                    // message body; DELETE with a Body still sends the message body; GET and HEAD
                    // send nothing.
                    if (taskProperties.Method.ToUpper() == "POST" || taskProperties.Method.ToUpper() == "PUT")
                    {
                        using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            streamWriter.Write(taskProperties.Body);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                    }
                }
                // Otherwise the message body is written, for any method but GET and HEAD, which
                // carry no body.
                if ((taskProperties.Body == null || (taskProperties.Method.ToUpper() != "POST" && taskProperties.Method.ToUpper() != "PUT"))
                    && taskProperties.Method.ToUpper() != "GET" && taskProperties.Method.ToUpper() != "HEAD")
                {
                    // At most one of the two writes runs, since this condition is false exactly
                    // when the first one wrote.
                    using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(input.MessageBodyJson);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }
                // The response is closed at once; its status and content are not inspected beyond
                // the exception thrown for failures.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                response.Close();
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// Request settings; its properties are public, so Json.NET fills them without attributes.
    /// </summary>
    internal class RESTConfig
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
    }
}
