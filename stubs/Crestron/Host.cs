/*
 * Stand-in for the home-control host's driver SDK (Crestron.DeviceDrivers.*): only the types and
 * members this bundle calls, so its platform can be created, configured and commanded here. The
 * real host is not rebuilt; the example program and the tests play its part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What the host hands a driver it creates.</summary>
    public class DriverControllerCreationArgs
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One value passed between the host and a driver.</summary>
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>The host's services for a driver: here, where the driver announces its devices.</summary>
    public class DriverImplementationResources
    {
        public Action<BaseDriverEntity> RegisterDevice { get; set; }
    }

    /// <summary>Errors of an applied configuration, by field key (an empty key: the whole step).</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    /// <summary>A driver whose configuration the host applies step by step.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Validate,
            Apply
        }

        /// <summary>Errors found after an apply returned, such as those of a link in the background.</summary>
        public event Action<ConfigurationItemErrors> ErrorsReported;

        public ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return ApplyConfigurationItems(action, stepId, values);
        }

        protected abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        protected void ReportErrors(ConfigurationItemErrors errors)
        {
            ErrorsReported?.Invoke(errors);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A device as the host sees it: values it shows, commands it invokes, events it acts on.</summary>
    public abstract class BaseDriverEntity
    {
        public event Action DefinitionChanged;

        public event Action<string> ValueChanged;

        public event Action<string> EventRaised;

        public abstract IDictionary<string, DriverEntityValue> GetValues();

        public abstract ICollection<string> GetCommands();

        public abstract void Invoke(string command, DriverEntityValue? value);

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public void RaiseValueChangedEvent(string key)
        {
            ValueChanged?.Invoke(key);
        }

        public void RaiseEntityEvent(string name)
        {
            EventRaised?.Invoke(name);
        }
    }
}
