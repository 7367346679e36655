/*
 * Declares a factory that builds a LefService from a release date and logger.
 */
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;

namespace APIConnectorWeb.Services.Licensing
{
    interface ILefServiceFactory
    {
        LefService Create(DateTime releaseDate, ILogger logger);
    }
}
