/*
 * Copies a char array, one element at a time, into a new SecureString and disposes that
 * SecureString if any append fails.
 */
using System;
using System.Security;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="char" />[].
/// </summary>
public static class CharArrayExtensions
{

    #region Public methods

    /// <summary>
    /// Creates a <see cref="SecureString" />, interpreting the chars in <paramref name="chars" />.
    /// </summary>
    /// <param name="chars">The chars to be a <see cref="SecureString" />.</param>
    /// <returns>A new <see cref="SecureString" />.</returns>
    public static SecureString ToSecureString(this char[] chars)
    {
        var secureString = new SecureString();
        try
        {
            // A null array throws here inside the try. Each UTF-16 unit is appended as is, so a
            // surrogate pair adds two characters.
            foreach (var c in chars)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }
        catch (Exception)
        {
            secureString.Dispose();
            throw;
        }
    }

    #endregion
}
