/*
 * Builds an in-memory index of the in-use base MFT records of an NTFS volume, from FirstUserRecord
 * onward, and turns it into file and directory entries with full paths. Build reads the MFT
 * sequentially in chunks through NtfsDataStream. ProcessRecord fills parallel per-record arrays
 * and a shared pool of file-name entries, pulling extra names and sizes from extension records
 * listed in $ATTRIBUTE_LIST. Enumerate then walks those arrays and resolves each name's parent
 * chain through DirectoryPath. DirectoryPath caches directory paths per enumeration and drops
 * cycles, excluded prefixes and anything beneath a reparse point. Structural errors raise
 * NtfsScanException tagged with the record number, and records without a signature or with failing
 * fixups are re-read a few times first.
 */
using System.Threading;

namespace InstallGuardian.Core.Ntfs
{
    // Directory-level metadata of an NTFS volume, read by parsing the MFT
    // directly. It never opens files, so object-id exceptions cannot occur
    // and reparse-point targets are never followed.
    internal sealed class NtfsMftIndex
    {
        /// <summary>
        /// Bit flags combined in _kind per record; a record with no bits set was never stored as an
        /// in-use base record (a zero slot, a free record, an extension, or below FirstUserRecord).
        /// </summary>
        private const byte KindInUse = 1;
        private const byte KindDirectory = 2;
        private const byte KindReparse = 4;

        /// <summary>
        /// Per-directory resolution state kept in _dirState; Visiting marks directories on the
        /// current upward walk, so reaching one again reveals a cycle.
        /// </summary>
        private const byte StateUnknown = 0;
        private const byte StateValid = 1;
        private const byte StateInvalid = 2;
        private const byte StateVisiting = 3;

        /// <summary>
        /// $FILE_NAME namespace value treated as the DOS name; every other namespace counts as a
        /// Win32/POSIX name in this class.
        /// </summary>
        private const byte NamespaceDos = 2;

        /// <summary>
        /// Bytes read per Build iteration and also the largest non-resident $ATTRIBUTE_LIST
        /// accepted; with 1024-byte records this is 4096 records per read.
        /// </summary>
        private const int ChunkBytes = 4 * 1024 * 1024;
        private const int MaxFileNameChars = 255;
        /// <summary>
        /// Total reads of a record, including the first, so a bad record is re-read at most twice
        /// with 100 ms pauses.
        /// </summary>
        private const int RetryAttempts = 3;
        private const int RetryDelayMilliseconds = 100;

        private readonly Stream _volume;
        private readonly int _clusterSize;
        private readonly int _recordSize;
        private readonly int _count;
        private readonly string _rootPrefix;
        private readonly NtfsDataStream _mft;
        /// <summary>
        /// One record long and reused for every extension record; extensions are loaded one at a
        /// time, so each load overwrites the previous contents.
        /// </summary>
        private readonly byte[] _extensionBuffer;

        /// <summary>
        /// Parallel arrays indexed by MFT record number, filled during Build and only read
        /// afterwards.
        /// </summary>
        private readonly byte[] _kind;
        private readonly ushort[] _sequence;
        /// <summary>
        /// Head index into _names of the record's name list, linked through NameEntry.Next, or -1
        /// when the record has no names.
        /// </summary>
        private readonly int[] _firstName;
        private readonly uint[] _attributes;
        private readonly long[] _creation;
        private readonly long[] _lastWrite;
        private readonly long[] _size;

        /// <summary>
        /// Per-enumeration cache of resolved directory paths; an entry is meaningful only where
        /// _dirState holds StateValid.
        /// </summary>
        private readonly string?[] _dirPath;
        private readonly byte[] _dirState;
        /// <summary>
        /// Scratch lists reused across calls: extension record numbers for one base record, and the
        /// directories on one upward walk.
        /// </summary>
        private readonly List<long> _extensionScratch = new();
        private readonly List<int> _walk = new();

