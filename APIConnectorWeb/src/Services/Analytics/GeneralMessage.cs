/*
 * Wraps one message string. Create joins an error and its details with " / ", so "Timeout" and
 * "retry 3" give "Timeout / retry 3". GetMessageWithTimestamp puts the current local time, in a
 * fixed format, and one space in front of it.
 */
namespace APIConnectorWeb.Services.Analytics
{
    using System;
    using APIConnectorInterfaces;
    using APIConnectorWeb.Interfaces;

    public class GeneralMessage : IGeneralMessage
    {
        private readonly string message;

        public static IGeneralMessage Create(string error, string details)
        {
            return new GeneralMessage($"{error} / {details}");
        }

        public GeneralMessage(string message)
        {
            this.message = message;
        }

        public string GetMessage()
        {
            return message;
        }

        public string GetMessageWithTimestamp()
        {
            return DateTime.Now.EXT_ToStringInvariant(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_TIME_FORMAT_STRING) + " " + message;
        }
    }
}
