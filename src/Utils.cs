using System.Security.Cryptography;

namespace AcBlockIndexPipeline
{
    static class Utils
    {
        /// <summary>
        /// SHA-1 of the file's content, lowercase hex.
        /// </summary>
        public static string SHA1Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexStringLower(SHA1.HashData(stream));
            }
        }

        /// <summary>
        /// SHA-1 of the bytes, lowercase hex.
        /// </summary>
        public static string SHA1Hash(byte[] data)
        {
            return Convert.ToHexStringLower(SHA1.HashData(data));
        }
    }
}