        /// <summary>
        /// Pools shared by all records: _names holds every stored $FILE_NAME and _chars holds their
        /// UTF-16 text, both grown by doubling.
        /// </summary>
        private NameEntry[] _names = new NameEntry[4096];
        private char[] _chars = new char[32 * 1024];
        private int _nameCount;
        private int _charCount;
        /// <summary>
        /// Holds no prefixes until Enumerate installs the caller's excluded prefixes.
        /// </summary>
        private PathPrefixMatcher _excluded = new(Array.Empty<string>(), true);

        /// <summary>
        /// Private, so an index exists only after Build has parsed every record into these arrays.
        /// </summary>
        private NtfsMftIndex(Stream volume, NtfsBootSector boot, int count, string rootPrefix, NtfsDataStream mft)
        {
            _volume = volume;
            _clusterSize = boot.ClusterSize;
            _recordSize = boot.RecordSize;
            _count = count;
            _rootPrefix = rootPrefix;
            _mft = mft;
            _extensionBuffer = new byte[boot.RecordSize];

            _kind = new byte[count];
            _sequence = new ushort[count];
            _firstName = new int[count];
            // -1 marks an empty name list, because 0 is a valid index into _names.
            Array.Fill(_firstName, -1);
            _attributes = new uint[count];
            _creation = new long[count];
            _lastWrite = new long[count];
            _size = new long[count];
            _dirPath = new string?[count];
            _dirState = new byte[count];
        }

        // Parses the whole MFT once.
        public static NtfsMftIndex Build(Stream volume, NtfsBootSector boot, NtfsMftLayout layout, string rootPrefix, CancellationToken ct)
        {
            // Integer division drops a trailing partial record.
            var recordCount = layout.Length / boot.RecordSize;
            // Ensures that the int cast below is exact and that each per-record array can be
            // allocated with that length.
            if (recordCount > int.MaxValue / 2)
            {
                throw new NtfsScanException("A MFT tem registros demais para ser lida.");
            }

            var count = (int)recordCount;
            var mft = new NtfsDataStream(volume, layout.Runs, boot.ClusterSize, layout.Length);
            var index = new NtfsMftIndex(volume, boot, count, rootPrefix, mft);

            var recordBytes = boot.RecordSize;
            // Keeps at least one record per chunk, even if a record were larger than ChunkBytes.
            var recordsPerChunk = Math.Max(1, ChunkBytes / recordBytes);
            var chunk = new byte[recordsPerChunk * recordBytes];

            var first = 0;
            while (first < count)
            {
                ct.ThrowIfCancellationRequested();
                var records = Math.Min(recordsPerChunk, count - first);

                // Position is set again for every chunk because re-reads in ProcessRecord and
                // LoadExtension move the same stream elsewhere.
                mft.Position = (long)first * recordBytes;
                NtfsIo.ReadExactly(mft, chunk.AsSpan(0, records * recordBytes));

                for (var i = 0; i < records; i++)
                {
                    // Each record is a slice of the chunk, so a retry re-read writes straight back
                    // into this buffer.
                    index.ProcessRecord(first + i, chunk.AsSpan(i * recordBytes, recordBytes));
                }

                // On the last chunk this may pass count, which simply ends the loop.
                first += recordsPerChunk;
            }

            return index;
        }

