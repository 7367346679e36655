/*
 * Keeps an oldest-first queue of timestamped failures for one key and decides from it whether that
 * key is locked out. Add records a failure and trims the queue to the newest maxInvalidCount
 * entries. IsLockedOut compares the spread between the earliest and latest kept failures with the
 * window, and the given time with the latest failure plus the delay. Callers should pass the same
 * limits to both methods, so the trimmed queue holds exactly the number of entries the lockout
 * check needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace APIConnectorWeb.Services.BruteForceProtection
{
    public sealed class BruteForceFailure
    {
        private DateTime _dateTime;
        private string _info;

        public DateTime DateTime
        {
            get { return _dateTime; }
            set { _dateTime = value; }
        }

        public string Info
        {
            get { return _info; }
            set { _info = value; }
        }

        private BruteForceFailure()
        {
        }

        public BruteForceFailure(DateTime dateTime, string info)
        {
            _dateTime = dateTime;
            _info = info;
        }
    }

    public sealed class BruteForceFailures
    {
        private readonly Queue<BruteForceFailure> _failures;

        public IEnumerable<BruteForceFailure> FailureTimes
        {
            // Returns a read-only snapshot copy, so callers can neither change the queue nor be
            // affected by a later Add while enumerating.
            get { return _failures.ToList().AsReadOnly(); }
        }

        public BruteForceFailures(params BruteForceFailure[] failures)
        {
            _failures = new Queue<BruteForceFailure>();
            foreach (var ip in failures)
            {
                _failures.Enqueue(ip);
            }
        }

        public void Add(DateTime dateTime, string token, int maxInvalidCount, int invalidWindowMinutes,
            int lockoutDelayMinutes)
        {
            // Adding during a lockout throws, so callers are expected to check IsLockedOut first.
            if (IsLockedOut(dateTime, maxInvalidCount, invalidWindowMinutes, lockoutDelayMinutes))
            {
                throw new InvalidOperationException("Cannot call Add() when already locked out!");
            }

            _failures.Enqueue(new BruteForceFailure(dateTime, token));

            // Drops the oldest entries until at most maxInvalidCount remain, so the lockout check
            // always sees the newest run of failures; a limit of zero or less empties the queue.
            while (_failures.Count > maxInvalidCount)
            {
                // remove the oldest
                _failures.Dequeue();
            }
        }

        /// <summary>
        /// With limits 3, 5 and 10 and failures at 10:00, 10:02 and 10:04, the spread is 4 minutes
        /// (within 5), so the key is locked until 10:14 and free at exactly 10:14 because the
        /// comparison is strict. With fewer than three failures it is never locked.
        /// </summary>
        public bool IsLockedOut(DateTime dateTime, int maxInvalidCount, int invalidWindowMinutes, int lockoutDelayMinutes)
        {
            if (_failures.Count < maxInvalidCount)
            {
                return false;
            }

            // Min and Max are used instead of queue order, so timestamps added out of order still
            // give the correct spread.
            var firstFail = _failures.Min(t => t.DateTime);
            var lastFail = _failures.Max(t => t.DateTime);
            var invalidWindow = TimeSpan.FromMinutes(invalidWindowMinutes);
            var lockoutDelay = TimeSpan.FromMinutes(lockoutDelayMinutes);
            return (lastFail - firstFail) <= (invalidWindow) && dateTime < lastFail.Add(lockoutDelay);
        }

        /// <summary>
        /// Writes one line per failure and adds the token only when it is non-empty. An empty queue
        /// gives "No data".
        /// </summary>
        public override string ToString()
        {
            if (_failures.Count == 0)
            {
                return "No data";
            }
            var sb = new StringBuilder();
            foreach (var x in _failures) {
                sb.Append(x.DateTime);
                if (!String.IsNullOrEmpty(x.Info)) {
                    sb.Append(" token='");
                    sb.Append(x.Info);
                    sb.Append("'");
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public int Count()
        {
            return _failures.Count;
        }
    }
}
