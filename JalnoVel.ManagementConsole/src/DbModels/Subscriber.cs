/*
 * Holds a subscriber's identity, keeping its Secret out of property browsers while the ID stays
 * read-only.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Subscriber : BaseDbObject
    {
        [Browsable(false)]
        public string Secret { get; set; }

        [ReadOnly(true)]
        public int idSubscriber { get; set; }
    }
}
