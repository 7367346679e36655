/*
 * Immutable success flag set once in the constructor.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_Result
    {
        private readonly bool _success;

        public bool Success => _success;

        public API_Result(bool success)
        {
            _success = success;
        }
    }
}
