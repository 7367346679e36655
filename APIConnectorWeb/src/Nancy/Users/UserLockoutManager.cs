/*
 * Tracks failed logon times per user name in an in-memory dictionary. Names are lower-cased with
 * the invariant culture, so names differing only in case share one record. AddFailedLogon records
 * a failure, ClearFailedLogons removes the record, and IsLockedOut asks the stored LogonFailures
 * whether the limits are reached.
 */
using System;
using System.Collections.Generic;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
	public sealed class UserLockoutManager : IUserLockoutManager
	{
		/// <summary>
		/// Three failures and five minutes are passed to LogonFailures, which decides how they
		/// apply.
		/// </summary>
		private readonly int _maxFailedLogonCount = 3;
		private readonly int _lockoutDelayMinutes = 5;

		private readonly IDictionary<string, LogonFailures> _failedLogonAttempts = new Dictionary<string, LogonFailures>();

		public int MaxFailedLogonCount
		{
			get { return _maxFailedLogonCount; }
		}

		public int LockoutDelayMinutes
		{
			get { return _lockoutDelayMinutes; }
		}
		
		public void AddFailedLogon(string username)
		{
			username = username.ToLowerInvariant();
			if (_failedLogonAttempts.ContainsKey(username))
				_failedLogonAttempts[username].Add(DateTime.Now, MaxFailedLogonCount);
			else
			{
				// The first failure creates the record; later failures go through
				// LogonFailures.Add with the failure limit.
				var failures = new LogonFailures(new[] {DateTime.Now});
				_failedLogonAttempts.Add(username, failures);
			}
		}

		public void ClearFailedLogons(string username)
		{
			username = username.ToLowerInvariant();
			if (_failedLogonAttempts.ContainsKey(username))
				_failedLogonAttempts.Remove(username);
		}

		public void ClearFailedLogons(IEnumerable<string> usernames)
		{
			foreach (var username in usernames)
				ClearFailedLogons(username);
		}

		public bool IsLockedOut(string username)
		{
			username = username.ToLowerInvariant();
			return _failedLogonAttempts.ContainsKey(username) &&
			       _failedLogonAttempts[username].IsLockedOut(DateTime.Now, MaxFailedLogonCount, LockoutDelayMinutes);
		}

		/// <summary>
		/// Does nothing; entries leave the dictionary only through ClearFailedLogons.
		/// </summary>
		public void Cleanup()
		{
		}
	}
}