        /// <summary>
        /// As an iterator, the null check, the matcher swap and the cache reset run at the first
        /// MoveNext, not at the call; entries come out in record-number order, one per kept name.
        /// </summary>
        public IEnumerable<FileEntry> Enumerate(ScanOptions options, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(options);
            _excluded = new PathPrefixMatcher(options.ExcludedPathPrefixes, true);
            // Cached directory paths depend on the excluded prefixes, so each call resolves them afresh.
            Array.Clear(_dirState);
            Array.Clear(_dirPath);

            for (var record = NtfsFormat.FirstUserRecord; record < _count; record++)
            {
                /// <summary>
                /// Checks cancellation once every 4096 records to keep the per-record cost low.
                /// </summary>
                if ((record & 0xFFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                var kind = _kind[record];
                if ((kind & KindInUse) == 0)
                {
                    continue;
                }

                var directory = (kind & KindDirectory) != 0;

                // Prefer the Win32/POSIX name; keep an alternate-namespace
                // name only when the file has no Win32 name at all.
                var hasWin32Name = false;
                /// <summary>
                /// The first pass only decides whether any non-DOS name exists, so that the second
                /// pass can drop the DOS names.
                /// </summary>
                for (var n = _firstName[record]; n >= 0; n = _names[n].Next)
                {
                    if (_names[n].Namespace != NamespaceDos)
                    {
                        hasWin32Name = true;
                    }
                }

                for (var n = _firstName[record]; n >= 0; n = _names[n].Next)
                {
                    var name = _names[n];
                    if (hasWin32Name && name.Namespace == NamespaceDos)
                    {
                        continue;
                    }

                    if (IsRepeatedName(record, n))
                    {
                        continue;
                    }

                    // The full name path is tested against the excluded prefixes here, in addition
                    // to the directory exclusion done inside DirectoryPath.
                    var path = ResolveNamePath(name);
                    if (path is null || _excluded.IsMatch(path))
                    {
                        continue;
                    }

                    // A reparse-point record is still reported under its own parent; only the
                    // names beneath it are omitted.
                    yield return CreateEntry(record, directory, path);
                }
            }
        }

        /// <summary>
        /// One stored $FILE_NAME: Next links to the record's next name (-1 ends the list), Parent
        /// and ParentSequence split the parent reference, and Start and Length locate the text in
        /// _chars.
        /// </summary>
        private struct NameEntry
        {
            public int Next;
            public int Parent;
            public ushort ParentSequence;
            public byte Namespace;
            public int Start;
            public int Length;
        }

        /// <summary>
        /// Skips system records and zero-filled slots, re-reads records that lack a signature,
        /// leaves extension records to their base record and passes base records to
        /// ProcessBaseRecord; errors get the record number appended.
        /// </summary>
        private void ProcessRecord(int recordNumber, Span<byte> record)
        {
            if (recordNumber < NtfsFormat.FirstUserRecord)
            {
                return;
            }

            try
            {
                if (!NtfsRecord.HasFileSignature(record))
                {
                    // Clean gaps are all zero; a torn read shows partial data.
                    if (record.IndexOfAnyExcept((byte)0) < 0)
                    {
                        return;
                    }

                    // The condition is rechecked on each pass, so the loop stops as soon as a
                    // re-read shows the signature.
                    for (var attempt = 1; attempt < RetryAttempts && !NtfsRecord.HasFileSignature(record); attempt++)
                    {
                        Thread.Sleep(RetryDelayMilliseconds);
                        _mft.Position = (long)recordNumber * _recordSize;
                        NtfsIo.ReadExactly(_mft, record);
                    }

                    // After the retries, a slot that now reads as all zero counts as a clean gap
                    // rather than as corruption.
                    if (!NtfsRecord.HasFileSignature(record))
                    {
                        if (record.IndexOfAnyExcept((byte)0) < 0)
                        {
                            return;
                        }

                        throw new NtfsScanException("MFT corrompida: registro sem assinatura FILE.");
                    }
                }

                // Bit 0 of the flags word at offset 22 is the in-use flag; free records are left
                // before fixups and parsing are applied to them.
                if ((NtfsFormat.U16(record, 22) & 0x0001) == 0)
                {
                    return;
                }

                ApplyFixupsWithRetry(recordNumber, record);
                var header = NtfsRecordHeader.Parse(record);

                // Extension records contribute only through their base record's $ATTRIBUTE_LIST;
                // handling them here as well would add their names twice.
                if (header.IsExtension)
                {
                    return;
                }

                ProcessBaseRecord(recordNumber, record, header);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Out-of-range offsets inside the record surface as this exception and are
                // reported as corruption of this record.
                throw new NtfsScanException($"MFT corrompida: registro {recordNumber} tem campos fora dos limites.", ex);
            }
            catch (NtfsScanException ex)
            {
                // Appends the record number to the inner message; errors from extension records
                // carry the base record number, since LoadExtension runs inside this call.
                throw new NtfsScanException($"{ex.Message} (registro {recordNumber} da MFT)", ex);
            }
        }

        /// <summary>
        /// Makes up to RetryAttempts tries; the exception filter lets the last failure propagate
        /// unchanged, and each retry re-reads the record into the same span before applying fixups
        /// again.
        /// </summary>
        private void ApplyFixupsWithRetry(int recordNumber, Span<byte> record)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    NtfsRecord.ApplyFixups(record);
                    return;
                }
                catch (NtfsScanException) when (attempt < RetryAttempts)
                {
                    Thread.Sleep(RetryDelayMilliseconds);
                    _mft.Position = (long)recordNumber * _recordSize;
                    NtfsIo.ReadExactly(_mft, record);
                }
            }
        }

