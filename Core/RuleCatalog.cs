/*
 * Builds the fixed set of cleanup rules. Each rule pairs its texts, tier, category and clean order
 * with a Discover function that turns a ScanContext into CleanupItems. Discover functions build
 * items through Item, which keeps only the targets that exist, measures them, and drops any item
 * whose total is zero, so an empty rule ends up with no items. Categories are chosen by an index
 * into Names, which also fixes their display order. The two developer build-folder rules share one
 * lazily filled list of build outputs per Create call, so one scan walks the user's folders once
 * for both.
 */
namespace DiskCleaner.Core;

/// <summary>Every rule the Clean up tab offers.</summary>
public static class RuleCatalog
{
    /// <summary>
    /// R's category argument indexes this array, and Rule.CategoryIndex looks names up in it, so
    /// reordering it changes both.
    /// </summary>
    internal static readonly string[] Names = ["Windows", "Browsers", "Developer tools"];

    /// <summary>The category names in the order the rule list shows them.</summary>
    public static IReadOnlyList<string> Categories => Names;

    /// <summary>
    /// Read on each use rather than stored.
    /// </summary>
    private static string WinDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    // Each browser: its id, title, name, process, profiles folder under LocalAppData, and the
    // cache folders inside a profile.
    private static readonly (string Id, string Title, string Name, string Process, string Profiles, string[] Caches)[] Browsers =
    [
        ("browser.edge", "Edge cache", "Microsoft Edge", "msedge", @"Microsoft\Edge\User Data", ["Cache", "Code Cache", "GPUCache"]),
        ("browser.chrome", "Chrome cache", "Google Chrome", "chrome", @"Google\Chrome\User Data", ["Cache", "Code Cache", "GPUCache"]),
        ("browser.firefox", "Firefox cache", "Firefox", "firefox", @"Mozilla\Firefox\Profiles", ["cache2"]),
    ];

