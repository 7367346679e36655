/*
 * Exception for unlicensed use; unlike the licence exception, it derives from QwcException and
 * takes no sender.
 */
using System;

namespace APIConnectorInterfaces.Exceptions
{
    public class APIConnectorUnlicensedException : QwcException
    {
        public APIConnectorUnlicensedException(string message) : base(message)
        {

        }
        /// <summary>
        /// Passes the underlying exception on as the inner cause.
        /// </summary>
        public APIConnectorUnlicensedException(string message, Exception excp) : base(message, excp)
        {

        }
    }
}
