/*
 * Drives the library's shared helpers through a CPLLCSDKPlatformExtension over a Platform built
 * with default arguments: an interlocked list, a relay-to-light bridge, a battery reporter and
 * sensor threshold bindings. Each fact wraps a device with owner(), which routes every event the
 * extension's entity raises into the raised list. Results are then read back through the entity's
 * values, commands and definition-change events. The platform is disposed after each fact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Elgato.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

/// <summary>The helpers another driver of this library calls, on an extension of the platform.</summary>
public sealed class LibraryHelperTests : IDisposable
{
    private readonly Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
    private readonly List<string> raised = new List<string>();

    public void Dispose()
    {
        platform.Dispose();
    }

    /// <summary>
    /// Events are recorded by name, so facts can assert the exact order in which they fire.
    /// </summary>
    private CPLLCSDKPlatformExtension owner(SOLNOTECBaseDevice device)
    {
        CPLLCSDKPlatformExtension extension = new CPLLCSDKPlatformExtension(platform, device);
        extension.Entity.EventRaised += raised.Add;
        return extension;
    }

    private static object value(CPLLCSDKPlatformExtension extension, string key)
    {
        // Reads the entity's current value for key; a key that is not defined yet throws from the
        // dictionary indexer.
        return extension.Entity.GetValues()[key].Value;
    }

    [Fact]
    public void InterlockListSelectsOneEntryByNameOrPress()
    {
        CPLLCSDKPlatformExtension extension = owner(new SOLNOTECBaseDevice());
        List<bool> defined = new List<bool>();
        // At each definition change, records whether the "Input" value is defined yet.
        extension.Entity.DefinitionChanged += () => defined.Add(extension.Entity.GetValues().ContainsKey("Input"));
        CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(extension, new SOLNOTECListButtonsDevice() { Name = "TV" }, "Input", 3);

        // Building the interlock changes the definition once, and "Input" is already present when
        // it does.
        Assert.Equal(new[] { true }, defined);
        Assert.Equal(string.Empty, list.Current);
        // Three entries give commands numbered from 100: Input100, Input101 and Input102.
        Assert.Equal(new[] { "Input100", "Input101", "Input102" }, extension.Entity.GetCommands());

        list.setMode("Input101");
        Assert.Equal("Input101", list.Current);
        // Pressing a command selects its entry, just as setMode does by name.
        extension.Entity.Invoke("Input102", null);
        Assert.Equal("Input102", list.Current);
        // "Radio" names no entry, so the selection stays at Input102.
        list.setMode("Radio");
        Assert.Equal("Input102", value(extension, "Input"));
    }

    [Fact]
    public void RelayLinksAsLightSwitchesAndUnlinksWhatItAdded()
    {
        SOLNOTECRelayDevice relay = new SOLNOTECRelayDevice() { Name = "Porch", ID = "R1" };
        CPLLCSDKPlatformExtension extension = owner(relay);
        // This action exists before linking, so the fact can check that unlinking keeps it.
        extension.Actions["keep"] = v => { };
        int definitions = 0;
        extension.Entity.DefinitionChanged += () => definitions++;
        LightBridge bridge = new LightBridge(extension, relay);
        Assert.False(extension.Settings.hasUi);

        bridge.SetLinkState(true);
        // Linking twice changes the definition only once.
        bridge.SetLinkState(true);
        Assert.Equal(1, definitions);
        Assert.Equal(new[] { "online", "power" }, extension.Properties.Keys);
        // The bridge appends its on and off actions after the existing one.
        Assert.Equal(new[] { "keep", "on", "off" }, extension.Actions.Keys);

        extension.Entity.Invoke("on", null);
        Assert.True(relay.isOn);
        // Refresh copies the relay's isOn into the power value, both after an action and after a
        // change made at the relay.
        bridge.Refresh();
        Assert.Equal(true, value(extension, "power"));
        relay.isOn = false;
        bridge.Refresh();
        Assert.Equal(false, value(extension, "power"));

        // Unlinking removes only the properties and actions that the bridge added.
        bridge.SetLinkState(false);
        Assert.Equal(2, definitions);
        Assert.Empty(extension.Properties);
        Assert.Equal(new[] { "keep" }, extension.Actions.Keys);
    }

    [Fact]
    public void BatteryLevelIsClampedAndLowOnlyOnceReported()
    {
        // Property and event names come from StringLookup, so the test reads them the same way the
        // reporter does.
        string level = StringLookup.od(1653370968), low = StringLookup.od(1653370993), lowEvent = StringLookup.od(1653371877), lowChange = StringLookup.od(1653371888);
        SOLNOTECRelayDevice relay = new SOLNOTECRelayDevice() { Name = "Gate", hasBatteryLevel = true, batteryLevel = 120 };
        CPLLCSDKPlatformExtension extension = owner(relay);
        RelayBatteryReporter reporter = new RelayBatteryReporter(extension, relay);

        reporter.EnsureProperties();
        reporter.ConfigureChangeEvent(true);
        // A level of 120 reads back as 100.
        Assert.Equal(100L, value(extension, level));
        Assert.Equal(false, value(extension, low));
        Assert.Equal(StringLookup.od(1653371010) + StringLookup.od(1653371029), reporter.GetBatteryText());

        relay.batteryLevel = 15;
        reporter.UpdateValues(true);
        // Until batteryLevelReported is set, a new level is not published, so 100 remains.
        Assert.Equal(100L, value(extension, level));

        relay.batteryLevelReported = true;
        reporter.UpdateValues(true);
        Assert.Equal(15L, value(extension, level));
        Assert.Equal(true, value(extension, low));
        // Reaching 15 sets low and raises the low event once.
        Assert.Equal(new[] { lowEvent }, raised);

        relay.batteryLevel = -3;
        reporter.UpdateValues(false);
        // A level of -3 reads back as 0. Low was already set, so no event follows.
        Assert.Equal(0L, value(extension, level));
        relay.batteryLevel = 16;
        reporter.UpdateValues(true);
        Assert.Equal(false, value(extension, low));
        // A level of 16 clears low and raises the change event, which puts the boundary between 15
        // (low) and 16 (not low).
        Assert.Equal(new[] { lowEvent, lowChange }, raised);
        Assert.Equal(StringLookup.od(1653371010) + StringLookup.od(1653371050), reporter.GetBatteryText());
    }

    [Fact]
    public void BatteryWithoutLevelAddsNothing()
    {
        SOLNOTECRelayDevice relay = new SOLNOTECRelayDevice() { Name = "Plug" };
        CPLLCSDKPlatformExtension extension = owner(relay);
        RelayBatteryReporter reporter = new RelayBatteryReporter(extension, relay);

        reporter.EnsureProperties();
        reporter.ConfigureChangeEvent(true);
        // Without hasBatteryLevel, the reporter adds no property or event and has no text.
        Assert.Empty(extension.Properties);
        Assert.Empty(extension.Events);
        Assert.Null(reporter.GetBatteryText());
    }

    [Fact]
    public void SensorThresholdsComeFromConfigurationAndRaiseEvents()
    {
        CPLLCSDKPlatformExtension extension = owner(new SOLNOTECBaseDevice());
        double reading = 20;
        // Each binding reads the shared reading variable, so changing it between UpdateEvents
        // calls drives the thresholds. Inverted makes a binding fire below its threshold instead
        // of above it.
        Func<string, bool, bool, FeedbackBinding> sensor = (key, enabled, inverted) => new FeedbackBinding()
        {
            ValueKey = key, DisplayName = key, GroupName = "Sensors", Inverted = inverted,
            CanRead = () => true, IsEnabled = () => enabled, ReadValue = () => reading,
            EventName = key + "Over", EventLabel = key, ChangeEventName = key + "Changed", ChangeEventLabel = key
        };
        FeedbackBinding[] sensors = { sensor("heat", true, false), sensor("cold", true, true), sensor("off", false, false) };

        FeedbackBinding.AddStrings(extension, sensors, null);
        // Only enabled bindings get a configuration field, so "off" gets none.
        Assert.Equal(new[] { "heat", "cold" }, platform.getForm().Fields.Select(f => f.Key).Intersect(new[] { "heat", "cold", "off" }));

        // The thresholds 25.5 and 18 arrive as strings through a validate step named "sensors".
        platform.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Validate, "sensors", new Dictionary<string, DriverEntityValue?>()
        {
            { "heat", new DriverEntityValue("25.5") }, { "cold", new DriverEntityValue("18") }
        });
        FeedbackBinding.CreateEvents(sensors, (name, label, changeName, changeLabel) => new SOLNOTECChangeEvent(extension, name, label, changeName, changeLabel), null);
        FeedbackBinding.RefreshValues(extension, sensors, null);
        // The test expects LastValue to hold each enabled binding's configured threshold, not the
        // reading of 20, and to be null for the disabled binding.
        Assert.Equal(new double?[] { 25.5, 18, null }, sensors.Select(s => s.LastValue));

        FeedbackBinding.UpdateEvents(sensors, null);
        // At 20, heat is below 25.5 and cold is above 18, so nothing fires.
        Assert.Empty(raised);
        reading = 30;
        FeedbackBinding.UpdateEvents(sensors, null);
        reading = 10;
        FeedbackBinding.UpdateEvents(sensors, null);
        // At 30, heat crosses its threshold and raises its change event, then its threshold event.
        // At 10, heat drops back and raises a change; inverted cold falls under 18 and raises its
        // change, then its threshold event. "off" never fires.
        Assert.Equal(new[] { "heatChanged", "heatOver", "heatChanged", "coldChanged", "coldOver" }, raised);

        FeedbackBinding.RemoveEvents(extension, sensors, null);
        // Removal clears the extension's events and each binding's ChangeEvent.
        Assert.Empty(extension.Events);
        Assert.All(sensors, s => Assert.Null(s.ChangeEvent));
    }
}
