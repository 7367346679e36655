using System;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// The times of one user's latest failed logons, the newest last.
    /// </summary>
    public class LogonFailures
    {
        private readonly List<DateTime> _failures;

        public LogonFailures(IEnumerable<DateTime> failures)
        {
            _failures = failures.ToList();
        }

        /// <summary>
        /// Records a failure; only the latest maxCount are kept.
        /// </summary>
        public void Add(DateTime now, int maxCount)
        {
            _failures.Add(now);
            if (_failures.Count > maxCount)
                _failures.RemoveRange(0, _failures.Count - maxCount);
        }

        /// <summary>
        /// Locked out while the last maxCount failures are held and the latest is less than
        /// lockoutMinutes old.
        /// </summary>
        public bool IsLockedOut(DateTime now, int maxCount, int lockoutMinutes)
        {
            return _failures.Count >= maxCount && now < _failures.Last().AddMinutes(lockoutMinutes);
        }
    }
}
