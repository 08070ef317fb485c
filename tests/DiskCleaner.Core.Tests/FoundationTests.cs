using DiskCleaner.Core.Startup;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner.Core.Tests;

[Collection("DataFolder")]
public class FoundationTests
{
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1 KB")]
    [InlineData(840 * 1024, "840 KB")]
    [InlineData(1024 * 1024 - 1, "1024 KB")]
    [InlineData(1024 * 1024, "1 MB")]
    [InlineData(3L << 29, "1.5 GB")]
    public void BytesReadAsPeopleReadThem(long bytes, string expected) =>
        Assert.Equal(expected, Format.Bytes(bytes));

    [Fact]
    public void SettingsLoadBackAndABrokenFileGivesDefaults()
    {
        var s = MaintenanceSettings.Load();
        s.Theme = "Dark";
        s.Hour = 3;
        s.HiddenRecommendations.Add("tidy.env");
        s.Save();
        var back = MaintenanceSettings.Load();
        Assert.Equal("Dark", back.Theme);
        Assert.Equal(3, back.Hour);
        Assert.Contains("tidy.env", back.HiddenRecommendations);

        File.WriteAllText(Path.Combine(Env.DataDir, "settings.json"), "{ not json");
        var defaults = MaintenanceSettings.Load();
        Assert.Null(defaults.Theme);
        Assert.Equal(10, defaults.LowSpacePercent);
        Assert.Empty(defaults.HiddenRecommendations);
    }

    [Fact]
    public void AChangeRecordLoadsBackAndIsMarkedUndone()
    {
        var record = new ChangeRecord { Kind = "test", Text = "Switched off Example", Data = { ["value"] = "01" } };
        ChangeJournal.Add(record);
        var saved = Assert.Single(ChangeJournal.Load(), r => r.Id == record.Id);
        Assert.Equal("Switched off Example", saved.Text);
        Assert.Equal("01", saved.Data["value"]);
        Assert.False(saved.Undone);

        ChangeJournal.MarkUndone(saved);
        Assert.True(ChangeJournal.Load().Single(r => r.Id == record.Id).Undone);
    }

    [Fact]
    public void ACleanLogWritesItsLinesAndRaisesEachOne()
    {
        var raised = new List<string>();
        string path;
        using (var log = new CleanLog("clean"))
        {
            log.Line += raised.Add;
            log.Write("Deleted C:\\temp\\a.tmp");
            path = log.FilePath;
            using var second = new CleanLog("clean");
            Assert.NotEqual(path, second.FilePath);
        }
        var line = Assert.Single(File.ReadAllLines(path));
        Assert.EndsWith("Deleted C:\\temp\\a.tmp", line);
        Assert.Equal(new[] { line }, raised);
    }
}
