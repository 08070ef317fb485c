/*
 * Runs a fixed list of named checks, each a lambda that reads one Windows source (drive info, the
 * storage WMI class, two event logs, a MemoryMonitor sample, a registry key) and passes plain
 * values to an internal deciding method that builds HealthItems. The public Run hands that list to
 * the internal Run. The internal Run catches any failure as one incomplete item, so the remaining
 * checks still run. Each deciding method returns at least one item, a Good one through Fine when
 * nothing is wrong. Level turns a count into a status.
 */
using System.Diagnostics.Eventing.Reader;
using System.Management;
using DiskCleaner.Core.Memory;
using Microsoft.Win32;
using static DiskCleaner.Core.Health.HealthStatus;

namespace DiskCleaner.Core.Health;

/// <summary>
/// The PC's check-up: free space, the drives' own health, crashing programs, unexpected shutdowns,
/// memory and a restart Windows Update waits for. Each check reads Windows' records, then hands
/// plain figures or records to the method that decides, which tests call with their own data.
/// </summary>
public static class HealthCheck
{
    /// <summary>
    /// Sets both the event query's look-back window and the "last 30 days" wording, so changing it
    /// keeps them in step.
    /// </summary>
    private const int Days = 30;

    /// <summary>Runs every check. One that can't read gives an incomplete item; the rest still run.</summary>
    public static List<HealthItem> Run() => Run(
    [
        ("space", "free space", () => Space(Env.LocalDrives().Select(d => (d.Name, d.AvailableFreeSpace, d.TotalSize)))),
        ("disks", "the drives' health", () => Disks(ReadDisks())),
        ("crashes", "for crashing programs", () => Crashes(ReadEvents("Application", "Application Error", 1000,
            e => (e.Properties.Count > 0 ? e.Properties[0].Value as string ?? "" : "", e.TimeCreated ?? DateTime.Now)))),
        ("shutdowns", "for unexpected shutdowns", () => [Shutdowns(ReadEvents("System", "Microsoft-Windows-Kernel-Power", 41,
            e => e.TimeCreated ?? DateTime.Now))]),
        ("memory", "memory", () =>
        {
            // A fresh monitor is made and disposed per check; Memory reads only the commit
            // figures, so the first-sample gap in its paging rate doesn't matter here.
            using var m = new MemoryMonitor();
            return [Memory(m.Snapshot())];
        }),
        ("restart", "for a pending restart", () =>
        {
            // Only the key's existence matters: OpenSubKey returns null when it is missing, which
            // reads as no restart waiting.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            return [Restart(key is not null)];
        }),
    ]);

    /// <summary>
    /// Items come back in the checks' order, and one check may add several items.
    /// </summary>
    internal static List<HealthItem> Run(IEnumerable<(string Area, string What, Func<List<HealthItem>> Check)> checks)
    {
        var items = new List<HealthItem>();
        foreach (var (area, what, check) in checks)
        {
            // check() builds its whole list before AddRange, so a check that throws adds none of
            // its items, only the fallback below.
            try { items.AddRange(check()); }
            catch (Exception ex)
            {
                // Incomplete makes StatusText read "Not checked" whatever Status says.
                items.Add(new HealthItem
                {
                    Area = area, Status = Notice, Incomplete = true,
                    Title = "Couldn't check " + what,
                    Summary = "It couldn't read Windows' records: " + ex.Message,
                    Detail = "Press Check to try again.",
                });
            }
        }
        return items;
    }

