using System.Linq;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECCopy
    {
        /// <summary>Two hex digits per byte, joined by separator.</summary>
        public static string ToHex(byte[] bytes, bool upperCase, string separator)
        {
            return string.Join(separator, bytes.Select(b => b.ToString(upperCase ? "X2" : "x2")));
        }
    }
}
