using SOLNOTEC.SDK.Device;
using System.Linq;

internal sealed partial class LightBridge
{
    private sealed partial class FilterCache
    {
        // The keys CPLLCSDKDeviceLight.Link() adds, so that unlinking removes what linking added.
        internal bool mc(string key)
        {
            return CPLLCSDKDeviceLight.PropertyKeys.Contains(key);
        }

        internal bool md(string key)
        {
            return CPLLCSDKDeviceLight.ActionKeys.Contains(key);
        }
    }
}
