using System;
using System.Globalization;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Initial UI values for date parameters, in CONSTS.FormatStrings.DATE_FORMAT_STRING.
    /// </summary>
    public class InitialParamValues
    {
        /// <summary>
        /// Protected so Helpers.InitialParamValues can derive from it.
        /// </summary>
        protected InitialParamValues()
        {
        }

        public static string DateOneMonthAgo()
        {
            // AddMonths clamps to the month's last day, e.g. 31 March gives 28 or 29 February.
            // InvariantCulture keeps separators independent of the user's locale.
            return DateTime.Today.AddMonths(-1).ToString(CONSTS.FormatStrings.DATE_FORMAT_STRING, CultureInfo.InvariantCulture);
        }

        public static string DateToday()
        {
            return DateTime.Today.ToString(CONSTS.FormatStrings.DATE_FORMAT_STRING, CultureInfo.InvariantCulture);
        }
    }
}