        /// <summary>
        /// The kind is set before any attributes are read so that LoadExtension can test the
        /// directory bit; the values are stored before the attribute list is processed, so
        /// extension records can overwrite the size.
        /// </summary>
        private void ProcessBaseRecord(int recordNumber, Span<byte> record, NtfsRecordHeader header)
        {
            _sequence[recordNumber] = header.SequenceNumber;
            var directory = header.IsDirectory;
            _kind[recordNumber] = (byte)(KindInUse | (directory ? KindDirectory : 0));

            var attributes = 0u;
            var created = 0L;
            var modified = 0L;
            var size = 0L;
            NtfsAttribute? attributeList = null;

            // Visits the attributes in record order until TryReadNext finds no more within
            // BytesInUse.
            var offset = header.FirstAttributeOffset;
            while (NtfsAttributes.TryReadNext(record, header.BytesInUse, ref offset, out var attribute))
            {
                switch (attribute.Type)
                {
                    case NtfsFormat.AttributeStandardInformation:
                    {
                        // At least 36 bytes are needed to reach the dword at offset 32.
                        if (attribute.IsNonResident || attribute.ValueLength < 36)
                        {
                            throw new NtfsScanException("MFT corrompida: $STANDARD_INFORMATION inválido.");
                        }

                        var value = NtfsAttributes.Value(record, attribute);
                        created = NtfsFormat.I64(value, 0);
                        modified = NtfsFormat.I64(value, 8);
                        // NTFS stores the DOS attribute bits in the low dword.
                        attributes = NtfsFormat.U32(value, 32);
                        break;
                    }

                    case NtfsFormat.AttributeFileName:
                    {
                        if (attribute.IsNonResident)
                        {
                            throw new NtfsScanException("MFT corrompida: $FILE_NAME não residente.");
                        }

                        // Every name is added whatever its namespace; Enumerate does the
                        // filtering.
                        AddName(recordNumber, NtfsAttributes.Value(record, attribute));
                        break;
                    }

                    case NtfsFormat.AttributeData:
                    {
                        // Only the unnamed stream's first extent supplies the size; named streams
                        // and directories leave it at 0.
                        if (attribute.IsUnnamed
                            && attribute.StartVcn == 0
                            && !directory)
                        {
                            size = DataSizeOf(attribute);
                        }

                        break;
                    }

                    case NtfsFormat.AttributeAttributeList:
                        // Only the last $ATTRIBUTE_LIST seen is kept, and it is handled after the
                        // loop, once the base record's own names are added.
                        attributeList = attribute;
                        break;
                }
            }

            _creation[recordNumber] = created;
            _lastWrite[recordNumber] = modified;
            _attributes[recordNumber] = attributes;
            _size[recordNumber] = size;

            // The reparse flag makes DirectoryPath and ResolveNamePath drop everything beneath
            // this record.
            if ((attributes & NtfsFormat.ReparsePointAttribute) != 0)
            {
                _kind[recordNumber] |= KindReparse;
            }

            if (attributeList.HasValue)
            {
                ProcessAttributeList(recordNumber, record, attributeList.Value);
            }
        }

