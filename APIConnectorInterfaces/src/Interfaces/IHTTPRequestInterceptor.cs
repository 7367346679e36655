/*
 * Hooks around each HTTP attempt, given the method, URL, body, state and attempt number. The
 * before hook returns a response, and the after hook receives the result.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IHTTPRequestInterceptor
    {
        IHttpHelperBasicResponse OnBeforeRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt);

        void OnAfterRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt, IHttpHelperBasicResponse result);
    }
}
