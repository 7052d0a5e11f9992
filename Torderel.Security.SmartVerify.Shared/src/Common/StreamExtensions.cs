/*
 * Hashes a memory stream with SHA-512 and returns the digest as lowercase hex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torderel.Security.SmartVerify.Shared.Common
{
    public static class StreamExtensions
    {
        public static string ToSha512HexString(this MemoryStream sourceStream)
        {
            using var sha512Hash = SHA512.Create();
            // Reads from the stream's current position to its end, so a caller must rewind it
            // first.
            var hash = sha512Hash.ComputeHash(sourceStream);

            // Convert byte array to a string   
            StringBuilder builder = new StringBuilder();
            foreach (var byteValue in hash)
            {
                // "x2" gives two lowercase hex digits per byte, so the 64-byte digest becomes 128
                // characters.
                builder.Append(byteValue.ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
