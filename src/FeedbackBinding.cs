/*
 * Holds per-sensor settings and delegates and runs them as a batch. Enabled sensors get a string
 * field on the owner's form and a change event built by a factory the caller supplies.
 * RefreshValues parses each form string into a numeric baseline in LastValue and resets the event,
 * and UpdateEvents compares a fresh ReadValue against that baseline. UpdateEvents acts only after
 * RefreshValues has stored a baseline and CreateEvents has set ChangeEvent. RemoveEvents clears
 * both event names from the owner and nulls ChangeEvent, so later updates skip the sensor.
 */
using SOLNOTEC.SDK;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal class FeedbackBinding
{
    public string ValueKey;

    public string DisplayName;

    public string GroupName;

    public bool Inverted;

    public Func<bool> CanRead;

    public Func<bool> IsEnabled;

    public Func<double> ReadValue;

    public string EventName;

    public string EventLabel;

    public string ChangeEventName;

    public string ChangeEventLabel;

    /// <summary>
    /// Only RefreshValues sets this baseline. It is null when the sensor was unreadable or its form
    /// text did not parse, and a null baseline keeps UpdateEvents from touching the sensor.
    /// </summary>
    public double? LastValue;

    public SOLNOTECChangeEvent ChangeEvent;

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, so "1.5" gives 1.5. Input like
    /// "1,5" (thousands separators are not allowed) and blank input give null instead of throwing.
    /// </summary>
    public static double? ParseNumber(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return null;
        }
        return result;
    }

    public static void AddStrings(ICPLLCOwner owner, IEnumerable<FeedbackBinding> sensors, Action<string> onConsole)
    {
        onConsole?.Invoke(StringLookup.od(1653390966));
        foreach (FeedbackBinding item in sensors.Where(sensor => sensor.IsEnabled()))
        {
            owner.form.addString(item.ValueKey, item.DisplayName, item.GroupName, string.Empty, false, false);
        }
    }

    public static void RefreshValues(ICPLLCOwner owner, IEnumerable<FeedbackBinding> sensors, Action<string> onConsole)
    {
        onConsole?.Invoke(StringLookup.od(1653390888));
        // Walks every sensor, enabled or not, so disabled sensors also get their baseline cleared
        // or refreshed.
        foreach (FeedbackBinding sensor in sensors)
        {
            if (!sensor.CanRead())
            {
                sensor.LastValue = null;
            }
            else
            {
                sensor.LastValue = ParseNumber(owner.form.getString(sensor.ValueKey));
            }
            // The event is reset after the new baseline is stored, so the next UpdateEvents
            // comparison starts from this value.
            sensor.ChangeEvent?.Reset();
        }
    }

    public static void RemoveEvents(ICPLLCOwner owner, IEnumerable<FeedbackBinding> sensors, Action<string> onConsole)
    {
        onConsole?.Invoke(StringLookup.od(1653387741));
        foreach (FeedbackBinding sensor in sensors)
        {
            SOLNOTECEvent.Remove(owner, sensor.EventName);
            SOLNOTECEvent.Remove(owner, sensor.ChangeEventName);
            sensor.ChangeEvent = null;
        }
    }

    public static void CreateEvents(IEnumerable<FeedbackBinding> sensors, Func<string, string, string, string, SOLNOTECChangeEvent> changeEventInitializer, Action<string> onConsole)
    {
        onConsole?.Invoke(StringLookup.od(1653387764));
        foreach (FeedbackBinding item in sensors.Where(sensor => sensor.IsEnabled()))
        {
            item.ChangeEvent = changeEventInitializer(item.EventName, item.EventLabel, item.ChangeEventName, item.ChangeEventLabel);
        }
    }

    public static void UpdateEvents(IEnumerable<FeedbackBinding> sensors, Action<string> onConsole)
    {
        onConsole?.Invoke(StringLookup.od(1653387690));
        // Example: with LastValue 20, a reading of 21 gives Update(true), or Update(false) when
        // Inverted. LastValue is not rewritten here, so later readings keep comparing against the
        // same baseline.
        foreach (FeedbackBinding item in sensors.Where(sensor => sensor.LastValue.HasValue && sensor.CanRead()))
        {
            double reading = item.ReadValue();
            item.ChangeEvent?.Update(item.Inverted ? (reading < item.LastValue.Value) : (reading > item.LastValue.Value));
        }
    }
}
