namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay that a caller's driver hands in, with its battery when it has one.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn;

        public bool hasBatteryLevel;

        /// <summary>Percent as the device reports it, which may be out of range.</summary>
        public long batteryLevel;

        public bool batteryLevelReported;

        /// <summary>
        /// The request to switch the relay; a driver overrides it to reach its device.
        /// </summary>
        public virtual void setState(bool on)
        {
            isOn = on;
        }
    }
}
