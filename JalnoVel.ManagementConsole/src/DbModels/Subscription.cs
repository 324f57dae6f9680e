/*
 * Links a subscriber to a task and message type with a plain-string condition; every field is
 * read-only or hidden in property browsers.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Subscription : BaseDbObject
    {
        [Browsable(false)]
        public int idSubscription { get; set; }

        [ReadOnly(true)]
        public int idSubscriber { get; set; }

        [ReadOnly(true)]
        public int idTask { get; set; }

        [ReadOnly(true)]
        public int idMessageType { get; set; }

        [ReadOnly(true)]
        public string ConditionExpression { get; set; }
    }
}
