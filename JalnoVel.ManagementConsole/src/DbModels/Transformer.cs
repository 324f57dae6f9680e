/*
 * Pairs a read-only ID with editable JSON text, without the shared name and timestamp.
 */
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class Transformer
    {
        [ReadOnly(true)]
        public int ID { get; set; }

        public string TransformerJson { get; set; }
    }
}
