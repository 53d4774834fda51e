using System.Buffers.Binary;

namespace TactDownloader;

/// <summary>
/// Writes extracted files as a Battle.net CASC local copy: data.xxx archives plus .idx shards
/// under Data/data.
/// <para>
/// Resumption: .tactjournal records "ekeyHex archive offset size" for every appended entry,
/// flushed every 500 entries and when the indexes are written. Continuing reads the newest .idx
/// shard of each bucket, then the journal (bounds checked against the data file lengths), and
/// appends new data to the last data.xxx archive.
/// </para>
/// </summary>
public sealed class CascWriter : IDisposable
{
    public const long MaxDataFileSize = 1024L * 1024 * 1024;
    private const int EntryHeaderSize = 30;

    private readonly string _dataDir;
    private readonly string _journalPath;
    private FileStream? _current;
    private StreamWriter? _journal;
    private int _sinceFlush;

    /// <summary>True when continueExisting recovered a previous run's shards+journal.</summary>
    public bool ContinuedExisting { get; private set; }

    /// <summary>Entries already present when continuing (0 when !ContinuedExisting).</summary>
    public int PreexistingEntries { get; private set; }

    public CascWriter(string installDir, bool continueExisting = false)
    {
        _dataDir = Path.Combine(installDir, "Data", "data");
        Directory.CreateDirectory(_dataDir);
        Directory.CreateDirectory(Path.Combine(installDir, "Data", "config"));
        Directory.CreateDirectory(Path.Combine(installDir, "Data", "indices"));
        _journalPath = Path.Combine(_dataDir, ".tactjournal");

        if (continueExisting && TryContinue())
        {
            ContinuedExisting = true;
            PreexistingEntries = _entries.Count;
            return;
        }

        _entries.Clear();
        _stored.Clear();
        BytesStored = 0;
        foreach (var old in Directory.GetFiles(_dataDir, "data.*"))
        {
            File.Delete(old);
        }
        foreach (var old in Directory.GetFiles(_dataDir, "*.idx"))
        {
            File.Delete(old);
        }
        File.Delete(_journalPath);
        _indexSequence = 1;
        OpenNext();
        _journal = new StreamWriter(_journalPath, append: false) { AutoFlush = false };
    }

    // ---- resumption ---------------------------------------------------------------------------

    /// <summary>
    /// Recovers a previous run's output: the newest (highest sequence) .idx per bucket holds the
    /// committed state; journal entries are verified against the data file lengths.
    /// Returns false when there is nothing usable (fresh start).
    /// </summary>
    private bool TryContinue()
    {
        try
        {
            int maxSeq = 0;
            foreach (var (_, file, seq) in NewestIndexPerBucket())
            {
                maxSeq = Math.Max(maxSeq, seq);
                byte[] idx = File.ReadAllBytes(file);
                // 8-byte header {size, hash} plus the header, padded to 16; then {size, hash} and the entries.
                if (idx.Length < 16)
                {
                    continue;
                }
                int dataStart = (8 + BinaryPrimitives.ReadInt32LittleEndian(idx) + 15) & ~15;
                if (dataStart + 8 > idx.Length)
                {
                    continue;
                }
                int size = BinaryPrimitives.ReadInt32LittleEndian(idx.AsSpan(dataStart));
                int pos = dataStart + 8;
                if (size < 0 || pos + size > idx.Length)
                {
                    continue;
                }
                for (int i = 0; i < size / IdxEntryLength; i++)
                {
                    int o = pos + i * IdxEntryLength;
                    var key9 = idx.AsSpan(o, IdxKeyBytes).ToArray();
                    long archiveOffset = 0;
                    for (int k = 0; k < IdxOffsetBytes; k++)
                    {
                        archiveOffset = (archiveOffset << 8) | idx[o + IdxKeyBytes + k]; // big-endian codec
                    }
                    int entrySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(idx.AsSpan(o + IdxKeyBytes + IdxOffsetBytes));
                    AddKnown(key9, (int)(archiveOffset >> IdxFileOffsetBits), archiveOffset & ((1L << IdxFileOffsetBits) - 1), entrySize);
                }
            }

            if (File.Exists(_journalPath))
            {
                // Data file lengths are cached per archive.
                var lengths = new Dictionary<int, long>();
                foreach (var line in File.ReadLines(_journalPath))
                {
                    var parts = line.Split(' ');
                    if (parts.Length != 4
                        || !int.TryParse(parts[1], out int arc)
                        || !long.TryParse(parts[2], out long off)
                        || !int.TryParse(parts[3], out int size))
                    {
                        break; // torn final line
                    }
                    byte[] key9;
                    try
                    {
                        key9 = Convert.FromHexString(parts[0]);
                    }
                    catch (FormatException)
                    {
                        break; // garbled final line after a crash
                    }
                    if (key9.Length < IdxKeyBytes)
                    {
                        break;
                    }
                    if (!lengths.TryGetValue(arc, out long len))
                    {
                        string f = Path.Combine(_dataDir, $"data.{arc:D3}");
                        len = File.Exists(f) ? new FileInfo(f).Length : -1;
                        lengths[arc] = len;
                    }
                    if (off + size > len)
                    {
                        break; // entry runs past the data actually written
                    }
                    AddKnown(key9[..IdxKeyBytes], arc, off, size);
                }
            }

            if (_entries.Count == 0)
            {
                return false; // nothing to continue from
            }

            int tail = -1;
            for (int i = 0; File.Exists(Path.Combine(_dataDir, $"data.{i:D3}")); i++)
            {
                tail = i;
            }
            if (tail < 0)
            {
                return false;
            }
            _currentArchive = tail;
            _current = new FileStream(Path.Combine(_dataDir, $"data.{tail:D3}"), FileMode.Open, FileAccess.Write, FileShare.None, 1 << 20);
            _current.Position = _current.Length; // a byte-level torn tail is abandoned
            _indexSequence = maxSeq + 1;
            _journal = new StreamWriter(_journalPath, append: true) { AutoFlush = false };
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException)
        {
            _entries.Clear();
            _stored.Clear();
            BytesStored = 0;
            _current?.Dispose();
            _current = null;
            return false;
        }
    }

