/*
 * Checks HealthCheck's rules by passing it plain values rather than live system state: drive
 * tuples for free space, crash records per program, a memory snapshot for commit charge, and named
 * check delegates for the runner. Because the inputs are fixed, each threshold, status and wording
 * can be asserted exactly.
 */
using DiskCleaner.Core.Health;
using DiskCleaner.Core.Memory;

namespace DiskCleaner.Core.Tests;

public class HealthTests
{
    /// <summary>
    /// With 1000 bytes total, 100 free is exactly 10% and still Good. 99 and 50 free are Warning,
    /// and 49, below 5%, is a Problem.
    /// </summary>
    [Theory]
    [InlineData(100, HealthStatus.Good)]
    [InlineData(99, HealthStatus.Warning)]
    [InlineData(50, HealthStatus.Warning)]
    [InlineData(49, HealthStatus.Problem)]
    public void DriveSpaceFollowsTheTenAndFivePercentLines(long free, HealthStatus expected)
    {
        // D: has 50% free, so only C: can raise an item. When C: is fine as well, the test still
        // expects exactly one Good item, and that item has no action.
        var items = HealthCheck.Space([("C:\\", free, 1000), ("D:\\", 500, 1000)]);

        var item = Assert.Single(items);
        Assert.Equal(expected, item.Status);
        Assert.Equal("space", item.Area);
        if (expected == HealthStatus.Good) Assert.Null(item.Action);
        else
        {
            Assert.StartsWith("C: ", item.Title);
            Assert.Equal("tab:Clean", item.Action);
        }
    }

    [Fact]
    public void CrashRecordsMakeOneItemPerProgram()
    {
        var day = new DateTime(2025, 5, 1);
        // Ten Chrome.exe crashes on 1 to 10 May and one lowercase chrome.exe crash are expected to
        // merge into a single Chrome item counting 11. So names compare without case and drop
        // .exe, and the summary cites the latest day, 1 May plus 9.
        var crashes = Enumerable.Range(0, 10).Select(i => ("Chrome.exe", day.AddDays(i)))
            .Concat(Enumerable.Range(0, 3).Select(i => ("tool.exe", day)))
            .Concat(Enumerable.Range(0, 2).Select(i => ("rare.exe", day)))
            .Append(("chrome.exe", day.AddDays(-3)))
            .ToList();

        var items = HealthCheck.Crashes(crashes);

        Assert.Equal(2, items.Count);
        Assert.Equal(("Chrome", HealthStatus.Problem, "tab:Programs"), (items[0].Subject, items[0].Status, items[0].Action));
        Assert.Contains("11 times", items[0].Summary);
        Assert.Contains("10 May", items[0].Summary);
        Assert.Equal(("tool", HealthStatus.Warning), (items[1].Subject, items[1].Status));

        // When no program crashes often enough, Crashes is expected to return one Good item rather
        // than an empty list.
        var none = Assert.Single(HealthCheck.Crashes(crashes.Where(c => c.Item1 == "rare.exe")));
        Assert.Equal(HealthStatus.Good, none.Status);
    }

    [Theory]
    [InlineData(90, HealthStatus.Problem)]
    [InlineData(89, HealthStatus.Warning)]
    [InlineData(75, HealthStatus.Warning)]
    [InlineData(74, HealthStatus.Good)]
    public void CommitChargeUsesTheMemoryPagesThresholds(long used, HealthStatus expected)
    {
        // used << 30 turns the GB count into bytes against a 100 GB limit. So 90 GB used is a
        // Problem, 75 to 89 is a Warning and 74 is Good.
        var item = HealthCheck.Memory(new MemorySnapshot { CommitUsed = used << 30, CommitLimit = 100L << 30 });

        Assert.Equal(expected, item.Status);
        Assert.Equal(expected == HealthStatus.Good ? null : "tab:Memory", item.Action);
        Assert.Contains($"{used} GB of the 100 GB", item.Summary);
    }

    [Fact]
    public void ACheckThatThrowsIsIncompleteAndTheOthersStillRun()
    {
        // The first check throws. Run is expected to turn that into an Incomplete item below
        // Warning that keeps its area and ends with the exception message, and then still run the
        // restart check.
        var items = HealthCheck.Run(
        [
            ("disks", "the drives' health", () => throw new UnauthorizedAccessException("Access is denied.")),
            ("restart", "for a pending restart", () => [HealthCheck.Restart(true)]),
        ]);

        Assert.Equal(2, items.Count);
        Assert.True(items[0].Incomplete);
        Assert.Equal("disks", items[0].Area);
        Assert.True(items[0].Status < HealthStatus.Warning);
        Assert.EndsWith("Access is denied.", items[0].Summary);
        Assert.False(items[1].Incomplete);
        Assert.Equal(("restart", HealthStatus.Warning), (items[1].Area, items[1].Status));
    }
}
