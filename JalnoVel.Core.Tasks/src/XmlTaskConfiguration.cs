/*
 * Settings for XmlWriter: the output path and an optional root element name.
 */
namespace JalnoVel.Core.Tasks
{
    internal class XmlTaskConfiguration
    {
        public string RootElementName { get; set; }

        public string FileName { get; set; }

    }
}
