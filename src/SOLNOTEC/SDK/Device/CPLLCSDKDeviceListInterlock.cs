/*
 * Gives a button list an interlock list, built by the newList override, and exposes that list's
 * selected choice and mode switch, logging each step through onConsole.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("{0} : newList => Create List [{1}] with {2} symbols", device.Name, item, number));

            return new CPLLCSDKExtensionUIListInterlock(owner, device.coverType, 100, item, number);
        }

        public string Current
        {
            // Yields an empty string when _list is null, is not an interlock list, or has a null
            // Current.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }

        public void setMode(string mode)
        {
            onConsole?.Invoke("setMode : " + device.Name + " => " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
