/*
 * Places a message type within an application domain, both IDs shown read-only in property
 * editors.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class MessageType : BaseDbObject
    {
        [ReadOnly(true)]
        public int idApplicationDomain { get; set; }

        [ReadOnly(true)]
        public int idMessageType { get; set; }
    }
}
