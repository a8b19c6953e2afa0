/*
 * Exposes a relay device as a platform light. A SOLNOTECRelayAsLight adapter wraps the relay, and
 * a CPLLCSDKDeviceLight publishes it on the platform instance. SetLinkState and Refresh share one
 * lock, so linking, unlinking and state pushes never interleave. Refresh does nothing until the
 * bridge is linked.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using System;
using System.Linq;

internal sealed class LightBridge : IDisposable
{
    private readonly CPLLCSDKPlatformExtension instance;

    private readonly SOLNOTECRelayAsLight relayLight;

    private readonly CPLLCSDKDeviceLight sdkLight;

    private bool _linked;

    private readonly object _lock = new object();

    public LightBridge(CPLLCSDKPlatformExtension instance, SOLNOTECRelayDevice device)
    {
        this.instance = instance;
        relayLight = new SOLNOTECRelayAsLight(device);
        // The SDK light constructor receives the instance. Saving and restoring Settings.hasUi
        // around it keeps that setting as it was before construction.
        bool hasUi = instance.Settings.hasUi;
        sdkLight = new CPLLCSDKDeviceLight(instance, relayLight);
        instance.Settings.hasUi = hasUi;
    }

    public bool IsLinked()
    {
        return _linked;
    }

    private void SetLinked(bool value)
    {
        _linked = value;
    }

    public void SetCallbacks(Action<string> onConsole, Action<string, Exception> onException)
    {
        sdkLight.onConsole = onConsole;
        sdkLight.onException = onException;
    }

    public void SetLinkState(bool value)
    {
        lock (_lock)
        {
            if (value == IsLinked())
            {
                return;
            }
            if (value)
            {
                // Syncs the adapter from the relay before linking, so the light is published with
                // its current state.
                relayLight.sync();
                sdkLight.Link();
                SetLinked(value: true);
                return;
            }
            // Unlinking removes one named property and every property and action key the SDK light
            // declares. It then raises a definition change so the platform sees the reduced set.
            // ToList copies the keys because the loops modify the dictionaries.
            SetLinked(value: false);
            instance.Properties.Remove(StringLookup.od(1653361072));
            foreach (string property in instance.Properties.Keys.Where(CPLLCSDKDeviceLight.PropertyKeys.Contains).ToList())
            {
                instance.Properties.Remove(property);
            }
            foreach (string action in instance.Actions.Keys.Where(CPLLCSDKDeviceLight.ActionKeys.Contains).ToList())
            {
                instance.Actions.Remove(action);
            }
            instance.Entity.RaiseDefinitionChangedEvent();
        }
    }

    public void Refresh()
    {
        lock (_lock)
        {
            if (IsLinked())
            {
                relayLight.sync();
                sdkLight.Update();
            }
        }
    }

    public void Dispose()
    {
        sdkLight.Dispose();
    }
}
