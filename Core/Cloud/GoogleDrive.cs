using System.Security;
using DiskCleaner.Core.Startup;
using Microsoft.Win32;

namespace DiskCleaner.Core.Cloud;

/// <summary>Google Drive for desktop as the Cloud files tab shows it.</summary>
public sealed class GoogleDriveInfo
{
    /// <summary>The content cache's size limit in kilobytes; null when Drive decides.</summary>
    public long? LimitKb { get; init; }
    /// <summary>The folder Drive keeps its cache in.</summary>
    public string CachePath { get; init; } = "";
    /// <summary>What that folder holds.</summary>
    public long CacheBytes { get; init; }

    public string CacheText => $"{Format.Bytes(CacheBytes)} cached in {CachePath}";
}

/// <summary>Google Drive for desktop's cache limit, read from and written to its settings in the registry.</summary>
public static class GoogleDrive
{
    private const string KeyPath = @"Software\Google\DriveFS";
    private const string LimitValue = "ContentCacheMaxKbytes";

    /// <summary>Its settings and cache, or null when Google Drive for desktop is not set up for this user.</summary>
    public static GoogleDriveInfo? Detect()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key == null) return null;
        var path = key.GetValue("ContentCachePath") is string custom && custom.Length > 0
            ? Environment.ExpandEnvironmentVariables(custom)
            : Path.Combine(Env.Local, "Google", "DriveFS");
        return new GoogleDriveInfo
        {
            LimitKb = ReadLimit(key),
            CachePath = path,
            CacheBytes = Tree.Measure(path, default).Bytes,
        };
    }

    /// <summary>Sets the cache limit (null removes it), records the old one and returns the sentence shown.</summary>
    public static string SetLimit(long? bytes)
    {
        long? kb = bytes / 1024;
        try
        {
            long? old;
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath)) old = ReadLimit(key);
            Write(kb);
            ChangeJournal.Add(new ChangeRecord
            {
                Kind = "cloud.gdrivelimit",
                Text = kb == null ? "Removed Google Drive's cache limit" : $"Limited Google Drive's cache to {Describe(kb)}",
                Data = { ["old"] = old?.ToString() ?? "" },
            });
            return (kb == null ? "Google Drive's cache limit is removed" : $"Google Drive's cache is now limited to {Describe(kb)}")
                + ". It takes effect the next time Google Drive starts.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            return "Couldn't change Google Drive's cache limit: " + e.Message;
        }
    }

    /// <summary>Undoes "cloud.gdrivelimit": writes the old limit back.</summary>
    internal static string Undo(ChangeRecord record)
    {
        long? old = long.TryParse(record.Data.GetValueOrDefault("old"), out var kb) ? kb : null;
        try { Write(old); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            return "Couldn't undo: " + e.Message;
        }
        ChangeJournal.MarkUndone(record);
        return $"Undone: Google Drive's cache limit is back to {Describe(old)}. It takes effect the next time Google Drive starts.";
    }

    internal static string Describe(long? kb) => kb is long k ? Format.Bytes(k * 1024) : "no limit";

    // Written as a QWORD here; a DWORD or text set by hand or by policy tools is read too.
    private static long? ReadLimit(RegistryKey? key) => key?.GetValue(LimitValue) switch
    {
        long l => l,
        int i => (uint)i,
        string s when long.TryParse(s, out var n) => n,
        _ => null,
    };

    private static void Write(long? kb)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (kb is long k) key.SetValue(LimitValue, k, RegistryValueKind.QWord);
        else key.DeleteValue(LimitValue, throwOnMissingValue: false);
    }
}
