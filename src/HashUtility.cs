using System.Security.Cryptography;

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    /// <summary>
    /// Hashes files so that script files can be checked against their published hashes.
    /// </summary>
    public static class HashUtility
    {
        /// <summary>
        /// Returns the SHA-256 hash of the file's bytes as upper-case hex text.
        /// </summary>
        public static string GetHashFromFile(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
    }
}
