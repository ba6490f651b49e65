using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// DNS servers and search domains the controller hands out. Two settings are equal when their
    /// lists hold the same entries in the same order and the block flag matches; a missing list
    /// equals an empty one.
    /// </summary>
    public struct DnsSettings : IEquatable<DnsSettings>
    {
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool BlockLocalDnsRequests { get; }

        public DnsSettings(List<string> dnsServers, List<string> dnsSearchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = dnsServers;
            DnsSearchDomains = dnsSearchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }

        public bool Equals(DnsSettings other)
        {
            return BlockLocalDnsRequests == other.BlockLocalDnsRequests &&
                   SameEntries(DnsServers, other.DnsServers) &&
                   SameEntries(DnsSearchDomains, other.DnsSearchDomains);
        }

        public override bool Equals(object obj)
        {
            return obj is DnsSettings other && Equals(other);
        }

        public override int GetHashCode()
        {
            var hash = BlockLocalDnsRequests ? 1 : 0;
            foreach (var entry in (DnsServers ?? new List<string>()).Concat(DnsSearchDomains ?? new List<string>()))
            {
                hash = hash * 31 + (entry?.GetHashCode() ?? 0);
            }

            return hash;
        }

        private static bool SameEntries(List<string> a, List<string> b)
        {
            return (a ?? new List<string>()).SequenceEqual(b ?? new List<string>());
        }
    }
}
