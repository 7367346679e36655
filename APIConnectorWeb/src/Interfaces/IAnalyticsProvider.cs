/*
 * Records navigation targets, named actions and error messages for analytics.
 */
namespace APIConnectorWeb.Interfaces
{
    public interface IAnalyticsProvider
    {
        void Navigation(string navigateTo);
        void Action(string actionName);
        void Error(IGeneralMessage message);
    }
}
