/*
 * Runs the downloader from the command line: the first argument is the install folder, an optional
 * second one names a build manifest to fetch, and Ctrl+C cancels a shared token that reaches both
 * the fetch and the download. An install that TactClient already reports as complete ends at once;
 * otherwise progress snapshots in TactProgress are printed one line each by ConsoleProgress. The
 * exit code is 0 on success and 1 on missing arguments or any exception.
 */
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

    public static class Program
    {
        /// <summary>TactDownloader &lt;install folder&gt; [gamebuild.xml url]</summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: TactDownloader <install folder> [gamebuild.xml url]");
                return 1;
            }

            using var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive, so work stops through the token, and
            // anything it then throws is reported by the catch below.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            try
            {
                var build = args.Length > 1
                    ? await BuildManifest.FetchAsync(args[1], Console.WriteLine, cts.Token)
                    : BuildManifest.Default;
                if (TactClient.IsComplete(args[0], build))
                {
                    Console.WriteLine($"{build.Version} is already installed in {args[0]}.");
                    return 0;
                }
                await TactClient.DownloadAsync(args[0], build, new ConsoleProgress(), ct: cts.Token);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>Writes each report at once, on the reporting thread, so lines keep their order and none is lost at exit.</summary>
        private sealed class ConsoleProgress : IProgress<TactProgress>
        {
            public void Report(TactProgress p)
            {
                const double MiB = 1024 * 1024;
                // Without a transfer only the percent and phase print; otherwise bytes show in
                // MiB, so 52428800 bytes reads 50.0, and an unknown Eta shows as dashes.
                Console.WriteLine(!p.HasTransfer
                    ? $"{p.Percent,5:0.0}% {p.Phase}"
                    : $"{p.Percent,5:0.0}% {p.Phase}: {p.BytesDone / MiB:0.0} of {p.BytesTotal / MiB:0.0} MiB, " +
                      $"{p.BytesPerSecond / MiB:0.0} MiB/s, {(p.Eta is { } eta ? eta.ToString(@"hh\:mm\:ss") : "--:--:--")} left");
            }
        }
    }
}
