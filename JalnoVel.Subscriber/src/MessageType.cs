/*
 * Carries one pulled message row: its ids, the assembly, class and version naming the task to run,
 * and JSON objects for task settings, body, custom properties and an optional condition.
 */
using Newtonsoft.Json.Linq;


namespace JalnoVel.Subscriber
{
    class MessageType
    {
        public int idPublisher { get; set; }
        public int idTask { get; set; }
        public int idMessageType { get; set; }
        public string idMessage { get; set; }
        public string UniqueID { get; set; }
        public string MessageTypeName { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public JObject TaskProperties { get; set; }
        public string AssemblyVersion { get; set; }
        public JObject Body { get; set; }
        public JObject CustomProperties { get; set; }
        public JObject ConditionExpression { get; set; }
    }
}
