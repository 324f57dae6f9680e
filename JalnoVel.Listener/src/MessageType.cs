/*
 * Holds one row from the active-listener query: its ids, the message type name, the task assembly,
 * class and version, and optional JSON task properties.
 */
using Newtonsoft.Json.Linq;

namespace JalnoVel.Listener
{
    class MessageType
    {
        public int idListener { get; set; }
        public int idTask { get; set; }
        public int idMessageType { get; set; }
        public string MessageTypeName { get; set; }        
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public JObject TaskProperties { get; set; }
        public string AssemblyVersion { get; set; }
    }
}
