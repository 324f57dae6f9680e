/*
 * Settings for FlatFileWriter: one field delimiter, one record delimiter, and the output path.
 */
namespace JalnoVel.Core.Tasks
{
    internal class FlatFileOutConfiguration
    {
        public string FieldDelimiter { get; set; }

        public string RecordDelimiter { get; set; }

        public string FileName { get; set; }
    }
}
