/*
 * Computes the SHA-256 of a file or byte array as lowercase hex, the form compared against
 * manifest hashes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HomesteadUpdater
{
    internal static class Hashing
    {
        public static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            // Each byte becomes two lowercase digits, so a 32-byte hash yields 64 characters.
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
