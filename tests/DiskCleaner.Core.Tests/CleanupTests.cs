using DiskCleaner.Core.Tuneups;

namespace DiskCleaner.Core.Tests;

public class CleanupTests
{
    [Fact]
    public void IsChecked_TicksEveryItem_AndRaisesSelectionChanged()
    {
        var rule = new Rule { Id = "test", Tier = Tier.AskFirst };
        rule.SetItems([new CleanupItem { Bytes = 10 }, new CleanupItem { Bytes = 20 }, new CleanupItem { Bytes = 5, SizeUnknown = true }]);
        int raised = 0;
        rule.SelectionChanged += (_, _) => raised++;

        rule.IsChecked = true;

        Assert.All(rule.Items, i => Assert.True(i.IsSelected));
        Assert.Equal((1, 3, 30L), (raised, rule.SelectedCount, rule.SelectedBytes));
        rule.Items[0].IsSelected = false;
        Assert.Equal((2, false, 20L), (raised, rule.IsChecked, rule.SelectedBytes));
    }

    [Fact]
    public void Run_DeletesTheTargets_AndTotalsTheBytesFreed()
    {
        var dir = TestData.NewDir();
        var file = Put(dir, "old.log", 100);
        var temp = Path.Combine(dir, "temp");
        Put(temp, "a.tmp", 200);
        Put(Path.Combine(temp, "sub"), "b.tmp", 300);
        var output = Path.Combine(dir, "out");
        Put(Path.Combine(output, "deep"), "c.bin", 400);
        var rule = Rule(Tier.Safe, (file, TargetKind.File), (temp, TargetKind.FolderContents), (output, TargetKind.Folder));

        using var log = new CleanLog("test");
        var report = Cleaner.Run(rule.Items, new CleanOptions(), log, null, default);

        Assert.False(File.Exists(file));
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
        Assert.False(Directory.Exists(output));
        Assert.Equal((1000L, 0, 0, false), (report.BytesFreed, report.FilesSkipped, report.Errors, report.Cancelled));
    }

    [Fact]
    public void Run_StopsBetweenItems_WhenCancelled()
    {
        var dir = TestData.NewDir();
        var first = Put(dir, "1.tmp", 10);
        var second = Put(dir, "2.tmp", 10);
        var rule = Rule(Tier.Safe, (first, TargetKind.File), (second, TargetKind.File));
        using var cts = new CancellationTokenSource();

        using var log = new CleanLog("test");
        // Stop is pressed while the first item is being cleaned.
        var report = Cleaner.Run(rule.Items, new CleanOptions(), log, new Now<CleanProgress>(_ => cts.Cancel()), cts.Token);

        Assert.True(report.Cancelled);
        Assert.False(File.Exists(first));
        Assert.True(File.Exists(second));
        Assert.Equal(10, report.BytesFreed);
    }

    [Theory]
    [InlineData(Tier.Recoverable, false, TargetKind.File, true)]
    [InlineData(Tier.AskFirst, true, TargetKind.Folder, true)]
    [InlineData(Tier.AskFirst, false, TargetKind.Folder, false)]
    [InlineData(Tier.Safe, true, TargetKind.FolderContents, false)]
    [InlineData(Tier.Recoverable, true, TargetKind.RecycleBin, false)]
    public void WillRecycle_ByTierOptionAndKind(Tier tier, bool recycleAskFirst, TargetKind kind, bool expected)
    {
        var item = Rule(tier, ("x", kind)).Items[0];
        Assert.Equal(expected, Cleaner.WillRecycle(item, new CleanOptions { RecycleAskFirstItems = recycleAskFirst }));
    }

    [Fact]
    public void LargeFiles_FindsA200MBFile_AndPassesOverASmallerOne()
    {
        var dir = TestData.NewDir();
        var big = Sparse(Path.Combine(dir, "a", "b"), "big.iso", 200L << 20);
        Sparse(Path.Combine(dir, "c"), "small.iso", (200L << 20) - 1);

        var (files, folders) = LargeFiles.Scan(dir, null, default);

        Assert.Equal(big, Assert.Single(files).Path);
        Assert.Equal("200 MB", files[0].SizeText);
        // Largest first: a and a\b hold the big file, c the smaller one; the root itself isn't listed.
        Assert.Equal([200L << 20, 200L << 20, (200L << 20) - 1], folders.Select(f => f.Bytes));
        Assert.Equal(Path.Combine(dir, "c"), folders[2].Path);
    }

    [Fact]
    public void BuildFolders_FindsEachProjectsOutput_AndItsLastBuild()
    {
        var dir = TestData.NewDir();
        var rust = Path.Combine(dir, "code", "rusty");
        Put(rust, "Cargo.toml", 0);
        Put(Path.Combine(rust, "src"), "main.rs", 50);
        var built = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Put(Path.Combine(rust, "target", "debug"), "rusty", 1000), built);
        var web = Path.Combine(dir, "code", "web");
        Put(web, "web.csproj", 0);
        Put(Path.Combine(web, "bin", "Debug"), "web.dll", 300);
        Put(Path.Combine(web, "obj"), "project.assets.json", 200);
        // Inside build output (never a second find) and a target with no project beside it.
        Put(Path.Combine(web, "bin", "pkg"), "Cargo.toml", 0);
        Put(Path.Combine(web, "bin", "pkg", "target"), "x", 0);
        Put(Path.Combine(dir, "notes", "target"), "todo.txt", 10);