    /// <summary>
    /// Adds a committed entry recovered by <see cref="TryContinue"/>'s shard or journal scan.
    /// A key already seen is ignored, so shards (read first) win and no record is counted twice.
    /// </summary>
    private void AddKnown(byte[] key9, int archive, long offset, int size)
    {
        string hex = Convert.ToHexString(key9).ToLowerInvariant();
        if (!_stored.Add(hex))
        {
            return;
        }
        _entries.Add((key9, archive, offset, size));
        BytesStored += size - EntryHeaderSize;
    }

    /// <summary>
    /// One (bucket, file, sequence) per bucket: the newest .idx shard for each.
    /// </summary>
    private IEnumerable<(int Bucket, string File, int Sequence)> NewestIndexPerBucket()
    {
        var best = new Dictionary<int, (string File, int Sequence)>();
        foreach (string file in Directory.GetFiles(_dataDir, "*.idx"))
        {
            string name = Path.GetFileNameWithoutExtension(file); // bb + 8 hex sequence
            if (name.Length != 10)
            {
                continue;
            }
            int bucket, sequence;
            try
            {
                bucket = Convert.ToInt32(name[..2], 16);
                sequence = Convert.ToInt32(name[2..], 16);
            }
            catch (FormatException)
            {
                continue;
            }
            if (bucket < 0 || bucket > 0x0F)
            {
                continue;
            }
            if (!best.TryGetValue(bucket, out var cur) || cur.Sequence < sequence)
            {
                best[bucket] = (file, sequence);
            }
        }
        foreach (var (bucket, (file, sequence)) in best)
        {
            yield return (bucket, file, sequence);
        }
    }

    private void OpenNext()
    {
        _current?.Dispose();
        _currentArchive++;
        _current = new FileStream(Path.Combine(_dataDir, $"data.{_currentArchive:D3}"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
    }

    /// <summary>True when an entry with this key (by its first 9 bytes) is stored.</summary>
    public bool Contains(string ekeyHex) => ekeyHex.Length >= PrefixHexLength && _stored.Contains(ekeyHex[..PrefixHexLength]);

    private readonly List<(byte[] key9, int archive, long offset, int size)> _entries = new(200_000);
    private readonly HashSet<string> _stored = new(StringComparer.Ordinal);
    private int _currentArchive = -1;
    private int _indexSequence = 1;

    /// <summary>Data bytes written, excluding the 30 byte headers.</summary>
    public long BytesStored { get; private set; }

    /// <summary>Appends an encoded (BLTE) blob under its 16-byte encoding key. Already-present keys are skipped.</summary>
    public void Add(byte[] ekey, byte[] blteData)
    {
        string hex = Convert.ToHexString(ekey).ToLowerInvariant();
        string hex9 = hex[..PrefixHexLength];
        if (!_stored.Add(hex9))
        {
            return;
        }

        int totalSize = EntryHeaderSize + blteData.Length;
        if (_current!.Position + totalSize > MaxDataFileSize)
        {
            OpenNext();
        }

        long offset = _current.Position;

        var header = new byte[EntryHeaderSize];
        // 16-byte "headerHash" = the key byte-reversed.
        for (int i = 0; i < 16; i++)
        {
            header[i] = ekey[15 - i];
        }
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)totalSize);

        // Empty file offset (→ 0) and the Jenkins hash of the preceding 22 bytes.
        uint hash = Jenkins.HashLittle(header.AsSpan(0, 22), 0x3D6BE971);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(22), hash);

        _current.Write(header);
        _current.Write(blteData);