    /// <summary>New Rule objects, with no items yet.</summary>
    public static List<Rule> Create()
    {
        // The two build-folder rules of one scan share one walk through the user's folders.
        List<string>? outputs = null;
        // Filled by whichever build-folder rule runs Discover first and reused by the other. The
        // list belongs to this Create call, so rules from another Create walk the folders again.
        // Only the token of the scan that fills the list is passed into the walk.
        List<string> Outputs(ScanContext c) =>
            outputs ??= ProjectFolders().SelectMany(d => BuildOutputs.Find(d, c.Token)).ToList();
        // Both paths are fixed when the rules are created, not when they scan.
        var explorer = Path.Combine(Env.Local, @"Microsoft\Windows\Explorer");
        var winSxS = Path.Combine(WinDir, "WinSxS");

        // CleanOrder puts the Recycle Bin at -1, Delivery Optimization at 1, DISM at 2 and every
        // other rule at 0. Windows temporary files and Windows crash dumps become items only for
        // an administrator. Each browser yields one item per subfolder of its profiles folder,
        // such as "Edge (Default)"; a subfolder without those cache folders yields none.
        // Transcripts count as old when last written more than 30 days before the scan's UTC time.
        return
        [
            R("win.temp", 0, Tier.Safe, "Temporary files",
                "Files programs put in the temporary folders and no longer need.",
                "Nothing you'd notice: files a running program still uses are left alone.",
                c => Some(
                    Item("Your temporary files", [T(Path.TrimEndingDirectorySeparator(Path.GetTempPath()))], c.Token),
                    Env.IsAdmin ? Item("Windows temporary files", [T(Path.Combine(WinDir, "Temp"))], c.Token) : null)),
            // Explorer holds the caches it is using: those files are left and the rest go, so
            // nobody has to close Explorer.
            R("win.thumbnails", 0, Tier.Safe, "Thumbnail cache",
                "The small previews File Explorer keeps of your pictures, videos and documents.",
                "Folders of pictures show plain icons for a moment while File Explorer makes the previews again.",
                c => Some(Item("Thumbnail cache", Files(explorer, "thumbcache_*.db"), c.Token, open: explorer))),
            R("win.crashdumps", 0, Tier.Safe, "Crash dumps",
                "Memory snapshots saved when a program or Windows crashed, kept for troubleshooting.",
                "Nothing you'd notice, unless someone wants to look into a past crash.",
                c => Some(
                    Item("Program crash dumps", [T(Path.Combine(Env.Local, "CrashDumps"))], c.Token),
                    Env.IsAdmin ? Item("Windows crash dumps",
                        [T(Path.Combine(WinDir, "Minidump")), T(Path.Combine(WinDir, "MEMORY.DMP"), TargetKind.File)], c.Token) : null)),
            R("win.updates", 0, Tier.Safe, "Windows Update downloads",
                "Update files Windows downloaded and has installed, or fetches again when it needs them.",
                "Nothing you'd notice: Windows downloads again anything it still needs.",
                c => Some(Item("Downloaded updates", [T(Path.Combine(WinDir, @"SoftwareDistribution\Download"))], c.Token)),
                admin: true),
            R("win.deliveryopt", 0, Tier.Safe, "Delivery Optimization cache",
                "Update files Windows keeps to share with other PCs on your network and the internet.",
                "Nothing you'd notice: Windows clears the cache itself and fetches again what it needs.",
                c => Some(Item("Delivery Optimization cache",
                    [T(Path.Combine(WinDir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"),
                        TargetKind.DeliveryOptimization)], c.Token)),
                admin: true, order: 1),
            R("win.recyclebin", 0, Tier.SideEffect, "Recycle Bin",
                "Files you deleted, kept in case you want them back.",
                "The files in it are gone for good: they can't be put back any more.",
                c => c.Roots.Select(root => Cleaner.RecycleBinSize(root) is var bytes and > 0
                    ? new CleanupItem { Label = "Recycle Bin on " + root.TrimEnd('\\'), Bytes = bytes, Targets = { T(root, TargetKind.RecycleBin) } }
                    : null).OfType<CleanupItem>(),
                order: -1),
            R("win.dism", 0, Tier.SideEffect, "Windows component cleanup",
                "Older versions of Windows components that updates have replaced.",
                "Updates installed so far can no longer be uninstalled. The cleanup takes 5 to 15 minutes.",
                _ => Directory.Exists(winSxS)
                    ? [new CleanupItem { Label = "Windows component store", SizeUnknown = true, Targets = { T(winSxS, TargetKind.Dism) } }]
                    : [],
                admin: true, heavy: true, order: 2),
            .. Browsers.Select(b => R(b.Id, 1, Tier.Regenerates, b.Title,
                $"Copies of web pages and pictures {b.Name} keeps to open sites faster.",
                "Sites load a little slower the first time you open them again; you stay signed in.",
                c => Subfolders(Path.Combine(Env.Local, b.Profiles))
                    .Select(p => Item($"{b.Name} ({Path.GetFileName(p)})", b.Caches.Select(x => T(Path.Combine(p, x))), c.Token,
                        blockedBy: b.Name, process: b.Process))
                    .OfType<CleanupItem>())),
            R("dev.buildoutputs", 2, Tier.AskFirst, "Project build folders",
                "The build output of your projects (target, bin, obj and build folders), which the next build makes again.",
                "The next build of each project takes longer, as it starts from scratch.",
                c => ProjectItems(Outputs(c), c.Token), heavy: true),
            R("dev.rusttrim", 2, Tier.SideEffect, "Rust build trimming",
                "The incremental compilation caches inside your Rust projects' target folders.",
                "The next build of each Rust project is slower once; what you built stays.",
                c => RustItems(Outputs(c), c.Token), heavy: true),
            R("claude.transcripts", 2, Tier.AskFirst, "Old Claude Code transcripts",
                "Claude Code's records of sessions nobody has touched in 30 days.",
                "Those old sessions can no longer be resumed or read back in Claude Code.",
                c => Transcripts(Path.Combine(Env.Profile, ".claude", "projects"), DateTime.UtcNow.AddDays(-30), c.Token)),
        ];
    }

    /// <summary>
    /// Maps a category index to its name, so an index outside 0 to 2 throws when Create runs.
    /// </summary>
    private static Rule R(string id, int category, Tier tier, string title, string what, string after,
        Func<ScanContext, IEnumerable<CleanupItem>> discover, bool admin = false, bool heavy = false, int order = 0) => new()
    {
        Id = id, Category = Names[category], Tier = tier, Title = title, What = what, After = after,
        Discover = discover, NeedsAdmin = admin, Heavy = heavy, CleanOrder = order,
    };

    /// <summary>One item per project: its build output folders, last built when they were last written.</summary>
    internal static IEnumerable<CleanupItem> ProjectItems(IEnumerable<string> outputs, CancellationToken token) =>
        outputs.GroupBy(o => Path.GetDirectoryName(o)!, StringComparer.OrdinalIgnoreCase)
            .Select(p => Item(Path.GetFileName(p.Key), p.Order().Select(o => T(o, TargetKind.Folder)), token, open: p.Key))
            .OfType<CleanupItem>();

    /// <summary>One item per Rust project: the incremental caches in its target folder, for
    /// each profile (target\debug) and each cross-compiled one (target\x86_64-…\release).</summary>
    private static IEnumerable<CleanupItem> RustItems(IEnumerable<string> outputs, CancellationToken token) =>
        outputs.Where(o => Path.GetFileName(o).Equals("target", StringComparison.OrdinalIgnoreCase) &&
                           File.Exists(Path.Combine(Path.GetDirectoryName(o)!, "Cargo.toml")))
            .Select(t => Item(Path.GetFileName(Path.GetDirectoryName(t)!),
                Directory.EnumerateDirectories(t, "incremental",
                        new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2 })
                    .Select(d => T(d, TargetKind.Folder)), token, open: t))
            .OfType<CleanupItem>();

