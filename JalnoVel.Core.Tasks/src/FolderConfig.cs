/*
 * Folder settings read by JsonMultiFileReader and XmlMultiFileReader, which use DirectoryName.
 */
namespace JalnoVel.Core.Tasks
{
    internal class FolderConfig
    {
        public string DirectoryName { get; set; }

        public string Pattern { get; set; }
    }
}
