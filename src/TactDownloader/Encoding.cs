using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace TactDownloader
{
    public sealed class EncodingTable
    {
        // CKey -> encoded size + EKey
        public readonly Dictionary<string, EKeyInfo> ByCKey;

        public EncodingTable(byte[] d)
        {
            // Header bytes 3 and 4 give the CKey and EKey lengths.
            int ckeyLen = d[3], ekeyLen = d[4];
            ushort ckeyPageKb = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(5));
            int ckeyPages = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(9));
            int especBlockLen = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(18));
            // Pages follow the 22-byte header, the espec block and one index entry of ckeyLen + 16
            // bytes per page: 16-byte keys, 3 pages and a 100-byte espec block put them at 22 +
            // 100 + 48 = 170.
            int pagesStart = 22 + especBlockLen + ckeyPages * (ckeyLen + 16);

            int pageBytes = ckeyPageKb * 1024;
            ByCKey = new(220_000, StringComparer.Ordinal);

            for (int i = 0; i < ckeyPages; i++)
            {
                int page = pagesStart + i * pageBytes;
                int p = page;
                // An entry must fit its count byte, 5-byte size and CKey inside the current page.
                while (p + 6 + ckeyLen <= page + pageBytes)
                {
                    int keyCount = d[p];
                    if (keyCount == 0) break; // zero padding at end of page

                    long size = 0;
                    for (int k = 0; k < 5; k++)
                        size = (size << 8) | d[p + 1 + k]; // 40-bit big-endian encoded size
                    string ckey = Convert.ToHexString(d, p + 6, ckeyLen).ToLowerInvariant();
                    byte[] ekey = d.AsSpan(p + 6 + ckeyLen, ekeyLen).ToArray();
                    // A repeated CKey replaces the earlier entry.
                    ByCKey[ckey] = new EKeyInfo(ekey, size);

                    // With 16-byte keys and keyCount 2 the next entry is 6 + 16 + 32 = 54 bytes
                    // on.
                    p += 6 + ckeyLen + keyCount * ekeyLen; // only the first EKey of an entry is kept
                }
            }
        }
    }

    /// <summary>Root file: groups of file data ids and content keys, filtered by locale.</summary>
    public sealed class RootFile
    {
        public readonly Dictionary<int, string> CKeyByFileDataId = new(200_000);
        public readonly HashSet<string> AllCKeys = new(200_000, StringComparer.Ordinal);

        public RootFile(byte[] d, uint localeMask)
        {
            int p = 0;
            while (p + 12 <= d.Length)
            {
                int count = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p));
                uint locale = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 8));
                p += 12;
                int idPos = p;
                // A group is a 12-byte header, count 4-byte ids, then count 24-byte records: 10
                // entries take 12 + 40 + 240 = 292 bytes.
                p += count * 4;
                int md5Pos = p;
                p += count * 16 + count * 8; // each entry: 128-bit md5 followed by 64-bit name hash

                // The cursor has already moved past this group, so skipping it keeps the walk
                // aligned.
                if ((locale & localeMask) == 0)
                    continue; // group is for another locale

                // Starting at -1 makes the first id equal its delta: deltas 5, 0, 2 give ids 5, 6,
                // 9.
                int id = -1;
                for (int i = 0; i < count; i++)
                {
                    // file data ids are delta-encoded
                    id += BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(idPos + i * 4)) + 1;
                    string ckey = Convert.ToHexString(d, md5Pos + i * 24, 16).ToLowerInvariant();
                    // Every CKey of a matching group is kept, even when its id already has one.
                    AllCKeys.Add(ckey);
                    if (!CKeyByFileDataId.ContainsKey(id)) // the first entry for an id wins
                        CKeyByFileDataId[id] = ckey;
                }
            }
        }
    }
}
