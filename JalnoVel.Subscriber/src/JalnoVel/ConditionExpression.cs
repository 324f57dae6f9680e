/*
 * Holds an operator name and the two string operands a message condition compares.
 */
namespace JalnoVel
{
    public class ConditionExpression
    {
        public string Evaluator { get; set; }
        public string Evaluated { get; set; }
        public string Operator { get; set; }

    }
}
