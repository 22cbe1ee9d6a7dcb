namespace InstallGuardian.Core.Ntfs
{
    internal static class NtfsRecord
    {
        // NTFS protects records in strides of 512 bytes, whatever the disk's sector size.
        private const int FixupStride = 512;

        public static bool HasFileSignature(ReadOnlySpan<byte> record) =>
            record.Length >= 4 && record[..4].SequenceEqual("FILE"u8);

        /// <summary>
        /// The last two bytes of every 512-byte stride hold the update sequence number on disk; the
        /// real bytes are kept in the update sequence array and are put back here.
        /// </summary>
        public static void ApplyFixups(Span<byte> record)
        {
            int offset = NtfsFormat.U16(record, 4);
            int count = NtfsFormat.U16(record, 6);
            if (count < 2 || (count - 1) * FixupStride != record.Length || offset + 2 * count > record.Length)
            {
                throw new NtfsScanException("MFT corrompida: matriz de atualização inválida.");
            }

            var sequence = NtfsFormat.U16(record, offset);
            for (var i = 1; i < count; i++)
            {
                var end = i * FixupStride - 2;
                if (NtfsFormat.U16(record, end) != sequence)
                {
                    throw new NtfsScanException("MFT corrompida: número de sequência de atualização não confere.");
                }

                record[end] = record[offset + 2 * i];
                record[end + 1] = record[offset + 2 * i + 1];
            }
        }
    }

    // The fixed header of a FILE record.
    internal readonly record struct NtfsRecordHeader(
        ushort SequenceNumber, int FirstAttributeOffset, ushort Flags, int BytesInUse, ulong BaseRecordReference)
    {
        private const ushort FlagInUse = 0x0001;
        private const ushort FlagDirectory = 0x0002;

        public bool InUse => (Flags & FlagInUse) != 0;
        public bool IsDirectory => (Flags & FlagDirectory) != 0;
        // Only extension records point to a base record.
        public bool IsExtension => (BaseRecordReference & 0x0000FFFFFFFFFFFF) != 0;

        public static NtfsRecordHeader Parse(ReadOnlySpan<byte> record)
        {
            if (record.Length < 48)
            {
                throw new NtfsScanException("MFT corrompida: registro curto demais.");
            }

            int firstAttribute = NtfsFormat.U16(record, 20);
            var bytesInUse = NtfsFormat.U32(record, 24);
            if (bytesInUse > record.Length || firstAttribute < 42 || firstAttribute >= bytesInUse)
            {
                throw new NtfsScanException("MFT corrompida: cabeçalho de registro inválido.");
            }

            return new NtfsRecordHeader(
                NtfsFormat.U16(record, 16), firstAttribute, NtfsFormat.U16(record, 22), (int)bytesInUse, NtfsFormat.U64(record, 32));
        }
    }
}
