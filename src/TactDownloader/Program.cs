using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;

namespace TactDownloader
{
    public sealed class TactProgress
    {
        public double Percent { get; init; }
        public long BytesDone { get; init; }
        public long BytesTotal { get; init; }
        public double BytesPerSecond { get; init; }
        public int FilesDone { get; init; }
        public int FilesTotal { get; init; }
        public TimeSpan? Eta { get; init; }
        public bool HasTransfer { get; init; }
        public string Phase { get; init; } = string.Empty;
    }
}
