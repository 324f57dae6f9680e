using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace JalnoVelTests
{
    /// <summary>A loopback HTTP server that records each request and answers with a fixed text.</summary>
    sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public Server(string answer)
        {
            // Next(1000) gives 0 to 999, so the port lies between 19000 and 19999.
            int port = 19000 + new Random().Next(1000);
            Url = "http://127.0.0.1:" + port + "/api";
            // The prefix is the server root, so the "/api" path in Url is matched by it.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks. After Stop it throws HttpListenerException, which is
                        // caught, and the loop then ends because IsListening is false.
                        var context = listener.GetContext();
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        // The list is filled on this thread while tests read it on theirs.
                        lock (Requests)
                        {
                            // A missing X-Key header becomes an empty middle field.
                            Requests.Add(context.Request.HttpMethod + " " + context.Request.Headers["X-Key"] + " " + body);
                        }
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stopping the listener also ends the request thread.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}
