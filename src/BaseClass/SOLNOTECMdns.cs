/*
 * Finds service instances over multicast DNS within a fixed time window. A PTR answer names an
 * instance and triggers an SRV query; the SRV gives its host and triggers an A query; the A gives
 * the IPv4 address. Answers arrive on the library's thread and are gathered under a lock. After
 * the wait, hosts are matched with addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Makaretu.Dns;

namespace SOLNOTEC.BaseClass
{
    /// <summary>One service instance found by mDNS: its host name and IPv4 address.</summary>
    public class SOLNOTECMdnsService
    {
        public string Host { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        /// <summary>Fully resolved: both the host and its address are known.</summary>
        public bool Validated { get { return Host != string.Empty && Address != string.Empty; } }
    }

    /// <summary>
    /// Browses for the instances of an mDNS service type, and resolves each to host and address.
    /// </summary>
    public class SOLNOTECMdns : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Kept in a field only so that Dispose can release it; each Browse builds a new one.
        /// </summary>
        MulticastService mdns;

        public List<SOLNOTECMdnsService> Browse(string service, int seconds)
        {
            onConsole?.Invoke(string.Format("SOLNOTECMdns.Browse({0}, {1})", service, seconds));
            Dictionary<string, SOLNOTECMdnsService> found = new Dictionary<string, SOLNOTECMdnsService>();
            Dictionary<string, string> addresses = new Dictionary<string, string>();
            try
            {
                // Passes every network interface through unchanged and turns IPv6 off, so only A
                // records are asked for.
                mdns = new MulticastService(interfaces => interfaces) { UseIpv6 = false };
                using ServiceDiscovery discovery = new ServiceDiscovery(mdns);
                mdns.AnswerReceived += (sender, e) =>
                {
                    lock (found)
                    {
                        // Additional records are read too, because a responder may send SRV and A
                        // records along with its PTR answer, which saves a query.
                        foreach (ResourceRecord record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                        {
                            // Matches the service type case-insensitively and queries each new
                            // instance only once.
                            if (record is PTRRecord pointer && pointer.Name.ToString().StartsWith(service, StringComparison.OrdinalIgnoreCase)
                                && !found.ContainsKey(pointer.DomainName.ToString()))
                            {
                                found[pointer.DomainName.ToString()] = new SOLNOTECMdnsService();
                                mdns.SendQuery(pointer.DomainName, DnsClass.IN, DnsType.SRV);
                            }
                            else if (record is SRVRecord server)
                            {
                                // An SRV may arrive before its PTR; in that case the entry is
                                // created here.
                                if (!found.TryGetValue(server.Name.ToString(), out SOLNOTECMdnsService entry))
                                    found[server.Name.ToString()] = entry = new SOLNOTECMdnsService();
                                entry.Host = server.Target.ToString();
                                // A host that is already resolved needs no A query, and several
                                // instances on one host share its address.
                                if (!addresses.ContainsKey(entry.Host))
                                    mdns.SendQuery(server.Target, DnsClass.IN, DnsType.A);
                            }
                            else if (record is ARecord address)
                                addresses[address.Name.ToString()] = address.Address.ToString();
                        }
                    }
                };
                mdns.Start();
                discovery.QueryServiceInstances(service);
                // Blocks the caller for the whole window; seconds of 0 or less wait 1 second.
                Thread.Sleep(Math.Max(1, seconds) * 1000);
                mdns.Stop();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMdns.Browse", e);
            }
            lock (found)
            {
                foreach (SOLNOTECMdnsService entry in found.Values)
                    entry.Address = addresses.TryGetValue(entry.Host, out string address) ? address : string.Empty;
                onConsole?.Invoke("SOLNOTECMdns.Browse: " + string.Join(", ", found.Values.Select(entry => entry.Host + "=" + entry.Address)));
                return found.Values.ToList();
            }
        }

        public void Dispose()
        {
            mdns?.Dispose();
            mdns = null;
        }
    }
}
