/*
 * Unwraps BLTE-encoded bytes into their plain content. Decode checks the signature and the
 * big-endian header size, then either treats everything after byte 8 as one chunk or walks a chunk
 * table. Each chunk goes to DecodeChunk, which appends its payload to one shared MemoryStream, and
 * nested chunks recurse back into Decode.
 */
using System.IO.Compression;
using System.Text;

namespace TactDownloader;

/// <summary>Decoder for BLTE blobs (the encoding TACT files and archive entries are wrapped in).</summary>
public static class Blte
{
    public static byte[] Decode(byte[] data)
    {
        // Data without a BLTE signature is returned as is.
        if (data.Length < 8 || data[0] != 'B' || data[1] != 'L' || data[2] != 'T' || data[3] != 'E')
        {
            return data;
        }

        // A zero header size means there is no chunk table and the rest of the blob is a single
        // chunk.
        int headerSize = ReadBE32(data, 4);
        using var output = new MemoryStream();

        if (headerSize == 0)
        {
            DecodeChunk(data, 8, data.Length - 8, output);
        }
        else
        {
            // data[8] = flags, data[9..12] = chunk count (24-bit), chunk table follows at 12.
            int chunkCount = (data[9] << 16) | (data[10] << 8) | data[11];
            // Only the compressed sizes are used below; the raw sizes are read but not checked.
            var chunks = new (int CompSize, int RawSize)[chunkCount];
            int pos = 12;
            for (int i = 0; i < chunkCount; i++)
            {
                chunks[i] = (ReadBE32(data, pos), ReadBE32(data, pos + 4));
                pos += 24; // 8 = the two sizes, 16 = checksum of the chunk (unused here)
            }
            // Chunks lie back to back from byte headerSize, e.g. headerSize 60 with sizes 100 and
            // 40 reads bytes 60..159, then 160..199.
            int offset = headerSize;
            for (int i = 0; i < chunkCount; i++)
            {
                DecodeChunk(data, offset, chunks[i].CompSize, output);
                offset += chunks[i].CompSize;
            }
        }

        return output.ToArray();
    }

    private static void DecodeChunk(byte[] data, int offset, int length, Stream output)
    {
        // The first byte selects the chunk mode; the remaining length-1 bytes are the payload.
        char mode = (char)data[offset];
        switch (mode)
        {
            case 'N': // stored, no compression
                output.Write(data, offset + 1, length - 1);
                break;
            case 'Z': // zlib stream
                using (var compressed = new MemoryStream(data, offset + 1, length - 1))
                using (var inflate = new ZLibStream(compressed, CompressionMode.Decompress))
                {
                    inflate.CopyTo(output);
                }
                break;
            case 'F': // nested BLTE
                byte[] nested = new byte[length - 1];
                Array.Copy(data, offset + 1, nested, 0, length - 1);
                byte[] bytes = Decode(nested);
                output.Write(bytes, 0, bytes.Length);
                break;
            case 'E':
                throw new NotSupportedException("BLTE chunk is encrypted (mode E); a TACT key would be required.");
            default:
                throw new InvalidDataException($"Unknown BLTE chunk mode '{mode}'.");
        }
    }

    /// <summary>
    /// Reads four bytes most significant first, e.g. 00 00 00 2C gives 44.
    /// </summary>
    private static int ReadBE32(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
}
