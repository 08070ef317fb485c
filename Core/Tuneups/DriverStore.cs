using System.Globalization;
using System.Management;
using DiskCleaner.Core.Startup;

namespace DiskCleaner.Core.Tuneups;

/// <summary>One third-party driver package in the driver store.</summary>
public sealed class DriverPackage : Observable
{
    // One rule for every driver item, so the review shows them as one row.
    private static readonly Rule OldDrivers = new()
    {
        Id = "tuneups.drivers",
        Category = RuleCatalog.Categories[0],
        Tier = Tier.Safe,
        NeedsAdmin = true,
        Title = "Old driver versions",
        What = "Older versions of drivers whose newer version is installed; no device uses them.",
        After = "Nothing you'd notice. Each is backed up first and can be put back from the change list.",
        Discover = _ => [],
    };

    /// <summary>The name Windows gave it in the store, "oem42.inf".</summary>
    public string PublishedName { get; init; } = "";
    public string OriginalName { get; init; } = "";
    public string Provider { get; init; } = "";
    public Version? Version { get; init; }
    public DateTime? Date { get; init; }
    public string VersionText => $"{Version}{(Date is { } d ? $" ({d:yyyy-MM-dd})" : "")}";
    /// <summary>A device uses it now.</summary>
    public bool InUse { get; init; }
    /// <summary>A newer version of it is installed and no device uses this one.</summary>
    public bool Superseded { get; internal set; }
    /// <summary>Its folder in the driver store.</summary>
    public long Bytes { get; internal set; }
    public string SizeText => Format.Bytes(Bytes);

    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>The package as a clean-up item, which Cleaner.Run hands back to DriverStore.RemoveOne.</summary>
    public CleanupItem ToItem()
    {
        var item = new CleanupItem
        {
            Label = $"{Provider} {OriginalName} {VersionText}",
            Bytes = Bytes,
            Targets = { new Target { Path = PublishedName, Kind = TargetKind.Driver } },
        };
        OldDrivers.SetItems([.. OldDrivers.Items.Where(i => i.Targets[0].Path != PublishedName), item]);
        return item;
    }
}

/// <summary>Lists the driver store's packages and removes old ones through pnputil, backing each up first.</summary>
public static class DriverStore
{
    private const string Kind = "tuneups.driver";
    // ERROR_SUCCESS_REBOOT_REQUIRED: done, finished at the next restart.
    private const int Reboot = 3010;

    public sealed record RemoveResult(int Removed, long Bytes, List<string> Messages);

    public static string DefaultBackupRoot() => Path.Combine(Env.DataDir, "driver-backups");

    /// <summary>Every third-party driver package, with which are superseded and their sizes.</summary>
    public static List<DriverPackage> Scan(CancellationToken token)
    {
        var packages = Parse(Pnputil("/enum-drivers").Output, DriversInUse());
        foreach (var package in packages)
        {
            token.ThrowIfCancellationRequested();
            package.Bytes = StoreFolder(package) is { } dir ? Tree.Measure(dir, token).Bytes : 0;
        }
        return packages;
    }

