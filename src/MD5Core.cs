using System.Security.Cryptography;
using System.Text;

namespace GServer
{
    /// <summary>
    /// The 16-byte MD5 digest of a text (its UTF-8 bytes) or of an array.
    /// </summary>
    public static class MD5Core
    {
        public static byte[] GetHash(string value)
        {
            return GetHash(Encoding.UTF8.GetBytes(value));
        }

        public static byte[] GetHash(byte[] value)
        {
            return MD5.HashData(value);
        }
    }
}
