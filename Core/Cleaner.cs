/*
 * Cleans a list of cleanup items and reports what was freed. Run sorts the items by their rule's
 * CleanOrder and checks for a stop and a skip reason before each item. It then hands each target
 * to Clean, which either runs a Windows job (emptying the Recycle Bin, DISM, Delivery
 * Optimization, driver removal) or deletes or recycles files. Every path adds to one shared
 * CleanReport, and Run snapshots its counters before each item so it can log that item's share.
 * When an item throws, Run counts the error and moves on to the next item.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using DiskCleaner.Core.Tuneups;
using Microsoft.VisualBasic.FileIO;

namespace DiskCleaner.Core;

public sealed class CleanOptions
{
    /// <summary>Ask-first items go to the Recycle Bin instead of being deleted.</summary>
    public bool RecycleAskFirstItems { get; init; }
    /// <summary>A System Restore point is made before anything is cleaned.</summary>
    public bool CreateRestorePoint { get; init; }
}

public sealed class CleanReport
{
    /// <summary>
    /// Recycled bytes are kept apart from freed ones, because they still take space until the
    /// Recycle Bin is emptied.
    /// </summary>
    public long BytesFreed { get; set; }
    public long BytesRecycled { get; set; }
    /// <summary>Files in use, left where they were.</summary>
    public int FilesSkipped { get; set; }
    /// <summary>Items passed over: a program was running or administrator rights were missing.</summary>
    public int ItemsSkipped { get; set; }
    /// <summary>
    /// Counts items that threw and a failed restore point. Files left because they were in use go
    /// to FilesSkipped instead.
    /// </summary>
    public int Errors { get; set; }
    /// <summary>
    /// Set only when the token is seen between items. Once an item has started, it runs to its end.
    /// </summary>
    public bool Cancelled { get; set; }
    /// <summary>The rules that had items cleaned, not skipped.</summary>
    public HashSet<Rule> RulesCleaned { get; } = new();
}

/// <summary>
/// Fraction is the share of items started before this one. For example, the third of four items
/// reports 2/4 = 0.5.
/// </summary>
public sealed record CleanProgress(string Text, double Fraction);

public static class Cleaner
{
    /// <summary>Cleans the items, the jobs Windows does itself last. Stop is checked between
    /// items and ends the run with Cancelled; every action and problem goes to the log.</summary>
    public static CleanReport Run(IReadOnlyList<CleanupItem> items, CleanOptions options, CleanLog log,
        IProgress<CleanProgress>? progress, CancellationToken token)
    {
        var report = new CleanReport();
        if (options.CreateRestorePoint) CreateRestorePoint(log, report);
        // OrderBy is stable, so items with equal CleanOrder keep the order they were given in.
        var ordered = items.OrderBy(i => i.Rule.CleanOrder).ToList();
        for (int n = 0; n < ordered.Count; n++)
        {
            var item = ordered[n];
            var name = $"{item.Rule.Title} › {item.Label}";
            if (token.IsCancellationRequested)
            {
                report.Cancelled = true;
                log.Write($"Stopped before {name}; it and everything after it were left untouched.");
                break;
            }
            progress?.Report(new CleanProgress(name, (double)n / ordered.Count));
            if (SkipReason(item) is { } reason)
            {
                report.ItemsSkipped++;
                log.Write($"Skipped {name}: {reason}");
                continue;
            }
            // Snapshots of the running totals, so the log line below reports this item's share
            // alone.
            long freed = report.BytesFreed, recycled = report.BytesRecycled;
            int left = report.FilesSkipped;
            try
            {
                // Decided once per item, so all of its targets are either recycled or deleted
                // together.
                var recycle = WillRecycle(item, options);
                foreach (var target in item.Targets) Clean(item, target, recycle, log, report);
                // Reached only when no target threw. If a later target fails, bytes from earlier
                // targets stay counted, but the rule is not listed.
                report.RulesCleaned.Add(item.Rule);
                log.Write($"Freed {Format.Bytes(report.BytesFreed - freed)} from {name}" +
                          (report.BytesRecycled > recycled ? $"; moved {Format.Bytes(report.BytesRecycled - recycled)} to the Recycle Bin" : "") +
                          (report.FilesSkipped > left ? $"; {report.FilesSkipped - left} files in use were left" : "") + ".");
            }
            catch (Exception e)
            {
                report.Errors++;
                log.Write($"Couldn't clean {name}: {e.Message}");
            }
        }
        // Reports 1 even after a stop, so a progress bar always finishes.
        progress?.Report(new CleanProgress(report.Cancelled ? "Stopped" : "Done", 1));
        return report;
    }

    /// <summary>Recoverable items always go to the Recycle Bin, ask-first items when chosen, and
    /// the jobs Windows does itself never.</summary>
    public static bool WillRecycle(CleanupItem item, CleanOptions options) =>
        item.Targets.All(t => t.Kind is TargetKind.File or TargetKind.Folder or TargetKind.FolderContents) &&
        (item.Rule.Tier == Tier.Recoverable || (item.Rule.Tier == Tier.AskFirst && options.RecycleAskFirstItems));

    /// <summary>
    /// Returns the sentence that gets logged, or null when the item can be cleaned. The rights
    /// check comes before the process check.
    /// </summary>
    private static string? SkipReason(CleanupItem item)
    {
        if (item.Rule.NeedsAdmin && !Env.IsAdmin) return "it needs administrator rights.";
        if (item.BlockedProcess is not { } process) return null;
        var running = Process.GetProcessesByName(process);
        // Only the count of matching processes matters, so each Process handle is released at
        // once.
        foreach (var p in running) p.Dispose();
        return running.Length > 0 ? $"close {item.BlockedBy} first." : null;
    }

    private static void Clean(CleanupItem item, Target target, bool recycle, CleanLog log, CleanReport report)
    {
        switch (target.Kind)
        {
            case TargetKind.RecycleBin:
                // Read before emptying, since the bin is empty afterwards. A failed query counts
                // as 0.
                var size = RecycleBinSize(target.Path);
                // SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND
                Marshal.ThrowExceptionForHR(SHEmptyRecycleBin(IntPtr.Zero, target.Path, 0x7));
                // Counted only after the call succeeds, because ThrowExceptionForHR throws on a
                // failure HRESULT.
                report.BytesFreed += size;
                break;
            case TargetKind.Dism:
                // Nobody can tell beforehand what DISM frees; the drive's free space tells afterwards.
                var drive = new DriveInfo(DriveChoice.RootOf(target.Path));
                var before = drive.AvailableFreeSpace;
                Require("dism.exe", "/Online", "/Cleanup-Image", "/StartComponentCleanup");
                // A fresh DriveInfo reads the current free space. Math.Max stops other writes to
                // the drive from giving a negative amount: 10 GB free before and 9.9 GB after
                // counts as 0.
                report.BytesFreed += Math.Max(0, new DriveInfo(drive.Name).AvailableFreeSpace - before);
                break;
            case TargetKind.DeliveryOptimization:
                Require("powershell.exe", "-NoProfile", "-NonInteractive", "-Command", "Delete-DeliveryOptimizationCache -Force");
                // The item's scanned size is counted; nothing is measured afterwards.
                report.BytesFreed += item.Bytes;
                break;
            case TargetKind.Driver:
                var (removed, message) = DriverStore.RemoveOne(target.Path, DriverStore.DefaultBackupRoot());
                // A failed removal becomes an exception, so Run counts it as an error.
                if (!removed) throw new InvalidOperationException(message);
                log.Write(message);
                // A driver item is one package.
                report.BytesFreed += item.Bytes;
                break;
            default:
                // WillRecycle only allows recycling for file and folder targets, so the other
                // kinds never get here.
                if (recycle) Recycle(target, log, report);
                else Delete(target, log, report);
                break;
        }
    }

    /// <summary>Deletes file by file, so a file in use is left and the rest still goes.</summary>
    private static void Delete(Target target, CleanLog log, CleanReport report)
    {
        var entries = new List<FileSystemInfo>();
        // For a Folder target, the folder itself is added first, so the backward loop below
        // reaches it last. FolderContents keeps its folder.
        if (target.Kind == TargetKind.File) entries.Add(new FileInfo(target.Path));
        else
        {
            if (target.Kind == TargetKind.Folder) entries.Add(new DirectoryInfo(target.Path));
            // No token is passed here: once started, an item is cleaned to its end.
            Tree.Walk(target.Path, CancellationToken.None, (_, e) => entries.AddRange(e));
        }
        foreach (var file in entries.OfType<FileInfo>().Where(f => f.Exists))
        {
            try
            {
                // The length is read before deleting, since it can't be read afterwards.
                var bytes = Tree.Length(file);
                // FileInfo.Delete refuses read-only files, so the flag is cleared first.
                if (file.IsReadOnly) file.IsReadOnly = false;
                file.Delete();
                report.BytesFreed += bytes;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                report.FilesSkipped++;
                log.Write($"Left {file.FullName}: {e.Message}");
            }
        }
        // Folders last, innermost first; one still holding a file that was left stays too.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            if (entries[i] is not DirectoryInfo dir) continue;
            // A non-recursive Delete throws on a folder that isn't empty. The catch turns this
            // into leaving the folder in place.
            try { dir.Delete(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Recycle(Target target, CleanLog log, CleanReport report)
    {
        // For FolderContents, each top-level entry is recycled on its own and the folder itself
        // stays.
        var paths = target.Kind == TargetKind.FolderContents
            ? Directory.EnumerateFileSystemEntries(target.Path).ToList()
            : [target.Path];
        foreach (var path in paths)
        {
            // Measured before the move, and counted only if the move succeeds.
            var (bytes, _) = Tree.Measure(path, CancellationToken.None);
            try
            {
                if (Directory.Exists(path))
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                report.BytesRecycled += bytes;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                report.FilesSkipped++;
                log.Write($"Left {path}: {e.Message}");
            }
        }
    }

    private static void CreateRestorePoint(CleanLog log, CleanReport report)
    {
        // A missing restore point for lack of rights is logged but not counted as an error.
        if (!Env.IsAdmin)
        {
            log.Write("No restore point was made: that needs administrator rights.");
            return;
        }
        try
        {
            using var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var args = restore.GetMethodParameters("CreateRestorePoint");
            args["Description"] = "Prunable clean-up";
            args["RestorePointType"] = 12;   // MODIFY_SETTINGS
            args["EventType"] = 100;         // BEGIN_SYSTEM_CHANGE
            using var result = restore.InvokeMethod("CreateRestorePoint", args, null);
            var code = Convert.ToUInt32(result["ReturnValue"]);
            // A nonzero return value becomes an exception, which the catch below counts as an
            // error.
            if (code != 0) throw new InvalidOperationException($"System Restore answered with code {code}.");
            log.Write("Made a restore point.");
        }
        catch (Exception e)
        {
            report.Errors++;
            log.Write("Couldn't make a restore point: " + e.Message);
        }
    }

    /// <summary>Runs a Windows tool and throws with its last line when it fails.</summary>
    private static void Require(string exe, params string[] args)
    {
        // The message uses the text after the last newline, trimmed: output "a\nb" gives "b".
        var (code, output) = Tool.Run(exe, args);
        if (code != 0)
            throw new InvalidOperationException($"{exe} ended with code {code}: {output.Split('\n')[^1].Trim()}");
    }

    /// <summary>The bytes in the Recycle Bin of the drive with this root.</summary>
    internal static long RecycleBinSize(string root)
    {
        // cbSize must hold the struct's size. With natural alignment that is 24 bytes: a 4-byte
        // int, 4 bytes of padding, then two 8-byte longs. Any nonzero HRESULT gives 0.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(root, ref info) == 0 ? info.i64Size : 0;
    }

    // Natural alignment: the 64-bit layout of shellapi.h.
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// CharSet.Unicode passes strings as UTF-16 and binds the wide-character entry point.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);
}
