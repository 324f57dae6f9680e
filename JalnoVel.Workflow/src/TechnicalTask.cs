namespace JalnoVel.Workflow
{
    /// <summary>
    /// Represents a Technical Task (Asynchronous Tasks by Design)
    /// </summary>
    
    class TechnicalTask
    {
         /// <summary>
         /// Dynamically Loaded AssemblyName (Assembly.Name)
         /// </summary>
         public string AssemblyName { get; set; }

        /// <summary>
        /// Based on the Client Project Type Name Identifing the Entry Point to the Task
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// Dynamically Loaded AssemblyVersion (Assembly.Name.Version)
        /// </summary>
        public string AssemblyVersion { get; set; }
    }
}
