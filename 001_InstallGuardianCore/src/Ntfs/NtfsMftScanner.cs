using System.Threading;

namespace InstallGuardian.Core.Ntfs
{
    // Lists a whole NTFS volume from its MFT, without opening a single file.
    public sealed class NtfsMftScanner
    {
        public static bool IsVolumeRoot(string root) =>
            root is { Length: 3 } && char.IsAsciiLetter(root[0]) && root[1] == ':' && root[2] == '\\';

        public IEnumerable<FileEntry> ScanVolume(string root, ScanOptions options, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(root);
            ArgumentNullException.ThrowIfNull(options);
            if (!IsVolumeRoot(root))
            {
                throw new ArgumentException("A volume root such as C:\\ is required.", nameof(root));
            }

            return Enumerate(root, options, cancellationToken);
        }

        // An iterator, so the volume stays open for as long as the entries are being enumerated.
        private static IEnumerable<FileEntry> Enumerate(string root, ScanOptions options, CancellationToken cancellationToken)
        {
            using var volume = NtfsVolume.Open(root);
            foreach (var entry in ScanVolume(volume, root, options, cancellationToken))
            {
                yield return entry;
            }
        }

        internal static IEnumerable<FileEntry> ScanVolume(Stream volume, string rootPrefix, ScanOptions options, CancellationToken cancellationToken)
        {
            var boot = NtfsBootSector.Read(volume);
            var index = NtfsMftIndex.Build(volume, boot, ReadLayout(volume, boot), rootPrefix, cancellationToken);
            return index.Enumerate(options, cancellationToken);
        }

        /// <summary>
        /// Record 0 is the MFT's own record; its unnamed $DATA attributes give the runs of the whole
        /// MFT. Its first clusters are read through a stream too, to keep the reads cluster-aligned.
        /// </summary>
        private static NtfsMftLayout ReadLayout(Stream volume, NtfsBootSector boot)
        {
            var clusters = (boot.RecordSize + boot.ClusterSize - 1) / boot.ClusterSize;
            var record = new byte[boot.RecordSize];
            NtfsIo.ReadExactly(
                new NtfsDataStream(volume, [new NtfsRun(0, boot.MftCluster, clusters)], boot.ClusterSize, boot.RecordSize), record);
            if (!NtfsRecord.HasFileSignature(record))
            {
                throw new NtfsScanException("MFT corrompida: registro 0 sem assinatura FILE.");
            }

            NtfsRecord.ApplyFixups(record);
            var header = NtfsRecordHeader.Parse(record);
            var runs = new List<NtfsRun>();
            var length = -1L;
            var offset = header.FirstAttributeOffset;
            while (NtfsAttributes.TryReadNext(record, header.BytesInUse, ref offset, out var attribute))
            {
                if (attribute.Type == NtfsFormat.AttributeData && attribute.IsUnnamed && attribute.IsNonResident)
                {
                    NtfsRunList.Decode(
                        record.AsSpan(attribute.RunListOffset, attribute.RunListEnd - attribute.RunListOffset), attribute.StartVcn, runs);
                    if (attribute.StartVcn == 0)
                    {
                        length = attribute.DataSize;
                    }
                }
            }

            // A very fragmented MFT keeps some of its runs in extension records, which this reader
            // does not follow.
            if (length < 0 || runs.Sum(r => r.ClusterCount) * boot.ClusterSize < length)
            {
                throw new NtfsScanException("MFT fragmentada demais: parte das execuções está fora do registro 0.");
            }

            return new NtfsMftLayout(runs, length);
        }
    }
}
