using System;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Conversions between DateTime and seconds since 1970-01-01T00:00:00Z.
    /// </summary>
    public class UnixTime
    {
        protected UnixTime()
        {
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Fractions of a second are kept; the result has Kind Utc.
        /// </summary>
        public static DateTime ConvertFromUnixTimeToUtc(double secondsSinceEpoch)
        {
            return Epoch.AddSeconds(secondsSinceEpoch);
        }

        /// <summary>
        /// Whole seconds (fractions dropped). Local times are converted to UTC first; Unspecified
        /// counts as UTC.
        /// </summary>
        public static long ConvertToUnixTime(DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return (long)Math.Floor((utc - Epoch).TotalSeconds);
        }
    }
}
