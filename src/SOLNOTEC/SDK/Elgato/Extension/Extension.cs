using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Elgato.Extension
{
    /// <summary>One paired light: its light properties and actions, plus identify and toggle.</summary>
    public class Extension : CPLLCSDKPlatformExtension
    {
        private readonly CPLLCSDKDeviceLight sdkLight;

        public Extension(Platform.Platform platform, ElgatoLight light) : base(platform, light)
        {
            // The console is looked up on each line, so it follows the debug setting.
            sdkLight = new CPLLCSDKDeviceLight(this, light) { onConsole = text => light.onConsole?.Invoke(text), onException = light.Owner.onException };
            Actions["identify"] = value => light.identify();
            Actions["toggle"] = value => light.setToggle();
            sdkLight.Link();
        }

        public override void Update()
        {
            sdkLight.Update();
        }

        public override void Dispose()
        {
            sdkLight.Dispose();
        }
    }
}
