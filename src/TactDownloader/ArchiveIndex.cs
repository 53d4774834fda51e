/*
 * Reads a CDN archive index from its 28-byte footer and walks fixed-size blocks of entries,
 * recording each non-empty key's archive number, offset and size into the caller's dictionary.
 * Entries found later overwrite earlier ones with the same key.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace TactDownloader
{
    /// <summary>Parser for CDN *.index files: footer-described blocks of EKey/size/offset entries, keyed by EKey -> archive location.</summary>
    public static class ArchiveIndex
    {
        public static void Parse(byte[] d, int archiveIndex, Dictionary<string, ArchiveLoc> into)
        {
            if (d.Length < 28)
                return; // too small to hold a footer

            // footer is the last 28 bytes
            ReadOnlySpan<byte> f = d.AsSpan(d.Length - 28);
            // Field widths come from single footer bytes; for 16-byte keys with a 4-byte size and
            // a 4-byte offset, an entry is 24 bytes and a 4 KiB block holds 170 entries, leaving
            // 16 unused bytes at the block's end.
            int blockKb = f[11], offsetBytes = f[12], sizeBytes = f[13], keyBytes = f[14];
            if (keyBytes == 0 || blockKb == 0)
                return; // not an archive index

            int entryLen = keyBytes + offsetBytes + sizeBytes;
            int blockBytes = blockKb * 1024;
            int perBlock = blockBytes / entryLen;

            int total = BinaryPrimitives.ReadInt32LittleEndian(f[16..]);
            int found = 0;

            // Stops once the footer's entry count is reached or the blocks run past the data;
            // all-zero slots don't count toward that total.
            for (int b = 0; found < total; b++)
            {
                int blockStart = b * blockBytes;
                if (blockStart >= d.Length)
                    break;
                for (int i = 0; i < perBlock && found < total; i++)
                {
                    int p = blockStart + i * entryLen;
                    if (p + entryLen > d.Length)
                        break;

                    bool zero = true;
                    for (int k = 0; k < keyBytes; k++)
                        if (d[p + k] != 0) { zero = false; break; }
                    if (zero) continue; // zero-padded slots are skipped

                    string ekey = Convert.ToHexString(d, p, keyBytes).ToLowerInvariant();
                    long size = 0;
                    // Size comes before offset in each entry, and both are read big-endian.
                    for (int k = 0; k < sizeBytes; k++)
                        size = (size << 8) | d[p + keyBytes + k];
                    long offset = 0;
                    for (int k = 0; k < offsetBytes; k++)
                        offset = (offset << 8) | d[p + keyBytes + sizeBytes + k];

                    into[ekey] = new ArchiveLoc(archiveIndex, offset, (int)size);
                    found++;
                }
            }
        }
    }
}
