namespace DiskCleaner.Core;

/// <summary>One thing a rule found, cleaned as a whole.</summary>
public sealed class CleanupItem : Observable
{
    /// <summary>Set by Rule.SetItems.</summary>
    public Rule Rule { get; internal set; } = null!;
    public string Label { get; init; } = "";
    public List<Target> Targets { get; } = new();
    public long Bytes { get; init; }
    /// <summary>Nobody can tell beforehand (DISM); its bytes count as 0.</summary>
    public bool SizeUnknown { get; init; }
    public string SizeText => SizeUnknown ? "varies" : Format.Bytes(Bytes);
    /// <summary>The program that must be closed first, as people know it ("Google Chrome").</summary>
    public string? BlockedBy { get; init; }
    /// <summary>BlockedBy's process name ("chrome"), which Cleaner looks for.</summary>
    internal string? BlockedProcess { get; init; }
    /// <summary>What "Show" opens in Explorer.</summary>
    public string? OpenPath { get; init; }
    public Usage LastUsed { get; init; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (Set(ref _isSelected, value)) Rule?.ItemSelectionChanged(); }
    }

    internal long CountedBytes => SizeUnknown ? 0 : Bytes;

    /// <param name="ModifiedUtc">The newest write time inside the item.</param>
    public readonly record struct Usage(DateTime ModifiedUtc);
}
