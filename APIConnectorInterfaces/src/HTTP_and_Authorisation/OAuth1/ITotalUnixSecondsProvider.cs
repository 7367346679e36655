/*
 * Supplies the current time as whole seconds since the Unix epoch, held in an int.
 */
namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    public interface ITotalUnixSecondsProvider
    {
        int TotalUnixSeconds { get; }
    }
}