        /// <summary>
        /// Collects each distinct other record that holds a $STANDARD_INFORMATION, $FILE_NAME or
        /// $DATA piece, then loads those extensions in first-seen order.
        /// </summary>
        private void ProcessAttributeList(int recordNumber, ReadOnlySpan<byte> record, NtfsAttribute listAttribute)
        {
            var list = listAttribute.IsNonResident
                ? ReadNonResidentList(record, listAttribute)
                : NtfsAttributes.Value(record, listAttribute).ToArray();

            _extensionScratch.Clear();

            var pos = 0;
            while (pos < list.Length)
            {
                // 26 bytes is the smallest entry accepted, checked before the type and length
                // fields are read.
                if (pos + 26 > list.Length)
                {
                    throw new NtfsScanException("MFT corrompida: $ATTRIBUTE_LIST truncado.");
                }

                var type = NtfsFormat.U32(list, pos);
                // An all-ones type ends the list early.
                if (type == uint.MaxValue)
                {
                    break;
                }

                var entryLength = NtfsFormat.U16(list, pos + 4);
                // Rejects short or zero lengths, which would stall or misalign the walk, and
                // entries that run past the buffer.
                if (entryLength < 26 || pos + entryLength > list.Length)
                {
                    throw new NtfsScanException("MFT corrompida: entrada de $ATTRIBUTE_LIST inválida.");
                }

                if (type is NtfsFormat.AttributeStandardInformation
                         or NtfsFormat.AttributeFileName
                         or NtfsFormat.AttributeData)
                {
                    // The low 48 bits of the reference are the record number; the 16 sequence bits
                    // are not used.
                    var reference = (long)(NtfsFormat.U64(list, pos + 16) & 0x0000FFFFFFFFFFFF);
                    // Skipping the base record and duplicates reads each extension only once;
                    // three entries pointing at record 900 load it a single time.
                    if (reference != recordNumber && !_extensionScratch.Contains(reference))
                    {
                        _extensionScratch.Add(reference);
                    }
                }

                pos += entryLength;
            }

            foreach (var reference in _extensionScratch)
            {
                LoadExtension(recordNumber, reference);
            }
        }

        /// <summary>
        /// Reads one extension record into _extensionBuffer and checks that it is in use and points
        /// back to the base record, then adds its names and unnamed data size to the base record.
        /// </summary>
        private void LoadExtension(int recordNumber, long extensionRecord)
        {
            // The reference comes from disk, so it is range-checked before seeking.
            if (extensionRecord is < 0 || extensionRecord >= _count)
            {
                throw new NtfsScanException("MFT corrompida: $ATTRIBUTE_LIST aponta para um registro de extensão fora da MFT.");
            }

            _mft.Position = extensionRecord * _recordSize;
            NtfsIo.ReadExactly(_mft, _extensionBuffer);

            // Unlike ProcessRecord, no signature retry is made here; a missing signature fails at
            // once.
            if (!NtfsRecord.HasFileSignature(_extensionBuffer))
            {
                throw new NtfsScanException("MFT corrompida: registro de extensão sem assinatura FILE.");
            }

            ApplyFixupsWithRetry((int)extensionRecord, _extensionBuffer);
            var header = NtfsRecordHeader.Parse(_extensionBuffer);

            if (!header.InUse)
            {
                throw new NtfsScanException("MFT corrompida: registro de extensão não está em uso.");
            }

            // The record number in the base reference must equal this base record; its sequence
            // bits are not compared.
            if (!header.IsExtension || (long)(header.BaseRecordReference & 0x0000FFFFFFFFFFFF) != recordNumber)
            {
                throw new NtfsScanException("MFT corrompida: registro de extensão pertence a outro arquivo.");
            }

            var directory = (_kind[recordNumber] & KindDirectory) != 0;
            var offset = header.FirstAttributeOffset;
            while (NtfsAttributes.TryReadNext(_extensionBuffer, header.BytesInUse, ref offset, out var attribute))
            {
                if (attribute.Type == NtfsFormat.AttributeFileName)
                {
                    if (attribute.IsNonResident)
                    {
                        throw new NtfsScanException("MFT corrompida: $FILE_NAME não residente em extensão.");
                    }

                    AddName(recordNumber, NtfsAttributes.Value(_extensionBuffer, attribute));
                }
                else if (attribute.Type == NtfsFormat.AttributeData && attribute.IsUnnamed
                             && attribute.StartVcn == 0 && !directory)
                {
                    // Overwrites any size stored from the base record, because the first extent of
                    // the data may live here.
                    _size[recordNumber] = DataSizeOf(attribute);
                }
            }
        }

