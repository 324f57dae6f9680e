using Newtonsoft.Json.Linq;

namespace JalnoVel.Workflow
{
    /// <summary>
    /// Internal Representation of a Provider Business Task Object Schema
    /// </summary>

    class BLTask
    {
        /// <summary>
        /// Mirrors part of the Task schema, keeping only the identifier, properties, failure route
        /// and task id.
        /// </summary>
        public int TaskID { get; set; }

        public JObject TaskProperties { get; set; }

        public string Identifier { get; set; }

        public string OnFailure { get; set; }
    }
}
