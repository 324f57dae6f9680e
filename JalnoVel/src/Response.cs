/*
 * Carries the body, properties and time of a successful step event.
 */
using System;

namespace JalnoVel
{
    public class Response
    {
        public string Body { get; set; }
        public string CustomProperties { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
