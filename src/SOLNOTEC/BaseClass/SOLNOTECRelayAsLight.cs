namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay shown as an on/off light: sync copies the relay into the light, and the light's
    /// requests switch the relay.
    /// </summary>
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        private readonly SOLNOTECRelayDevice relay;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            this.relay = relay;
            isAvailable = true;
            isInitialized = true;
        }

        public void sync()
        {
            ID = relay.ID;
            Name = relay.Name;
            isOn = relay.isOn;
            I = isOn ? 1 : 0;
        }

        public override void setOn()
        {
            relay.setState(true);
            sync();
        }

        public override void setOff()
        {
            relay.setState(false);
            sync();
        }
    }
}
