/*
 * Converts byte arrays into uppercase hexadecimal text, a UTF-8 decoded string or SecureString, or
 * a SHA-512 digest. Hex output is built two characters per byte through the StringBuilder and byte
 * helpers. The SecureString path decodes into a temporary TracelessArray that is wiped when it is
 * disposed.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="byte" />[].
/// </summary>
public static class ByteArrayExtensions
{
    #region Public methods

    /// <summary>
    /// Creates a hexadecimal string out of the bytes in <paramref name="bytes" />.
    /// </summary>
    /// <param name="bytes">The bytes to be a hexadecimal string.</param>
    /// <returns>A new <see langword="string" /> that represents <paramref name="bytes" /> in hexadecimal form.</returns>
    public static string ToHexString(this byte[] bytes)
    {
        if (bytes is null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        // Each byte adds exactly two uppercase digits, so {0x0A, 0xFF} gives "0AFF" and an empty
        // array gives an empty string.
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            sb.AppendHex(b);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates a <see cref="string" />, interpreting the bytes in <paramref name="bytes" /> as UTF-8 encoded characters.
    /// </summary>
    /// <param name="bytes">The bytes to be a <see cref="string" />.</param>
    /// <returns>A new <see cref="string" />.</returns>
    public static string ToStringUtf8Encoded(this byte[] bytes) => new UTF8Encoding().GetString(bytes);

    /// <summary>
    /// Creates a <see cref="SecureString" />, interpreting the bytes in <paramref name="bytes" /> as UTF-8 encoded characters.
    /// </summary>
    /// <param name="bytes">The bytes to be a <see cref="SecureString" />.</param>
    /// <returns>A new <see cref="SecureString" />.</returns>
    public static SecureString ToSecureStringUtf8Encoded(this byte[] bytes)
    {
        var secureString = new SecureString();
        try
        {
            var encoding = new UTF8Encoding();
            // GetMaxCharCount sizes the buffer for the worst case, and the using declaration wipes
            // the decoded characters when the method exits.
            using var chars = new TracelessArray<char>(encoding.GetMaxCharCount(bytes.Length));

            // GetChars returns how many slots it filled: for the bytes C3 A9 61 that is 2, é and
            // a, and only those are appended.
            var length = encoding.GetChars(bytes, 0, bytes.Length, chars.Values, 0);
            for (var i = 0; i < length; i++)
            {
                secureString.AppendChar(chars[i]);
            }

            return secureString;
        }
        catch (Exception)
        {
            // A null array fails at bytes.Length inside the try, so the new SecureString is
            // disposed before the exception is rethrown.
            secureString.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Computes the SHA-512 hash of <paramref name="bytes" />.
    /// </summary>
    /// <param name="bytes">The bytes to be hashed.</param>
    /// <returns>The SHA-512 hash of <paramref name="bytes" />.</returns>
    public static byte[] ComputeSha512Hash(this byte[] bytes)
    {
        // Returns a new 64-byte digest.
        using var sha512 = SHA512.Create();
        return sha512.ComputeHash(bytes);
    }

    #endregion
}
