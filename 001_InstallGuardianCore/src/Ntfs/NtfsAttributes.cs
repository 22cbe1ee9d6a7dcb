namespace InstallGuardian.Core.Ntfs
{
    // One attribute of a FILE record; every offset is from the start of the record.
    internal readonly record struct NtfsAttribute(
        uint Type,
        bool IsNonResident,
        bool IsUnnamed,
        int ValueOffset,
        int ValueLength,
        long StartVcn,
        long DataSize,
        int RunListOffset,
        int RunListEnd);

    internal static class NtfsAttributes
    {
        /// <summary>
        /// Reads the attribute at offset and moves offset past it; false at the end marker. An
        /// attribute that does not fit inside the record's used bytes is corrupt.
        /// </summary>
        public static bool TryReadNext(ReadOnlySpan<byte> record, int bytesInUse, ref int offset, out NtfsAttribute attribute)
        {
            attribute = default;
            if (offset + 4 <= bytesInUse && NtfsFormat.U32(record, offset) == NtfsFormat.AttributeEnd)
            {
                return false;
            }

            if (offset + 24 > bytesInUse)
            {
                throw new NtfsScanException("MFT corrompida: lista de atributos sem marcador de fim.");
            }

            var type = NtfsFormat.U32(record, offset);
            var length = NtfsFormat.U32(record, offset + 4);
            var nonResident = record[offset + 8] != 0;
            if (length < (nonResident ? 64u : 24u) || length % 8 != 0 || length > bytesInUse - offset)
            {
                throw new NtfsScanException("MFT corrompida: atributo com tamanho inválido.");
            }

            var end = offset + (int)length;
            var unnamed = record[offset + 9] == 0;
            if (nonResident)
            {
                var runList = offset + NtfsFormat.U16(record, offset + 32);
                var startVcn = NtfsFormat.I64(record, offset + 16);
                var dataSize = NtfsFormat.I64(record, offset + 48);
                if (runList > end || startVcn < 0 || dataSize < 0)
                {
                    throw new NtfsScanException("MFT corrompida: atributo não residente inválido.");
                }

                attribute = new NtfsAttribute(type, true, unnamed, 0, 0, startVcn, dataSize, runList, end);
            }
            else
            {
                var valueLength = NtfsFormat.U32(record, offset + 16);
                var valueOffset = offset + NtfsFormat.U16(record, offset + 20);
                if (valueOffset + valueLength > end)
                {
                    throw new NtfsScanException("MFT corrompida: valor de atributo fora do atributo.");
                }

                attribute = new NtfsAttribute(type, false, unnamed, valueOffset, (int)valueLength, 0, valueLength, 0, 0);
            }

            offset = end;
            return true;
        }

        public static ReadOnlySpan<byte> Value(ReadOnlySpan<byte> record, NtfsAttribute attribute) =>
            record.Slice(attribute.ValueOffset, attribute.ValueLength);
    }
}
