using Microsoft.AspNetCore.Builder;
using TactCdn;
using TactDownloader;

namespace TactDownloader.Tests;

/// <summary>Installs against the CDN stand-in on 127.0.0.1. One class, so that no two installs run at once.</summary>
public class InstallTests : IAsyncLifetime
{
    private readonly string _content = Directory.CreateTempSubdirectory("tact").FullName;
    private readonly string _repo = Directory.CreateTempSubdirectory("tact").FullName;
    private readonly string _install = Directory.CreateTempSubdirectory("tact").FullName;
    private readonly Dictionary<string, byte[]> _files = new();
    private WebApplication _cdn;
    private string _live;

    private sealed class Recorder : List<TactProgress>, IProgress<TactProgress>
    {
        public void Report(TactProgress value)
        {
            // The lock keeps reports that arrive concurrently from corrupting the list.
            lock (this) Add(value);
        }
    }

    public async Task InitializeAsync()
    {
        // A fixed seed makes the file contents the same on every run.
        var random = new Random(1);
        foreach (var (path, size) in new[] { ("Wow.exe", 200_000), ("Interface/AddOns/readme.txt", 300), ("WTF/Config.wtf", 10) })
        {
            _files[path] = new byte[size];
            random.NextBytes(_files[path]);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_content, path)));
            File.WriteAllBytes(Path.Combine(_content, path), _files[path]);
        }
        // Port 0 lets the OS choose a free port, so the real port has to be read back from Urls.
        _cdn = await Cdn.ServeAsync(_repo, 0);
        _live = $"http://127.0.0.1:{new Uri(_cdn.Urls.First()).Port}/tpr/wow/";
        // Publishing has to wait until the server is up, because the live URL carries the port it
        // was given.
        Cdn.Publish(_content, _repo, _live);
    }

    public async Task DisposeAsync() => await _cdn.DisposeAsync();

    private BuildManifest Build() => BuildManifest.Parse(File.ReadAllText(Path.Combine(_repo, "gamebuild.xml")));

    [Fact]
    public async Task InstallWritesStorageLooseFilesAndMetadata()
    {
        var build = Build();
        var progress = new Recorder();
        await TactClient.DownloadAsync(_install, build, progress);

        foreach (var (path, bytes) in _files)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_install, "_classic_era_", path)));
        string data = Path.Combine(_install, "Data");
        Assert.True(File.Exists(Path.Combine(data, "data", "data.000")));
        // Each index commit writes 16 .idx shards, as StorageTests also checks.
        Assert.Equal(16, Directory.GetFiles(Path.Combine(data, "data"), "*.idx").Length);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(data, "indices"), "*.index").Length);
        foreach (string hash in new[] { build.BuildConfig, build.CdnConfig })
            Assert.True(File.Exists(Path.Combine(data, "config", hash[..2], hash[2..4], hash)));
        Assert.True(File.Exists(Path.Combine(_install, ".build.info")));
        Assert.True(File.Exists(Path.Combine(_install, "_classic_era_", ".flavor.info")));
        // The stamp is the version followed by revision 2.
        Assert.Equal($"{build.Version}|2", File.ReadAllText(Path.Combine(data, TactClient.StampFileName)));
        Assert.Equal(100, progress[^1].Percent);
        Assert.True(TactClient.IsComplete(_install, build));
    }

    [Fact]
    public async Task SecondInstallReusesStoredFiles()
    {
        var build = Build();
        await TactClient.DownloadAsync(_install, build, null);
        // Removing the stamp makes the second run go through the install again instead of stopping
        // at the completeness check.
        File.Delete(Path.Combine(_install, "Data", TactClient.StampFileName));
        string data = Path.Combine(_install, "Data", "data", "data.000");
        long length = new FileInfo(data).Length;

        var progress = new Recorder();
        await TactClient.DownloadAsync(_install, build, progress);
        Assert.Contains(progress, p => p.Phase.StartsWith("Reusing"));
        // An unchanged length shows that nothing was appended to data.000.
        Assert.Equal(length, new FileInfo(data).Length);
        Assert.True(TactClient.IsComplete(_install, build));
    }

    [Fact]
    public async Task DeadMirrorIsPassedOverAndMissingFileFails()
    {
        // Nothing listens on the first mirror, so the install only succeeds if it moves on to the
        // live one.
        Cdn.Publish(_content, _repo, $"http://127.0.0.1:{FormatTests.FreePort()}/tpr/wow/", _live);
        var build = Build();
        await TactClient.DownloadAsync(_install, build, null);
        Assert.True(TactClient.IsComplete(_install, build));

        string download = new TactConfig(File.ReadAllText(Path.Combine(_repo, "tpr", "wow", "config", build.BuildConfig[..2], build.BuildConfig[2..4], build.BuildConfig))).Cdn("download");
        File.Delete(Path.Combine(_repo, "tpr", "wow", "data", download[..2], download[2..4], download));
        // A fresh directory has nothing stored, so the deleted file must be fetched and its
        // absence must fail the install.
        string other = Directory.CreateTempSubdirectory("tact").FullName;
        await Assert.ThrowsAsync<InvalidDataException>(() => TactClient.DownloadAsync(other, build, null));
        // A failed install leaves no stamp behind.
        Assert.Null(TactClient.ReadStamp(other).version);
    }
}
