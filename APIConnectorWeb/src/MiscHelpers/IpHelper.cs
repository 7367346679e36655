/*
 * Builds and checks IP whitelists made of literal addresses and the alias "any", which admits
 * every caller. The machine's own addresses count as local and are always allowed, so cleanup
 * strips them from stored lists. Local addresses come from loopback plus a DNS lookup of this
 * host, cached for one minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.MiscHelpers
{
    public static class IpHelper
    {
        private static readonly string _any = "any";
        private static readonly string _localhost = "localhost";
        public static readonly string CURRENT_IP_ADDRESS_TOKEN = "{current_ip_address}";
        /// <summary>
        /// Loopback addresses for IPv4 and IPv6, added before the DNS results.
        /// </summary>
        private static readonly List<string> _localIpAddresses = new List<string>() { "127.0.0.1", "::1" };

        /// <summary>
        /// Refreshed at most once a minute, so address changes on this host show up after up to a
        /// minute.
        /// </summary>
        private static readonly IGenericCache<IList<string>> CachedLocalIpAddresses =
            new CacheWithTimeout<IList<string>>(GetLocalIpAddresses, TimeSpan.FromMinutes(1));

        public static bool IsLocal(string ip)
        {
            // Exact string match, so an address only counts as local if it is written the same way
            // IPAddress.ToString writes it.
            return CachedLocalIpAddresses.Get().Contains(ip);
        }

        public static bool IsRemote(string ip)
        {
            return !IsLocal(ip);
        }

        public static bool IpIsInWhitelist(string ip, IEnumerable<string> whitelist)
        {
            // A null list rejects every caller, even a local one, because local callers are only
            // admitted once a list exists.
            if (whitelist == null)
            {
                return false;
            }

            return whitelist.Contains(_any) || IsLocal(ip) || whitelist.Contains(ip);
        }

        public static IEnumerable<string> AddAliasesIfNecessary(IEnumerable<string> values)
        {
            var whitelist = values == null ? new List<string>() : new List<string>(values);
            // Inserts "localhost" at the front unless "any" or "localhost" is already present; a
            // null input gives just ["localhost"].
            if (!whitelist.Contains(_any) && !whitelist.Contains(_localhost))
            {
                whitelist.Insert(0, _localhost);
            }

            return whitelist;
        }

        public static IEnumerable<string> CleanupDefaults(string ipAddresses, string currentIpAddress)
        {
            var whitelist = new List<string>(CsvHelper.FromCommaSeparatedString(ipAddresses));
            // This match is case-sensitive, but Cleanup lowercases entries, so a list holding
            // "ANY" still ends up as ["any"] there.
            if (whitelist.Contains(_any))
            {
                whitelist = new List<string>() { _any };
            }

            // This check runs after the "any" check, so the token replaces the whole list with the
            // caller's address even when "any" is also listed.
            if (whitelist.Contains(CURRENT_IP_ADDRESS_TOKEN))
            {
                whitelist = new List<string>() { currentIpAddress };
            }

            return Cleanup(whitelist);
        }

        public static IEnumerable<string> Cleanup(IEnumerable<string> ipAddresses)
        {
            var cleaned = new List<string>();
            if (ipAddresses != null)
            {
                foreach (var ip in ipAddresses)
                {
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        var clean = ip.Trim().ToLowerInvariant();
                        // The first "any" ends the scan, and the result is ["any"] alone.
                        if (clean == _any)
                        {
                            return new List<string>() { _any };
                        }

                        if (IsValidIp(clean))
                        {
                            if (!IsLocal(clean) && !cleaned.Contains(clean))
                            {
                                cleaned.Add(clean);
                            }
                        }
                    }
                }
            }

            return cleaned;
        }

        private static IList<string> GetLocalIpAddresses()
        {
            var ips = new List<string>(_localIpAddresses);
            // Resolves this machine's own name through DNS, so a failing lookup makes the cache's
            // Get throw.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            ips.AddRange(host.AddressList.Select(ip => ip.ToString()));
            return ips.Distinct().ToList();
        }

        private static bool IsValidIp(string ip)
        {
            IPAddress throwAway;
            return IPAddress.TryParse(ip, out throwAway);
        }
    }
}