        /// <summary>
        /// Accepts only lists that start at VCN 0 and are no larger than ChunkBytes; the run list
        /// bytes in the record are decoded and the whole list is read through a separate
        /// NtfsDataStream over the volume.
        /// </summary>
        private byte[] ReadNonResidentList(ReadOnlySpan<byte> record, NtfsAttribute attribute)
        {
            if (attribute.StartVcn != 0 || attribute.DataSize > ChunkBytes)
            {
                throw new NtfsScanException("MFT corrompida: $ATTRIBUTE_LIST não residente com formato inesperado.");
            }

            var runs = new List<NtfsRun>();
            NtfsRunList.Decode(record.Slice(attribute.RunListOffset, attribute.RunListEnd - attribute.RunListOffset),
                0, runs);

            var bytes = new byte[attribute.DataSize];
            NtfsIo.ReadExactly(
                new NtfsDataStream(_volume, runs, _clusterSize, attribute.DataSize), bytes);
            return bytes;
        }

        /// <summary>
        /// A non-resident size is the attribute's DataSize; a resident size is the value length.
        /// </summary>
        private static long DataSizeOf(NtfsAttribute attribute)
            => attribute.IsNonResident ? attribute.DataSize : attribute.ValueLength;

        /// <summary>
        /// Appends one $FILE_NAME value to the pools and prepends it to the record's name list, so
        /// later names come first when the list is walked.
        /// </summary>
        private void AddName(int recordNumber, ReadOnlySpan<byte> value)
        {
            // 66 bytes covers the fixed part up to the namespace byte at offset 65; the name text
            // starts right after it.
            if (value.Length < 66)
            {
                throw new NtfsScanException("MFT corrompida: $FILE_NAME truncado.");
            }

            var reference = NtfsFormat.U64(value, 0);
            var parent = (long)(reference & 0x0000FFFFFFFFFFFF);
            var parentSequence = (ushort)(reference >> 48);
            var length = value[64];
            var nameSpace = value[65];

            // The name is length UTF-16 units, so "abc" needs 66 + 3 * 2 = 72 bytes.
            if (length > MaxFileNameChars || 66 + length * 2 > value.Length)
            {
                throw new NtfsScanException("MFT corrompida: nome de arquivo inválido.");
            }

            // Empty names are dropped silently, leaving the record with fewer names.
            if (length == 0)
            {
                return;
            }

            // Grows to at least the size needed: a full 32768-char pool that receives a 10-char
            // name becomes 65536 chars.
            if (_charCount + length > _chars.Length)
            {
                Array.Resize(ref _chars, Math.Max(_chars.Length * 2, _charCount + length));
            }

            if (_nameCount == _names.Length)
            {
                Array.Resize(ref _names, _names.Length * 2);
            }

            var start = _charCount;
            for (var i = 0; i < length; i++)
            {
                _chars[start + i] = (char)NtfsFormat.U16(value, 66 + 2 * i);
            }

            _charCount += length;
            _names[_nameCount] = new NameEntry
            {
                Next = _firstName[recordNumber],
                Parent = parent < int.MaxValue ? (int)parent : -1,
                ParentSequence = parentSequence,
                Namespace = nameSpace,
                Start = start,
                Length = length,
            };
            _firstName[recordNumber] = _nameCount;
            _nameCount++;
        }

