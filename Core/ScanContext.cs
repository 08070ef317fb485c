namespace DiskCleaner.Core;

/// <summary>What a rule's Discover gets.</summary>
public sealed class ScanContext
{
    /// <summary>The included drive roots, "C:\".</summary>
    public IReadOnlyList<string> Roots { get; init; } = [];
    public CancellationToken Token { get; init; }
}