        var outputs = BuildOutputs.Find(dir, default);
        var items = RuleCatalog.ProjectItems(outputs, default).OrderBy(i => i.Label).ToList();

        Assert.Equal([Path.Combine(rust, "target"), Path.Combine(web, "bin"), Path.Combine(web, "obj")], outputs.Order());
        Assert.Equal(["rusty", "web"], items.Select(i => i.Label));
        Assert.Equal((1000L, built), (items[0].Bytes, items[0].LastUsed.ModifiedUtc));
        Assert.Equal((500L, 2), (items[1].Bytes, items[1].Targets.Count));
        Assert.All(items.SelectMany(i => i.Targets), t => Assert.Equal(TargetKind.Folder, t.Kind));
    }

    [Theory]
    [InlineData(10L << 30, false)]
    [InlineData((10L << 30) - 1, true)]
    public void LowDrives_AreThoseUnderTheShareFree(long free, bool low)
    {
        var drives = AutoMaintenance.LowDrives([new AutoMaintenance.LowDrive("C:", free, 100L << 30)], 10);
        Assert.Equal(low, drives.Count == 1);
        if (low) Assert.Equal("C: 10 GB free of 100 GB", drives[0].Text);
    }

    internal static Rule Rule(Tier tier, params (string Path, TargetKind Kind)[] items)
    {
        var rule = new Rule { Id = "test", Category = RuleCatalog.Categories[0], Tier = tier, Title = "Test" };
        rule.SetItems(items.Select(t => new CleanupItem { Label = t.Path, Targets = { new Target { Path = t.Path, Kind = t.Kind } } }));
        return rule;
    }

    internal static string Put(string dir, string name, int bytes)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>A file of that length that takes no space: SetLength leaves a hole.</summary>
    private static string Sparse(string dir, string name, long length)
    {
        var path = Put(dir, name, 0);
        using var stream = new FileStream(path, FileMode.Open);
        stream.SetLength(length);
        return path;
    }

    private sealed class Now<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

[Collection("DataFolder")]
public class CleanupSettingsTests
{
    [Fact]
    public async Task Scan_ReportsEachRuleOnce_WithItsItems_AndAFailingRulesError()
    {
        var dir = TestData.NewDir();
        var cache = Path.Combine(dir, "cache");
        CleanupTests.Put(cache, "a", 1000);
        CleanupTests.Put(Path.Combine(cache, "sub"), "b", 500);
        var log = CleanupTests.Put(dir, "app.log", 70);
        IEnumerable<CleanupItem> Cache(ScanContext c) =>
            [RuleCatalog.Item("Cache", [new Target { Path = cache, Kind = TargetKind.FolderContents }], c.Token)!];
        IEnumerable<CleanupItem> Failing(ScanContext c)
        {
            yield return RuleCatalog.Item("Log", [new Target { Path = log, Kind = TargetKind.File }], c.Token)!;
            throw new IOException("The drive went away.");
        }
        Rule Make(string id, Tier tier, Func<ScanContext, IEnumerable<CleanupItem>> discover) =>
            new() { Id = id, Category = RuleCatalog.Categories[0], Tier = tier, Title = id, Discover = discover };
        // Safe mode is on and Pro locked, so the last two are left out.
        var rules = new List<Rule>
        {
            Make("test.cache", Tier.Safe, Cache), Make("test.failing", Tier.Regenerates, Failing),
            Make("test.ask", Tier.AskFirst, Cache), Make("dev.buildoutputs", Tier.Safe, Cache),
        };

        var results = new List<ScanResult>();
        await Scanner.ScanAsync(rules, null, default, results.Add);

        Assert.Equal(["test.cache", "test.failing"], results.Select(r => r.Rule.Id));
        var found = Assert.Single(results[0].Items);
        Assert.Equal((1500L, true, (string?)null), (found.Bytes, found.IsSelected, results[0].Error));
        Assert.Equal(70, Assert.Single(results[1].Items).Bytes);
        Assert.Equal("The drive went away.", results[1].Error);
    }

    [Fact]
    public void DriveChoice_CoversAnItemOnlyWhenAllItsDrivesAreIncluded()
    {
        var item = new CleanupItem { Targets = { new Target { Path = @"C:\Temp" }, new Target { Path = @"d:\Cache" } } };
        var onC = new CleanupItem { Targets = { new Target { Path = @"C:\Temp" } } };
        try
        {
            Assert.True(DriveChoice.Set(@"D:\", false));
            Assert.False(DriveChoice.Set(@"D:\", false));
            Assert.False(DriveChoice.IsIncluded(@"D:\"));
            Assert.False(DriveChoice.Covers(item));
            Assert.True(DriveChoice.Covers(onC));
        }
        finally { Assert.True(DriveChoice.Set(@"D:\", true)); }
        Assert.True(DriveChoice.Covers(item));
    }
}
