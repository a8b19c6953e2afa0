using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    /// <summary>SHA-1, as the WebSocket accept key needs.</summary>
    public static class CPLLCSHA1
    {
        public static byte[] compute(byte[] data) => SHA1.HashData(data);
    }
}
