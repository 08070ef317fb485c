/*
 * Tests how process records become per-app memory rows, how RAM and commit ratios become insights,
 * and how a group's processes are ended. GroupProcesses builds groups with a Key that stays stable
 * across samples, CopyFrom refreshes a group from a later sample, Assess grades the ratios, and
 * MemoryActions.End stops a group's processes and reports in a sentence.
 */
using System.Diagnostics;
using DiskCleaner.Core.Memory;

namespace DiskCleaner.Core.Tests;

public class MemoryTests
{
    private const long Mb = 1L << 20;
    private const string Win = "Microsoft® Windows® Operating System";

    /// <summary>
    /// Two calls with different pidBase values differ only in process ids and in the first chrome's
    /// size. The null path and description of vmmemWSL and the trailing space in one Chrome
    /// description test how odd metadata is grouped.
    /// </summary>
    private static List<ProcessRecord> Sample(int pidBase, long chromeMb) =>
    [
        new(pidBase + 1, "chrome", @"C:\Program Files\Google\Chrome\Application\chrome.exe", "Google Chrome", chromeMb * Mb),
        new(pidBase + 2, "chrome", @"C:\Program Files\Google\Chrome\Application\chrome.exe", "Google Chrome", 300 * Mb),
        new(pidBase + 3, "chrome_crashpad_handler", @"C:\Program Files\Google\Chrome\Application\chrome_crashpad_handler.exe", "Google Chrome ", 2 * Mb),
        new(pidBase + 4, "explorer", @"C:\Windows\explorer.exe", Win, 150 * Mb),
        new(pidBase + 5, "vmmemWSL", null, null, 2048 * Mb),
        new(pidBase + 6, "svchost", @"C:\Windows\System32\svchost.exe", Win, 40 * Mb),
        new(pidBase + 7, "svchost", @"C:\Windows\System32\svchost.exe", Win, 60 * Mb),
        new(pidBase + 8, "GoogleUpdate", @"C:\Program Files (x86)\Google\Update\GoogleUpdate.exe", "Google Update", 5 * Mb),
    ];

    [Fact]
    public void Grouping_MakesOneRowPerApp_WithSpecialActionsAndKinds()
    {
        var groups = MemoryMonitor.GroupProcesses(Sample(100, 1200));

        // Rows are expected largest first. vmmemWSL is 2048 MB; Chrome is 1200+300+2 = 1502 MB
        // over three processes despite the trailing space; explorer is 150; the two svchost come
        // to 40+60 = 100; GoogleUpdate is 5.
        Assert.Equal(new[] { "vmmemWSL", "Google Chrome", "explorer", "svchost", "Google Update" }.ToList(),
            groups.Select(g => g.Name).ToList());
        var chrome = groups[1];
        Assert.Equal(1502 * Mb, chrome.PrivateBytes);
        Assert.Equal("3 processes", chrome.ProcessText);
        Assert.Equal(AppKind.App, chrome.Kind);
        Assert.True(chrome.ExeNames.SetEquals(["CHROME.exe", "chrome_crashpad_handler.exe"]));
        Assert.Equal((Severity.Heavy, "Heavy"), (chrome.Severity, chrome.SeverityText));
        Assert.Equal((AppKind.App, SpecialAction.RestartExplorer), (groups[2].Kind, groups[2].Special));
        Assert.Equal((AppKind.Runtime, SpecialAction.ShutdownWsl), (groups[0].Kind, groups[0].Special));
        Assert.Equal((AppKind.Background, 100 * Mb), (groups[3].Kind, groups[3].PrivateBytes));
        Assert.Equal(AppKind.Helper, groups[4].Kind);

        // The next sample has new process ids and sizes, but each app keeps its key.
        var next = MemoryMonitor.GroupProcesses(Sample(900, 5000));
        // Keys are compared as sorted sets because the row order changes: at 5000 MB Chrome moves
        // to first. CopyFrom then brings it to 5000+300+2 = 5302 MB, which grades Severe.
        Assert.Equal(groups.Select(g => g.Key).Order(), next.Select(g => g.Key).Order());
        Assert.Equal("Google Chrome", next[0].Name);
        chrome.CopyFrom(next[0]);
        Assert.Equal((5302 * Mb, Severity.Severe), (chrome.PrivateBytes, chrome.Severity));
    }

    [Theory]
    [InlineData(0.50, 0.90, 0.10, "Attention")]
    [InlineData(0.50, 0.8999, 0.10, "Watch")]
    [InlineData(0.50, 0.75, 0.10, "Watch")]
    [InlineData(0.89, 0.7499, 0.249, "")]
    [InlineData(0.90, 0.50, 0.10, "Watch")]
    [InlineData(0.50, 0.50, 0.25, "Watch")]
    [InlineData(0.95, 0.95, 0.40, "Attention Watch Watch")]
    public void Insights_FollowThePageThresholds(double ram, double commit, double share, string expected)
    {
        long total = 16L << 30;
        // The expected string lists insight severities in order. Commit at 0.90 gives Attention
        // and 0.75 to 0.8999 gives Watch; RAM at 0.90 gives Watch; a 25% share gives Watch. RAM
        // 0.89, commit 0.7499 and a 24.9% share give nothing.
        var insights = MemoryMonitor.Assess(ram, commit, total, "Google Chrome", (long)(share * total));

        Assert.Equal(expected, string.Join(" ", insights.Select(i => i.Severity)));
        if (commit == 0.90) Assert.StartsWith("Commit is at 90%:", insights[0].Text);
        if (share == 0.25) Assert.Equal("Google Chrome holds 4 GB, 25% of your RAM. Closing it frees the most.", insights[0].Text);
    }

    [Fact]
    public void End_StopsEveryProcessOfTheGroup_AndSaysSo()
    {
        // Starts a real sleep process for End to stop. A second End on the same group, after the
        // process has exited, is expected to report that it had already closed rather than fail.
        using var sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var group = MemoryMonitor.GroupProcesses([new ProcessRecord(sleep.Id, sleep.ProcessName, "/usr/bin/sleep", null, Mb)])[0];

        var message = MemoryActions.End(group);

        Assert.Equal("Ended sleep: 1 process stopped.", message);
        Assert.True(sleep.WaitForExit(5000));
        Assert.Equal("sleep had already closed.", MemoryActions.End(group));
    }
}
