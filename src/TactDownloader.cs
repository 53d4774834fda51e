/*
 * Installs one build from a list of CDN mirrors into a local data directory and marks it finished
 * with a stamp file. DownloadAsync drives the whole path: configs, encoding table, root manifest
 * and archive indexes are fetched first, and every needed blob is then fetched as an archive byte
 * range or as a standalone object and handed to a CascWriter. The static _http and _cdns fields
 * are set by DownloadAsync and read by every fetch helper, so those helpers only work during a
 * download. The stamp is written last, so an interrupted run never passes IsComplete.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Text;

namespace TactDownloader;

public static class TactClient
{
	/// <summary>
	/// Stored under outDir/Data. IsComplete trusts its contents to decide whether a build is
	/// installed.
	/// </summary>
	public const string StampFileName = ".tactcomplete";
	/// <summary>
	/// Created at the start of each DownloadAsync call and disposed and nulled in its finally
	/// block. It is null outside a download, and FetchAsync dereferences it.
	/// </summary>
	static HttpClient _http;
	/// <summary>
	/// Mirror base URLs that FetchAsync tries in order. DownloadAsync replaces them with
	/// build.Cdns, and request paths are appended with no separator.
	/// </summary>
	static string[] _cdns = BuildManifest.Default.Cdns;
	/// <summary>
	/// A stamp with a lower revision fails IsComplete even when the version matches, so raising
	/// this number makes existing installs count as incomplete.
	/// </summary>
	public const int StorageRevision = 2;

	// ---------------------------------------------------------------- api --
	public static string InstalledVersion(string outDir)
		=> ReadStamp(outDir).version;

	/// <summary>Stamp payload: "version|storage-revision". Pre-revision stamps (bare version) read as revision 1.</summary>
	public static (string version, int storage) ReadStamp(string outDir)
	{
		string path = Path.Combine(outDir, "Data", StampFileName);
		// A missing file reads as (null, 0), meaning nothing is installed.
		if (!File.Exists(path)) return (null, 0);
		// "1.2.3|2" gives ("1.2.3", 2). A bare "1.2.3" or an unparsable second field gives
		// revision 1.
		string[] fields = File.ReadAllText(path).Trim().Split('|');
		string v = fields[0].Trim();
		if (v.Length == 0) return (null, 0);
		return (v, fields.Length > 1 && int.TryParse(fields[1], out int s) ? s : 1);
	}

	/// <summary>
	/// The version must match exactly (ordinal string equality) and the revision must be at least
	/// StorageRevision.
	/// </summary>
	public static bool IsComplete(string outDir, BuildManifest build)
	{
		var stamp = ReadStamp(outDir);
		return stamp.version == build.Version && stamp.storage >= StorageRevision;
	}

	/// <summary>
	/// Progress runs 1, 3 and 5%, then 5–12% while indexing and 12–93% while downloading, then 94,
	/// 96, 99 and 100%.
	/// </summary>
	public static async Task DownloadAsync(
		string outDir,
		BuildManifest build,
		IProgress<TactProgress> progress,
		int threads = 16,
		CancellationToken ct = default)
	{
		build.Validate();
		_cdns = build.Cdns;
		// Allows two connections per server for each worker. The five-minute timeout covers each
		// whole request, body included, because FetchAsync buffers full responses.
		_http = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = threads * 2 })
		{
			Timeout = TimeSpan.FromMinutes(5),
		};

		var sw = System.Diagnostics.Stopwatch.StartNew();
		try
		{
			// 1. configs ------------------------------------------------------
			Report(progress, "Contacting CDN...", 1);
			// Config objects live under the "config/" CDN path, not "data/".
			var buildCfg = new TactConfig(await FetchTextAsync("config", build.BuildConfig, ct));
			var cdnCfg = new TactConfig(await FetchTextAsync("config", build.CdnConfig, ct));

			// 2. encoding table ------------------------------------------------
			Report(progress, "Reading encoding table...", 3);
			// The encoding table is fetched by the encoded key named in the build config.
			var encoding = new EncodingTable(Blte.Decode(await FetchDataAsync(buildCfg.Cdn("encoding"), false, ct)));

			// 3. root manifest -------------------------------------------------
			Report(progress, "Reading file manifest...", 5);
			string rootCKey = buildCfg.First("root");
			// Root is known only by content key, so it must be mapped to an encoded key before it
			// can be fetched.
			if (!encoding.ByCKey.TryGetValue(rootCKey, out var rootE))
				throw new InvalidDataException("Root content key is missing from the encoding table.");
			var root = new RootFile(Blte.Decode(await FetchDataAsync(Hex(rootE.EKey), false, ct)), build.LocaleMask);

			// 4. archive indexes (parallel) -----------------------------------
			var archives = cdnCfg["archives"];
			// Index tasks merge into this dictionary in parallel. A key listed by several archives
			// keeps whichever archive's entry was merged last.
			var locations = new System.Collections.Concurrent.ConcurrentDictionary<string, ArchiveLoc>();
			string indicesDir = Path.Combine(outDir, "Data", "indices");
			Directory.CreateDirectory(indicesDir);
			int idxDone = 0;
			await Parallel.ForEachAsync(Enumerable.Range(0, archives.Length),
				new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct },
				async (i, token) =>
				{
					byte[] raw = await FetchDataAsync(archives[i] + ".index", false, token);
					await File.WriteAllBytesAsync(Path.Combine(indicesDir, archives[i] + ".index"), raw, token);
					var tmp = new Dictionary<string, ArchiveLoc>();
					// The position i in the archives array is recorded as the location's Archive,
					// which the download step uses to pick the archive name. Each task parses into
					// a private dictionary before merging.
					ArchiveIndex.Parse(raw, i, tmp);
					foreach (var kv in tmp) locations[kv.Key] = kv.Value;
					int done = Interlocked.Increment(ref idxDone);
					// Reports every 25 archives and at the end. For example, 100 of 400 gives 5 +
					// 7·100/400 = 6.75%.
					if (done % 25 == 0 || done == archives.Length)
						Report(progress, $"Indexing archives... {done:N0}/{archives.Length:N0}", 5 + 7.0 * done / archives.Length);
				});

			// These extra indexes are only saved to disk. They add nothing to locations.
			await SaveExtraIndicesAsync(indicesDir, cdnCfg, threads, ct);

			// 5. which encoded files do we need? ------------------------------
			var wanted = new Dictionary<string, long>(StringComparer.Ordinal); // ekey -> size
			foreach (string name in new[] { "encoding", "install", "download", "size" })
			{
				string key = buildCfg.Cdn(name);
				// A placeholder size of 0. SizeOf prefers the archive location's size when one
				// exists.
				if (!string.IsNullOrEmpty(key)) wanted[key] = 0; // their exact CDN size isn't in the encoding table
			}
			if (encoding.ByCKey.TryGetValue(rootCKey, out var rootEntry))
				wanted[Hex(rootEntry.EKey)] = rootEntry.Size;
			// Content keys absent from the encoding table are skipped without error.
			foreach (string ckey in root.AllCKeys)
				if (encoding.ByCKey.TryGetValue(ckey, out var e))
					wanted[Hex(e.EKey)] = e.Size;

			// Uses the archive location size when the key is in an archive, otherwise the recorded
			// size, clamped so it is never negative.
			long SizeOf(string ekey) => locations.TryGetValue(ekey, out var l) ? l.Size : Math.Max(wanted[ekey], 0L);
			long totalBytes = wanted.Keys.Sum(SizeOf);

			// 6. stream and write the archive ---------------------------------
			var writer = new CascWriter(outDir, true);
			try
			{

			// Keys the writer already holds are not fetched again, which is how an interrupted
			// install resumes.
			var pending = wanted.Keys.Where(k => !writer.Contains(k)).ToList();
			// Resuming: files already in the data file count as done, so a continued
			// install doesn't start at zero percent claiming to fetch everything again.
			long alreadyBytes = totalBytes - pending.Sum(SizeOf);
			int alreadyFiles = wanted.Count - pending.Count;
			if (writer.ContinuedExisting && alreadyFiles > 0)
				Report(progress, $"Reusing {alreadyFiles:N0} of {wanted.Count:N0} files already installed...", 12);

			// With nothing to fetch, progress jumps straight to 93%.
			if (pending.Count == 0) Report(progress, "Verifying storage...", 93);
			else
			{
			long runBytes = 0;
			using var meter = new SpeedMeter();
			int runFiles = 0;
			using var ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
			using var pumpDone = new CancellationTokenSource();
			var pump = Task.Run(async () =>
			{
				try
				{
					// Cancelling pumpDone makes WaitForNextTickAsync throw
					// OperationCanceledException. The catch below swallows it and ends the
					// reporter.
					while (await ticker.WaitForNextTickAsync(pumpDone.Token))
					{
						// Interlocked.Read keeps the 64-bit counter read atomic while download
						// tasks add to it.
						long now = alreadyBytes + Interlocked.Read(in runBytes);
						double bps = meter.Sample(now);
						int files = alreadyFiles + Volatile.Read(in runFiles);
						progress?.Report(new TactProgress
						{
							Phase = $"Downloading {files:N0} of {wanted.Count:N0} files",
							Percent = 12 + (totalBytes > 0 ? 81.0 * now / totalBytes : 0),
							BytesDone = now, BytesTotal = totalBytes,
							BytesPerSecond = bps,
							Eta = bps > 1 && totalBytes > now ? TimeSpan.FromSeconds((totalBytes - now) / bps) : null,
							FilesDone = files, FilesTotal = wanted.Count, HasTransfer = true,
						});
					}
				}
				catch (OperationCanceledException) { }
			});

			int missing = 0;
			var writeLock = new object();
			// WaitAsync runs before Task.Run, so the loop blocks once threads fetches are in
			// flight. Each task releases its slot in finally, even on failure or a missing file.
			var gate = new SemaphoreSlim(threads);
			var tasks = new List<Task>(pending.Count);
			foreach (string ekey in pending)
			{
				ct.ThrowIfCancellationRequested();
				await gate.WaitAsync(ct);
				tasks.Add(Task.Run(async () =>
				{
					try
					{
						// Keys found in an archive index are fetched as a byte range of that
						// archive. Others are fetched as standalone objects and may be absent.
						byte[] blte = locations.TryGetValue(ekey, out var loc)
							? await FetchRangeAsync(archives[loc.Archive], loc.Offset, loc.Size, ct)
							: await FetchDataAsync(ekey, allowMissing: true, ct);
						// A file no mirror has is counted rather than thrown, so the remaining
						// downloads carry on. The total is reported once all tasks finish.
						if (blte == null)
						{
							Interlocked.Increment(ref missing);
							return;
						}
						byte[] ek = Convert.FromHexString(ekey);
						// Fetches run in parallel, but writer.Add calls are serialized by
						// writeLock.
						lock (writeLock) writer.Add(ek, blte);
						Interlocked.Add(ref runBytes, blte.Length);
						Interlocked.Increment(ref runFiles);
					}
					finally { gate.Release(); }
				}, ct));
			}
			// The reporter is stopped and awaited even when a download task throws, and only then
			// does the exception leave this block.
			try { await Task.WhenAll(tasks); }
			finally { pumpDone.Cancel(); try { await pump; } catch (OperationCanceledException) { } }

			if (missing > 0)
				throw new InvalidDataException(
					$"{missing:N0} of {pending.Count:N0} files could not be fetched from any mirror. " +
					"Run the launcher again to retry just those.");
			}

			// 7. indexes + loose files ----------------------------------------
			Report(progress, "Building index...", 94);
			// Indexes are written only after every blob has been added. Because this call sits
			// inside the try, the writer is disposed even when a step fails.
			writer.WriteIndexes();
			}
			finally { writer.Dispose(); }

			Report(progress, "Writing support files...", 96);
			// Loose files are written after the writer is disposed, reusing the archive locations
			// for their ranged fetches.
			await WriteLooseInstallAsync(outDir, build, buildCfg, encoding, locations, archives, ct);

			Report(progress, "Writing build info...", 99);
			await WriteConfigsAsync(outDir, build, ct);
			// The stamp records the version and revision read back by ReadStamp.
			File.WriteAllText(Path.Combine(outDir, "Data", StampFileName), $"{build.Version}|{StorageRevision}");
			progress?.Report(new TactProgress
			{
				Phase = $"Installed {build.Version} in {sw.Elapsed:hh\\:mm\\:ss}.", Percent = 100,
				BytesDone = totalBytes, BytesTotal = totalBytes, FilesDone = wanted.Count, FilesTotal = wanted.Count,
			});
		}
		finally
		{
			_http.Dispose();
			_http = null;
		}
	}

	/// <summary>
	/// Queues every patch archive index plus the optional group and file indexes. Existing files
	/// are skipped and absent ones are tolerated, so reruns only fetch what is missing.
	/// </summary>
	static async Task SaveExtraIndicesAsync(string indicesDir, TactConfig cdnCfg, int threads, CancellationToken ct)
	{
		var jobs = new List<(string kind, string hash)>();
		foreach (string h in cdnCfg["patch-archives"]) jobs.Add(("patch", h));
		foreach (var (kind, cfgKey) in new[] { ("data", "archive-group"), ("patch", "patch-archive-group"), ("data", "file-index"), ("patch", "patch-file-index") })
		{
			string h = cdnCfg.First(cfgKey);
			if (!string.IsNullOrEmpty(h)) jobs.Add((kind, h));
		}
		await Parallel.ForEachAsync(jobs, new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct },
			async (item, token) =>
			{
				string path = Path.Combine(indicesDir, item.hash + ".index");
				if (File.Exists(path)) return;
				// kind selects the CDN prefix, "data/" or "patch/".
				byte[] raw = await FetchAsync(CdnPath(item.kind, item.hash + ".index"), null, allowMissing: true, token);
				if (raw != null) await File.WriteAllBytesAsync(path, raw, token);
			});
	}

	static void Report(IProgress<TactProgress> p, string phase, double percent)
	{
		p?.Report(new TactProgress { Phase = phase, Percent = percent });
	}

	// -------------------------------------------------- loose-file support --
	static async Task WriteLooseInstallAsync(
		string outDir,
		BuildManifest build,
		TactConfig buildCfg,
		EncodingTable encoding,
		System.Collections.Concurrent.ConcurrentDictionary<string, ArchiveLoc> locations,
		string[] archives,
		CancellationToken ct)
	{
		// Files listed in the install manifest are written loose into the game folder.
		byte[] data = Blte.Decode(await FetchDataAsync(buildCfg.Cdn("install"), false, ct));

		// Parse INSTALL: magic 'IN', ver, hash size, tag count(u16 BE), entry count(u32).
		int hashSize = data[3];
		// Both counts are big-endian: the tag count is in bytes 4–5 and the entry count in bytes
		// 6–9.
		int tagCount = (data[4] << 8) | data[5];
		int numFiles = (data[6] << 24) | (data[7] << 16) | (data[8] << 8) | data[9];
		int off = 10;
		// One mask bit per file, rounded up. For example, 10 files need 2 bytes.
		int tagMaskBytes = (numFiles + 7) / 8;
		// Tags are not used here. Each one is skipped as a null-terminated name, its terminator, a
		// 2-byte type and the file mask.
		for (int t = 0; t < tagCount; t++)
		{
			while (data[off] != 0) off++;
			off += 1 + 2 + tagMaskBytes;
		}

		string gameDir = Path.Combine(outDir, build.BranchFolder);
		string gameRoot = Path.GetFullPath(gameDir);
		// The trailing separator stops a folder named "Game" from prefix-matching "GameX" in the
		// check below.
		if (!Path.EndsInDirectorySeparator(gameRoot)) gameRoot += Path.DirectorySeparatorChar;
		for (int i = 0; i < numFiles; i++)
		{
			ct.ThrowIfCancellationRequested();
			int nameStart = off;
			while (data[off] != 0) off++;
			string relPath = Encoding.ASCII.GetString(data, nameStart, off - nameStart);
			off++;
			string ckey = Convert.ToHexString(data, off, hashSize).ToLowerInvariant();
			off += hashSize + 4; // skip cKey + 4-byte size field

			if (!encoding.ByCKey.TryGetValue(ckey, out var e)) continue;
			string hex = Hex(e.EKey);
			string path = Path.GetFullPath(Path.Combine(gameDir, relPath.Replace('\\', Path.DirectorySeparatorChar)));
			// Entries whose path resolves outside the game folder are skipped.
			if (!path.StartsWith(gameRoot, StringComparison.Ordinal)) continue;
			// An existing file is kept when its length equals the encoding entry's Size.
			if (File.Exists(path) && new FileInfo(path).Length == e.Size) continue;

			byte[] blte = locations.TryGetValue(hex, out var loc)
				? await FetchRangeAsync(archives[loc.Archive], loc.Offset, loc.Size, ct)
				: await FetchDataAsync(hex, allowMissing: true, ct);
			// A file no mirror has is skipped silently rather than failing the install.
			if (blte == null) continue;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			await File.WriteAllBytesAsync(path, Blte.Decode(blte), ct);
		}
	}

	static async Task WriteConfigsAsync(string outDir, BuildManifest build, CancellationToken ct)
	{
		var cfg = new TactConfig(await FetchTextAsync("config", build.BuildConfig, ct));
		var hashes = new List<string>{build.BuildConfig, build.CdnConfig};
		string patchCfg = cfg.First("patch-config");
		if (!string.IsNullOrEmpty(patchCfg)) hashes.Add(patchCfg);
		foreach (string h in hashes)
		{
			// Configs are laid out by hash prefix. For example, hash "abcd…" goes to
			// Data/config/ab/cd/abcd….
			string dir = Path.Combine(outDir, "Data", "config", h[..2], h[2..4]);
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, h);
			string body = await FetchTextAsync("config", h, ct);
			File.WriteAllText(path, body);
		}

		WriteMetadata(outDir, build);
	}

	public static void WriteMetadata(string outDir, BuildManifest build)
	{
		// Duplicate hosts are removed. The first becomes the primary mirror entry and the rest are
		// marked fallback=1.
		string[] cdnHosts = [.. build.Cdns.Select(c => new Uri(c).Host).Distinct()];
		string mirrors = string.Join(' ', cdnHosts.Select((h, i) =>
			$"https://{h}/?{(i == 0 ? "" : "fallback=1&")}maxhosts=4"));
		// A pipe-separated header row naming each column and its type, then one data row for this
		// build.
		File.WriteAllText(Path.Combine(outDir, ".build.info"),
			 "Branch!STRING:0|Active!DEC:1|Build Key!HEX:16|CDN Key!HEX:16|Install Key!HEX:16|IM Size!DEC:4|" +
				 "CDN Path!STRING:0|CDN Hosts!STRING:0|CDN Servers!STRING:0|Tags!STRING:0|Armadillo!STRING:0|" +
				 "Last Activated!STRING:0|Version!STRING:0|Product!STRING:0\n" +
				 $"eu|1|{build.BuildConfig}|{build.CdnConfig}|{build.InstallKey}||tpr/wow|" +
				 $"{string.Join(' ', cdnHosts)}|{mirrors}|Windows x86_64 EU?:{build.Locale} text?:{build.Locale} speech?|||" +
				 $"{build.Version}|{build.Product}\n");
		string branchDir = Path.Combine(outDir, build.BranchFolder);
		Directory.CreateDirectory(branchDir);
		File.WriteAllText(Path.Combine(branchDir, ".flavor.info"),
			 "Product Flavor!STRING:0\n" + build.Product + "\n");
		string stale = Path.Combine(branchDir, ".build.info");
		// Removes any .build.info inside the branch folder, leaving only the copy in outDir.
		if (File.Exists(stale)) File.Delete(stale);
	}

	// ----------------------------------------------------------- helpers --
	static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
	/// <summary>
	/// ("data", "0123abcd") gives "data/01/23/0123abcd". The hash needs at least four characters.
	/// </summary>
	static string CdnPath(string kind, string hash) => $"{kind}/{hash[..2]}/{hash[2..4]}/{hash}";

	static async Task<string> FetchTextAsync(string kind, string hash, CancellationToken ct)
		=> Encoding.UTF8.GetString(await FetchAsync(CdnPath(kind, hash), null, false, ct));

	static Task<byte[]> FetchDataAsync(string hash, bool allowMissing = false, CancellationToken ct = default)
		=> FetchAsync(CdnPath("data", hash), null, allowMissing, ct);

	static Task<byte[]> FetchRangeAsync(string archive, long offset, int size, CancellationToken ct)
		=> FetchAsync(CdnPath("data", archive), (offset, size), allowMissing: false, ct);

	/// <summary>Slides a samples window instead of dividing lifetime bytes by lifetime seconds,
	/// so the readout tracks current throughput rather than converging on a session average.</summary>
	sealed class SpeedMeter : IDisposable
	{
		static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
		readonly Queue<(TimeSpan at, long bytes)> _samples = new();
		readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

		public double Sample(long totalBytes)
		{
			TimeSpan now = _clock.Elapsed;
			_samples.Enqueue((now, totalBytes));
			while (_samples.Count > 2 && now - _samples.Peek().at > Window) _samples.Dequeue();
			var first = _samples.Peek();
			double seconds = (now - first.at).TotalSeconds;
			// A span under 0.25 s returns 0. The first tick, whose span is zero, therefore reports
			// no speed instead of dividing by zero.
			return seconds > 0.25 ? (totalBytes - first.bytes) / seconds : 0;
		}

		public void Dispose() => _clock.Stop();
	}

	/// <summary>
	/// Makes three passes over every mirror, waiting 250, 500 and then 750 ms after each pass. A
	/// non-success status moves on to the next mirror without recording an error.
	/// </summary>
	static async Task<byte[]> FetchAsync(string path, (long offset, int size)? range, bool allowMissing, CancellationToken ct)
	{
		Exception last = null;
		for (int attempt = 0; attempt < 3; attempt++)
		{
			foreach (string cdn in _cdns)
			{
				ct.ThrowIfCancellationRequested();
				try
				{
					using var req = new HttpRequestMessage(HttpMethod.Get, cdn + path);
					if (range.HasValue)
						req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(range.Value.offset, range.Value.offset + range.Value.size - 1);
					using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
					if (!resp.IsSuccessStatusCode) continue; // try the next mirror
					return await resp.Content.ReadAsByteArrayAsync(ct);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
				catch (Exception ex) { last = ex; }
			}
			await Task.Delay(250 * (attempt + 1), ct);
		}
		// Once every attempt fails, allowMissing returns null. Otherwise the call throws with the
		// last error's message.
		if (allowMissing) return null;
		throw new HttpRequestException("Could not fetch " + path + (last != null ? " (" + last.Message + ")" : " (all mirrors returned an error)"));
	}
}
