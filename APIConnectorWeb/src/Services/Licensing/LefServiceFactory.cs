/*
 * Creates a new LefService each time, so LicenceManager starts every licence operation with fresh
 * state.
 */
using System;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Services.Licensing
{
    internal class LefServiceFactory : ILefServiceFactory
    {
        public LefService Create(DateTime releaseDate, ILogger logger)
        {
            return new LefService(releaseDate, logger);
        }
    }
}
