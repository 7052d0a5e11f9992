/*
 * Turns a string into a SecureString one UTF-16 code unit at a time, or into UTF-8 bytes, where
 * "é" becomes the two bytes C3 A9.
 */
using System.Security;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="string" />.
/// </summary>
public static class StringExtensions
{
    #region Public methods

    /// <summary>
    /// Creates a <see cref="SecureString" />, interpreting the chars in <paramref name="str" />.
    /// </summary>
    /// <param name="str">The <see cref="string" /> to be a <see cref="SecureString" />.</param>
    /// <returns>A new <see cref="SecureString" />.</returns>
    public static SecureString ToSecureString(this string str)
    {
        var secureString = new SecureString();
        // Each char is appended as is, so a surrogate pair counts as two characters and the
        // SecureString length equals str.Length.
        foreach (var c in str)
        {
            secureString.AppendChar(c);
        }

        // The returned SecureString stays writable, and the caller owns and disposes it.
        return secureString;
    }

    /// <summary>
    /// Creates a <see langword="byte" /> array, interpreting the chars in <paramref name="str" /> as UTF-8 decoded characters.
    /// </summary>
    /// <param name="str">The <see cref="string" /> to be a <see langword="byte" /> array.</param>
    /// <returns>A new <see langword="byte" /> array.</returns>
    public static byte[] ToBytesUtf8Decoded(this string str) => new System.Text.UTF8Encoding().GetBytes(str);

    #endregion
}