        /// <summary>
        /// Allocates a new string on each call.
        /// </summary>
        private string NameText(in NameEntry entry) => new(_chars, entry.Start, entry.Length);

        /// <summary>
        /// Accepts a reference only to a user record that is in range, in use, a directory and has
        /// the same sequence number, so a reference to a reused record slot is rejected.
        /// </summary>
        private bool IsDirectoryReference(long record, ushort sequence)
        {
            if (record is < NtfsFormat.FirstUserRecord || record >= _count)
            {
                return false;
            }

            var index = (int)record;
            var kind = _kind[index];
            return (kind & KindInUse) != 0 && (kind & KindDirectory) != 0 && _sequence[index] == sequence;
        }

        private bool IsReparse(int record) => (_kind[record] & KindReparse) != 0;

        /// <summary>
        /// Returns the first non-DOS name in list order, otherwise the last DOS name visited,
        /// otherwise -1; directory paths are built from this name only.
        /// </summary>
        private int PrimaryName(int record)
        {
            var fallback = -1;
            for (var n = _firstName[record]; n >= 0; n = _names[n].Next)
            {
                if (_names[n].Namespace != NamespaceDos)
                {
                    return n;
                }

                fallback = n;
            }

            return fallback;
        }

        /// <summary>
        /// Returns a directory's full path, or null when it cannot be resolved, is excluded or lies
        /// beneath a reparse point; results, failures included, stay cached until the next
        /// Enumerate.
        /// </summary>
        private string? DirectoryPath(long record, ushort sequence)
        {
            // The root returns at once, with no sequence check, no cache entry and no exclusion
            // test.
            if (record == NtfsFormat.RootDirectoryRecord)
            {
                return _rootPrefix;
            }

            if (!IsDirectoryReference(record, sequence))
            {
                return null;
            }

            var requested = (int)record;
            if (_dirState[requested] == StateValid)
            {
                return _dirPath[requested];
            }

            if (_dirState[requested] == StateInvalid)
            {
                return null;
            }

            // Climbs parent links, pushing each unresolved directory onto _walk (the requested one
            // first), until it reaches a cached ancestor or a directory whose parent is the root.
            _walk.Clear();
            var current = requested;
            string? parentPath;
            bool parentReparse;
            while (true)
            {
                var state = _dirState[current];
                if (state == StateValid)
                {
                    parentPath = _dirPath[current]!;
                    parentReparse = IsReparse(current);
                    break;
                }

                if (state != StateUnknown)
                {
                    // A directory cycle points back into the walk (or reached
                    // an invalid ancestor); nothing on it can be resolved.
                    InvalidateWalk(_walk.Count);
                    return null;
                }

                _dirState[current] = StateVisiting;
                _walk.Add(current);

                var primary = PrimaryName(current);
                // A directory with no names cannot be placed, so the whole walk fails.
                if (primary < 0)
                {
                    InvalidateWalk(_walk.Count);
                    return null;
                }

                var entry = _names[primary];
                if (entry.Parent == NtfsFormat.RootDirectoryRecord)
                {
                    parentPath = _rootPrefix;
                    parentReparse = false;
                    break;
                }

                // A stale or non-directory parent makes every directory on the walk unresolvable.
                if (!IsDirectoryReference(entry.Parent, entry.ParentSequence))
                {
                    InvalidateWalk(_walk.Count);
                    return null;
                }

                current = entry.Parent;
            }

            // Builds paths from the topmost walked directory down to the requested one: for walk
            // [D, C, B] with B under the root this gives root\B, root\B\C, then root\B\C\D; if
            // root\B\C is excluded, InvalidateWalk(2) marks C and D invalid while B stays cached.
            for (var i = _walk.Count - 1; i >= 0; i--)
            {
                // parentReparse describes the directory just above walk[i], so walk[i] and
                // everything below it are invalidated while its ancestors keep their cached paths.
                if (parentReparse)
                {
                    // Reparse points are ignored entirely, children included.
                    InvalidateWalk(i + 1);
                    return null;
                }

                var directory = _walk[i];
                var primary = PrimaryName(directory);
                var path = Join(parentPath, NameText(_names[primary]));
                if (_excluded.IsMatch(path))
                {
                    InvalidateWalk(i + 1);
                    return null;
                }

                _dirState[directory] = StateValid;
                _dirPath[directory] = path;
                parentPath = path;
                parentReparse = IsReparse(directory);
            }

            // After the loop, parentPath holds the requested directory's path, the same string
            // that was just cached.
            return parentPath;
        }

