using DiskCleaner.Core.Cloud;

namespace DiskCleaner.Core.Tests;

public class CloudTests
{
    private static readonly DateTime Old = DateTime.UtcNow.AddDays(-100);

    private static void Write(string root, string relative, int bytes, DateTime modifiedUtc)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, modifiedUtc);
    }

    [Fact]
    public void ScanTotalsEachTopLevelFolderAndTheLooseFiles()
    {
        var root = TestData.NewDir();
        Write(root, "Docs/old.txt", 1000, Old);
        Write(root, "Docs/deep/new.txt", 500, DateTime.UtcNow);
        Write(root, "Code/app/Cargo.toml", 10, Old);
        Write(root, "Code/app/target/debug/app", 2000, Old);
        Write(root, "Code/app/src/main.rs", 300, DateTime.UtcNow);
        Write(root, "top.txt", 50, Old);

        var sync = new SyncRoot("OneDrive", root);
        var folders = CloudFiles.Scan(sync, 60, CancellationToken.None);

        var rows = folders.ToDictionary(f => f.Name);
        Assert.Equal(3, rows.Count);
        Assert.All(folders, f => Assert.Same(sync, f.Root));
        var docs = rows["Docs"];
        Assert.Equal((1500L, 1500L, 1000L, 0L), (docs.TotalBytes, docs.LocalBytes, docs.FreeableBytes, docs.BuildOutputBytes));
        var code = rows["Code"];
        Assert.Equal((2310L, 2310L, 2010L, 2000L), (code.TotalBytes, code.LocalBytes, code.FreeableBytes, code.BuildOutputBytes));
        var loose = folders.Single(f => f.Path == root);
        Assert.Equal((50L, 50L, 0L), (loose.TotalBytes, loose.FreeableBytes, loose.BuildOutputBytes));
    }

    [Theory]
    [InlineData(0, true, true)]                     // plain local file
    [InlineData(0x00080000, true, false)]           // "Always keep on this device"
    [InlineData(0x00400000 | 0x400, false, false)]  // online-only placeholder (recall on data access)
    [InlineData(0x1000, false, false)]              // offline
    public void OnlyLocalUnpinnedOldFilesAreFreeable(int attributes, bool local, bool freeable)
    {
        var files = new[]
        {
            new FileFacts(Path.Combine("r", "a"), 100, (FileAttributes)attributes, Old),
            new FileFacts(Path.Combine("r", "recent"), 7, 0, DateTime.UtcNow),
        };

        var t = CloudFiles.Tally(files, DateTime.UtcNow.AddDays(-30), []);

        Assert.Equal(107, t.Total);
        Assert.Equal(local ? 107 : 7, t.Local);
        Assert.Equal(freeable ? 100 : 0, t.Freeable);
    }
}
