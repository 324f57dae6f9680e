namespace JalnoVel
{
    /// <summary>
    /// Control Object for Two-Expression Runtime Evaluations (Conditional Statements)
    /// </summary>

    public class ConditionExpression
    {
        /// <summary>
        /// Holds the Expression on the Left-Hand Side
        /// </summary>
        public string Evaluator { get; set; }
        /// <summary>
        /// Holds the Expression on the Right-Hand Side
        /// </summary>
        public string Evaluated { get; set; }
        /// <summary>
        /// Holds the Operator for the Two Expressions
        /// Operator is Expected to Comply with the .NET Supported Formats (==, !=, >, >=, etc.)
        /// </summary>
        public string Operator { get; set; }
    }
}
