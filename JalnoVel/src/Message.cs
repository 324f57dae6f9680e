/*
 * Holds one pulled message as read from a database row. Body and ConditionExpression may be null,
 * and the whole object is serialized as the input for condition checks.
 */
using System;
using Newtonsoft.Json.Linq;

namespace JalnoVel
{
    public class Message
    {

        public string ID { get; set; }
        public JObject Body { get; set; }
        public JObject CustomProperties { get; set; }
        public DateTime Timestamp { get; set; }
        public string UniqueID { get; set; }
        public int MessageTypeID { get; set; }
        public JObject ConditionExpression { get; set; }


    }
}
