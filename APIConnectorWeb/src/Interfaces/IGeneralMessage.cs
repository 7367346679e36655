namespace APIConnectorWeb.Interfaces
{
    /// <summary>
    /// Message passed to analytics error reporting, readable with or without a timestamp.
    /// </summary>
    public interface IGeneralMessage
    {
        /// <summary>Gets the logged message</summary>
        /// <returns>The message that is logged</returns>
        string GetMessage();

        /// <summary>Gets the message and timestamp</summary>
        /// <returns>The message and timestamp</returns>
        string GetMessageWithTimestamp();
    }
}
