namespace DiskCleaner.Core.Programs;

/// <summary>An ordinary app; a runtime, redistributable or SDK other programs may need; part of Windows.</summary>
public enum ProgramCategory { App, Shared, System }

/// <summary>One installed program or Store app. Built off the UI thread; sizes are set later on it.</summary>
public sealed class InstalledProgram : Observable
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string? InstallLocation { get; init; }
    public string? UninstallCommand { get; init; }
    public string? QuietUninstallCommand { get; init; }
    public DateTime? InstallDate { get; init; }

    public ProgramCategory Category { get; init; }
    public BloatApp? Bloat { get; init; }
    public bool NoRemove { get; init; }
    public DateTime? LastUsed { get; internal set; }

    /// <summary>The uninstall entry's key ("HKLM\SOFTWARE\…\Uninstall\X"); null for Store apps.</summary>
    internal string? EntryKey { get; init; }
    internal string? MsiCode { get; init; }
    internal string? Website { get; init; }
    internal long EstimatedBytes { get; init; }
    internal string? PackageFullName { get; init; }
    internal string? PackageFamilyName { get; init; }

    /// <summary>A Store app's friendly name comes from the bloat list; otherwise the name.</summary>
    public string Title => IsStore && Bloat != null ? Bloat.Title : Name;
    public bool IsStore => PackageFullName != null;
    public bool CanUninstall => !NoRemove && Category != ProgramCategory.System &&
                                (IsStore || UninstallCommand != null || QuietUninstallCommand != null || MsiCode != null);

    public bool IsRecommendedRemoval => Bloat?.Safe == true;
    public string VerdictText => Bloat?.Verdict ?? "";
    public string? Note => Category == ProgramCategory.Shared
        ? "Other programs may need it. Remove it only if you know nothing uses it."
        : Bloat?.Note;
    public bool HasNote => !string.IsNullOrEmpty(Note);

    /// <summary>Not used in 6+ months; unknown dates don't count.</summary>
    public bool Unused => LastUsed < DateTime.Now.AddMonths(-6);

    private long _bytes = -1;
    public long Bytes
    {
        get => _bytes;
        set { if (Set(ref _bytes, value)) { Raise(nameof(SortBytes)); Raise(nameof(SizeText)); } }
    }

    private bool _measured;
    public bool Measured { get => _measured; set { if (Set(ref _measured, value)) Raise(nameof(SizeText)); } }

    /// <summary>The measured size, or the uninstall entry's estimate until measured.</summary>
    public long SortBytes => _bytes >= 0 ? _bytes : EstimatedBytes;
    /// <summary>Least recently used first; unknown dates last.</summary>
    public DateTime SortLeastRecent => LastUsed ?? DateTime.MaxValue;
    public DateTime SortInstalled => InstallDate ?? DateTime.MinValue;

    public string SizeText => SortBytes > 0 ? Format.Bytes(SortBytes) : Measured ? "Unknown" : "Measuring…";
    public string LastUsedText => LastUsed?.ToString("yyyy-MM-dd") ?? "Unknown";
    public string InstalledText => InstallDate?.ToString("yyyy-MM-dd") ?? "";

    private int _backgroundCount;
    public int BackgroundCount { get => _backgroundCount; set => Set(ref _backgroundCount, value); }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    private bool _runtimeCleared;
    public bool RuntimeCleared { get => _runtimeCleared; set => Set(ref _runtimeCleared, value); }
}
