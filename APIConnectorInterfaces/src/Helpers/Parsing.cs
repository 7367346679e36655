using System;
using System.Globalization;
using static APIConnectorInterfaces.CONSTS.FormatStrings;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Culture-independent parsing and formatting of dates and numbers.
    /// </summary>
    public class Parsing
    {
        protected Parsing()
        {
        }

        /// <summary>
        /// Formats whose trailing 'Z' is a literal: the value is UTC.
        /// </summary>
        private static readonly string[] UtcFormats =
        {
            DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET, DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET
        };

        /// <summary>
        /// Formats with an offset or kind ("o" is the ISO 8601 round-trip format).
        /// </summary>
        private static readonly string[] ZonedFormats =
        {
            "o", DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz, DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_K, "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        };

        private static readonly string[] PlainFormats =
        {
            DATE_TIME_FORMAT_STRING, DATE_FORMAT_STRING, UNAMBIGUOUS_DATE_FORMAT_STRING, UNAMBIGUOUS_DATE_TIME_FORMAT_STRING,
            "s", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm"
        };

        /// <summary>
        /// Parses the CONSTS.FormatStrings formats and ISO 8601 round-trip text (invariant culture).
        /// 'Z' comes back as UTC, an offset as local time (a zero offset as UTC where local time is
        /// not UTC), the rest unspecified.
        /// Throws FormatException otherwise.
        /// </summary>
        public static DateTime ParseStandardDateString(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            var s = text.Trim();
            var culture = CultureInfo.InvariantCulture;
            DateTime result;
            if (DateTime.TryParseExact(s, UtcFormats, culture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
                return result;
            if (DateTime.TryParseExact(s, ZonedFormats, culture, DateTimeStyles.RoundtripKind, out result))
            {
                // "+00:00" where local time is not UTC comes back as UTC, so formatting it again
                // gives the same text.
                if (result.Kind == DateTimeKind.Local
                    && DateTimeOffset.TryParseExact(s, ZonedFormats, culture, DateTimeStyles.None, out var withOffset)
                    && withOffset.Offset == TimeSpan.Zero
                    && TimeZoneInfo.Local.GetUtcOffset(withOffset.UtcDateTime) != TimeSpan.Zero)
                    return withOffset.UtcDateTime;
                return result;
            }
            if (DateTime.TryParseExact(s, PlainFormats, culture, DateTimeStyles.None, out result))
                return result;
            throw new FormatException($"'{text}' is not a date in a supported format, such as {DATE_FORMAT_STRING} or {DATE_TIME_FORMAT_STRING}.");
        }

        /// <summary>
        /// Decimal point, no thousands separators and no exponent, e.g. 51.5072 or -0.1276.
        /// </summary>
        public static string FormatToPointDecimal(double value)
        {
            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        public static double ParseStandardDouble(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static decimal ParseStandardDecimal(string text)
        {
            return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static bool TryParseStandardDouble(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
