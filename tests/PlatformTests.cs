/*
 * Drives the light platform the way a host would, through TestHost, against LightStandIn lights
 * served on their own loopback addresses. A fact applies an address setting, or an empty one for
 * discovery, and waits until a light registers. It then invokes actions on the light and reads its
 * values back, checking each effect both at the light and in the reported values. The facts cover
 * in turn configuration checks, clamping, polling, moves between addresses, debug output and what
 * disposing the host stops.
 */
using System;
using System.IO;
using System.Linq;
using ElgatoStandIn;
using SOLNOTEC.Devices;
using Xunit;

/// <summary>The platform as the host drives it, against stand-in lights.</summary>
public sealed class PlatformTests
{
    /// <summary>A host linked to the light by its address, once the light is paired.</summary>
    private static TestHost paired(LightStandIn light, TestHost host = null)
    {
        host = host ?? new TestHost();
        // An empty error set means the address was accepted. Pairing completes later, so the
        // helper polls for the registration.
        Assert.Empty(host.Apply("address", light.Address));
        TestHost.WaitFor(() => host.Lights.Count == 1);
        return host;
    }

    [Fact]
    public void ConfigurationOffersItsFieldsAndChecksThem()
    {
        using (TestHost host = new TestHost())
        {
            // The form offers three fields in this order, and polling has a default of "30" and a
            // range of 30 to 3600.
            Assert.Equal(new[] { "debug", "address", "pollingSeconds" }, host.Platform.getForm().Fields.Select(f => f.Key));
            Assert.Equal(("30", 30, 3600), host.Platform.getForm().Fields.Select(f => (f.Default, f.Min, f.Max)).Last());

            // 300 is not a valid IPv4 octet, so the list is flagged under its key.
            Assert.Equal(new[] { "address" }, host.Apply("address", "127.0.0.1:9123, 300.1.2.3").Keys);
            Assert.Null(host.Apply("address", "127.0.0.1", "#default"));
            // The test expects the form to keep the flagged list, and expects a later "#default"
            // step not to replace it.
            Assert.Equal("127.0.0.1:9123, 300.1.2.3", host.Platform.getForm().getString("address"));

            host.Apply("pollingSeconds", 5);
            // Out-of-range values are clamped: 5 gives 30 and 7200 gives 3600. Text that is not a
            // number falls back to the default of 30.
            Assert.Equal(30, host.Platform.getForm().getPollingSeconds(null));
            host.Apply("pollingSeconds", 7200);
            Assert.Equal(3600, host.Platform.getForm().getPollingSeconds(null));
            host.Apply("pollingSeconds", "soon");
            Assert.Equal(30, host.Platform.getForm().getPollingSeconds(null));
        }
    }

    [Fact]
    public void LinkByAddressPairsTheLightOnceWithItsIdentity()
    {
        using (LightStandIn light = LightStandIn.Start("127.0.0.11", "AB12CD34", "Elgato Key Light", string.Empty, false))
        using (TestHost host = paired(light))
        {
            // With an empty display name, the expected Name is the product name, a hyphen and the
            // serial number's last four characters.
            Assert.Equal(new object[] { "Elgato Key Light-CD34", "Key Light", "AB12CD34", "1.0.3", true, false, 0L, 4695L },
                new[] { "Name", "Model", "SerialNumber", "FirmwareVersion", "online", "power", "level", "kelvin" }.Select(k => host.Value(k)));

            Assert.Empty(host.Apply("address", light.Address));
            // The pause gives a second pairing time to register, before the fact checks that none
            // did.
            System.Threading.Thread.Sleep(500);
            Assert.Single(host.Lights);
        }
    }

    [Fact]
    public void LinkWithoutAnyLightReportsNoLightsFound()
    {
        using (TestHost host = new TestHost())
        {
            host.Apply("address", "127.0.0.1:9");
            TestHost.WaitFor(() => host.Reported.Count > 0);
            // The error is reported under the empty key, not under "address".
            Assert.Equal("No lights found", host.Reported[0][string.Empty]);
        }
    }

    [Fact]
    public void LinkByDiscoveryPairsAnAnnouncedLight()
    {
        using (LightStandIn light = LightStandIn.Start("127.0.0.12", "SN0002", "Elgato Key Light Mini", "Shelf"))
        using (TestHost host = new TestHost())
        {
            // An empty address switches to discovery, and the announced display name becomes the
            // Name.
            host.Apply("address", string.Empty);
            TestHost.WaitFor(() => host.Lights.Count == 1);
            Assert.Equal("Shelf", host.Value("Name"));
        }
    }

