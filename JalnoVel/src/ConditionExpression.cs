/*
 * Carries two string operands and the operator name that a message condition compares.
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
