using System.Text.Json;
using System.Text.RegularExpressions;
using DiskCleaner.Core.Programs;

namespace DiskCleaner.Core.Tuneups;

/// <summary>One major version of .NET installed, and what uses it.</summary>
public sealed class RuntimeMajor
{
    public int Major { get; init; }
    public long Bytes { get; init; }
    public string SizeText => Format.Bytes(Bytes);
    /// <summary>Neither this app nor any installed program uses it.</summary>
    public bool Unused { get; init; }
    /// <summary>Microsoft no longer updates it.</summary>
    public bool Unsupported { get; init; }
    public string UsedByText { get; init; } = "";
    public string SupportText { get; init; } = "";
    /// <summary>The runtime installs to uninstall: all of them when unused, else the older updates.</summary>
    public List<InstalledProgram> ToRemove { get; init; } = new();
    public bool HasAction => ToRemove.Count > 0;
}

/// <summary>The .NET runtimes in the shared folders of the .NET install, grouped by major version.</summary>
public static class DotNetRuntimes
{
    private static readonly string[] Frameworks = ["Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App", "Microsoft.AspNetCore.App"];

    // Microsoft's published end-of-support dates (the last minor of each major).
    private static readonly Dictionary<int, DateTime> EndOfSupport = new()
    {
        [1] = new(2019, 6, 27), [2] = new(2021, 8, 21), [3] = new(2022, 12, 13), [5] = new(2022, 5, 10),
        [6] = new(2024, 11, 12), [7] = new(2024, 5, 14), [8] = new(2026, 11, 10), [9] = new(2026, 11, 10),
        [10] = new(2028, 11, 14), [11] = new(2028, 11, 14),
    };

    // The uninstall entries of the runtimes themselves: "Microsoft .NET Runtime - 8.0.11 (x64)",
    // "Microsoft Windows Desktop Runtime - …", "Microsoft ASP.NET Core 8.0.11 - Shared Framework (x64)".
    // SDKs and the shared host are left alone: other majors may need them.
    private static readonly Regex RuntimeName = new(
        @"^Microsoft (?:\.NET|ASP\.NET|Windows Desktop)\b(?=.*\b(?:Runtime|Shared Framework)\b)(?!.*\bSDK\b).*?\b(\d+\.\d+\.\d+)",
        RegexOptions.IgnoreCase);

    public static List<RuntimeMajor> Scan(IReadOnlyList<InstalledProgram> programs, IProgress<string> progress, CancellationToken token) =>
        Scan([Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)],
            programs, progress, token);

    /// <summary>The majors installed under the roots' dotnet folders, and which programs use each.</summary>
    internal static List<RuntimeMajor> Scan(IEnumerable<string> roots, IReadOnlyList<InstalledProgram> programs,
        IProgress<string> progress, CancellationToken token)
    {
        var bytes = new Dictionary<int, long>();
        var versions = roots.Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(r => Frameworks.Select(f => Path.Combine(r, "dotnet", "shared", f)))
            .Where(Directory.Exists).SelectMany(Directory.EnumerateDirectories);
        foreach (var dir in versions)
            if (MajorOf(Path.GetFileName(dir)) is { } major)
                bytes[major] = bytes.GetValueOrDefault(major) + Tree.Measure(dir, token).Bytes;

        // This app runs on its own major: without it, it couldn't start again.
        var users = new Dictionary<int, SortedSet<string>> { [Environment.Version.Major] = ["Prunable"] };
        var folders = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (var program in programs)
        {
            token.ThrowIfCancellationRequested();
            var folder = program.InstallLocation?.Trim().Trim('"');
            // A runtime doesn't use itself, and a drive root as an install folder would mean reading the whole drive.
            if (string.IsNullOrEmpty(folder) || RuntimeName.IsMatch(program.Name) || !Directory.Exists(folder)
                || Path.GetDirectoryName(Path.GetFullPath(folder)) is null)
                continue;
            if (!folders.TryGetValue(folder, out var majors))
            {
                progress.Report($"Looking in {program.Name}…");
                folders[folder] = majors = MajorsUsed(folder);
            }
            foreach (var major in majors)
                (users.TryGetValue(major, out var names) ? names : users[major] = new()).Add(program.Name);
        }

        var today = DateTime.Today;
        return bytes.OrderBy(b => b.Key).Select(b =>
        {
            var usedBy = users.GetValueOrDefault(b.Key)?.ToList() ?? [];
            var end = EndOfSupport.TryGetValue(b.Key, out var date) ? date : (DateTime?)null;
            return new RuntimeMajor
            {
                Major = b.Key,
                Bytes = b.Value,
                Unused = usedBy.Count == 0,
                Unsupported = end < today,
                UsedByText = usedBy.Count == 0 ? "Nothing installed uses it."
                    : "Used by " + (usedBy.Count <= 3
                        ? string.Join(", ", usedBy.SkipLast(1)) + (usedBy.Count > 1 ? " and " : "") + usedBy[^1]
                        : string.Join(", ", usedBy.Take(3)) + $" and {usedBy.Count - 3} more") + ".",
                SupportText = end is not { } e ? "Still supported."
                    : e < today ? $"Microsoft stopped updating it on {e:yyyy-MM-dd}: it gets no security fixes."
                    : $"Supported until {e:yyyy-MM-dd}.",
                ToRemove = ToRemove(b.Key, usedBy.Count == 0, programs),
            };
        }).ToList();
    }

    /// <summary>The runtime installs of a major: all when unused, else every one but the newest of each kind.</summary>
    internal static List<InstalledProgram> ToRemove(int major, bool unused, IEnumerable<InstalledProgram> programs)
    {
        var runtimes = programs.Select(p => (Program: p, Match: RuntimeName.Match(p.Name)))
            .Where(r => r.Match.Success && Version.Parse(r.Match.Groups[1].Value).Major == major).ToList();
        if (unused) return runtimes.Select(r => r.Program).ToList();
        // A kind is the name without its version: the x64 and x86 runtime, the desktop one, ASP.NET Core.
        return runtimes.GroupBy(r => r.Program.Name.Replace(r.Match.Groups[1].Value, ""), StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.OrderByDescending(r => Version.Parse(r.Match.Groups[1].Value)).Skip(1))
            .Select(r => r.Program).ToList();
    }

    /// <summary>The majors the folder's *.runtimeconfig.json files name.</summary>
    private static HashSet<int> MajorsUsed(string folder)
    {
        var majors = new HashSet<int>();
        // Apps keep their runtimeconfig near the top; a limit keeps huge folders quick.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 4 };
        foreach (var file in Directory.EnumerateFiles(folder, "*.runtimeconfig.json", options))
        {
            try
            {
                using var json = JsonDocument.Parse(File.ReadAllText(file),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (!json.RootElement.TryGetProperty("runtimeOptions", out var runtime)) continue;
                // One "framework", or a "frameworks" list; self-contained apps name neither.
                var named = runtime.TryGetProperty("frameworks", out var list) ? list.EnumerateArray().ToList() : [];
                if (runtime.TryGetProperty("framework", out var one)) named.Add(one);
                foreach (var framework in named)
                    if (framework.TryGetProperty("version", out var version) && MajorOf(version.GetString() ?? "") is { } major)
                        majors.Add(major);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        }
        return majors;
    }

    private static int? MajorOf(string version) =>
        int.TryParse(version.Split('.')[0], out var major) && version.Contains('.') ? major : null;
}
