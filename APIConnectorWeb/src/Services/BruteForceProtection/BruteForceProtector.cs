/*
 * Tracks failed attempts per IP address through an IFailureStorer and applies fixed limits: three
 * failures within five minutes lock an address until ten minutes after its latest failure. Every
 * public method lowercases the address first, so differently cased forms share one record.
 * AddFailure reads the record, adds the failure and writes it back. It then logs a one-time
 * warning when the number of tracked addresses passes 10,000, and another when it passes 100,000.
 */
using System;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Services.BruteForceProtection
{
    public sealed class BruteForceProtector : IBruteForceProtector
    {
        /// <summary>
        /// Once set, these flags stay set for the life of the instance, so each warning is logged
        /// at most once.
        /// </summary>
        private bool _warningLimitReached;
        private bool _criticalLimitReached;

        private readonly int _warningLimit = 10000;
        private readonly int _criticalLimit = 100000;

        private readonly int _maxInvalidCount = 3;
        private readonly int _invalidWindowMinutes = 5;

        private readonly int _lockoutPeriodMinutes = 10;

        private readonly IFailureStorer _failureStorer;

        private readonly ILogger _logger;

        public BruteForceProtector(IFailureStorer failureStorer, ILogger logger)
        {
            _failureStorer = failureStorer;
            _logger = logger;
        }

        public void AddFailure(string ip, string token)
        {
            ip = ip.ToLowerInvariant();
            var failures = _failureStorer.Get(ip);
            // Throws InvalidOperationException if the address is already locked out, so callers
            // must check IsLockedOut before recording a failure.
            failures.Add(DateTime.Now, token, _maxInvalidCount, _invalidWindowMinutes, _lockoutPeriodMinutes);
            _failureStorer.Set(ip, failures);

            // Count is the number of distinct stored addresses, not the number of failures.
            var count = _failureStorer.Count;
            if (count > _warningLimit && !_warningLimitReached)
            {
                Warn("warning", _warningLimit, count);
                _warningLimitReached = true;
            }

            if (count > _criticalLimit && !_criticalLimitReached)
            {
                Warn("critical", _criticalLimit, count);
                _criticalLimitReached = true;
            }
        }

        private void Warn(string limitName, int limit, int count)
        {
            var emailSubj = string.Format(CONSTS.ProductName + " - ip blocking {0} limit {1} reached", limitName,
                limit);
            _logger.Warn(this, emailSubj);
        }

        public bool IsLockedOut(string ip)
        {
            ip = ip.ToLowerInvariant();
            var failures = _failureStorer.Get(ip);
            
            // A null record counts as not locked out.
            return (failures != null) && failures.IsLockedOut(DateTime.Now, _maxInvalidCount, _invalidWindowMinutes, _lockoutPeriodMinutes);
        }

        public void ClearFailures(string ip)
        {
            ip = ip.ToLowerInvariant();
            var failures = _failureStorer.Get(ip);
            
            if (failures != null) 
            {
                // A locked-out address cannot be cleared; its record stays until the lockout delay
                // has passed.
                if (failures.IsLockedOut(DateTime.Now, _maxInvalidCount, _invalidWindowMinutes,
                    _lockoutPeriodMinutes))
                {
                    throw new InvalidOperationException("Cannot call ClearFailures() when already locked out!");
                }

                _failureStorer.Remove(ip);
            }
        }
    }
}
