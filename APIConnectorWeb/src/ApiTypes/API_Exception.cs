/*
 * Immutable error pair: the constructor's errorMessage becomes Message, kept apart from the
 * message meant for users.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_Exception
    {
        private readonly string _message;
        private readonly string _userMessage;

        public string Message => _message;

        public string UserMessage => _userMessage;

        public API_Exception(string errorMessage, string userMessage)
        {
            _message = errorMessage;
            _userMessage = userMessage;
        }
    }
}
