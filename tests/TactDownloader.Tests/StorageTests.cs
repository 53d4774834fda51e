using TactDownloader;

namespace TactDownloader.Tests;

public class StorageTests
{
    [Fact]
    public void StampIsCompleteOnlyForThisVersionAtTheCurrentRevision()
    {
        string dir = Directory.CreateTempSubdirectory("tact").FullName;
        string stamp = Path.Combine(dir, "Data", TactClient.StampFileName);
        var build = new BuildManifest { Version = "1.2.3.4" };
        // A missing stamp reads as no version at revision 0.
        Assert.Equal((null, 0), TactClient.ReadStamp(dir));
        Assert.False(TactClient.IsComplete(dir, build));

        Directory.CreateDirectory(Path.GetDirectoryName(stamp));
        File.WriteAllText(stamp, "1.2.3.4|2");
        Assert.True(TactClient.IsComplete(dir, build));
        // A stamp without a revision reads as revision 1.
        File.WriteAllText(stamp, "1.2.3.4");
        Assert.Equal(("1.2.3.4", 1), TactClient.ReadStamp(dir));
        Assert.False(TactClient.IsComplete(dir, build));
        File.WriteAllText(stamp, "1.2.3.5|2");
        Assert.False(TactClient.IsComplete(dir, build));
    }

    [Fact]
    public void CascWriterResumesFromShardsAndJournal()
    {
        string dir = Directory.CreateTempSubdirectory("tact").FullName;
        string data = Path.Combine(dir, "Data", "data", "data.000");
        byte[] Key(byte b) => Enumerable.Repeat(b, 16).ToArray();
        string Hex(byte[] key) => Convert.ToHexString(key).ToLowerInvariant();

        using (var writer = new CascWriter(dir))
        {
            writer.Add(Key(1), [1, 2, 3]);
            writer.WriteIndexes();
            writer.Add(Key(4), [6]);
            writer.WriteIndexes(); // a second commit goes to new shards, never over the first ones
            Assert.Equal(16, Directory.GetFiles(Path.GetDirectoryName(data), "??00000002.idx").Length);
            writer.Add(Key(2), [4, 5]); // only in the journal
        }
        long length = new FileInfo(data).Length;
        // This entry starts at the end of data.000 and claims 40 bytes.
        File.AppendAllText(Path.Combine(dir, "Data", "data", ".tactjournal"), $"{Hex(Key(3))} 0 {length} 40\n");

        using (var writer = new CascWriter(dir, true))
        {
            Assert.True(writer.ContinuedExisting);
            // Keys 1 and 4 come from the shards and key 2 from the journal, which makes 3; key 3
            // is rejected.
            Assert.Equal(3, writer.PreexistingEntries);
            Assert.True(writer.Contains(Hex(Key(1))));
            Assert.True(writer.Contains(Hex(Key(2))));
            Assert.False(writer.Contains(Hex(Key(3)))); // runs past the data file
            writer.Add(Key(1), [9, 9]);
        }
        // Adding key 1 again leaves the data file at its old length.
        Assert.Equal(length, new FileInfo(data).Length);
    }
}
