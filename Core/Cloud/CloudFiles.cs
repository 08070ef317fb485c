using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using DiskCleaner.Core.Startup;
using Microsoft.Win32;

namespace DiskCleaner.Core.Cloud;

/// <summary>What FreeUp did: the bytes that really became online-only and the sentence shown.</summary>
public sealed record FreeUpResult(long BytesFreed, string Message);

/// <summary>A file as a scan sees it.</summary>
internal readonly record struct FileFacts(string Path, long Length, FileAttributes Attributes, DateTime LastWriteUtc);

/// <summary>The files in Windows cloud folders (OneDrive and other sync apps) and making old ones online-only.</summary>
public static class CloudFiles
{
    // Cloud file attributes .NET has no names for.
    internal const FileAttributes Pinned = (FileAttributes)0x00080000;
    internal const FileAttributes Unpinned = (FileAttributes)0x00100000;
    internal const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    // The attributes SetFileAttributesW accepts; the others a placeholder reports (reparse point,
    // sparse, recall) make it fail with an invalid parameter.
    private const FileAttributes Settable = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System
        | FileAttributes.Archive | FileAttributes.Temporary | FileAttributes.Offline | FileAttributes.NotContentIndexed
        | Pinned | Unpinned;

    private const string TopLevelName = "(files at the top level)";

