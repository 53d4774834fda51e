/*
 * Computes the lookup3 hashlittle2 pair of 32-bit hashes, mixing the input in 12-byte groups of
 * words and returning the two final state words; HashLittle wraps it to give one seeded 32-bit
 * hash.
 */
using System;

namespace TactDownloader
{
    /// <summary>Bob Jenkins' lookup3 little-endian hash (hashlittle2).</summary>
    public static class Jenkins
    {
        private static uint Rot(uint x, int k) => (x << k) | (x >> (32 - k));

        public static void HashLittle2(ReadOnlySpan<byte> data, ref uint pc, ref uint pb)
        {
            int length = data.Length;
            int offset = 0;
            uint seed = 0xDEADBEEF + (uint)length + pc;
            uint a = seed, b = seed, c = seed;
            c += pb;

            // Uses > rather than >= so the last 1 to 12 bytes always reach the final block: a
            // 20-byte input mixes bytes 0–11 here and bytes 12–19 below, while a 24-byte input
            // also takes its second 12 bytes below.
            for (; length > 12; length -= 12)
            {
                a += BitConverter.ToUInt32(data.Slice(offset, 4));
                b += BitConverter.ToUInt32(data.Slice(offset + 4, 4));
                c += BitConverter.ToUInt32(data.Slice(offset + 8, 4));

                a -= c; a ^= Rot(c, 4);  c += b;
                b -= a; b ^= Rot(a, 6);  a += c;
                c -= b; c ^= Rot(b, 8);  b += a;
                a -= c; a ^= Rot(c, 16); c += b;
                b -= a; b ^= Rot(a, 19); a += c;
                c -= b; c ^= Rot(b, 4);  b += a;

                offset += 12;
            }

            // Empty input skips both the loop and this block, so pc returns as 0xDEADBEEF plus pc
            // plus pb, and pb returns as 0xDEADBEEF plus pc.
            if (length != 0)
            {
                Span<byte> tmp = stackalloc byte[12];
                data.Slice(offset, length).CopyTo(tmp);

                a += BitConverter.ToUInt32(tmp.Slice(0, 4));
                b += BitConverter.ToUInt32(tmp.Slice(4, 4));
                c += BitConverter.ToUInt32(tmp.Slice(8, 4));

                c ^= b; c -= Rot(b, 14);
                a ^= c; a -= Rot(c, 11);
                b ^= a; b -= Rot(a, 25);
                c ^= b; c -= Rot(b, 16);
                a ^= c; a -= Rot(c, 4);
                b ^= a; b -= Rot(a, 14);
                c ^= b; c -= Rot(b, 24);
            }

            pc = c;
            pb = b;
        }

        public static uint HashLittle(ReadOnlySpan<byte> data, uint initval)
        {
            // pb starts at zero and its output is dropped.
            uint pc = initval, pb = 0;
            HashLittle2(data, ref pc, ref pb);
            return pc;
        }
    }
}
