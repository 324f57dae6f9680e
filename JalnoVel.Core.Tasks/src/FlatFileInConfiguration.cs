/*
 * Settings for the flat-file readers: lists of field and record delimiters, substrings that mark
 * header or footer lines, and either a single file or a folder plus search pattern.
 */
using System.Collections.Generic;

namespace JalnoVel.Core.Tasks
{
    internal class FlatFileInConfiguration
    {
        public List<string> FieldDelimiter { get; set; }

        public List<string> RecordDelimiter { get; set; }

        /// <summary>
        /// A line that contains any of these substrings anywhere is treated as a header.
        /// </summary>
        public List<string> HeaderIdentifier { get; set; }

        public List<string> FooterIdentifier { get; set; }

        public string FileName { get; set; }
    }

    internal class MultiFlatFileInConfiguration
    {
        public List<string> FieldDelimiter { get; set; }

        public List<string> RecordDelimiter { get; set; }

        public List<string> HeaderIdentifier { get; set; }

        public List<string> FooterIdentifier { get; set; }

        public string FolderName { get; set; }

        public string Pattern { get; set; }
    }
}
