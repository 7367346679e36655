/*
 * Declares a startable scheduler that raises Reload events, and the (sender, EventArgs) handler
 * type those events use.
 */
using System;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers.ProcessHelper;
using APIConnectorWeb.Services.BruteForceProtection;

namespace APIConnectorWeb.Nancy.Users
{
    public interface IReloadScheduler
    {
        void Start();
        event ReloadEventHandler Reload;
    }

    public delegate void ReloadEventHandler(object sender, EventArgs e);
}
