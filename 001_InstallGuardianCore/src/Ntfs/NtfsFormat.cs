using System.Buffers.Binary;

namespace InstallGuardian.Core.Ntfs
{
    // Constants of the on-disk NTFS format and little-endian field readers.
    internal static class NtfsFormat
    {
        public const int RootDirectoryRecord = 5;
        // Records 0 to 15 hold the metafiles ($MFT, $LogFile, ..., $Extend) and are never listed.
        public const int FirstUserRecord = 16;

        public const uint AttributeStandardInformation = 0x10;
        public const uint AttributeAttributeList = 0x20;
        public const uint AttributeFileName = 0x30;
        public const uint AttributeData = 0x80;
        public const uint AttributeEnd = 0xFFFFFFFF;

        public const uint FileAttributeDirectory = 0x10;
        public const uint FileAttributeNormal = 0x80;
        public const uint ReparsePointAttribute = 0x400;

        // NTFS times count 100 ns from 1601-01-01, .NET ticks from 0001-01-01.
        public const long WindowsToUtcTicks = 504_911_232_000_000_000;

        public static ushort U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);

        public static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

        public static ulong U64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);

        public static long I64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt64LittleEndian(data[offset..]);
    }
}
