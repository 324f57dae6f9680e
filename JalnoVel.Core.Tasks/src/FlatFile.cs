/*
 * In-memory form of a delimited file: header and footer lines kept whole, all other lines split
 * into cells.
 */
using System.Collections.Generic;

namespace JalnoVel.Core.Tasks
{
    internal class FlatFile
    {
        public List<string> Headers { get; set; }

        public List<string> Footers { get; set; }

        public List<DataRow> Rows { get; set; }
    }

    internal class DataRow
    {
        public List<string> Cells { get; set; }
    }
}
