using System;
using System.Runtime.InteropServices;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="TracelessArray{T}" />.
/// </summary>
public static class TracelessArrayExtensions
{
    #region Public methods

    /// <summary>
    /// Copies the given number of bytes from the specified pointer to this <see cref="TracelessArray{T}" />.
    /// </summary>
    /// <param name="tracelessArray">The <see cref="TracelessArray{T}" /> that should be copied to.</param>
    /// <param name="bytes">The pointer pointing to the first entry.</param>
    /// <param name="length">The number of entries to be copied.</param>
    public static void CopyBytesFrom(this TracelessArray<byte> tracelessArray, IntPtr bytes, int length)
        => Marshal.Copy(bytes, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);

    /// <summary>
    /// Copies the given number of characters from the specified pointer to this <see cref="TracelessArray{T}" />.
    /// </summary>
    /// <param name="tracelessArray">The <see cref="TracelessArray{T}" /> that should be copied to.</param>
    /// <param name="characters">The pointer pointing to the first entry.</param>
    /// <param name="length">The number of entries to be copied.</param>
    public static void CopyCharactersFrom(this TracelessArray<char> tracelessArray, IntPtr characters, int length)
        => Marshal.Copy(characters, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);

    /// <summary>
    /// Copies the given number of doubles from the specified pointer to this <see cref="TracelessArray{T}" />.
    /// </summary>
    /// <param name="tracelessArray">The <see cref="TracelessArray{T}" /> that should be copied to.</param>
    /// <param name="doubles">The pointer pointing to the first entry.</param>
    /// <param name="length">The number of entries to be copied.</param>
    public static void CopyDoublesFrom(this TracelessArray<double> tracelessArray, IntPtr doubles, int length)
        => Marshal.Copy(doubles, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);

    /// <summary>
    /// Copies the given number of floats from the specified pointer to this <see cref="TracelessArray{T}" />.
    /// </summary>
    /// <param name="tracelessArray">The <see cref="TracelessArray{T}" /> that should be copied to.</param>
    /// <param name="floats">The pointer pointing to the first entry.</param>
    /// <param name="length">The number of entries to be copied.</param>
    public static void CopyFloatsFrom(this TracelessArray<float> tracelessArray, IntPtr floats, int length)
        => Marshal.Copy(floats, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);

    #endregion
}
