/*
 * Plays the host's part for the platform tests. It builds a Platform whose device registrations
 * and error reports land in locked lists, applies one setting at a time, reads the values of
 * registered lights and polls for conditions until a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Elgato.Platform;
using SOLNOTEC.Support;

/// <summary>The host's part in a test: it creates the platform, applies settings and keeps what it is told.</summary>
internal sealed class TestHost : IDisposable
{
    public readonly List<BaseDriverEntity> Lights = new List<BaseDriverEntity>();
    public readonly List<ConfigurationItemErrors> Reported = new List<ConfigurationItemErrors>();
    public readonly Platform Platform;

    // DNS-SD never leaves this machine in a test.
    [ModuleInitializer]
    internal static void Loopback()
    {
        // This runs once as the module loads, before any test creates a platform, so DNS-SD uses
        // the loopback interface.
        SOLNOTECMdns.InterfaceAddress = "127.0.0.1";
    }

    public TestHost()
    {
        // Registrations and error reports can arrive on the platform's own threads, hence the
        // locks.
        Platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources() { RegisterDevice = e => { lock (Lights) Lights.Add(e); } });
        Platform.ErrorsReported += e => { lock (Reported) Reported.Add(e); };
    }

    public ConfigurationItemErrors Apply(string key, object value, string step = "link")
    {
        // Each call applies a single key, and the step defaults to "link".
        return Platform.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, step, new Dictionary<string, DriverEntityValue?>() { { key, new DriverEntityValue(value) } });
    }

    public object Value(string key, int light = 0)
    {
        // The light argument is an index in registration order.
        return Lights[light].GetValues()[key].Value;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 50 ms and throws TimeoutException once the limit passes, 20 seconds by
            // default.
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        Platform.Dispose();
    }
}
