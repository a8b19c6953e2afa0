/*
 * Finds lights by an mDNS browse and from static host or host:port entries, checks each one by
 * reading its accessory info, and keeps them in one list keyed by serial number. SOLNOTECElgato
 * runs Link and then a timed poll. Each cycle discovers lights, refreshes every light, announces
 * newly readable lights once through onAdd, and lets each light publish changes. Those changes
 * reach onUpdate only for lights that were already announced. Each ElgatoLight owns its HTTP
 * client, maps the device's JSON state to the base-class level, power, hue/saturation and kelvin
 * values, and turns set calls into PUTs of partial state. updateLock keeps whole cycles and
 * Dispose apart, deviceLock guards the light lists, and networkLock serialises each light's HTTP
 * exchanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Owns the light list and drives discovery, polling and the add and update events sent to the
    /// host.
    /// </summary>
    public class SOLNOTECElgato : SOLNOTECBaseActions
    {
        public const string service = "_elg._tcp";
        /// <summary>
        /// Used when mDNS reports no port, and when a static entry gives no port or one that does
        /// not parse.
        /// </summary>
        public const int defaultPort = 9123;

        /// <summary>
        /// Set once by Dispose and checked before polling restarts, before lights are probed and
        /// before events fire, so nothing new starts after shutdown.
        /// </summary>
        private volatile bool stopping;

        /// <summary>
        /// Browse duration in seconds; discover raises any value below 1 to 1.
        /// </summary>
        private int _discoverySeconds = 3;

        private readonly object deviceLock = new object();
        /// <summary>
        /// Every verified light, including those marked away; lights are only ever added here,
        /// never removed.
        /// </summary>
        private readonly List<ElgatoLight> devices = new List<ElgatoLight>();

        /// <summary>
        /// Lights already announced through onAdd; discoverComplete uses it to announce each light
        /// once, and NotifyLightUpdated forwards updates only for these.
        /// </summary>
        private readonly List<ElgatoLight> arrived = new List<ElgatoLight>();

        /// <summary>
        /// Static entries from the last Link; the list is replaced as a whole under deviceLock and
        /// copied before use.
        /// </summary>
        private List<string> staticAddresses = new List<string>();

        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();

        /// <summary>
        /// Held across a whole discover-and-refresh cycle so that Link, the poll timer and Dispose
        /// never overlap.
        /// </summary>
        private readonly object updateLock = new object();

        public SOLNOTECElgato()
        {
            // Each timer tick runs one full cycle through poll.
            polling.onTimedout = poll;
        }

        public List<ElgatoLight> Lights
        {
            get
            {
                lock (deviceLock)
                {
                    // Returns a copy, so callers can iterate while discovery adds lights under the
                    // lock.
                    return devices.ToList();
                }
            }
        }

        public int discoverySeconds
        {
            get { return _discoverySeconds; }
            set { _discoverySeconds = value; }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");

            try
            {
                // Set first, so a poll already waiting on updateLock returns as soon as it gets
                // the lock.
                stopping = true;

                polling.Dispose();

                // Taken so that no light is disposed in the middle of a refresh cycle.
                lock (updateLock)
                {
                    foreach (ElgatoLight light in Lights)
                        light.Dispose();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Dispose", e);
            }
        }

        public void setConsole(Action<string> console)
        {
            onConsole = console;

            onConsole?.Invoke("setConsole");

            polling.onConsole = console;

            // Existing lights pass the console on to their HTTP clients; lights created later get
            // it in AddLight.
            foreach (ElgatoLight light in Lights)
                light.SetConsole(console);
        }

        public void Link(IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke("Link");

            if (stopping) return;

            try
            {
                onBegin?.Invoke();

                // Trims entries, drops blanks and removes duplicates, so ' a ', 'a' and '' reduce
                // to the single entry 'a'.
                List<string> static_addresses = (addresses ?? new string[] { })
                    .Select(p => p.Trim())
                    .Where(p => p != string.Empty)
                    .Distinct()
                    .ToList();

                // Invalid entries are reported here but stay in the stored list.
                foreach (string p in static_addresses.Where(p => !SOLNOTECHttp.IPValid(p)))
                {
                    onConsole?.Invoke("Static address " + p + " is not valid");
                    onInvalidIP?.Invoke();
                }

                lock (deviceLock)
                {
                    staticAddresses = static_addresses.Where(p => p != string.Empty).ToList();
                }

                // The first discovery and refresh run under updateLock so the poll timer cannot
                // run alongside them.
                lock (updateLock)
                {
                    discover();

                    foreach (ElgatoLight light in Lights)
                        light.Refresh();
                }

                // Announcing before Publish means the host receives onAdd for a light before any
                // onUpdate for it.
                discoverComplete();

                foreach (ElgatoLight light in Lights)
                    light.Publish();

                isLinked = true;

                // Online once any light has ever returned a parsable state, because isRead is
                // never cleared.
                isOnline = Lights.Any(p => p.isRead);

                if (Lights.Count == 0)
                    onError?.Invoke("No lights found");

                // The timer is not started if Dispose has already begun.
                if (!stopping)
                    polling.Start(pollingSeconds);
            }
            catch (Exception e)
            {
                onException?.Invoke("Link", e);
            }
            finally
            {
                onEnd?.Invoke();
            }
        }

        public void Refresh()
        {
            onConsole?.Invoke("Refresh");

            polling.PollNow();
        }

        private void discover()
        {
            onConsole?.Invoke("discover");

            try
            {
                List<SOLNOTECMdnsService> services;

                using (SOLNOTECMdns mDNS = new SOLNOTECMdns { onConsole = onConsole, onException = onException })
                {
                    // Browses for at least one second, even if discoverySeconds is zero or
                    // negative.
                    services = mDNS.Browse(service, Math.Max(1, discoverySeconds));
                }

                foreach (SOLNOTECMdnsService p in services)
                {
                    string macAddress;
                    // The TXT 'id' value is used as the MAC; when it is missing, the MAC stays
                    // empty after normalisation.
                    p.Txt.TryGetValue("id", out macAddress);

                    // deviceAdd drops an empty address, and a reported port of zero falls back to
                    // the default.
                    deviceAdd(
                        p.Address ?? string.Empty,
                        p.Port > 0 ? p.Port : defaultPort,
                        macAddress);
                }

                List<string> static_addresses;
                lock (deviceLock)
                {
                    // Copied under deviceLock so that Link can replace the list while this loop
                    // runs.
                    static_addresses = staticAddresses.ToList();
                }

                foreach (string p in static_addresses)
                {
                    // For 'host:9000' the port becomes 9000. For 'host:abc' TryParse fails and
                    // sets the port to 0, and for plain 'host' the port stays at the default; both
                    // end on defaultPort.
                    string[] fields = p.Split(':');

                    int port = defaultPort;

                    if (fields.Length > 1)
                        int.TryParse(fields[1], out port);

                    deviceAdd(fields[0], port > 0 ? port : defaultPort, string.Empty);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("discover", e);
            }
        }

        private void deviceAdd(string address, int port, string macAddress)
        {
            onConsole?.Invoke("deviceAdd " + address + ":" + port + " Id " + macAddress);

            // Static entries carry no MAC, so once their address is in the list they are not
            // probed again from here.
            if (address == string.Empty) return;

            macAddress = ElgatoLight.NormalizeMac(macAddress);

            lock (deviceLock)
            {
                ElgatoLight found = devices.FirstOrDefault(p => p.Address == address);

                if (found != null)
                {
                    // A known address is skipped unless both sides have a MAC and the MACs differ,
                    // which means another device now answers there and must be probed.
                    if (macAddress == string.Empty || found.MAC == string.Empty || found.MAC == macAddress)
                        return;
                }
            }

            // The probe runs outside deviceLock because it does network I/O.
            AddLight(address, port);
        }

        /// <summary>
        /// Probes address:port with a temporary light, then either keeps it as a new light or moves
        /// the known light with the same ID to this address.
        /// </summary>
        internal void AddLight(string address, int port)
        {
            onConsole?.Invoke("deviceAdd " + address + ":" + port);

            if (stopping) return;

            ElgatoLight device = new ElgatoLight(this, address, port);

            try
            {
                device.SetConsole(onConsole);
                // Only a complete accessory-info read (1) goes on; on 0 or -1 the probe is dropped
                // and disposed in finally.
                if (device.FetchInfo() != 1) return;

                ElgatoLight found;

                lock (deviceLock)
                {
                    found = devices.FirstOrDefault(p => p.ID == device.ID);
                    if (found == null)
                    {
                        devices.Add(device);
                        // Ownership passes to the list; clearing the local stops finally from
                        // disposing the light that was kept.
                        device = null;
                        return;
                    }
                }

                // Every light with this ID is marked away, then the found one is moved back into
                // service at the new address, so it alone is polled from then on.
                foreach (ElgatoLight p in Lights.Where(p => p.ID == device.ID))
                    p.MarkAway();

                found.Relocate(address, port);
            }
            finally
            {
                // Disposes the probe whenever it was not kept, including when an exception was
                // thrown.
                device?.Dispose();
            }
        }

        private void poll()
        {
            onConsole?.Invoke("poll");

            try
            {
                lock (updateLock)
                {
                    // Checked inside the lock because Dispose may have run while this tick waited
                    // for it.
                    if (stopping) return;

                    discover();

                    foreach (ElgatoLight device in Lights)
                        device.Refresh();

                    // Recomputed under the lock, so the flag matches the refresh that just
                    // finished.
                    isOnline = Lights.Any(p => p.isRead);
                }

                discoverComplete();

                foreach (ElgatoLight device in Lights)
                    device.Publish();
            }
            catch (Exception e)
            {
                onException?.Invoke("poll", e);
            }
        }

        private void discoverComplete()
        {
            onConsole?.Invoke("discoverComplete");

            List<ElgatoLight> newLights;

            lock (deviceLock)
            {
                // A light is announced once, after its state first parses; a light that never
                // answers is never announced.
                newLights = devices.Where(p => p.isRead && !arrived.Contains(p)).ToList();

                arrived.AddRange(newLights);
            }

            foreach (ElgatoLight p in newLights)
            {
                // Seeds the change cache, so the Publish that follows raises no onUpdate for the
                // state just announced.
                p.Snapshot();

                if (!stopping)
                    onAdd?.Invoke(p);
            }
        }

        internal void NotifyLightUpdated(ElgatoLight update)
        {
            onConsole?.Invoke("setUpdate " + update);

            bool found;
            lock (deviceLock)
            {
                // Updates for lights not yet announced are dropped; those lights are announced
                // with their current state later, in discoverComplete.
                found = arrived.Contains(update);
            }

            if (found && !stopping)
                onUpdate?.Invoke(update);
        }
    }

    /// <summary>
    /// One light: its HTTP client, its identity read from accessory info, and the mapping between
    /// device JSON and the base light values.
    /// </summary>
    public class ElgatoLight : SOLNOTECLightDevice, IDisposable
        {
            /// <summary>
            /// Mired bounds of the device's temperature value. The constructor turns them into a
            /// kelvin range of 2907 to 6993 (1000000/344 and 1000000/143, rounded).
            /// </summary>
            public const int miredMin = 143;
            public const int miredMax = 344;

            /// <summary>
            /// Narrower mired bounds used once a light is colour capable, giving 3509 to 6536 K.
            /// </summary>
            public const int miredMinColor = 153;
            public const int miredMaxColor = 285;

            /// <summary>
            /// Lowest brightness ever sent; a request that maps below it is raised to it.
            /// </summary>
            public const int levelMin = 3;

            public SOLNOTECElgato Owner { get; private set; }
            public int Port { get; private set; }
            public string ProductName { get; private set; } = string.Empty;
            public string DisplayName { get; private set; } = string.Empty;
            public int BoardType { get; private set; }
            public bool isRead { get; private set; }

            private SOLNOTECHttp http;

            /// <summary>
            /// Set when another identity answers at this address or another light claimed this ID.
            /// Refresh, postState and identify skip away lights until Relocate clears the flag.
            /// </summary>
            private volatile bool _isAway;
            private volatile bool stopping;

            private readonly object networkLock = new object();
            private readonly object watchLock = new object();

            /// <summary>
            /// Last non-zero intensity in base-class units; kept while the light is off so that
            /// setOn restores it.
            /// </summary>
            private double cacheI = 1;

            /// <summary>
            /// Last published ToString text; Publish compares against it to detect changes.
            /// </summary>
            private string cacheJson = string.Empty;

            internal ElgatoLight(SOLNOTECElgato owner, string address, int port)
            {
                Owner = owner;
                Address = address;
                Port = port;

                Name = "Elgato " + address;
                Manufacturer = "Corsair";
                Model = "Elgato";

                // Device brightness runs from 0 to 100.
                IScale.deviceMin = 0;
                IScale.deviceMax = 100;

                isDimmable = true;
                isCCT = true;
                // The minimum kelvin comes from the maximum mired and the reverse, because kelvin
                // = 1000000 / mired.
                cct = new SOLNOTECRange() { min = miredRawToK(miredMax), max = miredRawToK(miredMin) };

                T = 4000;

                Mode = SOLNOTECLightMode.cct;

                // Stays unavailable until a Refresh gets an HTTP answer.
                isAvailable = false;
                isInitialized = true;

                onException = owner.onException;

                // The client is created at once, so FetchInfo can run right after construction.
                networkSetup();
            }

            public bool isAway
            {
                get { return _isAway; }
            }

            /// <summary>
            /// Also the change fingerprint for Publish. Only availability, power, cached level and
            /// either hue/saturation (colour lights in hsv mode) or kelvin take part, so a change
            /// to anything else raises no update.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}=[{1}, {2}:{3}, {4}{5}, {6}, {7}]",
                    ID,
                    Name,
                    Address,
                    Port,
                    isAvailable ? string.Empty : "Off-line ",
                    isOn ? "on" : "off",
                    cacheI,
                    isColor && Mode == SOLNOTECLightMode.hsv
                        ? string.Format("{0:0.000}, {1:0.000}", H, S)
                        : string.Format("{0}K", T));
            }

            public void Dispose()
            {
                onConsole?.Invoke("Dispose " + Address);

                // Set before networkLock is taken, so a later networkSetup returns without
                // creating a new client.
                stopping = true;

                lock (networkLock)
                {
                    http?.Dispose();
                    http = null;
                }
            }

            internal void SetConsole(Action<string> console)
            {
                onConsole = console;

                // Read once into a local because Dispose can null the field at the same time.
                SOLNOTECHttp connection = http;
                if (connection != null) connection.onConsole = console;
            }

            private void networkSetup()
            {
                onConsole?.Invoke("networkSetup " + Address + ":" + Port);

                if (stopping) return;

                lock (networkLock)
                {
                    // Any previous client is disposed first, so a relocated light talks only to
                    // its new address.
                    http?.Dispose();
                    http = new SOLNOTECHttp(false, true)
                    {
                        onConsole = onConsole,
                        onException = Owner.onException
                    };
                    http.Link("http://" + Address + ":" + Port, 5, SOLNOTECHttp.applicationJson);
                }
            }

            internal void Relocate(string address, int port)
            {
                onConsole?.Invoke("Update " + ID + " " + address + ":" + port);

                // The client is rebuilt only when the address or port actually changed.
                bool changed = address != Address || port != Port;

                Address = address;
                Port = port;

                // Clearing the flag here brings a light back into polling after AddLight found it
                // at a new address.
                _isAway = false;

                if (changed)
                    networkSetup();
            }

            internal void MarkAway()
            {
                onConsole?.Invoke("watchBegin " + ID + " at " + Address);

                _isAway = true;
                // Being unavailable makes the next Publish report the light off-line.
                isAvailable = false;
            }

            internal static string NormalizeMac(string macAddress)
            {
                // Removes separators and upper-cases, so 'aa:bb-cc' and 'AABBCC' compare equal;
                // null becomes an empty string.
                return (macAddress ?? string.Empty)
                    .Replace(":", string.Empty)
                    .Replace("-", string.Empty)
                    .Trim()
                    .ToUpperInvariant();
            }

            /// <summary>
            /// A null body means GET and any other body means PUT. status is 0 when the device
            /// never answered, and the body is returned only on a successful exchange, otherwise
            /// null. Every caller holds networkLock.
            /// </summary>
            private string httpPayload(string method, string target, string putString, out int status)
            {
                onConsole?.Invoke("httpPayload " + method + " " + Address + " " + target);

                // Read into a local so that a Dispose nulling the field cannot break this call
                // partway.
                SOLNOTECHttp connection = http;
                if (connection == null)
                {
                    status = 0;
                    return null;
                }

                string answer = putString == null
                    ? connection.getString(target, 2)
                    : connection.putString(target, putString, null, SOLNOTECHttp.applicationJson);

                status = connection.Answered ? connection.Status : 0;

                if (status != 0)
                    onConsole?.Invoke(string.Format("HTTP {0} to {1} query succeeded, status: {2}", method, Address, status));
                else
                    onConsole?.Invoke("HTTP " + method + " to " + Address + " query failed, reason: " +
                                       connection.NoAnswerReason);

                if (!connection.Succeeded)
                    return null;

                return answer;
            }

            /// <summary>
            /// Returns 1 when the identity was read, 0 when nothing usable came back or the read
            /// threw, and -1 when a different serial number answers than the one already held.
            /// </summary>
            internal int FetchInfo()
            {
                onConsole?.Invoke("Read " + Address);

                try
                {
                    string identity;

                    lock (networkLock)
                    {
                        string accessoryInfo = httpPayload("GET", "elgato/accessory-info", null, out int statusCode);

                        if (string.IsNullOrWhiteSpace(accessoryInfo))
                            return 0;

                        JObject accessoryInfoObj = JObject.Parse(accessoryInfo);

                        string macAddress = NormalizeMac(accessoryInfoObj.Value<string>("macAddress"));

                        // The serial number becomes the ID. The MAC is used instead when the
                        // serial is blank, and with neither the light cannot be identified.
                        identity = (accessoryInfoObj.Value<string>("serialNumber") ?? string.Empty).Trim();

                        if (identity == string.Empty)
                            identity = macAddress;

                        if (identity == string.Empty)
                            return 0;

                        // A light keeps its first identity; a different device at this address
                        // yields -1 and no fields change.
                        if (SerialNumber != string.Empty && identity != SerialNumber)
                            return -1;

                        SerialNumber = identity;

                        ID = identity;

                        if (macAddress != string.Empty)
                            MAC = macAddress;

                        ProductName = (accessoryInfoObj.Value<string>("productName") ?? string.Empty).Trim();

                        DisplayName = (accessoryInfoObj.Value<string>("displayName") ?? string.Empty).Trim();

                        // A missing hardwareBoardType reads as 0.
                        long? boardType = (long?) accessoryInfoObj["hardwareBoardType"];
                        BoardType = (int) (boardType ?? 0L);

                        FirmwareVersion = accessoryInfoObj.Value<string>("firmwareVersion") ?? FirmwareVersion;

                        // The literal prefix is removed from the product name to form Model; a
                        // blank product name gives the fallback literal.
                        Model = ProductName == string.Empty ? "Elgato" : ProductName.Replace("Elgato ", string.Empty);

                        string productName = ProductName == string.Empty ? "Elgato Light" : ProductName;

                        // With ID 'AB12CD34', no display name and product 'Light X', the name
                        // becomes 'Light X-CD34'. IDs shorter than four characters are used whole.
                        string shortID = identity.Length >= 4 ? identity.Substring(identity.Length - 4) : identity;

                        Name = DisplayName == string.Empty || DisplayName == productName ? productName + "-" + shortID : DisplayName;

                        // A product whose name contains 'mini', in any case, is treated as colour
                        // capable.
                        if (ProductName.IndexOf("mini", StringComparison.OrdinalIgnoreCase) >= 0)
                            updateColor();
                    }

                    return 1;
                }
                catch (Exception e)
                {
                    Owner.onException?.Invoke("Read " + Address, e);
                }

                return 0;
            }

            internal void Refresh()
            {
                onConsole?.Invoke("Poll " + Address);

                // Away lights wait for AddLight to relocate them instead of being polled at a
                // stale address.
                if (stopping || isAway) return;

                try
                {
                    // The identity is read again every cycle, so a swapped device is caught before
                    // its state is taken for this light.
                    int readStatus = FetchInfo();
                    if (readStatus < 0)
                    {
                        MarkAway();
                        return;
                    }

                    if (readStatus == 0)
                    {
                        isAvailable = false;
                        return;
                    }

                    bool responded = false;
                    lock (networkLock)
                    {
                        string lightStatus = httpPayload("GET", "elgato/lights", null, out int httpStatus);
                        // Any HTTP answer, even an error status, counts as available; isRead needs
                        // a state body that parses.
                        responded = httpStatus != 0;

                        if (!string.IsNullOrWhiteSpace(lightStatus))
                        {
                            JObject lightStatusObj = JObject.Parse(lightStatus);
                            if (buildLightState(lightStatusObj))
                                isRead = true;
                        }
                    }

                    isAvailable = responded;
                }
                catch (Exception e)
                {
                    Owner.onException?.Invoke("Poll " + Address, e);
                }
            }

            /// <summary>
            /// Sends a partial state, applies the reply, then publishes whatever the local values
            /// now are.
            /// </summary>
            private void postState(JObject t)
            {
                onConsole?.Invoke("postState " + Address + " " + t.ToString(Newtonsoft.Json.Formatting.None));

                if (stopping) return;

                try
                {
                    if (isAway) return;

                    JObject doc = new JObject();
                    // The state {"on":1} goes out as {"numberOfLights":1,"lights":[{"on":1}]}.
                    doc.Add("numberOfLights", 1);
                    doc.Add("lights", new JArray { t });

                    int httpStatus;

                    lock (networkLock)
                    {
                        string lightStatus = httpPayload("PUT", "elgato/lights", doc.ToString(Newtonsoft.Json.Formatting.None), out httpStatus);

                        // A missing reply, a reply that is not an object, or one with no light
                        // entry leads to a fallback read.
                        if (lightStatus == null || !lightStatus.Trim().StartsWith("{") || !buildLightState(JObject.Parse(lightStatus)))
                        {
                            if (httpStatus != 0)
                            {
                                // With a null body httpPayload issues a GET, so this reads back
                                // the actual state and sends nothing; it runs only if the device
                                // answered at all.
                                lightStatus = httpPayload("PUT", "elgato/lights", null, out httpStatus);
                                if (!string.IsNullOrWhiteSpace(lightStatus))
                                    buildLightState(JObject.Parse(lightStatus));
                            }
                        }
                    }

                    // Availability follows the last exchange.
                    isAvailable = httpStatus != 0;
                }
                catch (Exception e)
                {
                    Owner.onException?.Invoke("postState " + Address, e);
                }

                // Publishes even after a failed exchange, so the values the setter applied
                // locally, or the off-line flag, reach the host.
                if (!isAway)
                    Publish();
            }

            internal void Publish()
            {
                onConsole?.Invoke("sendUpdate " + ID);

                lock (watchLock)
                {
                    string newJson = ToString();
                    // Unchanged text means no event. The compare and store happen together under
                    // watchLock, so two threads cannot both publish the same change.
                    if (newJson == cacheJson) return;

                    cacheJson = newJson;
                }

                // Called outside watchLock; the owner decides whether the host hears about it.
                Owner.NotifyLightUpdated(this);
            }

            internal void Snapshot()
            {
                onConsole?.Invoke("initialUpdate " + ID);

                lock (watchLock)
                {
                    cacheJson = ToString();
                }
            }

            /// <summary>
            /// Reads the first entry of 'lights' and returns false only when there is none; fields
            /// missing from that entry leave the current values as they are.
            /// </summary>
            private bool buildLightState(JObject t)
            {
                onConsole?.Invoke("buildLightState at " + Address);

                JArray lights = t["lights"] as JArray;

                JObject light = lights?.OfType<JObject>().FirstOrDefault();
                if (light == null) return false;

                long? on = (long?) light["on"];
                long? brightness = (long?) light["brightness"];
                long? temperature = (long?) light["temperature"];
                double? hue = (double?) light["hue"];
                double? saturation = (double?) light["saturation"];

                // Reporting any hue at all marks the light colour capable.
                if (hue != null)
                    updateColor();

                if (on != null)
                    isOn = on.Value != 0;

                // A zero brightness is not stored, so cacheI keeps the last real level while the
                // light is off.
                if (brightness != null && brightness > 0)
                    cacheI = IScale.fromDevice(brightness.Value);

                I = isOn ? cacheI : 0;

                // Hue takes precedence, and the temperature is used only when there is no hue. A
                // temperature of 250 mired gives 4000 K, which is then clamped into the current
                // cct range.
                if (hue != null)
                {
                    // Hue 180 and saturation 50 give H 0.5 and S 0.5; a hue of 400 clamps to 1.0,
                    // and a missing saturation counts as 100.
                    H = Math.Max(0, Math.Min(360, hue.Value)) / 360.0;
                    S = Math.Max(0, Math.Min(100, saturation ?? 100)) / 100.0;
                }
                else if (temperature != null && temperature > 0)
                    T = clampKelvin(miredRawToK(temperature.Value));

                return true;
            }

            private void updateColor()
            {
                onConsole?.Invoke("updateColor " + Address + " " + isColor);

                // One-way: a light never goes back from colour capable.
                if (isColor) return;

                isColor = true;

                cct = new SOLNOTECRange() { min = miredRawToK(miredMaxColor), max = miredRawToK(miredMinColor) };
            }

            private static int miredRawToK(long mired)
            {
                // Converts mired to kelvin, with a guard against division by zero: 250 gives 4000.
                return (int) Math.Round(1000000.0 / Math.Max(1, mired));
            }

            private int miredKtoRaw(int kelvin)
            {
                onConsole?.Invoke("miredKtoRaw " + kelvin);

                // 2000 K gives 500 mired, which is clamped to 344 on a white-only light or 285 on
                // a colour one.
                int mired = (int) Math.Round(1000000.0 / Math.Max(1, kelvin));

                if (!isColor)
                    return Math.Max(miredMin, Math.Min(miredMax, mired));

                return Math.Max(miredMinColor, Math.Min(miredMaxColor, mired));
            }

            private int clampKelvin(int kelvin)
            {
                onConsole?.Invoke("rawMiredtoK " + kelvin);

                // Only clamps a kelvin value into the cct range; no unit conversion happens here.
                return Math.Max(cct.min, Math.Min(cct.max, kelvin));
            }

            public override void setOn()
            {
                onConsole?.Invoke("setOn " + ID);

                // Local state is set before sending, so the published result shows the request
                // unless the device's reply overrides it.
                isOn = true;
                I = cacheI;

                JObject doc = new JObject();
                doc.Add("on", 1);

                postState(doc);
            }

            public override void setOff()
            {
                onConsole?.Invoke("setOff " + ID);

                isOn = false;
                I = 0;

                JObject doc = new JObject();
                doc.Add("on", 0);

                postState(doc);
            }

            public void setToggle()
            {
                onConsole?.Invoke("setToggle " + ID);

                if (isOn)
                    setOff();
                else
                    setOn();
            }

            public override void setI()
            {
                onConsole?.Invoke("setI " + ID + " " + I);

                // A level that maps to 0 on the device is treated as off and is not sent as a
                // brightness.
                if (IScale.toDevice(I) <= 0)
                {
                    setOff();
                    return;
                }

                postState(eventBrightness(new JObject()));
            }

            public override void setH()
            {
                onConsole?.Invoke("setH " + ID);

                eventColor();
            }

            public override void setS()
            {
                onConsole?.Invoke("setS " + ID);

                eventColor();
            }

            public override void setHSV()
            {
                onConsole?.Invoke("setHSV " + ID);

                eventColor();
            }

            public override void setT()
            {
                onConsole?.Invoke("setT " + ID);

                eventTemperature();
            }

            public override void setTV()
            {
                onConsole?.Invoke("setTV " + ID);

                eventTemperature();
            }

            public override void setRGB()
            {
                onConsole?.Invoke("setRGB " + ID + " " + R + ", " + G + ", " + B);

                double intent = I;

                SOLNOTECLightDevice.RGBtoHSV(this);

                I = intent;

                eventColor();
            }

            private void eventColor()
            {
                onConsole?.Invoke("eventColor " + ID + " " + H + ", " + S + ", " + I);

                // A light without colour cannot take a hue, so only a pending brightness is sent.
                if (!isColor)
                {
                    T = T;

                    eventComplete();
                    return;
                }

                Mode = SOLNOTECLightMode.hsv;

                JObject doc = new JObject();
                // Hue goes out in degrees and saturation in percent, to one decimal: H 0.5 and S
                // 0.25 give 180.0 and 25.0.
                doc.Add("hue", Math.Round(H * 360, 1));
                doc.Add("saturation", Math.Round(S * 100, 1));

                eventBegin(doc);
            }

            private void eventTemperature()
            {
                onConsole?.Invoke("eventTemperature " + ID + " " + T + ", " + I);

                // Converts the kelvin value and clamps it to the device's mired range, then sets T
                // to what the device will show: 2000 K on a white-only light becomes 344 mired and
                // T 2907.
                int raw = miredKtoRaw(T);

                T = clampKelvin(miredRawToK(raw));

                JObject doc = new JObject();
                doc.Add("temperature", raw);

                eventBegin(doc);
            }

            private void eventBegin(JObject t)
            {
                onConsole?.Invoke("eventBegin " + ID + " " + I + ", " + (isOn ? "on" : "off"));

                // A positive level adds power and brightness to the same request; a zero level
                // sends only the colour or temperature and leaves the power state alone.
                if (I > 0)
                    eventBrightness(t);

                I = isOn ? cacheI : 0;

                postState(t);
            }

            private void eventComplete()
            {
                onConsole?.Invoke("eventComplete " + ID + " " + I);

                // Same rule as eventBegin, but nothing is sent when the level is 0.
                if (I > 0)
                    postState(eventBrightness(new JObject()));
                else
                    I = isOn ? cacheI : 0;
            }

            private JObject eventBrightness(JObject doc)
            {
                onConsole?.Invoke("eventBrightness " + ID + " " + I);

                // Storing the level and marking the light on means any brightness change also
                // switches it on.
                cacheI = I;
                isOn = true;

                doc["on"] = 1;
                // A device value of 1 is raised to 3, and 150 is capped at 100.
                doc["brightness"] = Math.Max(levelMin, Math.Min(100, IScale.toDevice(cacheI)));

                return doc;
            }

            public void identify()
            {
                onConsole?.Invoke("identify " + ID);

                // An away light is not reachable at this address, so nothing is sent.
                if (isAway) return;

                try
                {
                    lock (networkLock)
                    {
                        // After Dispose the client is null, so nothing is sent.
                        http?.postString("elgato/identify", string.Empty, null, SOLNOTECHttp.applicationJson);
                    }
                }
                catch (Exception e)
                {
                    Owner.onException?.Invoke("identify " + Address, e);
                }
            }
        }
}
