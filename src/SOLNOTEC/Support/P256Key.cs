using System;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    /// <summary>A P-256 key pair for ES256 signatures (DPoP proofs).</summary>
    public class P256Key
    {
        readonly ECDsa key;

        P256Key(ECDsa key)
        {
            this.key = key;
            ECPoint q = key.ExportParameters(false).Q;
            x = q.X;
            y = q.Y;
        }

        public byte[] x { get; }
        public byte[] y { get; }

        /// <summary>Base64 of the PKCS#8 private key; fromPrivate takes it back.</summary>
        public string privateKey => Convert.ToBase64String(key.ExportPkcs8PrivateKey());

        public static P256Key create() => new P256Key(ECDsa.Create(ECCurve.NamedCurves.nistP256));

        public static P256Key fromPrivate(string text)
        {
            ECDsa k = ECDsa.Create();
            try
            {
                k.ImportPkcs8PrivateKey(Convert.FromBase64String(text), out _);
                return new P256Key(k);
            }
            catch (Exception)
            {
                // Null, bad base64 or no EC key: the caller treats the session as lost.
                k.Dispose();
                return null;
            }
        }

        /// <summary>64-byte r||s over SHA-256, the JWS (ES256) form.</summary>
        public byte[] sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        public static string base64Url(byte[] bytes) => Base64Url.EncodeToString(bytes);
    }
}
