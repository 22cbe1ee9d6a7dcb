namespace InstallGuardian.Core.Ntfs
{
    // The fields of the NTFS boot sector that locate the MFT.
    internal sealed record NtfsBootSector(int ClusterSize, int RecordSize, long MftCluster)
    {
        // A multiple of every sector size in use, so the read stays sector-aligned on a raw volume.
        public const int ReadSize = 4096;

        public static NtfsBootSector Read(Stream volume)
        {
            var sector = new byte[ReadSize];
            volume.Position = 0;
            NtfsIo.ReadExactly(volume, sector);
            return Parse(sector);
        }

        public static NtfsBootSector Parse(ReadOnlySpan<byte> sector)
        {
            if (!sector.Slice(3, 8).SequenceEqual("NTFS    "u8))
            {
                throw new NtfsScanException("O volume não é NTFS: assinatura do setor de boot ausente.");
            }

            int sectorSize = NtfsFormat.U16(sector, 11);
            // Above 0x80 the count is stored as a negative power of two (for clusters of 64 KiB and
            // more).
            var perCluster = sector[13];
            long clusterSize = perCluster <= 0x80 ? (long)perCluster * sectorSize : (long)sectorSize << (256 - perCluster);
            // A positive value counts clusters per record, a negative one is a power of two in bytes.
            var perRecord = (sbyte)sector[64];
            long recordSize = perRecord > 0 ? perRecord * clusterSize : 1L << Math.Min(-perRecord, 31);
            var mftCluster = NtfsFormat.I64(sector, 48);

            if (sectorSize < 256 || sectorSize > ReadSize || !IsPowerOfTwo(sectorSize)
                || clusterSize < sectorSize || clusterSize > 2 * 1024 * 1024 || !IsPowerOfTwo(clusterSize)
                || recordSize < 256 || recordSize > 64 * 1024 || !IsPowerOfTwo(recordSize) || mftCluster <= 0)
            {
                throw new NtfsScanException("Setor de boot NTFS inválido.");
            }

            return new NtfsBootSector((int)clusterSize, (int)recordSize, mftCluster);
        }

        private static bool IsPowerOfTwo(long value) => (value & (value - 1)) == 0;
    }
}
