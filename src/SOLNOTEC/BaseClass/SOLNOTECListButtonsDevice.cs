namespace SOLNOTEC.BaseClass
{
    /// <summary>A device shown as a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType = string.Empty;
    }
}
