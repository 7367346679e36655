/*
 * Sends OAuth 1 requests for a token and token secret, with an optional enclosed entity, a content
 * type and TrackingInfo. Query parameters are given either in the URL or as a separate dictionary.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Collections.Generic;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    public interface IOAuth1APIHelper
    {
        /// <summary>
        /// Takes the URL without a query string and the parameters unencoded, so encoding them is
        /// left to the helper.
        /// </summary>
        IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string urlWithoutQueryParams, string token,
            string tokenSecret, IDictionary<string, string> unencodedUrlParams, string enclosedEntityEgPost,
            string contentType, 
            TrackingInfo trackingInfo);
        IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string urlWithQueryParams, string token,
            string tokenSecret,
            string enclosedEntityEgPost, 
            string contentType,
            TrackingInfo trackingInfo);
    }
}
