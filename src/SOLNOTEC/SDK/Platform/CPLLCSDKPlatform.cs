/*
 * The base of a platform the host creates: it keeps the configuration form, saves what the
 * installer applies, reports errors on their fields, links in the background, pairs each device
 * once as an extension the host is told of, and passes device updates to that extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;
using static SOLNOTEC.SDK.Platform.CommonChecks;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatform : DataDrivenConfigurationController, IDisposable
    {
        protected const string linkKey = "address";
        protected const string pollTimeKey = "pollingSeconds";
        protected const string debugKey = "debug";

        protected static string ReferenceAssemblyFile
        {
            get { return typeof(CPLLCSDKPlatform).Assembly.Location; }
        }

        protected static string ReferenceAssemblyName
        {
            get { return typeof(CPLLCSDKPlatform).Assembly.GetName().Name; }
        }

        protected Action<string> onConsole;

        private readonly DriverImplementationResources resources;
        private readonly SOLNOTECBaseDevice device;
        private readonly CPLLCSDKForm form = new CPLLCSDKForm();
        private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();
        private bool debug;
        private Task linking = Task.CompletedTask;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string referenceAssemblyFile, string referenceAssemblyName)
        {
            this.resources = resources;
            this.device = device;
        }

        /// <summary>The address and poll time of the running link.</summary>
        protected string linkedKey { get; private set; } = string.Empty;

        public bool isDebug
        {
            get { return debug; }
        }

        public CPLLCSDKForm getForm()
        {
            return form;
        }

        public Dictionary<string, IPlatformExtension> getDevices()
        {
            lock (paired) return paired.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>Starts the configuration; with debug it offers the debug setting too.</summary>
        protected void beginPlatform(bool withDebug)
        {
            if (withDebug)
                form.addString(debugKey, "debug", "Debug", "false", false, false);
        }

        /// <summary>Ends the configuration, putting the debug setting's value in force.</summary>
        protected void endPlatform()
        {
            handleDebug();
        }

        protected bool isLinkStep(ApplyConfigurationAction action, string stepId)
        {
            return action == ApplyConfigurationAction.Apply;
        }

        /// <summary>Saves the applied values and follows a change of the debug setting.</summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            form.save(values);
            bool debugNow;
            bool.TryParse(form.getString(debugKey), out debugNow);
            if (debugNow != debug)
            {
                debug = debugNow;
                handleDebug();
            }
            return null;
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return form.takeErrors();
        }

        protected virtual void handleDebug()
        {
            onConsole = debug ? SOLNOTEC.Debug.Console.WriteLine : null;
        }

        /// <summary>Links run one at a time in the order applied, so the last applied link is the one kept.</summary>
        protected void linkInBackground(string key, Action link)
        {
            lock (paired)
            {
                linkedKey = key;
                linking = linking.ContinueWith(t => link());
            }
        }

        /// <summary>Creates the device's extension once per device ID and tells the host of it.</summary>
        protected void pairDevice(SOLNOTECBaseDevice dev, Func<IPlatformExtension> create)
        {
            IPlatformExtension extension;
            lock (paired)
            {
                if (paired.ContainsKey(dev.ID)) return;
                extension = create();
                paired[dev.ID] = extension;
            }
            resources?.RegisterDevice?.Invoke(extension.Entity);
        }

        protected void onUpdate(SOLNOTECBaseDevice dev)
        {
            IPlatformExtension extension;
            lock (paired) paired.TryGetValue(dev.ID, out extension);
            extension?.Update();
        }

        protected void onException(string where, Exception e)
        {
            SOLNOTEC.Debug.Console.WriteLine(device.Name + " " + where + ": " + e.Message);
        }

        protected void onError(string text)
        {
            onConsole?.Invoke(device.Name + ": " + text);
            form.error(string.Empty, text);
        }

        protected void invalidIPAddress()
        {
            form.error(ReferenceTag.HostAddress, "Invalid IP address");
        }

        protected void linkBegun()
        {
            onConsole?.Invoke(device.Name + ": link begun");
        }

        /// <summary>Reports what the link found wrong, since the apply that started it has returned.</summary>
        protected void linkEnded()
        {
            onConsole?.Invoke(device.Name + ": link ended");
            ConfigurationItemErrors errors = form.takeErrors();
            if (errors.Count > 0) ReportErrors(errors);
        }

        public virtual void Dispose()
        {
            foreach (IPlatformExtension extension in getDevices().Values)
                extension.Dispose();
        }
    }
}
