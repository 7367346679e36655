using System.Collections.Generic;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;

namespace APIConnectorWeb.Nancy
{
    /// <summary>
    /// A caller passes when its address is local, or listed, or the list holds "any"; no list lets
    /// nobody through.
    /// </summary>
    public class IpFilter : IIpFilter
    {
        public bool IsValid(string ipAddress, IEnumerable<string> validIpAddresses)
        {
            return IpHelper.IpIsInWhitelist(ipAddress, validIpAddresses);
        }
    }
}
