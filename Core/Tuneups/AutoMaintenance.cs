namespace DiskCleaner.Core.Tuneups;

/// <summary>The weekly run: a scheduled task starts the app with --auto, which cleans the Safe
/// categories and warns when a drive is nearly full.</summary>
public static class AutoMaintenance
{
    /// <summary>A drive running low on space.</summary>
    public sealed record LowDrive(string Name, long FreeBytes, long TotalBytes)
    {
        public string Text => $"{Name} {Format.Bytes(FreeBytes)} free of {Format.Bytes(TotalBytes)}";
    }

    /// <summary>The task AutoToggle_Click turns on and off.</summary>
    private static string TaskPath => $@"\{Path.GetFileName(Env.DataDir)}\Weekly maintenance";

    /// <summary>Scans the Safe rules, cleans all they find, saves when it ran and what it did,
    /// and returns that as a sentence.</summary>
    public static async Task<string> RunAsync()
    {
        var items = new List<CleanupItem>();
        var rules = RuleCatalog.Create().Where(r => r.Tier == Tier.Safe).ToList();
        await Scanner.ScanAsync(rules, null, CancellationToken.None, r =>
        {
            r.Rule.SetItems(r.Items);
            items.AddRange(r.Items);
        });
        string summary;
        if (items.Count == 0) summary = "Nothing needed cleaning.";
        else
        {
            using var log = new CleanLog("auto");
            var report = Cleaner.Run(items, new CleanOptions(), log, null, CancellationToken.None);
            Pro.Current.RecordFreed(report.BytesFreed);
            var categories = report.RulesCleaned.Count;
            summary = $"Freed {Format.Bytes(report.BytesFreed)} from {categories} Safe categor{(categories == 1 ? "y" : "ies")}." +
                      (report.Errors > 0 ? " Some items had problems; the log lists them." : "");
        }
        var settings = MaintenanceSettings.Load();
        settings.LastRun = DateTime.Now;
        settings.LastSummary = summary;
        settings.Save();
        return summary;
    }

    /// <summary>The fixed drives with less than this share free.</summary>
    public static List<LowDrive> LowDrives(int percent) =>
        LowDrives(Env.LocalDrives().Select(d => new LowDrive(d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize)), percent);

    internal static List<LowDrive> LowDrives(IEnumerable<LowDrive> drives, int percent) =>
        drives.Where(d => d.FreeBytes * 100.0 < d.TotalBytes * (double)percent).ToList();

    /// <summary>The exe sits where installs put it: under Program Files or the user's
    /// LocalAppData\Programs. A copy run from Downloads shouldn't be scheduled.</summary>
    public static bool IsInstalledCopy(string? exePath) =>
        exePath != null && new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Env.Local, "Programs"),
        }.Any(dir => dir.Length > 0 &&
            Path.GetFullPath(exePath).StartsWith(Path.TrimEndingDirectorySeparator(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>The weekly task exists and is enabled.</summary>
    public static bool IsEnabled()
    {
        var (code, xml) = Tool.Run("schtasks.exe", "/Query", "/TN", TaskPath, "/XML");
        // The XML is the same in every language; a task is enabled unless its settings say not.
        return code == 0 && !xml.Contains("<Enabled>false</Enabled>");
    }

    /// <summary>Creates or replaces the task that starts the exe with --auto: every week on day
    /// at hour when weekly, otherwise every day at hour. Returns the sentence the window shows.</summary>
    public static string Enable(string? exePath, DayOfWeek day, int hour, bool weekly, string taskPath)
    {
        if (exePath == null) return "Couldn't turn on weekly maintenance: Prunable's program file wasn't found.";
        var (code, output) = Tool.Run("schtasks.exe", [.. CreateArgs(exePath, day, hour, weekly, taskPath)]);
        return code == 0
            ? $"Turned on weekly maintenance: every {(weekly ? day.ToString() : "day")} at {hour:00}:00."
            : "Couldn't turn on weekly maintenance: " + output;
    }

    internal static List<string> CreateArgs(string exePath, DayOfWeek day, int hour, bool weekly, string taskPath)
    {
        List<string> args = ["/Create", "/F", "/TN", taskPath, "/TR", $"\"{exePath}\" --auto", "/ST", $"{hour:00}:00"];
        args.AddRange(weekly ? ["/SC", "WEEKLY", "/D", day.ToString()[..3].ToUpperInvariant()] : ["/SC", "DAILY"]);
        return args;
    }

    /// <summary>Deletes the task. Returns the sentence the window shows.</summary>
    public static string Disable(string taskPath)
    {
        var (code, output) = Tool.Run("schtasks.exe", "/Delete", "/TN", taskPath, "/F");
        return code == 0 ? "Turned off weekly maintenance." : "Couldn't turn off weekly maintenance: " + output;
    }
}
