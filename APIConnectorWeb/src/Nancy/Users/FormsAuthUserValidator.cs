/*
 * Checks a set of forms-login users and throws a QwcException on the first problem found. Each
 * field is checked per user first and then for uniqueness across the set, in the order guid, user
 * name, password, token. The public helpers return the message instead of throwing, so a single
 * user can be checked against the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorWeb.Nancy.Users
{
	public static class FormsAuthUserValidator
	{
		private static readonly NameEqualityComparer _nameEqualityComparer = new NameEqualityComparer();

		public static void ThrowExceptionIfNotValid(IEnumerable<FormsUser> users, bool isHashBased)
		{
			string error = null;
			foreach (var user in users)
			{
				error = GetGuidError(user.Guid);
				if (error != null)
					throw new QwcException(error + string.Format(" ({0})", String.IsNullOrEmpty(user.Guid) ? "<none>" : user.Guid));
			}
			error = GetGuidError(users);
			if (error != null)
				throw new QwcException(error);
			foreach (var user in users)
			{
				error = GetNameError(user.Username);
				if (error != null)
					throw new QwcException(error + string.Format(" ({0})", user.Guid));
			}
			error = GetNameError(users);
			if (error != null)
				throw new QwcException(error);
			if (!isHashBased)
			{
				foreach (var user in users)
				{
					error = GetPasswordError(user, true);
					if (error != null)
						throw new QwcException(error + string.Format(" ({0})", user.Username));
				}
			}
			foreach (var user in users)
			{
				error = GetTokenError(user.AccessToken);
				if (error != null)
					throw new QwcException(error + string.Format(" ({0})", user.Username));
			}
			error = GetTokenError(users);
			if (error != null)
				throw new QwcException(error);
		}

		private static string GetGuidError(string guid)
		{
			string error = null;
			if (String.IsNullOrEmpty(guid))
				error = "Guid is required";
			else
			{
				Guid testGuid;
				if (!Guid.TryParse(guid, out testGuid))
					error = "Cannot parse guid";
			}
			return error;
		}

		private static string GetGuidError(IEnumerable<FormsUser> users)
		{
			// Guid strings are compared exactly, so the same guid written in another letter case
			// counts as a different value.
			return users.Count() != users.Select(u => u.Guid).Distinct().Count() ? "Guids are not unique" : null;
		}

		public static string GetNameError(FormsUser user, IEnumerable<FormsUser> users)
		{
			var error = GetNameError(user.Username);
			if (error == null)
				error = GetNameError(users);
			return error;
		}

		private static string GetNameError(string name)
		{
			string error = null;
			if (string.IsNullOrEmpty(name))
				error = "User name is required";
			else if (name.Length >= 256)
				error = "User name is too long";
			return error;
		}

		private static string GetNameError(IEnumerable<FormsUser> users)
		{
			// Case-insensitive through NameEqualityComparer, so "Admin" and "admin" count as a
			// duplicate.
			return users.Count() !=
			       users.Select(u => u.Username).Distinct(_nameEqualityComparer).Count()
				? "User names are not unique"
				: null;
		}

		/// <summary>
		/// When required is false, an empty password passes, but any password that is given must
		/// still be 10-100 characters. A 9-character password gets the minimum message and a
		/// 101-character one gets the range message.
		/// </summary>
		public static string GetPasswordError(FormsUser user, bool required)
		{
			string error = null;
			if (required)
			{
				if (String.IsNullOrEmpty(user.Password))
					error = "Password is required";
				else if (user.Password.Length < 10)
					error = "Password must be 10 characters or more";
				else if (user.Password.Length > 100)
					error = "Password must be 10-100 characters";
			}
			else
			{
				if (!String.IsNullOrEmpty(user.Password))
				{
					if (user.Password.Length < 10)
						error = "Password must be 10 characters or more";
					else if (user.Password.Length > 100)
						error = "Password must be 10-100 characters";
				}
			}
			return error;
		}

		public static string GetTokenError(FormsUser user, IEnumerable<FormsUser> users)
		{
			var error = GetTokenError(user.AccessToken);
			if (error == null)
				error = GetTokenError(users);
			return error;
		}

		/// <summary>
		/// The checks run in order, so a 5-character "ab-cd" is reported as too short, not as
		/// non-alphanumeric. Char.IsLetterOrDigit also accepts non-ASCII letters.
		/// </summary>
		private static string GetTokenError(string token)
		{
			string error = null;
			if (String.IsNullOrEmpty(token))
				error = "Token is required";
			else if (token.Length < 10)
				error = "Token must be 10 characters or more";
			else if (!token.All(c => Char.IsLetterOrDigit(c) || c == '_'))
				error = "Token must be alphanumeric";
			else if (token.Length > 100)
				error = "Token must be 10-100 characters";
			return error;
		}

		private static string GetTokenError(IEnumerable<FormsUser> users)
		{
			// Tokens are compared exactly, so tokens that differ only in case count as unique.
			return users.Count() !=
			       users.Select(u => u.AccessToken).Distinct().Count()
				? "Tokens are not unique"
				: null;
		}
	}
}
