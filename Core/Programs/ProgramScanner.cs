/*
 * Builds the list of removable programs from three registry uninstall roots and a PowerShell query
 * of Store packages. It then fills in last-used dates from Prefetch file times, matched against
 * the executables found in each install folder. FromEntry and ParseAppx turn raw registry values
 * and JSON into InstalledProgram records, and Scan runs them in order, dropping duplicate names
 * before the Store apps are appended. MeasureAll and BackgroundItems work on the finished list
 * afterwards. IsSharedPlace and IsInside guard every folder walk, so an install location that is a
 * drive, Windows or a common folder is never measured or matched as one program's own.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DiskCleaner.Core.Startup;
using static System.Environment;

namespace DiskCleaner.Core.Programs;

/// <summary>Lists the installed programs and Store apps, and measures them.</summary>
public static class ProgramScanner
{
    /// <summary>
    /// Relative key used under both SOFTWARE and WOW6432Node; the roots below prefix it with a hive
    /// name that Tools splits off at the first backslash.
    /// </summary>
    private const string Uninstall = @"Microsoft\Windows\CurrentVersion\Uninstall";
    // The machine's 64- and 32-bit views, then the user's own programs.
    private static readonly string[] EntryRoots =
        [@"HKLM\SOFTWARE\" + Uninstall, @"HKLM\SOFTWARE\WOW6432Node\" + Uninstall, @"HKCU\Software\" + Uninstall];

    /// <summary>
    /// The group needs whole words, so "sdk" matches "Windows SDK" but not "sdkmanager"; the two
    /// alternatives after the group have no word boundaries. A match files the program under Shared
    /// rather than App.
    /// </summary>
    private static readonly Regex SharedName = new(
        @"\b(runtime|redistributable|sdk|targeting pack|hosting bundle|visual c\+\+)\b|\.net framework|webview2",
        RegexOptions.IgnoreCase);

    // Frameworks, resource packages and Windows' own plumbing that can't be removed are left out, as Settings does.
    private const string AppxScript = """
        ConvertTo-Json -Compress -InputObject @(Get-AppxPackage | Where-Object { -not $_.IsFramework -and
            -not $_.IsResourcePackage -and -not ($_.NonRemovable -and "$($_.SignatureKind)" -eq 'System') } |
            ForEach-Object { [pscustomobject]@{ Name = $_.Name; FullName = $_.PackageFullName; Family = $_.PackageFamilyName;
                Publisher = $_.Publisher; Location = $_.InstallLocation; NonRemovable = [bool]$_.NonRemovable; Kind = "$($_.SignatureKind)" } })
        """;

    /// <summary>
    /// Runs synchronously through registry reads, a PowerShell process and folder walks; progress
    /// may be null, and each phase reports one message before it starts.
    /// </summary>
    public static List<InstalledProgram> Scan(IProgress<string>? progress)
    {
        progress?.Report("Reading the list of installed programs…");
        var programs = new List<InstalledProgram>();
        // Roots are read in EntryRoots order, and that order decides which copy of a duplicate
        // name is kept.
        foreach (var root in EntryRoots)
        {
            // A missing root opens as null and is skipped.
            using var key = Tools.OpenKey(root);
            if (key is null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                // A subkey deleted between listing and opening gives null.
                using var entry = key.OpenSubKey(sub);
                if (entry is null) continue;
                // Copies every value into a case-insensitive dictionary, so FromEntry works on
                // plain data with no registry key.
                var values = entry.GetValueNames().ToDictionary(v => v, v => entry.GetValue(v), StringComparer.OrdinalIgnoreCase);
                // The full key path becomes EntryKey, which Uninstaller later polls to see whether
                // the entry has gone.
                if (FromEntry(values, root + "\\" + sub) is { } program) programs.Add(program);
            }
        }
        // A program can be listed in both views, or for the machine and the user.
        programs = programs.DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // DistinctBy has kept the first entry per name, so a 64-bit machine entry wins over its
        // 32-bit and per-user copies. Store apps are appended after that step, so a Store app and
        // a desktop program with the same name both stay.
        progress?.Report("Listing Store apps…");
        // Malformed JSON, or a root that isn't an array, also throws here and is swallowed the
        // same way.
        try { programs.AddRange(ParseAppx(Tools.PowerShell(AppxScript))); }
        catch (Exception) { } // without PowerShell the list holds the desktop programs only

        // LastUsed is the latest Prefetch time among the program's executables. For example, a
        // 33-character exe name is looked up by its first 29 characters. A program with no folder,
        // a shared folder or no matching exe gets null, because Max over no values or only nulls
        // is null.
        progress?.Report("Reading when each program was last used…");
        // Only administrators can read Prefetch; otherwise every date stays unknown.
        var prefetch = ReadPrefetch(Path.Combine(GetFolderPath(SpecialFolder.Windows), "Prefetch"));
        // Prefetch keeps the first 29 characters of an executable's name.
        if (prefetch.Count > 0)
            foreach (var p in programs)
                p.LastUsed = ExeNames(p.InstallLocation)
                    .Select(exe => prefetch.TryGetValue(exe.Length > 29 ? exe[..29] : exe, out var run) ? run : (DateTime?)null).Max();
        // The list is in scan order, registry entries first and then Store apps; sizes are left to
        // MeasureAll.
        return programs;
    }

    /// <summary>An uninstall entry's values as a program; null for what isn't one to show.</summary>
    internal static InstalledProgram? FromEntry(IReadOnlyDictionary<string, object?> values, string entryKey)
    {
        // Any value is read as its trimmed string, so a DWORD reads as digits. A missing, null or
        // blank value gives null, which lets ?? fall through to the next choice.
        string? Text(string name) => values.TryGetValue(name, out var v) && v?.ToString()?.Trim() is { Length: > 0 } s ? s : null;
        // True only for a nonzero DWORD (boxed int); a string "1" or a QWORD counts as false.
        bool Flag(string name) => values.TryGetValue(name, out var v) && v is int i && i != 0;

        // The release-type test uses case-sensitive Contains, so "update" in lower case doesn't
        // hide an entry.
        var name = Text("DisplayName");
        // Windows' components, updates and parts of a bigger program are not for people to remove.
        if (name is null || Flag("SystemComponent") || Text("ParentKeyName") != null
            || Text("ReleaseType") is { } release && (release.Contains("Update") || release.Contains("Hotfix")))
            return null;

        // The last path segment, such as the "{…}" product code key. It becomes MsiCode only when
        // WindowsInstaller is set and it parses as a Guid.
        var keyName = entryKey[(entryKey.LastIndexOf('\\') + 1)..];
        // InstallLocation loses surrounding quotes and a trailing separator, so IsSharedPlace and
        // IsInside compare a bare folder. EstimatedSize is in kilobytes: 2048 gives 2097152 bytes,
        // and the uint cast keeps a DWORD with its high bit set positive. InstallDate must be
        // exactly yyyyMMdd, otherwise it stays null.
        return new InstalledProgram
        {
            Name = name,
            Publisher = Text("Publisher") ?? "",
            InstallLocation = Text("InstallLocation")?.Trim('"') is { Length: > 0 } folder ? Path.TrimEndingDirectorySeparator(folder) : null,
            UninstallCommand = Text("UninstallString"),
            QuietUninstallCommand = Text("QuietUninstallString"),
            InstallDate = DateTime.TryParseExact(Text("InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ? date : null,
            EstimatedBytes = values.TryGetValue("EstimatedSize", out var size) && size is int kb ? (uint)kb * 1024L : 0,
            Category = SharedName.IsMatch(name) ? ProgramCategory.Shared : ProgramCategory.App,
            Bloat = BloatList.Match(name),
            NoRemove = Flag("NoRemove"),
            EntryKey = entryKey,
            MsiCode = Flag("WindowsInstaller") && Guid.TryParse(keyName, out _) ? keyName : null,
            Website = Text("URLInfoAbout") ?? Text("HelpLink"),
        };
    }

    /// <summary>
    /// Expects the array of objects that AppxScript emits. A missing or non-string property reads
    /// as "", so a package with no publisher text gets an empty Publisher, because the regex finds
    /// no match.
    /// </summary>
    internal static List<InstalledProgram> ParseAppx(string json)
    {
        // ToList runs inside the using scope, so every element is read while the document is still
        // alive.
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateArray().Select(e =>
        {
            string Get(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            // Unlike registry entries, a Store app has no EntryKey, uninstall command, estimate or
            // install date; Uninstaller removes it by PackageFullName.
            return new InstalledProgram
            {
                Name = Get("Name"),
                // "CN=Contoso Ltd, O=…": the common name is the publisher.
                Publisher = Regex.Match(Get("Publisher"), "CN=([^,]+)").Groups[1].Value.Trim('"', ' '),
                InstallLocation = Get("Location") is { Length: > 0 } folder ? folder : null,
                Category = Get("Kind") == "System" ? ProgramCategory.System : ProgramCategory.App,
                Bloat = BloatList.Match(Get("Name")),
                NoRemove = e.TryGetProperty("NonRemovable", out var flag) && flag.ValueKind == JsonValueKind.True,
                PackageFullName = Get("FullName"),
                PackageFamilyName = Get("Family"),
            };
        }).ToList();
    }

    /// <summary>
    /// Keys are the text before the last dash, so a name that contains its own dash keeps it. An
    /// exe run from two paths has two .pf files, and the later write time wins. A non-administrator
    /// gets an access error here, and the empty map makes Scan skip the dates.
    /// </summary>
    private static Dictionary<string, DateTime> ReadPrefetch(string folder)
    {
        try
        {
            // "CHROME.EXE-1A2B3C4D.pf": the executable's name, then a hash of its path.
            return new DirectoryInfo(folder).EnumerateFiles("*-*.pf")
                .GroupBy(f => f.Name[..f.Name.LastIndexOf('-')], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Max(f => f.LastWriteTime), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Returns bare file names, the form Prefetch keys by. The walk goes at most two folder levels
    /// down and skips unreadable folders.
    /// </summary>
    private static IEnumerable<string> ExeNames(string? folder) =>
        folder is null || IsSharedPlace(folder) || !Directory.Exists(folder)
            ? []
            : Directory.EnumerateFiles(folder, "*.exe", new EnumerationOptions
                { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }).Select(f => Path.GetFileName(f));

    /// <summary>Each program's size from its install folder (the estimate when it has none), reported as found.</summary>
    public static void MeasureAll(IEnumerable<InstalledProgram> programs, Action<InstalledProgram, long> onSize, CancellationToken token)
    {
        // Measures one program at a time in list order and hands each size straight to onSize, so
        // a caller can show sizes as they arrive.
        foreach (var p in programs)
        {
            token.ThrowIfCancellationRequested();
            var folder = p.InstallLocation;
            // A shared, missing or empty folder gives 0, and 0 falls back to the registry
            // estimate.
            var bytes = folder != null && !IsSharedPlace(folder) && Directory.Exists(folder) ? Tree.Measure(folder, token).Bytes : 0;
            onSize(p, bytes > 0 ? bytes : p.EstimatedBytes);
        }
    }

    /// <summary>The start-up items that start something inside the program's install folder.</summary>
    public static List<StartupItem> BackgroundItems(InstalledProgram program, IEnumerable<StartupItem> startupItems) =>
        program.InstallLocation is { } folder && !IsSharedPlace(folder)
            ? startupItems.Where(s => s.ProgramPath != null && IsInside(s.ProgramPath, folder)).ToList()
            : [];

    /// <summary>
    /// A prefix test that respects folder boundaries. With folder C:\Apps\Foo, both
    /// C:\Apps\Foo\a.exe and C:\Apps\Foo itself match. C:\Apps\FooBar\a.exe fails, because the
    /// character after the prefix is 'B', not a separator.
    /// </summary>
    internal static bool IsInside(string path, string folder)
    {
        // Without trimming, a folder given as C:\Foo\ would need a second separator after its own,
        // and nothing inside it would match.
        folder = Path.TrimEndingDirectorySeparator(folder);
        return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
               && (path.Length == folder.Length || path[folder.Length] is '\\' or '/');
    }

    // Nothing inside these belongs to one program.
    private static readonly string[] SharedTrees = new[]
        { SpecialFolder.Windows, SpecialFolder.CommonProgramFiles, SpecialFolder.CommonProgramFilesX86 }
        .Select(GetFolderPath).Where(f => f.Length > 0).ToArray();
    /// <summary>
    /// An exact-match list: Program Files itself is shared, but Program Files\App is not. It adds
    /// the folder that holds Env.Profile, Programs under Env.Local and the temp folder, and drops
    /// empty GetFolderPath results.
    /// </summary>
    private static readonly string[] SharedFolders = new[]
        {
            SpecialFolder.ProgramFiles, SpecialFolder.ProgramFilesX86, SpecialFolder.CommonApplicationData,
            SpecialFolder.UserProfile, SpecialFolder.ApplicationData, SpecialFolder.LocalApplicationData,
            SpecialFolder.Programs, SpecialFolder.CommonPrograms, SpecialFolder.DesktopDirectory, SpecialFolder.MyDocuments,
        }
        .Select(GetFolderPath)
        .Concat([Path.GetDirectoryName(Env.Profile) ?? "", Path.Combine(Env.Local, "Programs"), Path.GetTempPath()])
        .Where(f => f.Length > 0).Select(Path.TrimEndingDirectorySeparator).ToArray();

    /// <summary>A drive, Windows or a folder every program shares: never measured as one program, never removed.</summary>
    internal static bool IsSharedPlace(string path)
    {
        // Trimmed so a path with a trailing separator equals its trimmed list entry. A drive root
        // such as C:\ keeps its separator, has no parent directory, and so counts as shared.
        path = Path.TrimEndingDirectorySeparator(path);
        return string.IsNullOrEmpty(Path.GetDirectoryName(path))
               || SharedFolders.Contains(path, StringComparer.OrdinalIgnoreCase)
               || SharedTrees.Any(tree => IsInside(path, tree));
    }
}
