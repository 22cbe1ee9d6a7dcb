/*
 * Checks the core rules without disk or registry: registry value encode and decode round trips and
 * rejections, hex display of malformed data, whole-segment path prefix matching, and parsing of
 * full hive names.
 */
using InstallGuardian.Core;
using Microsoft.Win32;

namespace InstallGuardian.Tests;

public sealed class CoreRuleTests
{
    [Fact]
    public void RegistryValueCodecRoundTripsEveryKind()
    {
        Assert.Equal("C:\\x", RegistryValueCodec.Decode(RegistryValueCodec.Encode("C:\\x", RegistryValueKind.ExpandString), RegistryValueKind.ExpandString));
        Assert.Equal(new[] { "a", "", "ç" }, RegistryValueCodec.Decode(RegistryValueCodec.Encode(new[] { "a", "", "ç" }, RegistryValueKind.MultiString), RegistryValueKind.MultiString));
        // A DWORD given as uint comes back signed.
        Assert.Equal(-1, RegistryValueCodec.Decode(RegistryValueCodec.Encode(uint.MaxValue, RegistryValueKind.DWord), RegistryValueKind.DWord));
        Assert.Equal(long.MinValue, RegistryValueCodec.Decode(RegistryValueCodec.Encode(long.MinValue, RegistryValueKind.QWord), RegistryValueKind.QWord));
        Assert.Equal(new byte[] { 1, 2 }, RegistryValueCodec.Decode(RegistryValueCodec.Encode(new byte[] { 1, 2 }, RegistryValueKind.Binary), RegistryValueKind.Binary));
        // A DWORD shows as decimal and eight-digit hex; an entry with no value name and no data
        // shows as the key label.
        Assert.Equal("16 (0x00000010)", RegistryValueCodec.Format(new RegistryEntry("K", "v", (int)RegistryValueKind.DWord, [16, 0, 0, 0])));
        Assert.Equal("(chave)", RegistryValueCodec.Format(new RegistryEntry("K", null, 0, null)));
    }

    [Fact]
    public void RegistryValueCodecRejectsMalformedData()
    {
        // Encode rejects a value whose type does not fit the kind, even int for String or long for
        // DWord.
        Assert.Throws<ArgumentException>(() => RegistryValueCodec.Encode(1, RegistryValueKind.String));
        Assert.Throws<ArgumentException>(() => RegistryValueCodec.Encode(1L, RegistryValueKind.DWord));
        // Stored bytes that do not fit the kind, such as a three-byte DWORD, throw
        // InvalidDataException rather than ArgumentException.
        Assert.Throws<InvalidDataException>(() => RegistryValueCodec.Decode([1, 2, 3], RegistryValueKind.DWord));
        Assert.Throws<InvalidDataException>(() => RegistryValueCodec.Decode([9, 0, 0, 0, 1], RegistryValueKind.MultiString));
        // The screen shows malformed data as hex instead of failing.
        Assert.Equal("01 02 03", RegistryValueCodec.Format(new RegistryEntry("K", "v", (int)RegistryValueKind.QWord, [1, 2, 3])));
        // A string length prefix that runs past five bytes.
        Assert.Equal("01 00 00 00 FF FF FF FF FF", RegistryValueCodec.Format(new RegistryEntry("K", "v", (int)RegistryValueKind.MultiString, [1, 0, 0, 0, 255, 255, 255, 255, 255])));
    }

    [Fact]
    public void PathPrefixMatcherMatchesWholeSegmentsOnly()
    {
        // The second prefix ends in a separator, so it matches only paths below it, not D:\Cache
        // itself.
        var files = new PathPrefixMatcher([@"C:\Temp", @"D:\Cache\"], ignoreCase: true);
        Assert.True(files.IsMatch(@"C:\Temp"));
        Assert.True(files.IsMatch(@"c:\temp\a.txt"));
        // Temporary fails because the character after the prefix is o, not a separator.
        Assert.False(files.IsMatch(@"C:\Temporary"));
        Assert.False(files.IsMatch(@"C:\"));
        Assert.True(files.IsMatch(@"D:\Cache\x"));
        Assert.False(files.IsMatch(@"D:\Cache"));

        // Registry prefixes compare ordinally, so bags does not match Bags.
        var registry = new PathPrefixMatcher([@"HKEY_CURRENT_USER\Software\Bags"], ignoreCase: false);
        Assert.True(registry.IsMatch(@"HKEY_CURRENT_USER\Software\Bags\1"));
        Assert.False(registry.IsMatch(@"HKEY_CURRENT_USER\Software\bags\1"));

        var sep = Path.DirectorySeparatorChar;
        // A prefix using the platform separator matches on non-Windows systems too.
        Assert.True(new PathPrefixMatcher([$"{sep}data"], true).IsMatch($"{sep}data{sep}db"));
    }

    [Fact]
    public void RegistryPathParsesFullHiveNames()
    {
        Assert.True(RegistryPath.TryParse(@"HKEY_LOCAL_MACHINE\SOFTWARE\X", out var hive, out var subKey, out var path));
        Assert.Equal((RegistryHive.LocalMachine, @"SOFTWARE\X", @"HKEY_LOCAL_MACHINE\SOFTWARE\X"), (hive, subKey, path));

        // A lower-case hive name alone gives the upper-case path and an empty subkey.
        Assert.True(RegistryPath.TryParse("hkey_users", out hive, out subKey, out path));
        Assert.Equal((RegistryHive.Users, "", "HKEY_USERS"), (hive, subKey, path));

        // Abbreviations such as HKLM are not hive names here.
        Assert.False(RegistryPath.TryParse(@"HKLM\SOFTWARE", out _, out _, out _));
    }
}
