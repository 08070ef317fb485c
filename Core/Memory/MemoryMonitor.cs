using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskCleaner.Core.Memory;

/// <summary>Samples RAM, commit, paging and the running apps.</summary>
public sealed class MemoryMonitor : IDisposable
{
    // The page's own thresholds (MemoryState): commit at 90% is critical and at 75% tight; RAM at 90% is full.
    public const double CommitCritical = 0.90, CommitTight = 0.75, RamFull = 0.90;
    // An app holding a quarter of the RAM is worth naming.
    internal const double LargeShare = 0.25;

    private static readonly string[] Runtimes = { "vmmem", "vmmemwsl", "vmwp", "virtualboxvm", "vmware-vmx" };
    private static readonly string[] HelperWords = { "helper", "service", "update", "agent", "crashpad", "webview" };

    private readonly PerformanceCounter? _pages;
    private bool _primed;
    // Reading a file's version information each sample would be slow, so products are kept by path.
    private readonly Dictionary<string, string?> _products = new(StringComparer.OrdinalIgnoreCase);

    public MemoryMonitor()
    {
        // Performance counters can be switched off or damaged; the page then shows paging as measuring.
        try { _pages = new PerformanceCounter("Memory", "Pages/sec", readOnly: true); }
        catch (Exception) { _pages = null; }
    }

    /// <summary>Takes one sample.</summary>
    public MemorySnapshot Snapshot()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new Win32Exception();
        if (!GetPerformanceInfo(out var perf, (uint)Marshal.SizeOf<PerformanceInformation>())) throw new Win32Exception();
        long page = (long)perf.PageSize;

        // A rate needs two readings: the first one only primes the counter.
        double? pagesPerSec = null;
        if (_pages is not null)
        {
            float value = _pages.NextValue();
            if (_primed) pagesPerSec = value;
            _primed = true;
        }

        var groups = GroupProcesses(ReadProcesses());
        var s = new MemorySnapshot
        {
            TotalRam = (long)status.TotalPhys,
            AvailableRam = (long)status.AvailPhys,
            CommitUsed = (long)perf.CommitTotal * page,
            CommitLimit = (long)perf.CommitLimit * page,
            // The commit limit is the RAM plus the page files, so the difference is their size.
            PageFile = Math.Max(0, ((long)perf.CommitLimit - (long)perf.PhysicalTotal) * page),
            PagesPerSec = pagesPerSec,
            Groups = groups,
        };
        var top = groups.FirstOrDefault();
        s.Insights.AddRange(Assess(s.RamRatio, s.CommitRatio, s.TotalRam, top?.Name, top?.PrivateBytes ?? 0));
        return s;
    }

    public void Dispose() => _pages?.Dispose();

    private List<ProcessRecord> ReadProcesses()
    {
        var records = new List<ProcessRecord>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // Process 0 is the idle time, not a program.
                if (p.Id == 0) continue;
                // A process that exits or refuses while being read is left out; the rest still count.
                try
                {
                    var path = ImagePath(p.Id);
                    records.Add(new ProcessRecord(p.Id, p.ProcessName, path, path is null ? null : ProductOf(path), p.PrivateMemorySize64));
                }
                catch (Exception) { }
            }
        }
        return records;
    }

    private string? ProductOf(string path)
    {
        if (_products.TryGetValue(path, out var product)) return product;
        try { product = FileVersionInfo.GetVersionInfo(path).ProductName; }
        catch (Exception) { product = null; }
        return _products[path] = product;
    }

    // Limited query rights are enough for the path and are granted for most processes, even
    // elevated ones, where reading the main module is refused.
    private static string? ImagePath(int id)
    {
        using var handle = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, id);
        if (handle.IsInvalid) return null;
        var buffer = new char[1024];
        uint size = (uint)buffer.Length;
        return QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
    }

    /// <summary>Groups processes by the app they belong to (the product named in the executable,
    /// else the executable), private bytes summed, largest first, each Key once.</summary>
    public static List<AppGroup> GroupProcesses(IEnumerable<ProcessRecord> processes) =>
        processes.Select(p => (Record: p, Id: Identify(p)))
            .GroupBy(x => x.Id.Key)
            .Select(g =>
            {
                var first = g.First().Id;
                return new AppGroup(g.Key, first.Name, first.Special, g.Min(x => x.Id.Kind),
                    g.Select(x => x.Record).ToList(),
                    g.Select(x => x.Id.Exe).ToHashSet(StringComparer.OrdinalIgnoreCase));
            })
            .OrderByDescending(a => a.PrivateBytes)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static (string Key, string Name, string Exe, AppKind Kind, SpecialAction Special) Identify(ProcessRecord p)
    {
        // Windows paths are split by hand: on other systems a backslash is not a separator.
        var exe = p.ExePath is { Length: > 0 } path ? path[(path.LastIndexOfAny(['\\', '/']) + 1)..]
                : p.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p.Name : p.Name + ".exe";
        var stem = Path.GetFileNameWithoutExtension(exe);
        var lower = stem.ToLowerInvariant();
        var product = p.Product?.Trim() ?? "";
        // Windows' own programs share one product name, so they are told apart by executable, as
        // are programs that name no product.
        bool windows = product.Replace("®", "").Contains("Windows Operating System", StringComparison.OrdinalIgnoreCase);
        bool byExe = windows || product.Length == 0;
        var key = byExe ? "exe:" + lower : "app:" + product.ToLowerInvariant();
        var name = byExe ? stem : product;

        if (lower is "vmmem" or "vmmemwsl") return (key, name, exe, AppKind.Runtime, SpecialAction.ShutdownWsl);
        if (lower == "explorer") return (key, name, exe, AppKind.App, SpecialAction.RestartExplorer);
        var kind = Runtimes.Contains(lower) ? AppKind.Runtime
                 : windows || p.ExePath is null ? AppKind.Background
                 : HelperWords.Any(lower.Contains) ? AppKind.Helper
                 : AppKind.App;
        return (key, name, exe, kind, SpecialAction.None);
    }

    /// <summary>The sentences about a sample: tight commit, full RAM, and the largest app when it
    /// holds a large share of the RAM.</summary>
    internal static List<Insight> Assess(double ramRatio, double commitRatio, long totalRam, string? largestName, long largestBytes)
    {
        var insights = new List<Insight>();
        if (commitRatio >= CommitCritical)
            insights.Add(new($"Commit is at {Percent(commitRatio)}: Windows has almost no memory left to promise, so apps may fail to open or crash. Close apps you don't need.", Severity.Attention));
        else if (commitRatio >= CommitTight)
            insights.Add(new($"Commit is at {Percent(commitRatio)}, so memory is getting tight. Closing a large app gives room back.", Severity.Watch));
        if (ramRatio >= RamFull)
            insights.Add(new($"RAM is {Percent(ramRatio)} full, so Windows moves memory to the page file and apps may feel slow.", Severity.Watch));
        if (largestName is not null && totalRam > 0 && (double)largestBytes / totalRam >= LargeShare)
            insights.Add(new($"{largestName} holds {Format.Bytes(largestBytes)}, {Percent((double)largestBytes / totalRam)} of your RAM. Closing it frees the most.", Severity.Watch));
        return insights;
    }

    // Cut rather than rounded, so a figure just under a threshold never reads as the threshold.
    private static string Percent(double ratio) => Math.Floor(ratio * 100 + 1e-9) + "%";

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public uint Size;
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache,
            KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PerformanceInformation info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int id);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, [Out] char[] name, ref uint size);
}
