/*
 * Supplies an API's RSS feed and lists of links: docs, change log, status page, demo apps, terms
 * of use and pages for revoking access.
 */
using System.Collections.Generic;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IUsefulLinksForUI : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        string GetRSSFeedForAPI();

        IEnumerable<UsefulLink> GetAPIDocs();

        IEnumerable<UsefulLink> GetAPIChangeLog();

        IEnumerable<UsefulLink> GetAPIStatusPage();

        IEnumerable<UsefulLink> GetDemoApps();

        IEnumerable<UsefulLink> GetAPITermsOfUse();

        IEnumerable<UsefulLink> GetRevokeAccessUrlList();
    }
}
