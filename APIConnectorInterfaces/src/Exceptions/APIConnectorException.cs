using System;

namespace APIConnectorInterfaces.Exceptions
{
    /// <summary>
    /// The error a connector or the engine raises for a failed request. Sender is the object that
    /// raised it; UserMessage, when given, is the text meant for the user.
    /// </summary>
    public class APIConnectorException : Exception
    {
        public object Sender { get; }
        public string UserMessage { get; }
        public AdditionalInfo AdditionalInfo { get; }

        public APIConnectorException(string message) : base(message) { }

        public APIConnectorException(string message, object sender) : this(message, sender, (Exception)null) { }

        public APIConnectorException(string message, object sender, AdditionalInfo additionalInfo) : this(message, sender, (Exception)null, additionalInfo) { }

        /// <summary>
        /// A call with a bare null as third argument takes the AdditionalInfo form; both leave it empty.
        /// </summary>
        public APIConnectorException(string message, object sender, Exception innerException, AdditionalInfo additionalInfo = null) : base(message, innerException)
        {
            Sender = sender;
            AdditionalInfo = additionalInfo;
        }

        public APIConnectorException(string message, string userMessage, object sender, Exception innerException) : this(message, sender, innerException, (AdditionalInfo)null)
        {
            UserMessage = userMessage;
        }
    }

    /// <summary>
    /// A parameter's value failed validation; ParameterKey names the parameter.
    /// </summary>
    public class APIConnectorInvalidParameterException : APIConnectorException
    {
        public string ParameterKey { get; }

        public APIConnectorInvalidParameterException(string message, string parameterKey, object sender) : this(message, null, parameterKey, sender) { }

        public APIConnectorInvalidParameterException(string message, string userMessage, string parameterKey, object sender) : base(message, userMessage, sender, null)
        {
            ParameterKey = parameterKey;
        }
    }

    /// <summary>
    /// A connector was asked for a table it does not have.
    /// </summary>
    public class APIConnectorUnsupportedTableException : APIConnectorException
    {
        public string TableName { get; }

        public APIConnectorUnsupportedTableException(object sender, string tableName, Exception innerException = null)
            : base("The table '" + tableName + "' is not supported by this connector.", sender, innerException)
        {
            TableName = tableName;
        }
    }

    public class QwcException : Exception
    {
        public QwcException(string message) : base(message) { }

        public QwcException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class DalnebexException : Exception
    {
        public DalnebexException(string message) : base(message) { }

        public DalnebexException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A connection-check table reported that the connector could not authenticate.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message) { }
    }
}
