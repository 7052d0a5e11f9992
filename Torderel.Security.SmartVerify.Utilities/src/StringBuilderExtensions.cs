using System.Text;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Provides a set of <see langword="static" /> extension methods for <see cref="StringBuilder" />.
/// </summary>
public static class StringBuilderExtensions
{
    #region Public methods

    /// <summary>
    /// Appends the hexadecimal string of <paramref name="b" /> to this <see cref="StringBuilder" />.
    /// </summary>
    /// <param name="sb">The <see cref="StringBuilder" /> to be extended.</param>
    /// <param name="b">The <see cref="byte" /> to be appended in hexadecimal form.</param>
    /// <returns>A new <see langword="string" /> that represents <paramref name="b" /> in hexadecimal form appended to this <see cref="StringBuilder" />.</returns>
    public static StringBuilder AppendHex(this StringBuilder sb, byte b) => sb.Append(b.GetHexCharacterHigh()).Append(b.GetHexCharacterLow());

    #endregion
}
