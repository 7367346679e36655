/*
 * Classifies an expiry date against a supplied "now" by whole calendar days. Both values are cut
 * to midnight first, so the time of day never matters. Each public check then compares that signed
 * day count with a fixed number or with the whole-day part of the "soon" window.
 */
using System;

namespace APIConnectorWeb.Services.Licensing
{
    public class ExpiryHelper
    {
        private readonly TimeSpan _soon;
        public ExpiryHelper(TimeSpan soon)
        {
            _soon = soon;
        }

        public bool Expired(DateTime now, DateTime expiry)
        {
            return InternalDaysUntilExpiry(now, expiry) < 0;
        }
        public bool ExpiresToday(DateTime now, DateTime expiry)
        {
            return InternalDaysUntilExpiry(now, expiry) == 0;
        }

        public bool ExpiresTomorrow(DateTime now, DateTime expiry)
        {
            return InternalDaysUntilExpiry(now, expiry) == 1;
        }

        public bool ExpiringSoon(DateTime now, DateTime expiry)
        {
            var daysUntilExpiry = InternalDaysUntilExpiry(now, expiry);
            // With a 7-day window, expiry 3 days ahead gives true and expiry today (0) counts;
            // past dates (negative) do not, and any hours in _soon are ignored.
            return daysUntilExpiry >= 0 && daysUntilExpiry <= _soon.Days;
        }
        public int DaysUntilExpiry(DateTime now, DateTime expiry)
        {
            // Past expiries clamp to 0, so this alone cannot tell expired from expiring today;
            // Expired can.
            return Math.Max(0,InternalDaysUntilExpiry(now, expiry));
        }

        private int InternalDaysUntilExpiry(DateTime now, DateTime expiry)
        {
            now = now.Date;
            expiry = expiry.Date;
            // Because both sides were truncated, now at 23:59 and expiry one minute later on the
            // next day give 1, not 0.
            var ts = expiry-now;
            return ts.Days;
        }
    }


}
