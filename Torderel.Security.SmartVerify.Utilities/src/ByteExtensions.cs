/*
 * Maps each 4-bit half of a byte to its uppercase hexadecimal digit by indexing a fixed 16-entry
 * table.
 */
namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="byte" />.
/// </summary>
public static class ByteExtensions
{
    #region Fields

    /// <summary>
    /// Index n holds the digit for value n. The high nibble is masked with 0xF0 and shifted right
    /// by 4, so 0xA7 gives index 10, 'A', and the low mask 0x0F gives index 7, '7'. Both indices
    /// always fall in 0 to 15.
    /// </summary>
    private static readonly char[] HexabetUpperCase =
    {
        '0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
        'A', 'B', 'C', 'D', 'E', 'F'
    };

    #endregion

    #region Public methods

    /// <summary>
    /// Gets the hexadecimal character of this <see cref="byte" />s high nibble in uppercase.
    /// </summary>
    /// <param name="b">The <see cref="byte" />.</param>
    /// <returns>A <see cref="char" /> that represents this <see cref="byte" />s high nibble in hexadecimal form.</returns>
    public static char GetHexCharacterHigh(this byte b) => HexabetUpperCase[(b & 0xF0) >> 4];

    /// <summary>
    /// Gets the hexadecimal character of this <see cref="byte" />s low nibble in uppercase.
    /// </summary>
    /// <param name="b">The <see cref="byte" />.</param>
    /// <returns>A <see cref="char" /> that represents this <see cref="byte" />s low nibble in hexadecimal form.</returns>
    public static char GetHexCharacterLow(this byte b) => HexabetUpperCase[b & 0x0F];

    #endregion
}
