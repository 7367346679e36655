/*
 * Shared string keys and values for the licensing logon parameters, plus the date format used with
 * them.
 */
using System.Globalization;

namespace APIConnectorWeb.Services.Licensing
{
    internal static class LefConstants
    {
        //*************************************************************************
        //                  KEY VALUES FOR LOGON PARAMETERS
        //*************************************************************************

        internal static readonly string TestEdition = "TEST_EDITION";
        internal static readonly string OemEdition  = "OEM_EDITION";

        internal static readonly string Productlevel   = "PRODUCTLEVEL";
        internal static readonly string Webconnectors  = "WEBCONNECTORS";
        internal static readonly string Subscription   = "SUBSCRIPTION";
        internal static readonly string Timelimit      = "TIMELIMIT";

        /// <summary>
        /// Product levels are held as strings, so comparisons with them are textual, not numeric.
        /// </summary>
        internal static readonly string QwcProductLevel    = "85";
        internal static readonly string SenseProductLevel  = "50";

        /// <summary>
        /// Key used to report an internal error from the licensing server.
        /// </summary>
        internal static readonly string InternalLefServerError = "INTERNAL_LEF_SERVER_ERROR";

        /// <summary>
        /// The '/' in the short date pattern is the date-separator placeholder, so with "-" as
        /// separator dates read as four-digit year, month and day joined by hyphens.
        /// </summary>
        internal static readonly DateTimeFormatInfo DateTimeFormat = new DateTimeFormatInfo { DateSeparator = "-", ShortDatePattern = "yyyy/MM/dd" };
    }
}
