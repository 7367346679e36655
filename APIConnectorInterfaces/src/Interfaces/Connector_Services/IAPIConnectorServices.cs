/*
 * Host services that a connector receives through IAPIConnector.Initialise. They cover the
 * environment, parameter encryption, HTTP helpers, cache, data conversion, settings, logging, API
 * usage tracking, OAuth 2 token caching, and in-memory stores and serialisation at connector or
 * connector-and-user scope. Factory methods wrap OAuth 1 and OAuth 2 implementations in request
 * helpers.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IAPIConnectorServices
    {
        IEnvironment Environment { get; }
        IEncryptor ParamEncryptor { get; }
        IHttpHelper GetHttpHelper();
        /// <summary>
        /// The flag controls whether the returned helper logs errors itself.
        /// </summary>
        IHttpHelper GetHttpHelper(bool logErrorsInternally);
        ICache Cache { get; }
        IDataHelper DataHelper { get; }
        ISettingsStorer Settings { get; }
        ILogger Logger { get; }
        IAPIUsageTracker APICallTracker { get; }

        IOAuth2AccessTokenCachingService OAuth2AccessTokenCachingService { get; }
        IInMemoryStore ConnectorAndUserScopedInMemoryStore { get; }
        IInMemoryStore ConnectorWideInMemoryStore { get;  }
        Func<string, ISerialisationService> GetConnectorAndUserScopedSerializationServiceCreator { get;  }
        Func<string, ISerialisationService> GetConnectorScopedSerializationServiceCreator { get;  }
        IOAuth1APIHelper GetOAuth1APIHelper(IOAuth1Implementation oAuth1Implementation);
        IOAuth2APIHelper GetOAuth2APIHelperNoRefreshToken();
        IOAuth2WithRefreshTokenAPIHelper GetOAuth2WithRefreshTokenAPIHelper(IOAuth2ImplementationRefreshToken oauthImpl);
        void AttemptToShowUserBalloon(string message);
    }
}
