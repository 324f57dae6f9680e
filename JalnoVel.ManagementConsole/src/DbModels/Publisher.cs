/*
 * Holds a publisher's identity; the Secret is hidden from property browsers.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Publisher : BaseDbObject
    {
        [Browsable(false)]
        public string Secret { get; set; }

        [ReadOnly(true)]
        public int idPublisher { get; set; }
    }
}
