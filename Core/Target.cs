namespace DiskCleaner.Core;

/// <summary>One path an item cleans, and how.</summary>
public sealed class Target
{
    public string Path { get; init; } = "";
    public TargetKind Kind { get; init; }
}