        /// <summary>
        /// Marks the first count entries of _walk, from the requested directory upward, as invalid,
        /// so that later lookups fail at once.
        /// </summary>
        private void InvalidateWalk(int count)
        {
            for (var i = 0; i < count; i++)
            {
                _dirState[_walk[i]] = StateInvalid;
                _dirPath[_walk[i]] = null;
            }
        }

        /// <summary>
        /// Builds the full path of one name from its parent directory; names directly under the
        /// root skip the directory lookup.
        /// </summary>
        private string? ResolveNamePath(in NameEntry entry)
        {
            string parentPath;
            if (entry.Parent == NtfsFormat.RootDirectoryRecord)
            {
                parentPath = _rootPrefix;
            }
            else
            {
                var path = DirectoryPath(entry.Parent, entry.ParentSequence);
                // DirectoryPath does not test the returned directory's own reparse flag, so it is
                // tested here.
                if (path is null || IsReparse(entry.Parent))
                {
                    // A file named through a reparse point is behind a
                    // redirection.
                    return null;
                }

                parentPath = path;
            }

            return Join(parentPath, NameText(entry));
        }

        // A hard link in the same directory can be stored once per matching
        // namespace; report the file only once per link.
        private bool IsRepeatedName(int record, int index)
        {
            // Compares only with the entries ahead of this one in the list, whatever their
            // namespace and ignoring case, so the first occurrence in list order is reported and
            // later ones are skipped.
            var entry = _names[index];
            var text = NameText(entry);
            for (var n = _firstName[record]; n != index; n = _names[n].Next)
            {
                var other = _names[n];
                if (other.Parent == entry.Parent
                    && other.ParentSequence == entry.ParentSequence
                    && string.Equals(NameText(other), text, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private FileEntry CreateEntry(int record, bool directory, string path)
        {
            // Stored NTFS times are shifted by WindowsToUtcTicks, and the attribute bits are
            // masked before the entry is built.
            var created = _creation[record] + NtfsFormat.WindowsToUtcTicks;
            var modified = _lastWrite[record] + NtfsFormat.WindowsToUtcTicks;
            var attributes = _attributes[record] & 0x7FB7u;

            if (directory)
            {
                // Directories always report size 0, drop the Normal bit and gain the Directory
                // bit.
                attributes = (attributes & ~NtfsFormat.FileAttributeNormal) | NtfsFormat.FileAttributeDirectory;
                return new FileEntry(path, true, 0, modified, created, (int)attributes);
            }

            // A file with no attribute bits left after masking is reported as Normal.
            if (attributes == 0)
            {
                attributes = NtfsFormat.FileAttributeNormal;
            }

            return new FileEntry(path, false, _size[record], modified, created, (int)attributes);
        }

        /// <summary>
        /// Avoids a doubled separator: "X:\" + "a" gives "X:\a", while "X:\a" + "b" gives "X:\a\b".
        /// </summary>
        private static string Join(string parent, string name)
            => parent.EndsWith('\\') ? parent + name : parent + "\\" + name;
    }
}
