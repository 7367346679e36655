using System;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    /// <summary>
    /// The state value saved when an OAuth2 sign-in starts, checked when the provider redirects back.
    /// </summary>
    public class StoredState
    {
        /// <summary>
        /// How long a sign-in may take before its state is refused.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromHours(1);

        /// <summary>
        /// Nothing stored: State is null.
        /// </summary>
        public static readonly StoredState Empty = new StoredState(null, true);

        public string State { get; }
        public bool IsExpired { get; }

        private StoredState(string state, bool isExpired)
        {
            State = state;
            IsExpired = isExpired;
        }

        /// <summary>
        /// createdDate is local time in a CONSTS.FormatStrings format. A date that does not parse,
        /// or lies in the future, counts as expired and is reported through onError.
        /// </summary>
        public static StoredState Create(string state, string createdDate, Action<Exception, string> onError)
        {
            DateTime created;
            try
            {
                created = Helpers.Parsing.ParseStandardDateString(createdDate);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex, $"Could not parse the OAuth2 state's creation date '{createdDate}'.");
                return new StoredState(state, true);
            }
            var age = DateTime.Now - created;
            if (age < TimeSpan.FromMinutes(-5))
                onError?.Invoke(null, $"The OAuth2 state's creation date '{createdDate}' is in the future.");
            return new StoredState(state, age > MaxAge || age < TimeSpan.FromMinutes(-5));
        }
    }

    /// <summary>
    /// A failed OAuth2 sign-in step; the message carries the numeric error code.
    /// </summary>
    public sealed class OAuth2Exception : Exception
    {
        public OAuth2Exception(eOAuth2Error error, string message)
            : base($"{message} [{(int)error}]")
        {
        }
    }
}