    [Fact]
    public void ActionsReachTheColourLightAndItsValues()
    {
        using (LightStandIn light = LightStandIn.Start("127.0.0.13", "SN0003", "Elgato Key Light Mini", "Mini", false))
        using (TestHost host = paired(light))
        {
            // A null argument stays null, so actions that take no argument pass no value.
            Action<string, object> invoke = (action, value) => host.Lights[0].Invoke(action, value == null ? null : new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(value));

            invoke("on", null);
            invoke("level", 40);
            Assert.Equal((true, 40), (light.On, light.Brightness));
            Assert.Equal((true, 40L), ((bool) host.Value("power"), (long) host.Value("level")));

            invoke("kelvin", 2000);
            // The value 2000 is clamped to 285 at the light, and 1,000,000 / 285 ≈ 3509 comes back
            // as kelvin.
            Assert.Equal((285, 3509L), (light.Temperature, (long) host.Value("kelvin")));

            invoke("hue", 180);
            invoke("saturation", 25);
            Assert.Equal((180.0, 25.0), (light.Hue, light.Saturation));
            Assert.Equal((180L, 25L), ((long) host.Value("hue"), (long) host.Value("saturation")));

            invoke("rgb", 0x00FF00);
            // Pure green gives hue 120 and saturation 100, while brightness stays at 40.
            Assert.Equal((120.0, 100.0, 40), (light.Hue, light.Saturation, light.Brightness));

            invoke("toggle", null);
            Assert.False(light.On);
            // A toggle shows in the power value as well as at the light.
            Assert.Equal(false, host.Value("power"));
            invoke("toggle", null);
            invoke("off", null);
            Assert.False(light.On);

            invoke("identify", null);
            Assert.Equal(1, light.Identifies);
        }
    }

    [Fact]
    public void LevelAndKelvinAreClampedToTheWhiteLight()
    {
        using (LightStandIn light = LightStandIn.Start("127.0.0.14", "SN0004", "Elgato Key Light", "Key", false))
        using (TestHost host = paired(light))
        {
            Action<string, double> invoke = (action, value) => host.Lights[0].Invoke(action, new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(value));

            invoke("level", 1);
            // A level of 1 is raised to 3 and switches the light on.
            Assert.Equal((true, 3), (light.On, light.Brightness));
            invoke("level", 150);
            Assert.Equal(100, light.Brightness);
            invoke("level", 0);
            // Level 0 switches the light off instead of setting brightness 0, and level reads 0.
            Assert.Equal((false, 0L), (light.On, (long) host.Value("level")));

            invoke("kelvin", 2000);
            // This model clamps 2000 to 344 (1,000,000 / 344 ≈ 2907) and 10000 to 143 (≈ 6993).
            Assert.Equal((344, 2907L), (light.Temperature, (long) host.Value("kelvin")));
            invoke("kelvin", 10000);
            Assert.Equal((143, 6993L), (light.Temperature, (long) host.Value("kelvin")));
        }
    }

    [Fact]
    public void ChangesAtTheLightAndItsLossShowWithinAPoll()
    {
        // The light is not in a using block, because the fact disposes it midway to take it off
        // the network.
        LightStandIn light = LightStandIn.Start("127.0.0.15", "SN0005", "Elgato Key Light", "Poll", false);
        using (TestHost host = paired(light))
        {
            light.On = true;
            light.Brightness = 80;
            // Forty seconds covers at least one poll at the 30-second default.
            TestHost.WaitFor(() => (long) host.Value("level") == 80, 40);
            light.Dispose();
            TestHost.WaitFor(() => !(bool) host.Value("online"), 40);
        }
    }

    [Fact]
    public void AnotherDeviceAtTheAddressMarksTheLightAwayUntilItIsFoundElsewhere()
    {
        LightStandIn first = LightStandIn.Start("127.0.0.16", "SN0006", "Elgato Key Light", "Moves", false);
        // Discovery every second lets a refresh find the moved light without a long wait.
        using (SOLNOTECElgato elgato = new SOLNOTECElgato() { discoverySeconds = 1 })
        {
            elgato.Link(new[] { first.Address });
            ElgatoLight light = elgato.Lights.Single();
            first.Dispose();

            using (LightStandIn other = LightStandIn.Start(first.Address, "SN0007", "Elgato Key Light", "Other", false))
            using (LightStandIn moved = LightStandIn.Start("127.0.0.17", "SN0006", "Elgato Key Light", "Moves", false))
            {
                elgato.Refresh();
                // A different serial number at the known address marks the light away and
                // unavailable.
                Assert.Equal((true, false), (light.isAway, light.isAvailable));

                // Announced at its new address, it is found there by the next poll's discovery.
                moved.Announce = true;
                elgato.Refresh();
                Assert.Equal((false, true, moved.Address), (light.isAway, light.isAvailable, light.Address));
                // The device now at the old address joins as a second light, listed after the
                // original.
                Assert.Equal(new[] { "SN0006", "SN0007" }, elgato.Lights.Select(l => l.ID));
            }
        }
    }

    [Fact]
    public void DebugOutputFollowsTheSettingAndDisposeReleasesTheLights()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        try
        {
            // Console output is captured to check what debug mode prints, and the finally block
            // restores it.
            Console.SetOut(output);
            using (LightStandIn light = LightStandIn.Start("127.0.0.18", "SN0008", "Elgato Key Light", "Debug", false))
            {
                TestHost host = new TestHost();
                host.Apply("debug", true);
                paired(light, host);
                Assert.Contains("sendUpdate SN0008", output.ToString());

                host.Apply("debug", false);
                int length = output.ToString().Length;
                host.Lights[0].Invoke("on", null);
                Assert.True(light.On);
                // With debug off, an action prints nothing.
                Assert.Equal(length, output.ToString().Length);

                host.Dispose();
                host.Lights[0].Invoke("off", null);
                host.Lights[0].Invoke("identify", null);
                // After dispose, actions reach nothing: the light stays on and is never
                // identified.
                Assert.Equal((true, 0), (light.On, light.Identifies));
            }
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
