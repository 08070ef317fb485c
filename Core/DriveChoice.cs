using DiskCleaner.Core.Tuneups;

namespace DiskCleaner.Core;

/// <summary>Which drives Scan looks on; the left-out ones are saved in the settings.</summary>
public static class DriveChoice
{
    /// <param name="root">A drive root with its trailing backslash, "C:\".</param>
    public static bool IsIncluded(string root) =>
        !MaintenanceSettings.Load().ExcludedDrives.Contains(root, StringComparer.OrdinalIgnoreCase);

    /// <summary>Saves whether Scan looks on the drive; true when the saved choice changed.</summary>
    public static bool Set(string root, bool include)
    {
        var settings = MaintenanceSettings.Load();
        var changed = include
            ? settings.ExcludedDrives.RemoveAll(d => d.Equals(root, StringComparison.OrdinalIgnoreCase)) > 0
            : !settings.ExcludedDrives.Contains(root, StringComparer.OrdinalIgnoreCase);
        if (!changed) return false;
        if (!include) settings.ExcludedDrives.Add(root);
        settings.Save();
        return true;
    }

    /// <summary>Every target of the item is on an included drive.</summary>
    public static bool Covers(CleanupItem item) => Covers(item, MaintenanceSettings.Load().ExcludedDrives);

    internal static bool Covers(CleanupItem item, List<string> excluded) =>
        item.Targets.All(t => !excluded.Contains(RootOf(t.Path), StringComparer.OrdinalIgnoreCase));

    /// <summary>"C:\" for any path on C:, read the same way on every system; "" for a name
    /// that is not a path (a driver package).</summary>
    internal static string RootOf(string path) =>
        path.Length >= 2 && path[1] == ':' ? char.ToUpperInvariant(path[0]) + @":\" : Path.GetPathRoot(path) ?? "";
}
