/*
 * Publishes a relay device's battery level on its owner as two properties, a clamped level and a
 * low-battery flag, plus an optional change event on the flag. EnsureProperties creates the
 * properties, ConfigureChangeEvent rebuilds the event, and UpdateValues writes new values and
 * feeds the event. UpdateValues writes only to properties that already exist, so EnsureProperties
 * has to run first. Every step skips devices without a battery level, and errors go to
 * ExceptionSink instead of propagating.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using System;
using System.Collections.Generic;

internal sealed class RelayBatteryReporter
{
    private Action<string> onConsole;

    public Action<string, Exception> ExceptionSink;

    private readonly ICPLLCOwner owner;

    private readonly SOLNOTECRelayDevice device;

    private SOLNOTECChangeEvent LowBatteryEvent;

    public RelayBatteryReporter(ICPLLCOwner owner, SOLNOTECRelayDevice device)
    {
        this.owner = owner;
        this.device = device;
    }

    public Action<string> GetConsole()
    {
        // Diagnostic output is returned only while the owner is testing; a null owner also counts
        // as testing.
        if (!(owner?.isTesting ?? true))
        {
            return null;
        }
        return onConsole;
    }

    public void SetConsole(Action<string> onConsole)
    {
        this.onConsole = onConsole;
    }

    private bool hasBatteryLevelProperty => device?.hasBatteryLevel ?? false;

    /// <summary>
    /// Clamps to 0..100: a reported 120 gives 100, and -5 gives 0.
    /// </summary>
    private long batteryLevelClamped => Math.Max(0L, Math.Min(100L, device.batteryLevel));

    public string GetBatteryText()
    {
        GetConsole()?.Invoke(string.Format(StringLookup.od(1653371094), StringLookup.od(1653371134), device?.Name, hasBatteryLevelProperty));
        if (!hasBatteryLevelProperty)
        {
            return null;
        }
        // Otherwise returns a prefix plus either the not-reported text or the clamped level.
        return StringLookup.od(1653371010) + ((!device.batteryLevelReported) ? StringLookup.od(1653371029) : string.Format(StringLookup.od(1653371050), batteryLevelClamped));
    }

    public void EnsureProperties()
    {
        GetConsole()?.Invoke(string.Format(StringLookup.od(1653371041), StringLookup.od(1653371134), device?.Name, hasBatteryLevelProperty));
        if (!hasBatteryLevelProperty)
        {
            return;
        }
        try
        {
            // Each property is created only when absent, so repeated calls keep the existing
            // property objects and their values.
            if (!owner.Properties.ContainsKey(StringLookup.od(1653370968)))
            {
                owner.Properties[StringLookup.od(1653370968)] = new SOLNOTECProperty<long>(owner, StringLookup.od(1653370968), null, null, null, null, true, false, false, null, null, null, null, StringLookup.od(1653370981))
                {
                    Value = batteryLevelClamped
                };
            }
            if (!owner.Properties.ContainsKey(StringLookup.od(1653370993)))
            {
                owner.Properties[StringLookup.od(1653370993)] = new SOLNOTECProperty<bool>(owner, StringLookup.od(1653370993), null, null, null, null, true, false, false, null, null, null, null, StringLookup.od(1653370908))
                {
                    Value = lowBatteryWarning
                };
            }
        }
        catch (Exception exception)
        {
            ExceptionSink?.Invoke(StringLookup.od(1653370921) + device?.Name + StringLookup.od(1653373505), exception);
        }
    }

    public void ConfigureChangeEvent(bool commitToOwner)
    {
        GetConsole()?.Invoke(string.Format(StringLookup.od(1653371850), new object[] { StringLookup.od(1653371134), device?.Name, hasBatteryLevelProperty, commitToOwner }));
        try
        {
            // Both event names are removed first, so reconfiguring never leaves a second event
            // behind. The event is rebuilt only when the device has a battery level and
            // commitToOwner is true.
            SOLNOTECEvent.Remove(owner, StringLookup.od(1653371877));
            SOLNOTECEvent.Remove(owner, StringLookup.od(1653371888));
            LowBatteryEvent = null;
            if (hasBatteryLevelProperty && commitToOwner)
            {
                LowBatteryEvent = new SOLNOTECChangeEvent(owner, StringLookup.od(1653371877), StringLookup.od(1653371804), StringLookup.od(1653371888), StringLookup.od(1653371818))
                {
                    onConsole = onConsole,
                    onException = ExceptionSink
                };
            }
        }
        catch (Exception exception)
        {
            ExceptionSink?.Invoke(StringLookup.od(1653370921) + device?.Name + StringLookup.od(1653373465), exception);
        }
    }

    /// <summary>
    /// True only once a level has been reported and the clamped value is 15 or less; for example,
    /// 15 gives true and 16 gives false.
    /// </summary>
    private bool lowBatteryWarning => device.batteryLevelReported && batteryLevelClamped <= 15;

    public void UpdateValues(bool raiseEvent)
    {
        GetConsole()?.Invoke(string.Format(StringLookup.od(1653371833), new object[]
        {
            StringLookup.od(1653371134),
            device?.Name,
            hasBatteryLevelProperty,
            device?.batteryLevelReported,
            device?.batteryLevel,
            raiseEvent
        }));
        // Returns before any write when no level has been reported, so the properties keep their
        // previous values.
        if (!hasBatteryLevelProperty || !device.batteryLevelReported)
        {
            return;
        }
        try
        {
            SetProperty(StringLookup.od(1653370968), batteryLevelClamped);
            SetProperty(StringLookup.od(1653370993), lowBatteryWarning);
            if (raiseEvent)
            {
                LowBatteryEvent?.Update(lowBatteryWarning);
            }
        }
        catch (Exception exception)
        {
            ExceptionSink?.Invoke(StringLookup.od(1653370921) + device?.Name + StringLookup.od(1653374602), exception);
        }
    }

    private void SetProperty<T>(string propertyName, T value)
    {
        GetConsole()?.Invoke(string.Format(StringLookup.od(1653371729), new object[] { StringLookup.od(1653371134), device?.Name, propertyName, value }));
        if (owner.Properties.ContainsKey(propertyName))
        {
            // The cast requires the stored property to be SOLNOTECProperty<T> for this T; a
            // mismatch throws and lands in the caller's catch. Assignment is skipped when the
            // value is unchanged, and a missing key is ignored.
            SOLNOTECProperty<T> property = (SOLNOTECProperty<T>)owner.Properties[propertyName];
            if (!EqualityComparer<T>.Default.Equals(property.Value, value))
            {
                property.Value = value;
            }
        }
    }
}
