using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// One device a platform paired: its properties, actions and events, which the host sees
    /// through Entity, and the platform's configuration form.
    /// </summary>
    public class CPLLCSDKPlatformExtension : ICPLLCOwner, IPlatformExtension
    {
        public class ExtensionSettings
        {
            public bool hasUi;
        }

        private readonly CPLLCSDKPlatform platform;

        public readonly SOLNOTECBaseDevice Device;

        public readonly ExtensionSettings Settings = new ExtensionSettings();

        public CPLLCSDKPlatformExtension(CPLLCSDKPlatform platform, SOLNOTECBaseDevice device)
        {
            this.platform = platform;
            Device = device;
            Entity = new ExtensionEntity(this);
        }

        public bool isTesting
        {
            get { return platform.isDebug; }
        }

        public CPLLCSDKForm form
        {
            get { return platform.getForm(); }
        }

        public Dictionary<string, SOLNOTECPropertyBase> Properties { get; } = new Dictionary<string, SOLNOTECPropertyBase>();

        public Dictionary<string, Action<DriverEntityValue?>> Actions { get; } = new Dictionary<string, Action<DriverEntityValue?>>();

        public Dictionary<string, SOLNOTECEvent> Events { get; } = new Dictionary<string, SOLNOTECEvent>();

        public BaseDriverEntity Entity { get; }

        public virtual void Update()
        {
        }

        public virtual void Dispose()
        {
        }

        /// <summary>The extension as the host sees it: the device's identity and properties, and its actions.</summary>
        private sealed class ExtensionEntity : BaseDriverEntity
        {
            private readonly CPLLCSDKPlatformExtension owner;

            public ExtensionEntity(CPLLCSDKPlatformExtension owner)
            {
                this.owner = owner;
            }

            public override IDictionary<string, DriverEntityValue> GetValues()
            {
                SOLNOTECBaseDevice device = owner.Device;
                Dictionary<string, DriverEntityValue> values = new Dictionary<string, DriverEntityValue>()
                {
                    { "Name", new DriverEntityValue(device.Name) },
                    { "Model", new DriverEntityValue(device.Model) },
                    { "SerialNumber", new DriverEntityValue(device.SerialNumber) },
                    { "FirmwareVersion", new DriverEntityValue(device.FirmwareVersion) }
                };
                foreach (KeyValuePair<string, SOLNOTECPropertyBase> p in owner.Properties.ToList())
                    values[p.Key] = new DriverEntityValue(p.Value.boxedValue);
                return values;
            }

            public override ICollection<string> GetCommands()
            {
                return owner.Actions.Keys.ToList();
            }

            public override void Invoke(string command, DriverEntityValue? value)
            {
                owner.Actions[command](value);
            }
        }
    }
}
