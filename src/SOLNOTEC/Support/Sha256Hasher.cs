using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>SHA-256 and HMAC-SHA256, as SigV4 signing, PKCE and JWK thumbprints need.</summary>
    public static class Sha256Hasher
    {
        public static byte[] hash(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

        public static byte[] hash(byte[] data) => SHA256.HashData(data);

        public static byte[] hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));
    }
}
