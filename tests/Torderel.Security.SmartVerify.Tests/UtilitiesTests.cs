/*
 * Exercises the SmartVerify utility extensions with xUnit: hex and SHA-512 on byte arrays,
 * conversions between strings, char arrays, UTF-8 bytes and SecureString, blank checks, copying
 * and appending SecureStrings, and the pinned TracelessArray buffer. Most SecureString assertions
 * read content back through the Read helper, so they also depend on ToUnprotectedCharacters.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Torderel.Security.SmartVerify.Utilities;
using Xunit;

namespace Torderel.Security.SmartVerify.Tests;

public class UtilitiesTests
{
    private static string Read(SecureString secureString)
    {
        // The new string copies the characters before the using scope ends, so disposing the
        // buffer wipes only the buffer and not the returned text.
        using var chars = secureString.ToUnprotectedCharacters();
        return new string(chars.Values);
    }

    [Fact]
    public void ToHexString_GivesTwoUppercaseDigitsPerByte()
    {
        // 0x0A becomes "0A", showing each byte keeps its leading zero and letters are uppercase.
        Assert.Equal("000AFF7F", new byte[] { 0x00, 0x0A, 0xFF, 0x7F }.ToHexString());
        Assert.Equal(string.Empty, Array.Empty<byte>().ToHexString());
        Assert.Throws<ArgumentNullException>(() => ((byte[])null).ToHexString());
    }

    [Fact]
    public void ComputeSha512Hash_MatchesTheKnownDigest()
    {
        var data = "abc".ToBytesUtf8Decoded();
        // The platform SHA512 serves as the reference, so the extension must give the identical
        // 64-byte digest.
        Assert.Equal(SHA512.HashData(data), data.ComputeSha512Hash());
        Assert.StartsWith("DDAF35A193617ABA", data.ComputeSha512Hash().ToHexString());
    }

    [Fact]
    public void SecureString_RoundTripsThroughStringCharsAndUtf8()
    {
        // The non-ASCII characters make the UTF-8 paths handle multi-byte sequences rather than
        // one byte per character.
        const string text = "Pässwörd €1";

        using var fromString = text.ToSecureString();
        using var fromChars = text.ToCharArray().ToSecureString();
        using var fromBytes = text.ToBytesUtf8Decoded().ToSecureStringUtf8Encoded();
        using var utf8 = fromString.ToUnprotectedBytesUtf8Decoded();

        Assert.Equal(text, Read(fromString));
        Assert.Equal(text, Read(fromChars));
        Assert.Equal(text, Read(fromBytes));
        Assert.Equal(text.ToBytesUtf8Decoded(), utf8.Values);
        Assert.Equal(text, utf8.Values.ToStringUtf8Encoded());
        Assert.Empty(new SecureString().ToUnprotectedBytesUtf8Decoded());
    }

    [Fact]
    public void IsNullOrEmptyAndIsNullOrWhiteSpace_TellBlankFromContent()
    {
        Assert.True(((SecureString)null).IsNullOrEmpty());
        Assert.True(new SecureString().IsNullOrEmpty());
        // A single space counts as content here, in contrast to the whitespace check below.
        Assert.False(" ".ToSecureString().IsNullOrEmpty());

        Assert.True(((SecureString)null).IsNullOrWhiteSpace());
        Assert.True(" \t\r\n".ToSecureString().IsNullOrWhiteSpace());
        Assert.False("  a ".ToSecureString().IsNullOrWhiteSpace());
    }

    [Fact]
    public void Copy_ReplacesTheContent()
    {
        using var target = "old content".ToSecureString();
        using var source = "new".ToSecureString();

        // Copy returns the same target instance, so it can be chained.
        Assert.Same(target, target.Copy(source));
        Assert.Equal("new", Read(target));
        Assert.Equal("new", Read(source));
        Assert.Throws<ArgumentNullException>(() => target.Copy(null));
    }

    [Fact]
    public void Append_AddsTheCharactersAndLeavesTheAppendedStringAsItWas()
    {
        using var target = "ab".ToSecureString();
        using var appended = "cé".ToSecureString();

        Assert.Same(target, target.Append(appended));
        Assert.Equal("abcé", Read(target));
        Assert.Equal("cé", Read(appended));
    }

    [Fact]
    public void TracelessArray_ClampsCopiesAndWipesOnDispose()
    {
        var source = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        var target = new TracelessArray<byte>(4);

        // Only as many elements as fit are copied: 4 of the 10.
        target.CopyFrom(source);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, target.Values);

        var longer = new TracelessArray<byte>(12);
        // An explicit count of 12 exceeds the 10-element source.
        Assert.Throws<ArgumentException>(() => longer.CopyFrom(source, 12));

        var adopted = new byte[] { 9, 9 };
        var wrapper = new TracelessArray<byte>(adopted);
        foreach (var array in new[] { target, wrapper })
        {
            // Reads the private handle by reflection to show both constructors pin the very array
            // exposed as Values.
            var handle = (GCHandle)typeof(TracelessArray<byte>).GetField("pinnedHandle", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(array)!;
            Assert.Equal(Marshal.UnsafeAddrOfPinnedArrayElement(array.Values, 0), handle.AddrOfPinnedObject());
        }
        wrapper.Dispose();
        // A second Dispose must not throw.
        wrapper.Dispose();
        target.Dispose();
        // The adopted caller array itself is zeroed, so the wrapper does not work on a copy.
        Assert.Equal(new byte[2], adopted);
        Assert.Equal(new byte[4], target.Values);
    }
}
