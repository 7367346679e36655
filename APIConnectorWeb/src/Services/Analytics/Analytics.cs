/*
 * Sends analytics calls on to a list of providers. AnalyticsService builds its list only in the
 * constructor. It adds a Google Analytics sink, configured with the shared session ID, when the
 * deployment has a GAID. It then forwards each Navigation, Action and Error call to every provider
 * in list order. DummyAnalyticsService takes the same calls and does nothing with them.
 */
namespace APIConnectorWeb.Services.Analytics
{
    using System;
    using System.Collections.Generic;


    using APIConnectorWeb.Interfaces;
    using APIConnectorWeb.Services.Deploy;

    public class DummyAnalyticsService : IAnalyticsService
    {
        public void AddAnalyticsProvider(IAnalyticsProvider analyticsProvider) {}
        public void RemoveAnalyticsProvider(IAnalyticsProvider analyticsProvider) { }
        public void Navigation(string navigateTo) {}
        public void Action(string actionName) {}
        public void Error(IGeneralMessage message) {}
    }

    public class AnalyticsService : IAnalyticsService
    {

        private readonly List<IAnalyticsProvider> providers = new List<IAnalyticsProvider>();

        public AnalyticsService(Deploy deploy)
        {
            // With a null or empty GAID the list stays empty, so every forwarding method returns
            // without doing anything.
            if (!string.IsNullOrEmpty(deploy.GAID))
            {
                var googleAnalyticsAnalyticsSink = new GoogleAnalyticsAnalyticsSink(deploy.GAID, deploy.DeploymentName);
                googleAnalyticsAnalyticsSink.Configure(AnalyticsLogging.GetSessionID());

                if (!providers.Contains(googleAnalyticsAnalyticsSink))
                {
                    providers.Add(googleAnalyticsAnalyticsSink);
                }
            }
        }

        public void Navigation(string navigateTo)
        {
            providers.ForEach(a => a.Navigation(navigateTo));
        }

        public void Action(string actionName)
        {
            providers.ForEach(a => a.Action(actionName));
        }

        public void Error(IGeneralMessage message)
        {
            providers.ForEach(a => a.Error(message));
        }
    }
}
