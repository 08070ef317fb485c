using System.Security;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner.Core;

/// <summary>What one rule found; Error is set when it failed, with what it found before that.</summary>
public sealed record ScanResult(Rule Rule, List<CleanupItem> Items, string? Error);

public static class Scanner
{
    /// <summary>Runs each rule's Discover over the included drives, one rule after another, and
    /// hands each rule's result to onResult as it finishes. Ask-first rules are left out while
    /// safe mode is on, and the Pro rules while Pro is locked.</summary>
    /// <exception cref="OperationCanceledException">When stopped.</exception>
    public static Task ScanAsync(IReadOnlyList<Rule> rules, IProgress<string>? progress,
        CancellationToken token, Action<ScanResult> onResult) => Task.Run(() =>
    {
        var excluded = MaintenanceSettings.Load().ExcludedDrives;
        var context = new ScanContext
        {
            Roots = Env.LocalDrives().Select(d => d.RootDirectory.FullName)
                .Where(r => !excluded.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList(),
            Token = token,
        };
        foreach (var rule in rules)
        {
            if ((rule.Tier == Tier.AskFirst && SafeMode.Current.IsOn) ||
                (Pro.Rules.Contains(rule.Id) && !Pro.Current.IsUnlocked)) continue;
            token.ThrowIfCancellationRequested();
            progress?.Report($"Scanning: {rule.Title}…");
            var items = new List<CleanupItem>();
            string? error = null;
            try
            {
                // Added one at a time, so a rule that fails part-way keeps what it found.
                foreach (var item in rule.Discover(context))
                {
                    if (!DriveChoice.Covers(item, excluded)) continue;
                    // Safe items start ticked: nothing you'd notice goes with them.
                    item.IsSelected = rule.Tier == Tier.Safe;
                    items.Add(item);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                error = e.Message;
            }
            token.ThrowIfCancellationRequested();
            onResult(new ScanResult(rule, items, error));
        }
    }, token);
}

/// <summary>The one walk through folders that measuring, finding and deleting share.</summary>
internal static class Tree
{
    // Cloud files that are online only take no space here.
    private const FileAttributes NotLocal =
        FileAttributes.Offline | (FileAttributes)0x40000 | Cloud.CloudFiles.RecallOnDataAccess;

    /// <summary>Hands the entries of root and of each folder under it to each, parents before
    /// their contents. Links are listed but never followed; folders it can't read are passed
    /// over; enter can keep it out of a folder.</summary>
    public static void Walk(string root, CancellationToken token,
        Action<DirectoryInfo, FileSystemInfo[]> each, Func<DirectoryInfo, bool>? enter = null)
    {
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        while (stack.TryPop(out var dir))
        {
            token.ThrowIfCancellationRequested();
            FileSystemInfo[] entries;
            try { entries = dir.GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { continue; }
            each(dir, entries);
            foreach (var sub in entries.OfType<DirectoryInfo>())
                if (!IsLink(sub) && (enter?.Invoke(sub) ?? true))
                    stack.Push(sub);
        }
    }

    /// <summary>A symbolic link or junction; a cloud placeholder folder is a reparse point too, but no link.</summary>
    public static bool IsLink(FileSystemInfo entry) =>
        entry.Attributes.HasFlag(FileAttributes.ReparsePoint) && entry.LinkTarget != null;

    /// <summary>The bytes a file takes on this PC.</summary>
    public static long Length(FileInfo file) => (file.Attributes & NotLocal) != 0 ? 0 : file.Length;

    /// <summary>The bytes of a file or of everything in a folder, and the newest write time in it.</summary>
    public static (long Bytes, DateTime Newest) Measure(string path, CancellationToken token)
    {
        var file = new FileInfo(path);
        if (file.Exists) return (Length(file), file.LastWriteTimeUtc);
        long bytes = 0;
        var newest = DateTime.MinValue;
        Walk(path, token, (_, entries) =>
        {
            foreach (var f in entries.OfType<FileInfo>())
            {
                bytes += Length(f);
                if (f.LastWriteTimeUtc > newest) newest = f.LastWriteTimeUtc;
            }
        });
        return (bytes, newest);
    }
}
