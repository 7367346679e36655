/*
 * Renders a JQL clause whose value is an issue id or key, appended unquoted exactly as given; the
 * clause counts as valid only when that string is non-empty.
 */
namespace JIRAConnector
{
    public class JqlIdOperation : JqlOperation
    {
        private readonly string _idOrKey;

        public JqlIdOperation(string field, string theOperator, string idOrKey)
            : base(field, theOperator)
        {
            _idOrKey = idOrKey;
        }

        public override bool IsValid
        {
            get { return !string.IsNullOrEmpty(_idOrKey); }
        }

        protected override string Value
        {
            get { return _idOrKey; }
        }
    }
}
