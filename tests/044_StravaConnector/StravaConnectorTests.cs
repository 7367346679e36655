using APIConnectorInterfaces.Exceptions;
using Xunit;

/// <summary>
/// Strava's tables run on the refresh token the OAuth step stores; the refresh itself goes to Strava's token
/// endpoint through the plain Web helper, which no interceptor answers, so these tests hold the refusals that
/// come before it. The tables with a token are run from the program's start against the API stand-in.
/// </summary>
public class StravaConnectorTests
{
    [Fact]
    public void WithoutARefreshTokenEveryTableIsRefusedWithoutCallingStrava()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("StravaConnector", "table=Activities"));
            var auth = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("StravaConnector", "table=CanAuthenticate"));

            Assert.StartsWith("No refresh token found", ex.Message);
            Assert.Equal(ex.Message, auth.Message);
            Assert.Empty(api.Calls);
        }
    }
}
