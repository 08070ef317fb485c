namespace DiskCleaner.Core;

/// <summary>A large file or folder, as its row shows it.</summary>
public sealed record LargeEntry(string Path, long Bytes)
{
    public string SizeText => Format.Bytes(Bytes);
}

public static class LargeFiles
{
    /// <summary>The window's "files of 200 MB or more".</summary>
    internal const long MinFile = 200L << 20;
    private const int FolderCount = 20;

    /// <summary>The files of 200 MB or more under root and the largest folders under it, each
    /// largest first. Folders it can't read are passed over.</summary>
    /// <exception cref="OperationCanceledException">When stopped.</exception>
    public static (List<LargeEntry> files, List<LargeEntry> folders) Scan(string root, IProgress<string>? progress, CancellationToken token)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var files = new List<LargeEntry>();
        var folders = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long nextReport = 0;
        Tree.Walk(root, token, (dir, entries) =>
        {
            if (Environment.TickCount64 >= nextReport)
            {
                progress?.Report("Looking in " + dir.FullName + "…");
                nextReport = Environment.TickCount64 + 250;
            }
            foreach (var file in entries.OfType<FileInfo>())
            {
                var bytes = Tree.Length(file);
                if (bytes >= MinFile) files.Add(new LargeEntry(file.FullName, bytes));
                // Each file counts toward every folder it lies in below root.
                for (var d = file.DirectoryName; d != null && d.Length > root.Length; d = Path.GetDirectoryName(d))
                    folders[d] = folders.GetValueOrDefault(d) + bytes;
            }
        });
        return (files.OrderByDescending(f => f.Bytes).ToList(),
                folders.OrderByDescending(f => f.Value).Take(FolderCount).Select(f => new LargeEntry(f.Key, f.Value)).ToList());
    }
}
