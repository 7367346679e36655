/*
 * Exception whose message is a fixed text followed by the numeric value of the given eOAuth1Error
 * in square brackets.
 */
using System;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    public sealed class OAuth1Exception : Exception
    {
        private static readonly string _defaultMessage = "Invalid authentication PIN";

        public OAuth1Exception(eOAuth1Error error)
            : base($"{_defaultMessage} [{(int)error}]") { }
    }
}
