/*
 * Stands in for Elgato lights (Key Light, Light Strip, Key Light Mini...): each light answers the
 * HTTP API the driver uses on port 9123 of an address of its own in 127.0.0.0/8, as each real light
 * has its own address, and answers DNS-SD queries for _elg._tcp.local with that address, on the
 * loopback interface only. A product name containing "mini" makes a colour light. Another
 * controller changing a light is simply a PUT to its address.
 * Start: dotnet run --project stubs/ElgatoLight -- "127.0.0.2:SN0001:Elgato Key Light:Desk"
 * "127.0.0.3:SN0002:Elgato Key Light Mini:Shelf"; it runs until Ctrl+C or SIGTERM, so it can run in
 * the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ElgatoStandIn
{
    public sealed class LightStandIn : IDisposable
    {
        private static readonly IPAddress group = IPAddress.Parse("224.0.0.251");
        private static readonly DomainName service = new DomainName("_elg._tcp.local");

        public const int Port = 9123;
        public string Address { get; private set; }
        public string Serial { get; private set; }
        public string Product { get; private set; }
        public string Display { get; private set; }
        public string Mac { get; private set; }
        public bool IsColor { get { return Product.IndexOf("mini", StringComparison.OrdinalIgnoreCase) >= 0; } }

        // The state; tests may read and set it directly.
        public bool On { get; set; }
        public int Brightness { get; set; } = 50;
        public int Temperature { get; set; } = 213;
        public double Hue { get; set; }
        public double Saturation { get; set; }
        public int Identifies { get; private set; }
        // False leaves DNS-SD queries unanswered while HTTP still works.
        public bool Announce { get; set; }

        private readonly object gate = new object();
        private WebApplication web;
        private UdpClient mdns;

        public static LightStandIn Start(string address, string serial, string product, string display, bool announce = true)
        {
            // The MAC follows the serial, as a device keeps its MAC when it moves to another address.
            int hash = 0;
            foreach (char c in serial)
                hash = hash * 31 + c;

            LightStandIn light = new LightStandIn
            {
                Address = address, Serial = serial, Product = product, Display = display, Announce = announce,
                Mac = string.Format("3C:6A:9D:{0:X2}:{1:X2}:{2:X2}", (hash >> 16) & 255, (hash >> 8) & 255, hash & 255)
            };

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Parse(address), Port));
            light.web = builder.Build();
            light.web.Run(light.handle);
            light.web.StartAsync().GetAwaiter().GetResult();

            // Bound to the group address with reuse, so other lights and the browser share port 5353,
            // and joined on loopback only.
            light.mdns = new UdpClient(AddressFamily.InterNetwork);
            light.mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            light.mdns.Client.Bind(new IPEndPoint(group, 5353));
            light.mdns.JoinMulticastGroup(group, IPAddress.Loopback);
            Task.Run(light.answer);

            return light;
        }

        private async Task handle(HttpContext c)
        {
            string body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            string reply;

            lock (gate)
            {
                switch (c.Request.Method + " " + c.Request.Path)
                {
                    case "GET /elgato/accessory-info":
                        reply = new JsonObject
                        {
                            ["productName"] = Product, ["hardwareBoardType"] = IsColor ? 70 : 53,
                            ["firmwareVersion"] = "1.0.3", ["serialNumber"] = Serial,
                            ["displayName"] = Display, ["macAddress"] = Mac
                        }.ToJsonString();
                        break;
                    case "GET /elgato/lights":
                        reply = state();
                        break;
                    case "PUT /elgato/lights":
                        apply(JsonNode.Parse(body)["lights"][0].AsObject());
                        reply = state();
                        break;
                    case "POST /elgato/identify":
                        Identifies++;
                        reply = string.Empty;
                        break;
                    default:
                        c.Response.StatusCode = 404;
                        return;
                }
            }

            c.Response.ContentType = "application/json";
            await c.Response.WriteAsync(reply);
        }

        // Applies the fields present, clamped to the device's ranges.
        private void apply(JsonObject light)
        {
            if (light["on"] != null) On = light["on"].GetValue<double>() != 0;
            if (light["brightness"] != null) Brightness = (int) Math.Clamp(light["brightness"].GetValue<double>(), 3, 100);
            if (light["temperature"] != null) Temperature = (int) Math.Clamp(light["temperature"].GetValue<double>(), 143, 344);
            if (IsColor && light["hue"] != null) Hue = Math.Clamp(light["hue"].GetValue<double>(), 0, 360);
            if (IsColor && light["saturation"] != null) Saturation = Math.Clamp(light["saturation"].GetValue<double>(), 0, 100);
        }

        private string state()
        {
            JsonObject light = new JsonObject { ["on"] = On ? 1 : 0, ["brightness"] = Brightness, ["temperature"] = Temperature };
            if (IsColor)
            {
                light["hue"] = Hue;
                light["saturation"] = Saturation;
            }

            return new JsonObject { ["numberOfLights"] = 1, ["lights"] = new JsonArray(light) }.ToJsonString();
        }

        private async Task answer()
        {
            string tag = Address.Replace('.', '-');
            DomainName instance = DomainName.Join(new DomainName(new[] { Display + " " + tag }), service);
            DomainName host = new DomainName("light-" + tag + ".local");

            while (true)
            {
                UdpReceiveResult r;
                try
                {
                    r = await mdns.ReceiveAsync();
                }
                catch (Exception)
                {
                    // Dispose closed the socket.
                    return;
                }

                try
                {
                    Message query = new Message();
                    query.Read(r.Buffer, 0, r.Buffer.Length);

                    // Only loopback queries are answered, so nothing is ever sent off the machine.
                    if (!Announce || !query.IsQuery || !IPAddress.IsLoopback(r.RemoteEndPoint.Address) ||
                        !query.Questions.Exists(q => q.Name == service && (q.Type == DnsType.PTR || q.Type == DnsType.ANY)))
                        continue;

                    Message response = query.CreateResponse();
                    response.AA = true;
                    response.Answers.Add(new PTRRecord { Name = service, DomainName = instance });
                    response.AdditionalRecords.Add(new SRVRecord { Name = instance, Port = (ushort) Port, Target = host });
                    response.AdditionalRecords.Add(new TXTRecord { Name = instance, Strings = new List<string> { "id=" + Mac, "md=" + Product } });
                    response.AdditionalRecords.Add(new ARecord { Name = host, Address = IPAddress.Parse(Address) });

                    byte[] packet = response.ToByteArray();
                    await mdns.SendAsync(packet, packet.Length, r.RemoteEndPoint);
                }
                catch (Exception)
                {
                    // Not a DNS message this stand-in can read; ignored.
                }
            }
        }

        public void Dispose()
        {
            mdns?.Dispose();
            web?.StopAsync().GetAwaiter().GetResult();
            web?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            List<LightStandIn> lights = new List<LightStandIn>();

            // Each argument is address:serial:product:display.
            foreach (string arg in args)
            {
                string[] f = arg.Split(':', 4);
                LightStandIn light = LightStandIn.Start(f[0], f[1], f[2], f[3]);
                lights.Add(light);
                Console.WriteLine("{0} {1} \"{2}\" on {3}:{4} mac {5}", light.Product, light.Serial, light.Display, light.Address, LightStandIn.Port, light.Mac);
            }

            ManualResetEventSlim done = new ManualResetEventSlim();
            // Ctrl+C and SIGTERM end the run here, after the hosts' own handlers stop them.
            PosixSignalRegistration[] signals =
            {
                PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); }),
                PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); })
            };
            done.Wait();

            foreach (LightStandIn light in lights)
                light.Dispose();

            GC.KeepAlive(signals);
        }
    }
}
