namespace SOLNOTEC.SDK.Extension
{
    /// <summary>A button list where one entry at most is selected, shown as the item's property.</summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly SOLNOTECProperty<string> current;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number) : base(owner, coverType, firstId, item, number)
        {
            current = new SOLNOTECProperty<string>(owner, item, null, null, null, null, true, false, false, null, null, null, null, item) { Value = string.Empty };
            owner.Properties[item] = current;
        }

        public string Current
        {
            get { return current.Value; }
        }

        /// <summary>Selects the entry of that name; another name changes nothing.</summary>
        public void setMode(string mode)
        {
            if (buttons.Contains(mode)) press(mode);
        }

        protected override void press(string name)
        {
            current.Value = name;
        }
    }
}
