using System;
using System.Net;
using System.Text;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{
    /// <summary>
    /// Options for one IHttpHelper call.
    /// </summary>
    public class HttpCallConfig
    {
        /// <summary>
        /// Whether the helper itself logs the error of the last failed attempt.
        /// </summary>
        public bool LogFinalErrorInternally { get; }

        public HttpCallConfig(bool logFinalErrorInternally)
        {
            LogFinalErrorInternally = logFinalErrorInternally;
        }
    }

    /// <summary>
    /// Handed to IHttpHelper.ConfigureRequest handlers before each attempt, so they can set headers,
    /// credentials and timeouts on the request.
    /// </summary>
    public class HttpHelperBeforeRequestEventArgs : EventArgs
    {
        public HttpWebRequest WebRequest { get; }
        public int AttemptNumber { get; }
        public object State { get; }

        public HttpHelperBeforeRequestEventArgs(HttpWebRequest webRequest, int attemptNumber, object state)
        {
            WebRequest = webRequest;
            AttemptNumber = attemptNumber;
            State = state;
        }

        /// <summary>
        /// Sends the user name and password as an HTTP Basic Authorization header on this request.
        /// </summary>
        public void SetBasicAuthentication(string userName, string password)
        {
            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            WebRequest.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
        }
    }
}
