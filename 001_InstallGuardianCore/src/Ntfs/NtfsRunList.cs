namespace InstallGuardian.Core.Ntfs
{
    // Clusters Vcn to Vcn + ClusterCount - 1 of a stream lie at Lcn on the volume; Lcn is -1 for a
    // sparse run, which reads as zeros.
    internal readonly record struct NtfsRun(long Vcn, long Lcn, long ClusterCount);

    internal static class NtfsRunList
    {
        // Each run is a header byte (low nibble: size of the length, high nibble: size of the offset),
        // the cluster count, then the start as a signed offset from the previous run's start.
        public static void Decode(ReadOnlySpan<byte> data, long startVcn, List<NtfsRun> runs)
        {
            ArgumentNullException.ThrowIfNull(runs);
            var vcn = startVcn;
            var lcn = 0L;
            var pos = 0;
            while (pos < data.Length && data[pos] != 0)
            {
                var lengthSize = data[pos] & 0x0F;
                var offsetSize = data[pos] >> 4;
                if (lengthSize is 0 or > 8 || offsetSize > 8 || pos + 1 + lengthSize + offsetSize > data.Length)
                {
                    throw new NtfsScanException("MFT corrompida: lista de execuções inválida.");
                }

                var count = ReadSigned(data.Slice(pos + 1, lengthSize));
                if (count <= 0)
                {
                    throw new NtfsScanException("MFT corrompida: execução com tamanho inválido.");
                }

                var start = -1L;
                if (offsetSize > 0)
                {
                    lcn += ReadSigned(data.Slice(pos + 1 + lengthSize, offsetSize));
                    if (lcn < 0)
                    {
                        throw new NtfsScanException("MFT corrompida: execução fora do volume.");
                    }

                    start = lcn;
                }

                runs.Add(new NtfsRun(vcn, start, count));
                vcn += count;
                pos += 1 + lengthSize + offsetSize;
            }
        }

        private static long ReadSigned(ReadOnlySpan<byte> bytes)
        {
            // Sign-extended from the top byte.
            var value = (sbyte)bytes[^1] < 0 ? -1L : 0L;
            for (var i = bytes.Length - 1; i >= 0; i--)
            {
                value = (value << 8) | bytes[i];
            }

            return value;
        }
    }
}
