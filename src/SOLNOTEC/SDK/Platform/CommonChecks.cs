namespace SOLNOTEC.SDK.Platform
{
    /// <summary>The kinds of configuration field and the error tags the platforms share.</summary>
    public static class CommonChecks
    {
        public enum connectionType
        {
            ipAddrList
        }

        public enum ReferenceTag
        {
            HostAddress
        }
    }
}
