using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>A device a platform paired: the entity the host sees, and its update.</summary>
    public interface IPlatformExtension : IDisposable
    {
        BaseDriverEntity Entity { get; }

        void Update();
    }
}
