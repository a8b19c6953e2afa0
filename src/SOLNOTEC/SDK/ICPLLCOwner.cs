using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// What owns properties, actions and events the host sees, with the configuration form they
    /// read back.
    /// </summary>
    public interface ICPLLCOwner
    {
        bool isTesting { get; }

        CPLLCSDKForm form { get; }

        Dictionary<string, SOLNOTECPropertyBase> Properties { get; }

        /// <summary>What the host invokes, by key.</summary>
        Dictionary<string, Action<DriverEntityValue?>> Actions { get; }

        Dictionary<string, SOLNOTECEvent> Events { get; }

        BaseDriverEntity Entity { get; }
    }
}
