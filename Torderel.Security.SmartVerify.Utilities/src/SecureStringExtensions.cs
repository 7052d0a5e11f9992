/*
 * Tests SecureString instances for empty or white-space content and decodes their characters into
 * UTF-8 bytes held in a TracelessArray. Emptiness is checked first through Length. Only when that
 * is non-zero are the characters exported through ToUnprotectedCharacters into a disposable
 * buffer, which the using declarations release on every exit path. Copy replaces one
 * SecureString's content with another's by clearing and then appending.
 */
using System;
using System.Security;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="SecureString" />.
/// </summary>
public static partial class SecureStringExtensions
{
    #region Public methods

    /// <summary>
    /// Returns a value indicating whether this <see cref="SecureString" />
    /// - points to <see langword="null" />
    /// - or equals <see cref="SecureString.Empty" />
    /// - or has a <see cref="SecureString.Length" /> of 0.
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString" /> to test.</param>
    /// <returns>
    /// <see langword="true" /> if this <see cref="SecureString" /> is <see langword="null" />, <see cref="SecureString.Empty" />, or has a <see cref="SecureString.Length" /> of 0;
    /// otherwise, <see langword="false" />.
    /// </returns>
    public static bool IsNullOrEmpty(this SecureString? secureString)
    {
        // A null reference short-circuits before Length is read, and reading Length on a disposed
        // SecureString throws ObjectDisposedException.
        if (secureString is null || secureString.Length is 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns a value indicating whether this <see cref="SecureString" />
    /// - points to <see langword="null" />
    /// - or equals <see cref="SecureString.Empty" />
    /// - or has a <see cref="SecureString.Length" /> of 0
    /// - or has only white-space characters in it.
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString" /> to test.</param>
    /// <returns>
    /// <see langword="true" /> if this <see cref="SecureString" />'s value is <see langword="null" />,
    /// <see cref="SecureString.Empty" />, or has a <see cref="SecureString.Length" /> of 0,
    /// or if it consists solely of white-space characters;
    /// otherwise, <see langword="false" />.
    /// </returns>
    public static bool IsNullOrWhiteSpace(this SecureString? secureString)
    {
        // Running the emptiness check first keeps null or zero-length input away from the
        // character export below.
        if (IsNullOrEmpty(secureString))
        {
            return true;
        }

        using var chars = ToUnprotectedCharacters(secureString);
        // The loop stops at the first non-white-space character, so "  a " returns false on its
        // third character, and the using declaration still releases the buffer on that early
        // return.
        foreach (var c in chars)
        {
            if (!char.IsWhiteSpace(c))
            {
                return false;
            }
        }

        // Reached only when every character passed char.IsWhiteSpace, for example spaces, tabs or
        // line breaks.
        return true;
    }

    /// <summary>
    /// Returns the marshaled string from an unmanaged block of memory in UTF-8 decoded representation.
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString" /> that should be read.</param>
    /// <returns>
    /// The same string value as that contained in the <see cref="SecureString" />,
    /// but marshaled from the unmanaged block of memory allocated with <see cref="System.Runtime.InteropServices.Marshal.SecureStringToBSTR(SecureString)" />.
    /// </returns>
    /// <remarks>
    /// This method retrieves the characters from unmanaged memory into a managed byte[].
    /// </remarks>
    public static TracelessArray<byte> ToUnprotectedBytesUtf8Decoded(this SecureString secureString)
    {
        var length = secureString.Length;
        // Zero-length input returns an empty array at once without exporting any characters; the
        // caller owns and must dispose every returned array.
        if (length is 0)
        {
            return new TracelessArray<byte>(0);
        }

        using var chars = ToUnprotectedCharacters(secureString);
        var encoding = new System.Text.UTF8Encoding();
        // GetMaxByteCount allows for the worst case, so 4 characters get a 15-byte scratch buffer,
        // which is wiped when the method exits.
        using var bytes = new TracelessArray<byte>(encoding.GetMaxByteCount(chars.Length));

        // byteCount is the real encoded size, such as 4 for "abcd" or 2 for a single é, and it
        // sizes the exact-length result.
        var byteCount = encoding.GetBytes(chars.Values, 0, chars.Length, bytes.Values, 0);

        var byteArray = new TracelessArray<byte>(byteCount);
        try
        {
            // Only the first byteCount bytes are copied, so the unused scratch space never reaches
            // the caller; if the copy throws, the new array is wiped before the exception is
            // rethrown.
            byteArray.CopyFrom(bytes, byteCount);

            return byteArray;
        }
        catch (Exception)
        {
            byteArray.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Secures a copy of all of the chars in the <paramref name="otherSecureString" /> to this <see cref="SecureString" /> as the last character of the current <see cref="SecureString" />.
    /// </summary>
    /// <param name="otherSecureString">The <paramref name="otherSecureString" /> to copy.</param>
    /// <returns>The <paramref name="secureString" /> the extension method was call on.</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="otherSecureString" /> is <see langword="null" />.</exception>
    /// <exception cref="ObjectDisposedException">If this <see cref="SecureString" /> instance is closed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">If the length of <paramref name="otherSecureString" /> plus the current length of this <see cref="SecureString" /> instance exceeds 65,536.</exception>
    /// <exception cref="InvalidOperationException">If the current <see cref="SecureString" /> is read-only.</exception>
    /// <exception cref="CryptographicException">If encryption fails.</exception>
    public static SecureString Copy(this SecureString secureString, SecureString otherSecureString)
    {
        if (otherSecureString is null)
        {
            throw new ArgumentNullException(nameof(otherSecureString));
        }

        // Clearing first makes the result an exact copy rather than a concatenation; Clear throws
        // if this SecureString is read-only or disposed.
        secureString.Clear();
        Append(secureString, otherSecureString);

        return secureString;
    }

    #endregion
}
