/*
 * Base for JQL clauses: subclasses supply validity and the rendered value, and ToString
 * concatenates field, operator and value with nothing between them, so any spacing must come from
 * the operator string.
 */
namespace JIRAConnector
{
    public abstract class JqlOperation
    {
        private string Field { get; }
        private string Operator { get; }

        public abstract bool IsValid { get; }

        protected JqlOperation(string field, string theOperator)
        {
            Field = field;
            Operator = theOperator;
        }

        protected abstract string Value { get; }

        public override string ToString()
        {
            return Field + Operator + Value;
        }
    }
}