    /// <summary>pnputil /enum-drivers output as packages; a package is superseded when a newer
    /// version of the same original INF from the same provider is installed and no device uses it.</summary>
    internal static List<DriverPackage> Parse(string enumDrivers, IReadOnlySet<string> inUse)
    {
        var blocks = new List<Dictionary<string, string>>();
        foreach (var line in enumDrivers.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim().ToLowerInvariant();
            if (key == "published name") blocks.Add(new());
            if (blocks.Count > 0) blocks[^1][key] = line[(colon + 1)..].Trim();
        }

        var packages = blocks.Select(b =>
        {
            // "Driver Version: 03/11/2021 1.3.38.60"
            var parts = b.GetValueOrDefault("driver version", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var date = parts.FirstOrDefault() ?? "";
            return new DriverPackage
            {
                PublishedName = b["published name"],
                OriginalName = b.GetValueOrDefault("original name", ""),
                Provider = b.GetValueOrDefault("provider name", ""),
                Version = Version.TryParse(parts.LastOrDefault(), out var v) ? v : null,
                Date = DateTime.TryParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                       || DateTime.TryParse(date, out d) ? d : null,
                InUse = inUse.Contains(b["published name"]),
            };
        }).ToList();

        static (Version, DateTime) Age(DriverPackage p) => (p.Version ?? new Version(), p.Date ?? DateTime.MinValue);
        foreach (var p in packages)
            p.IsSelected = p.Superseded = !p.InUse && packages.Any(q =>
                q.OriginalName.Equals(p.OriginalName, StringComparison.OrdinalIgnoreCase) &&
                q.Provider.Equals(p.Provider, StringComparison.OrdinalIgnoreCase) &&
                Age(q).CompareTo(Age(p)) > 0);
        return packages;
    }

    /// <summary>Removes the packages one at a time, checking for Stop between them.</summary>
    public static RemoveResult Remove(IReadOnlyList<DriverPackage> packages, string backupRoot,
        IProgress<string> progress, CancellationToken token)
    {
        int removed = 0;
        long bytes = 0;
        var messages = new List<string>();
        for (int i = 0; i < packages.Count; i++)
        {
            if (token.IsCancellationRequested)
            {
                messages.Add($"Stopped: {packages.Count - i} left installed.");
                break;
            }
            var package = packages[i];
            progress.Report($"Removing {package.OriginalName} {package.Version} ({i + 1} of {packages.Count})…");
            var (ok, message) = RemoveOne(package.PublishedName, backupRoot);
            messages.Add(message);
            if (!ok) continue;
            removed++;
            bytes += package.Bytes;
        }
        return new RemoveResult(removed, bytes, messages);
    }

    /// <summary>Exports the package to backupRoot, deletes it from the driver store and records a ChangeRecord.</summary>
    public static (bool Removed, string Message) RemoveOne(string publishedName, string backupRoot)
    {
        if (!Env.IsAdmin)
            return (false, $"Left {publishedName} installed: removing drivers needs administrator rights.");
        var backup = Path.Combine(backupRoot, $"{Path.GetFileNameWithoutExtension(publishedName)}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backup);
        var original = Pnputil("/export-driver", publishedName, backup).Code == 0
            ? Directory.EnumerateFiles(backup, "*.inf", SearchOption.AllDirectories).Select(Path.GetFileName).FirstOrDefault()
            : null;
        if (original is null)
        {
            Directory.Delete(backup, true);
            return (false, $"Left {publishedName} installed: it couldn't be backed up.");
        }

        var (code, output) = Pnputil("/delete-driver", publishedName);
        if (code is not (0 or Reboot))
        {
            Directory.Delete(backup, true);
            var why = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            return (false, $"Windows didn't remove {original} ({publishedName}): {why}");
        }
        ChangeJournal.Add(new ChangeRecord
        {
            Kind = Kind,
            Text = $"Removed old driver {original} ({publishedName})",
            Data = { ["published"] = publishedName, ["original"] = original, ["backup"] = backup },
        });
        return (true, $"Removed {original} ({publishedName}); a copy is in {backup}.");
    }

    /// <summary>Adds the package back from its backup and installs it where it fits.</summary>
    internal static string Undo(ChangeRecord record)
    {
        var original = record.Data["original"];
        if (!Env.IsAdmin)
            return $"Couldn't put back {original}: adding drivers needs administrator rights. Restart Prunable as administrator to undo this.";
        if (!Directory.Exists(record.Data["backup"]))
            return $"Couldn't put back {original}: its backup folder is gone.";
        var (code, _) = Pnputil("/add-driver", Path.Combine(record.Data["backup"], "*.inf"), "/subdirs", "/install");
        if (code is not (0 or Reboot))
            return $"Couldn't put back {original}: Windows refused the backup (error {code}).";
        ChangeJournal.MarkUndone(record);
        return $"Undone: the driver {original} is back in the driver store.";
    }

    private static (int Code, string Output) Pnputil(params string[] args) =>
        Tool.Run(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), args);

    /// <summary>The packages devices use now (their current drivers' INF names).</summary>
    private static HashSet<string> DriversInUse()
    {
        using var searcher = new ManagementObjectSearcher("SELECT InfName FROM Win32_PnPSignedDriver");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(o => o["InfName"] as string).OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The package's folder, FileRepository\&lt;original&gt;_&lt;hash&gt;. When several versions sit side by
    /// side, it is the one whose INF matches Windows's copy (INF\oemNN.inf).</summary>
    private static string? StoreFolder(DriverPackage package)
    {
        try
        {
            var repository = Path.Combine(Environment.SystemDirectory, "DriverStore", "FileRepository");
            var dirs = Directory.GetDirectories(repository, package.OriginalName + "_*");
            if (dirs.Length < 2) return dirs.FirstOrDefault();
            var oem = File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", package.PublishedName));
            return dirs.FirstOrDefault(d => File.Exists(Path.Combine(d, package.OriginalName)) &&
                                            File.ReadAllBytes(Path.Combine(d, package.OriginalName)).AsSpan().SequenceEqual(oem));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
