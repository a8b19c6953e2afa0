namespace SOLNOTEC.Support
{
    /// <summary>One AWS credential set; an empty SessionToken means long-term keys.</summary>
    public class SOLNOTECAwsKeys
    {
        public string AccessKey { get; set; } = string.Empty;
        public string SecretKey { get; set; } = string.Empty;
        public string SessionToken { get; set; } = string.Empty;
    }
}
