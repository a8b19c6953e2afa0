using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The identity of a device a driver reaches. Every text starts empty, so callers can compare
    /// with string.Empty before a value was read.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string Name = string.Empty;
        public string URL = string.Empty;
        public string ID = string.Empty;
        public string Address = string.Empty;
        public string Manufacturer = string.Empty;
        public string Model = string.Empty;
        public string SerialNumber = string.Empty;
        public string MAC = string.Empty;
        public string FirmwareVersion = string.Empty;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }
}