    /// <summary>A warning below 10% free, a problem below 5%: one item per drive that is short,
    /// or one Good item for all of them.</summary>
    internal static List<HealthItem> Space(IEnumerable<(string Name, long Free, long Total)> drives)
    {
        // Drives that report no size (Total 0) are skipped so the percentage never divides by
        // zero.
        var items = new List<HealthItem>();
        var roomy = new List<string>();
        foreach (var (name, free, total) in drives.Where(d => d.Total > 0))
        {
            // Turns "C:\" into "C:" for titles.
            var drive = name.TrimEnd('\\');
            // For example, 40 GB free of 500 GB is 8%, a Warning; 20 GB is 4%, a Problem; 60 GB is
            // 12% and counts as roomy.
            double pct = free * 100.0 / total;
            var figures = $"{Format.Bytes(free)} free of {Format.Bytes(total)} ({pct:0.#}%).";
            // Roomy drives are named only in the Good item, so they go unmentioned once any drive
            // is short.
            if (pct >= 10) { roomy.Add($"{drive} {Format.Bytes(free)} free"); continue; }
            items.Add(new HealthItem
            {
                Area = "space", Status = pct < 5 ? Problem : Warning,
                Title = pct < 5 ? $"{drive} is almost full" : $"{drive} is running low on space",
                Summary = figures,
                Detail = "Windows and programs slow down or fail to update when a drive fills up. " +
                         "Clean up removes caches and temporary files.",
                ActionText = "Open Clean up", Action = "tab:Clean",
            });
        }
        // With no drives at all, roomy is empty too, and the Good item says so.
        if (items.Count == 0)
            items.Add(Fine("space", "Drives have room", roomy.Count == 0 ? "No drive to check." : string.Join(", ", roomy) + "."));
        return items;
    }

