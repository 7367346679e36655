/*
 * Exception raised for licence problems, carrying a message and the sending object.
 */
namespace APIConnectorInterfaces.Exceptions
{
    public class APIConnectorLicenceException : APIConnectorException
    {
        public APIConnectorLicenceException(string message, object sender) : base(message, sender)
        {
        }
    }
}
