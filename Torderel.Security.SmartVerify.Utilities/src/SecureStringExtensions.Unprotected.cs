/*
 * The character export and the append that the other part of SecureStringExtensions builds on.
 * ToUnprotectedCharacters copies the characters out of a BSTR into a TracelessArray that the
 * caller disposes, and zero-frees the BSTR on every exit path.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Torderel.Security.SmartVerify.Utilities;

public static partial class SecureStringExtensions
{
    #region Public methods

    /// <summary>
    /// Copies the characters of this <see cref="SecureString" /> into a new <see cref="TracelessArray{T}" />.
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString" /> that should be read.</param>
    /// <returns>A new <see cref="TracelessArray{T}" /> of the characters, which the caller disposes.</returns>
    public static TracelessArray<char> ToUnprotectedCharacters(this SecureString secureString)
    {
        var bstr = IntPtr.Zero;
        try
        {
            bstr = Marshal.SecureStringToBSTR(secureString);
            var chars = new TracelessArray<char>(secureString.Length);
            chars.CopyCharactersFrom(bstr, chars.Length);

            return chars;
        }
        finally
        {
            if (bstr != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }

    /// <summary>
    /// Appends a copy of all of the chars in <paramref name="otherSecureString" /> to the end of this <see cref="SecureString" />.
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString" /> to append to.</param>
    /// <param name="otherSecureString">The <see cref="SecureString" /> to copy.</param>
    /// <returns>The <paramref name="secureString" /> the extension method was call on.</returns>
    public static SecureString Append(this SecureString secureString, SecureString otherSecureString)
    {
        using var chars = ToUnprotectedCharacters(otherSecureString);
        foreach (var c in chars)
        {
            secureString.AppendChar(c);
        }

        return secureString;
    }

    #endregion
}