    [DllImport("ntdll.dll")]
    private static extern sbyte RtlSetProcessPlaceholderCompatibilityMode(sbyte mode);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder output, int size, IntPtr reserved);

    /// <summary>
    /// Lets this process see cloud placeholders as they are (PHCM_EXPOSE_PLACEHOLDERS), so that
    /// reading their sizes and attributes never downloads them. Never throws.
    /// </summary>
    public static void ExposePlaceholders()
    {
        // Windows before 1803 lacks the call and other systems lack ntdll: then there is nothing to expose.
        try { RtlSetProcessPlaceholderCompatibilityMode(2); }
        catch (Exception) { }
    }

    /// <summary>The sync roots Windows has registered for this user (SyncRootManager), OneDrive's included.</summary>
    public static List<SyncRoot> Roots()
    {
        var roots = new List<SyncRoot>();
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        using var manager = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager");
        if (manager == null || sid == null) return roots;
        foreach (var id in manager.GetSubKeyNames())
        {
            using var key = manager.OpenSubKey(id);
            using var users = key?.OpenSubKey("UserSyncRoots");
            if (users?.GetValue(sid) is not string path || !Directory.Exists(path)) continue;
            path = Path.TrimEndingDirectorySeparator(path);
            if (roots.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            roots.Add(new SyncRoot(ProviderName(id, key!.GetValue("DisplayNameResource") as string), path));
        }
        return roots;
    }

    // The display name is plain text or an indirect "@file,-id" resource; the id starts with the
    // provider ("OneDrive!S-1-5-…!Personal|…") when neither gives a name.
    private static string ProviderName(string id, string? display)
    {
        if (display?.StartsWith('@') == true)
        {
            var text = new StringBuilder(260);
            display = SHLoadIndirectString(display, text, text.Capacity, IntPtr.Zero) == 0 ? text.ToString() : null;
        }
        return string.IsNullOrWhiteSpace(display) ? id.Split('!')[0] : display;
    }

    /// <summary>One row per top-level folder of the root, and one for the files lying at the root.</summary>
    public static List<CloudFolder> Scan(SyncRoot root, int days, CancellationToken token)
    {
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var buildOutputs = BuildOutputs.Find(root.Path, token);
        var rows = new List<(string Name, string Path, bool TopLevelOnly)>();
        foreach (var dir in Directory.EnumerateDirectories(root.Path, "*", Options(false)).Order(StringComparer.CurrentCultureIgnoreCase))
            rows.Add((Path.GetFileName(dir), dir, false));
        rows.Add((TopLevelName, root.Path, true));

        var folders = new List<CloudFolder>();
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            var t = Tally(Files(row.Path, !row.TopLevelOnly), cutoff, buildOutputs);
            folders.Add(new CloudFolder
            {
                Root = root, Name = row.Name, Path = row.Path, TopLevelOnly = row.TopLevelOnly,
                TotalBytes = t.Total, LocalBytes = t.Local, FreeableBytes = t.Freeable, BuildOutputBytes = t.BuildOutput,
            });
        }
        return folders;
    }

    /// <summary>Sums the files: all, those stored here, those that can be freed, and those in build output.</summary>
    internal static (long Total, long Local, long Freeable, long BuildOutput) Tally(
        IEnumerable<FileFacts> files, DateTime cutoffUtc, IReadOnlyList<string> buildOutputs)
    {
        long total = 0, local = 0, freeable = 0, buildOutput = 0;
        foreach (var f in files)
        {
            total += f.Length;
            if (IsLocal(f.Attributes)) local += f.Length;
            if (IsFreeable(f, cutoffUtc)) freeable += f.Length;
            if (buildOutputs.Any(d => f.Path.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                buildOutput += f.Length;
        }
        return (total, local, freeable, buildOutput);
    }

    /// <summary>The file's data is on this PC: it isn't fetched from the cloud when read.</summary>
    internal static bool IsLocal(FileAttributes a) => (a & (RecallOnDataAccess | FileAttributes.Offline)) == 0;

    /// <summary>Stored here, unchanged since the cutoff and not marked "Always keep on this device".</summary>
    internal static bool IsFreeable(FileFacts f, DateTime cutoffUtc) =>
        IsLocal(f.Attributes) && (f.Attributes & Pinned) == 0 && f.LastWriteUtc <= cutoffUtc;

    /// <summary>
    /// Marks the freeable files of the folders online-only, so the sync app frees their space, and
    /// records each folder handled. Counts only the files that really became online-only.
    /// </summary>
    public static FreeUpResult FreeUp(IReadOnlyList<CloudFolder> folders, int days, IProgress<string> progress, CancellationToken token)
    {
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var changed = new List<FileFacts>();
        int failed = 0;
        foreach (var folder in folders)
        {
            var mine = new List<FileFacts>();
            foreach (var f in Files(folder.Path, !folder.TopLevelOnly))
            {
                if (token.IsCancellationRequested) break;
                if (!IsFreeable(f, cutoff)) continue;
                progress.Report($"{folder.Name}: {Path.GetFileName(f.Path)}");
                if (SetPin(f.Path, keep: false)) mine.Add(f);
                else failed++;
            }
            if (mine.Count > 0) Record(folder, mine);
            changed.AddRange(mine);
            if (token.IsCancellationRequested) break;
        }

        // The sync app frees the data on its own after the attribute changes; give it a little
        // while, then count what it has freed.
        var pending = changed.ToList();
        long freed = 0;
        int freedCount = 0;
        var until = DateTime.UtcNow.AddSeconds(20);
        while (pending.Count > 0)
        {
            foreach (var f in pending.Where(f => AttributesOf(f.Path) is { } a && !IsLocal(a)).ToList())
            {
                freed += f.Length;
                freedCount++;
                pending.Remove(f);
            }
            if (pending.Count == 0 || DateTime.UtcNow > until) break;
            progress.Report("Waiting for the sync app to free the space…");
            if (token.WaitHandle.WaitOne(500)) break;
        }

        if (changed.Count == 0 && failed == 0)
            return new FreeUpResult(0, token.IsCancellationRequested
                ? "Stopped before any file was changed."
                : $"No files unchanged for {days}+ days were left to make online-only.");
        var message = $"Made {Format.Bytes(freed)} in {FileCount(freedCount)} online-only.";
        if (pending.Count > 0)
            message += $" {FileCount(pending.Count)} ({Format.Bytes(pending.Sum(f => f.Length))}) are marked online-only but still on this PC; the sync app frees them shortly.";
        if (failed > 0)
            message += $" {FileCount(failed)} couldn't be changed (open in another program or not yours to change).";
        if (token.IsCancellationRequested)
            message += " Stopped before the rest.";
        return new FreeUpResult(freed, message);
    }

    /// <summary>Undoes "cloud.freeup": marks the files to be kept on this device again, so they download.</summary>
    internal static string Undo(ChangeRecord record)
    {
        var files = record.Data.TryGetValue("list", out var list) ? JsonFile.Read<List<string>>(list) : null;
        if (files == null)
            return "Couldn't undo: the list of files made online-only is missing.";
        int kept = files.Count(f => SetPin(f, keep: true));
        if (kept == 0 && files.Count > 0)
            return "Couldn't undo: none of those files could be changed; they may have been moved or deleted.";
        ChangeJournal.MarkUndone(record);
        return $"Undone: {FileCount(kept)} in {record.Data.GetValueOrDefault("folder")} will download again and stay on this device.";
    }

    // One record per folder; the file list is kept beside the journal, since it can be long.
    private static void Record(CloudFolder folder, List<FileFacts> files)
    {
        var where = $"{folder.Root.Provider}\\{folder.Name}";
        var record = new ChangeRecord
        {
            Kind = "cloud.freeup",
            Text = $"Made {Format.Bytes(files.Sum(f => f.Length))} in {where} online-only",
        };
        var list = Path.Combine(Env.DataDir, "cloud", record.Id + ".json");
        JsonFile.Write(list, files.Select(f => f.Path).ToList());
        record.Data["list"] = list;
        record.Data["folder"] = where;
        ChangeJournal.Add(record);
    }

    /// <summary>Online-only (unpinned set, pinned cleared) or kept on this device (the reverse).</summary>
    private static bool SetPin(string path, bool keep)
    {
        try
        {
            var a = File.GetAttributes(path) & Settable;
            File.SetAttributes(path, keep ? (a | Pinned) & ~Unpinned : (a | Unpinned) & ~Pinned);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static FileAttributes? AttributesOf(string path)
    {
        try { return File.GetAttributes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string FileCount(int n) => n == 1 ? "1 file" : $"{n:N0} files";

    // System entries are passed over: they include desktop.ini and the junctions Windows keeps in
    // profile folders, which would be counted twice or loop.
    private static EnumerationOptions Options(bool recurse) =>
        new() { RecurseSubdirectories = recurse, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };

    private static IEnumerable<FileFacts> Files(string dir, bool recurse) =>
        new FileSystemEnumerable<FileFacts>(dir,
            (ref FileSystemEntry e) => new FileFacts(e.ToFullPath(), e.Length, e.Attributes, e.LastWriteTimeUtc.UtcDateTime),
            Options(recurse))
        { ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory };
}
