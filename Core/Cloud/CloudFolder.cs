namespace DiskCleaner.Core.Cloud;

/// <summary>A folder Windows syncs with a cloud provider, such as OneDrive.</summary>
/// <param name="Provider">The name the provider gives it, such as "OneDrive - Personal".</param>
/// <param name="Path">The synced folder on this PC.</param>
public sealed record SyncRoot(string Provider, string Path);

/// <summary>One row of the Cloud files list: a top-level folder of a sync root, or the files lying at its top.</summary>
public sealed class CloudFolder : Observable
{
    public required SyncRoot Root { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>The row of the files lying at the root itself: its folders are rows of their own.</summary>
    internal bool TopLevelOnly { get; init; }

    /// <summary>All files, online-only ones included.</summary>
    public long TotalBytes { get; init; }
    /// <summary>The files whose data is stored on this PC.</summary>
    public long LocalBytes { get; init; }
    /// <summary>The local files unchanged for the chosen days and not kept on this device.</summary>
    public long FreeableBytes { get; init; }
    /// <summary>The files inside project build output.</summary>
    public long BuildOutputBytes { get; init; }

    public string LocalText => $"{Format.Bytes(LocalBytes)} of {Format.Bytes(TotalBytes)} on this PC";
    public string FreeableText => Format.Bytes(FreeableBytes);
    public string BuildOutputText => BuildOutputBytes > 0 ? Format.Bytes(BuildOutputBytes) + " build output" : "";

    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
}
