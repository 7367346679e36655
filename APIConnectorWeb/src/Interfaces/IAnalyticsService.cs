/*
 * Takes the same three analytics calls: navigation, action and error.
 */
namespace APIConnectorWeb.Interfaces
{
    public interface IAnalyticsService
    {
        void Navigation(string navigateTo);
        void Action(string actionName);
        void Error(IGeneralMessage message);
    }
}
