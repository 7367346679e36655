/*
 * Declares the connector's parameter fields and the post-response table store. onRequestTable
 * reads each parameter once per request, inside the table set's thread-safe validation callback,
 * and copies it into an Inputs object. The follower and friend id loaders fill the store, and the
 * Post_*_Info tables read it back by stamp.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace TwitterConnector
{
    public partial class TwitterConnector : APIConnectorBase
    {
        private PostReponseTables _postResponseTables;

        private ParameterSimple pTweetIds;
        private ParameterSimple pSearchTerm;
        private ParameterSimple pMaxNumberOfSearchPages;
        private ParameterSimple pMaxNumUserTimelinePages;
        private ParameterSimple pUserScreenName;
        private ParameterSimple pUserScreenNames;
        private ParameterSimple pUserId;
        private ParameterSimple pUserIds;
        private ParameterSimple pSinceId;
        private ParameterSimple pMaxId;
        private ParameterSimple pCustomRequest;
        private ParameterSimple pMaxCacheAgeInHours;
        private ParameterSimple pLang;
        private ParameterSimple pGeoCode;
        private ParameterSimple pCursor;
        private ParameterSimple pRequestStamp;
        private ParameterSimple pLat;
        private ParameterSimple pLong;
        private ParameterSimple pWOEID;
        private ParameterSimple pIgnoreRateLimitErrors;
        private ParameterSimple pMaxResults;
        /// <summary>
        /// Supplies the token and token secret. Tables that declare this parameter fail without
        /// both, except CanAuthenticate, which reports the problem in its row instead.
        /// </summary>
        private ParameterOAuth1Token pOauthToken;
    }
}
