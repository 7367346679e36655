/*
 * Exposes how many days a refresh token from this service stays valid.
 */
namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    public interface IAlwaysCreatesNewRefreshToken
    {
        int ValidityOfRefreshTokenDays { get; }
    }
}
