/*
 * Path that JsonReader reads from and JsonWriter writes to.
 */
namespace JalnoVel.Core.Tasks
{
    internal class JsonTaskConfig
    {
        public string FileName { get; set; }
    }
}