        var key9 = new byte[IdxKeyBytes];
        Array.Copy(ekey, key9, IdxKeyBytes);
        _entries.Add((key9, _currentArchive, offset, totalSize));
        BytesStored += blteData.Length;
        _journal!.WriteLine($"{hex} {_currentArchive} {offset} {totalSize}");
        if (++_sinceFlush >= JournalFlushInterval)
        {
            _current.Flush();
            _journal.Flush();
            _sinceFlush = 0;
        }
    }

    private static int Bucket(byte[] key9)
    {
        byte b = 0;
        for (int i = 0; i < IdxKeyBytes; i++)
        {
            b ^= key9[i];
        }
        return ((b & 0x0F) ^ (b >> 4));
    }

    private const int IdxKeyBytes = 9;
    private const int IdxOffsetBytes = 5;
    private const int IdxSizeBytes = 4;
    private const int IdxFileOffsetBits = 30;
    private const int IdxEntryLength = 18;
    private const long IdxBlockSize = 65536;
    private const int JournalFlushInterval = 500;
    private const int PrefixHexLength = 18;

    /// <summary>
    /// Writes one .idx shard per bucket for everything added this session. Call once at the end
    /// (or at a checkpoint): shards written under one sequence form a complete, self-consistent
    /// index, and stale shards are deleted only after all are written. The journal is restarted
    /// afterwards.
    /// </summary>
    public void WriteIndexes()
    {
        _journal?.Flush();
        _current?.Flush();
        var buckets = new List<(byte[] key9, int Archive, long Offset, int Size)>[16];
        for (int b = 0; b < 16; b++)
        {
            buckets[b] = new List<(byte[] key9, int Archive, long Offset, int Size)>();
        }
        foreach (var e in _entries)
        {
            buckets[Bucket(e.key9)].Add(e);
        }

        var written = new List<string>(16);
        for (int b = 0; b < 16; b++) // Bucket() is 0x0..0xF; writing all 16 keeps the client's index set complete
        {
            var list = buckets[b];
            list.Sort((x, y) => x.key9.AsSpan().SequenceCompareTo(y.key9));

            var entries = new byte[list.Count * IdxEntryLength];
            for (int i = 0; i < list.Count; i++)
            {
                int o = i * IdxEntryLength;
                Array.Copy(list[i].key9, 0, entries, o, IdxKeyBytes);
                long archiveOffset = ((long)list[i].Archive << IdxFileOffsetBits) | list[i].Offset;
                for (int k = 0; k < IdxOffsetBytes; k++)
                {
                    entries[o + IdxKeyBytes + k] = (byte)(archiveOffset >> ((4 - k) * 8)); // big-endian
                }
                BinaryPrimitives.WriteUInt32LittleEndian(entries.AsSpan(o + IdxKeyBytes + IdxOffsetBytes), (uint)list[i].Size);
            }

            // --- header, padded to a 16 byte boundary ---
            var header = new byte[16];
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0), 7); // version
            header[2] = (byte)b;
            header[3] = 0;
            header[4] = IdxSizeBytes;
            header[5] = IdxOffsetBytes;
            header[6] = IdxKeyBytes;
            header[7] = IdxFileOffsetBits;
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), 0x40_0000_0000UL);

            uint entriesHash = 0, secondaryHash = 0;
            for (int i = 0; i < list.Count; i++)
            {
                Jenkins.HashLittle2(entries.AsSpan(i * IdxEntryLength, IdxEntryLength), ref entriesHash, ref secondaryHash);
            }

            // --- compose the file ---
            string path = Path.Combine(_dataDir, $"{b:x2}{_indexSequence:x8}.idx");
            written.Add(path);
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            var u32 = new byte[4];
            void W32(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(u32, v); fs.Write(u32); }

            W32((uint)header.Length);
            W32(Jenkins.HashLittle(header, 0));
            fs.Write(header);
            while (fs.Position % 16 != 0)
            {
                fs.WriteByte(0);
            }
            W32((uint)entries.Length);
            W32(entriesHash);
            fs.Write(entries);

            long blocks = (fs.Position + IdxBlockSize - 1) / IdxBlockSize;
            fs.SetLength((blocks + 1) * IdxBlockSize);
        }
        _indexSequence++; // the next call writes new shards and leaves these committed ones intact

        foreach (var old in Directory.GetFiles(_dataDir, "*.idx"))
        {
            if (!written.Contains(old))
            {
                try { File.Delete(old); } catch (IOException) { /* best effort */ }
            }
        }

        // Committed state is in the shards just written: restart the journal so already-indexed
        // entries are not trusted twice.
        try
        {
            _journal?.Dispose();
            _journal = new StreamWriter(_journalPath, append: false) { AutoFlush = false };
            _sinceFlush = 0;
        }
        catch (IOException) { /* best effort */ }
    }

    public int EntryCount => _entries.Count;

    public void Dispose()
    {
        // Disposal must not throw: the write may be mid-failure and this runs from a finally block.
        try { _journal?.Flush(); } catch (IOException) { /* best effort */ }
        _journal?.Dispose();
        _journal = null;
        _current?.Dispose();
        _current = null;
    }
}
