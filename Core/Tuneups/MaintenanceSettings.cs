namespace DiskCleaner.Core.Tuneups;

/// <summary>The app's saved choices, as JSON in the data folder.</summary>
public sealed class MaintenanceSettings
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Env.DataDir, "settings.json");

    /// <summary>"Light", "Dark", or null to follow the system.</summary>
    public string? Theme { get; set; }
    public bool AdvancedMode { get; set; }
    /// <summary>The weekly run warns when a drive has less than this share free.</summary>
    public int LowSpacePercent { get; set; } = 10;
    public List<string> HiddenRecommendations { get; set; } = new();
    public DayOfWeek Day { get; set; } = DayOfWeek.Sunday;
    public int Hour { get; set; } = 12;
    public DateTime? LastRun { get; set; }
    public string? LastSummary { get; set; }
    /// <summary>The drive roots ("D:\") that Scan leaves out.</summary>
    public List<string> ExcludedDrives { get; set; } = new();

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static MaintenanceSettings Load()
    {
        lock (Gate) return JsonFile.Read<MaintenanceSettings>(FilePath) ?? new MaintenanceSettings();
    }

    public void Save()
    {
        lock (Gate) JsonFile.Write(FilePath, this);
    }
}