    /// <summary>Reads MSFT_PhysicalDisk: its HealthStatus is 0 healthy, 1 warning, 2 unhealthy.</summary>
    private static List<(string Name, int Status)> ReadDisks()
    {
        // MSFT_PhysicalDisk lives in the Storage namespace, not the default root\cimv2.
        using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
            "SELECT FriendlyName, HealthStatus FROM MSFT_PhysicalDisk");
        using var found = searcher.Get();
        // A drive without a friendly name is shown as "A drive".
        return found.Cast<ManagementBaseObject>()
            .Select(o => (o["FriendlyName"] as string ?? "A drive", Convert.ToInt32(o["HealthStatus"])))
            .ToList();
    }

    /// <summary>A problem for each drive Windows' storage reports with a warning or as unhealthy.</summary>
    internal static List<HealthItem> Disks(IReadOnlyCollection<(string Name, int Status)> disks)
    {
        // Only statuses 1 and 2 produce items, both as Problem; 0 or any other value is treated as
        // no fault.
        var items = disks.Where(d => d.Status is 1 or 2).Select(d => new HealthItem
        {
            Area = "disks", Status = Problem,
            Title = $"{d.Name} reports a fault",
            Summary = d.Status == 2
                ? "Windows' storage check says this drive is unhealthy: it may fail soon."
                : "Windows' storage check has a warning about this drive: it may be wearing out.",
            Detail = "Back up what's on it now. Settings' disk page shows its details.",
            ActionText = "Open disk settings", Action = "ms-settings:disksandvolumes",
        }).ToList();
        // The count covers every drive read, so an empty read gives "0 drives".
        if (items.Count == 0)
            items.Add(Fine("disks", "Drives report healthy",
                $"Windows' storage check finds no fault on {disks.Count} drive{(disks.Count == 1 ? "" : "s")}."));
        return items;
    }

    /// <summary>The log's events of one source and id in the last 30 days, picked into plain values.</summary>
    private static List<T> ReadEvents<T>(string log, string provider, int id, Func<EventRecord, T> pick)
    {
        // 30 days is 2,592,000,000 ms, past int's range, hence the long arithmetic.
        long ms = Days * 24L * 3600 * 1000;
        var query = new EventLogQuery(log, PathType.LogName,
            $"*[System[Provider[@Name='{provider}'] and (EventID={id}) and TimeCreated[timediff(@SystemTime) <= {ms}]]]");
        using var reader = new EventLogReader(query);
        var list = new List<T>();
        // Each record is disposed right after pick, so pick must copy out plain values rather than
        // keep the record.
        for (var e = reader.ReadEvent(); e is not null; e = reader.ReadEvent())
            using (e) list.Add(pick(e));
        return list;
    }

    /// <summary>Crash records grouped by program: a warning from 3 crashes, a problem from 10;
    /// one item per such program, or one Good item.</summary>
    internal static List<HealthItem> Crashes(IEnumerable<(string Program, DateTime When)> crashes)
    {
        // Records with no program name are dropped. Names group without regard to case, and each
        // group shows the first record's spelling. With Level(count, 3, 10), 2 crashes is Good and
        // filtered out, 3 to 9 is a Warning and 10 or more a Problem; the most frequent crasher
        // comes first. Subject drops the extension, so "app.exe" filters as "app".
        var items = crashes.Where(c => c.Program.Length > 0)
            .GroupBy(c => c.Program, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.Key, Count: g.Count(), Last: g.Max(c => c.When), Status: Level(g.Count(), 3, 10)))
            .Where(g => g.Status != Good)
            .OrderByDescending(g => g.Count)
            .Select(g => new HealthItem
            {
                Area = "crashes", Status = g.Status,
                Title = $"{g.Name} keeps crashing",
                Summary = $"It crashed {g.Count} times in the last {Days} days, most recently on {g.Last:d MMMM}.",
                Detail = "Updating the program, or uninstalling and installing it again, often fixes this.",
                ActionText = "Open in Programs", Action = "tab:Programs",
                Subject = Path.GetFileNameWithoutExtension(g.Name),
            }).ToList();
        // One Good item stands in for all programs when none reached three crashes.
        if (items.Count == 0)
            items.Add(Fine("crashes", "No program keeps crashing", $"No program crashed repeatedly in the last {Days} days."));
        return items;
    }

    /// <summary>Kernel-Power 41 events: a warning from one, a problem from three.</summary>
    internal static HealthItem Shutdowns(IReadOnlyCollection<DateTime> times) => times.Count == 0
        ? Fine("shutdowns", "No unexpected shutdowns", $"Windows has shut down properly for the last {Days} days.")
        : new HealthItem
        {
            Area = "shutdowns", Status = Level(times.Count, 1, 3),
            Title = "Windows shut down unexpectedly",
            Summary = $"It happened {(times.Count == 1 ? "once" : times.Count + " times")} in the last {Days} days, " +
                      $"most recently on {times.Max():d MMMM}.",
            Detail = "A power cut or a held power button explains one. If you didn't cause it, " +
                     "overheating, the power supply or a driver may be at fault.",
        };

    /// <summary>The Memory page's thresholds: commit at 90% of its limit is a problem, at 75% a warning.</summary>
    internal static HealthItem Memory(MemorySnapshot s)
    {
        // Uses MemoryMonitor's constants so both pages agree; a ratio of 0.80 is a Warning, 0.92 a
        // Problem.
        var status = s.CommitRatio >= MemoryMonitor.CommitCritical ? Problem : s.CommitRatio >= MemoryMonitor.CommitTight ? Warning : Good;
        var figures = $"Programs have committed {Format.Bytes(s.CommitUsed)} of the {Format.Bytes(s.CommitLimit)} " +
                      $"Windows can hand out ({s.CommitRatio * 100:0}%).";
        // The figures sentence is the summary whether the status is good or not.
        return status == Good
            ? Fine("memory", "Memory has room", figures)
            : new HealthItem
            {
                Area = "memory", Status = status,
                Title = status == Problem ? "Memory is nearly used up" : "Memory is getting tight",
                Summary = figures,
                Detail = "When it runs out, programs slow down, fail or close. The Memory tab shows what uses it.",
                ActionText = "Open Memory", Action = "tab:Memory",
            };
    }

    /// <summary>
    /// A waiting restart is only ever a Warning.
    /// </summary>
    internal static HealthItem Restart(bool pending) => !pending
        ? Fine("restart", "No restart waiting", "Windows Update isn't waiting for a restart.")
        : new HealthItem
        {
            Area = "restart", Status = Warning,
            Title = "Restart to finish updates",
            Summary = "Windows Update has installed updates that take effect only after a restart.",
            Detail = "Until then some fixes aren't applied, and Windows may restart on its own outside active hours.",
            ActionText = "Open Windows Update", Action = "ms-settings:windowsupdate",
        };

    /// <summary>
    /// count must reach many for a Problem and few for a Warning; with few 3 and many 10, a count
    /// of 5 is a Warning.
    /// </summary>
    private static HealthStatus Level(int count, int few, int many) =>
        count >= many ? Problem : count >= few ? Warning : Good;

    /// <summary>
    /// Good items carry no detail, button or action.
    /// </summary>
    private static HealthItem Fine(string area, string title, string summary) =>
        new() { Area = area, Status = HealthStatus.Good, Title = title, Summary = summary };
}
