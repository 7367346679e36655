/*
 * Service-specific half of an OAuth 2 login. It supplies metadata, OAuth URLs and login screen
 * info, and converts a returned code into an OAuth2Token. It brackets the flow with start and
 * finish hooks and lists URL parameters to treat as sensitive.
 */
using System.Collections.Generic;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    public interface IOAuth2Implementation
    {
        OAuth2MetaData GetMetaData();
        
        List<string> GetOAuthUrls();

        OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state);

        bool SupportsStateVerification { get; }

        bool HasTokenInRedirect { get; }

        OAuth2Token ConvertCodeToToken(string code);

        void OnOAuthFlowStarting();

        void OnOAuthFlowFinished();

        string[] GetSensitiveUrlParams();

        bool PreventEmbeddingTokenInRequestUrl { get;  }
    }
}
