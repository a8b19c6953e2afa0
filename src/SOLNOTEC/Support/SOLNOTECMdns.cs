/*
 * A one-shot DNS-SD browse. Browse sends a PTR query for <service>.local to the mDNS group from an
 * ephemeral port on each chosen interface, so responders answer by unicast to that port (RFC 6762
 * legacy unicast). It collects PTR, SRV, TXT and A records for the given time and returns one
 * service per instance whose SRV target resolved to an address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Makaretu.Dns;

namespace SOLNOTEC.Support
{
    public class SOLNOTECMdnsService
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public Dictionary<string, string> Txt { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class SOLNOTECMdns : IDisposable
    {
        /// <summary>
        /// The one IPv4 interface address to send and listen on; null uses every multicast-capable
        /// interface that is up.
        /// </summary>
        public static string InterfaceAddress;

        private static readonly IPEndPoint group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly List<Socket> sockets = new List<Socket>();

        public List<SOLNOTECMdnsService> Browse(string serviceType, int seconds)
        {
            DomainName name = new DomainName(serviceType + ".local");
            onConsole?.Invoke("Browse " + name + " for " + seconds + "s");

            List<DomainName> instances = new List<DomainName>();
            Dictionary<DomainName, SRVRecord> srv = new Dictionary<DomainName, SRVRecord>();
            Dictionary<DomainName, TXTRecord> txt = new Dictionary<DomainName, TXTRecord>();
            Dictionary<DomainName, IPAddress> address = new Dictionary<DomainName, IPAddress>();

            try
            {
                Message query = new Message();
                query.Questions.Add(new Question { Name = name, Type = DnsType.PTR, Class = DnsClass.IN });
                byte[] packet = query.ToByteArray();

                foreach (IPAddress local in interfaces())
                {
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sockets.Add(socket);
                    // Bound to the interface itself, so unicast answers arrive only through it.
                    socket.Bind(new IPEndPoint(local, 0));
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    socket.SendTo(packet, group);
                }

                byte[] buffer = new byte[9000];
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);

                for (int left; sockets.Count > 0 && (left = (int) (end - DateTime.UtcNow).TotalMilliseconds) > 0;)
                {
                    List<Socket> ready = sockets.ToList();
                    Socket.Select(ready, null, null, left * 1000);

                    foreach (Socket socket in ready)
                    {
                        try
                        {
                            int length = socket.Receive(buffer);
                            Message answer = new Message();
                            answer.Read(buffer, 0, length);

                            if (!answer.IsResponse) continue;

                            foreach (ResourceRecord r in answer.Answers.Concat(answer.AdditionalRecords))
                            {
                                if (r is PTRRecord ptr && r.Name == name && !instances.Contains(ptr.DomainName))
                                    instances.Add(ptr.DomainName);
                                else if (r is SRVRecord s)
                                    srv[r.Name] = s;
                                else if (r is TXTRecord t)
                                    txt[r.Name] = t;
                                else if (r is ARecord a)
                                    address[r.Name] = a.Address;
                            }
                        }
                        catch (Exception e)
                        {
                            // A malformed answer is skipped; the browse goes on.
                            onException?.Invoke("Browse answer", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Browse", e);
            }
            finally
            {
                close();
            }

            List<SOLNOTECMdnsService> services = new List<SOLNOTECMdnsService>();

            foreach (DomainName instance in instances)
            {
                SRVRecord s;
                IPAddress ip;
                if (!srv.TryGetValue(instance, out s) || !address.TryGetValue(s.Target, out ip))
                    continue;

                SOLNOTECMdnsService service = new SOLNOTECMdnsService { Address = ip.ToString(), Port = s.Port };

                TXTRecord t;
                if (txt.TryGetValue(instance, out t))
                {
                    // 'key=value' pairs; a bare key gets an empty value.
                    foreach (string pair in t.Strings)
                    {
                        int split = pair.IndexOf('=');
                        service.Txt[split < 0 ? pair : pair.Substring(0, split)] = split < 0 ? string.Empty : pair.Substring(split + 1);
                    }
                }

                onConsole?.Invoke("Found " + instance + " at " + service.Address + ":" + service.Port);
                services.Add(service);
            }

            return services;
        }

        private static IEnumerable<IPAddress> interfaces()
        {
            if (InterfaceAddress != null)
                return new[] { IPAddress.Parse(InterfaceAddress) };

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        private void close()
        {
            foreach (Socket socket in sockets)
                socket.Dispose();

            sockets.Clear();
        }

        public void Dispose()
        {
            close();
        }
    }
}