    /// <summary>One item per project folder: its transcripts last written before the cutoff.</summary>
    private static IEnumerable<CleanupItem> Transcripts(string projects, DateTime cutoffUtc, CancellationToken token) =>
        Subfolders(projects)
            .Select(p => Item(Path.GetFileName(p),
                Files(p, "*.jsonl").Where(t => File.GetLastWriteTimeUtc(t.Path) < cutoffUtc), token, open: p))
            .OfType<CleanupItem>();

    /// <summary>An item of these targets with their size and newest write time; null when
    /// they are missing or empty.</summary>
    internal static CleanupItem? Item(string label, IEnumerable<Target> targets, CancellationToken token,
        string? open = null, string? blockedBy = null, string? process = null)
    {
        // found keeps the input order, so without an open path OpenPath is the first target that
        // exists.
        var found = targets.Where(t => File.Exists(t.Path) || Directory.Exists(t.Path)).ToList();
        // Sizes add up over the found targets, and newest keeps the latest time any of them
        // reports, starting from MinValue.
        long bytes = 0;
        var newest = DateTime.MinValue;
        foreach (var t in found)
        {
            // Each target yields a byte count and a time, and the token is passed on to the walk.
            var (b, n) = Tree.Measure(t.Path, token);
            bytes += b;
            if (n > newest) newest = n;
        }
        // Zero covers both no found targets and found but empty ones. So found[0] below is read
        // only when at least one target existed.
        if (bytes == 0) return null;
        // An explicit open path wins, for example a project folder rather than its first build
        // folder.
        var item = new CleanupItem
        {
            Label = label, Bytes = bytes, LastUsed = new(newest), OpenPath = open ?? found[0].Path,
            BlockedBy = blockedBy, BlockedProcess = process,
        };
        // Only the targets that existed when scanned go into the item.
        item.Targets.AddRange(found);
        return item;
    }

    /// <summary>
    /// Without a kind, a path is a FolderContents target; rules pass Folder, File or a special kind
    /// where that differs.
    /// </summary>
    private static Target T(string path, TargetKind kind = TargetKind.FolderContents) => new() { Path = path, Kind = kind };

    /// <summary>
    /// Drops the nulls that Item returns for empty targets, and those that rules pass for
    /// admin-only items when not an administrator.
    /// </summary>
    private static IEnumerable<CleanupItem> Some(params CleanupItem?[] items) => items.OfType<CleanupItem>();

    /// <summary>
    /// Matches files at the top level of dir only; a missing dir gives no targets instead of an
    /// exception.
    /// </summary>
    private static IEnumerable<Target> Files(string dir, string pattern) =>
        Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern).Select(f => T(f, TargetKind.File)) : [];

    /// <summary>
    /// Immediate subfolders only; a missing folder gives none.
    /// </summary>
    private static IEnumerable<string> Subfolders(string dir) =>
        Directory.Exists(dir) ? Directory.EnumerateDirectories(dir) : [];

    /// <summary>The user's own folders that projects live in. The default options pass over
    /// hidden folders, AppData and the old junctions among them; dot folders hold settings.</summary>
    private static IEnumerable<string> ProjectFolders() =>
        new DirectoryInfo(Env.Profile).EnumerateDirectories("*", new EnumerationOptions())
            .Where(d => !d.Name.StartsWith('.')).Select(d => d.FullName);
}
