using System.Runtime.InteropServices;
using System.Security;
using DiskCleaner.Core.Startup;
using Microsoft.Win32;

namespace DiskCleaner.Core.Tuneups;

public enum EnvIssueKind { MissingFolder, Repeated }

/// <summary>Where a variable is set; the user's sort first.</summary>
public enum EnvScope { User, System }

/// <summary>One entry of a folder-list variable that can go.</summary>
public sealed class EnvIssue : Observable
{
    public EnvIssueKind Kind { get; init; }
    public EnvScope Scope { get; init; }
    public bool IsSystem => Scope == EnvScope.System;
    public string Variable { get; init; } = "";
    /// <summary>The entry as written, %VARS% and all.</summary>
    public string Entry { get; init; } = "";
    /// <summary>Its place in the list, so Apply removes this copy and not an earlier one.</summary>
    public int Index { get; init; }
    /// <summary>The entry and why it is listed.</summary>
    public string Title { get; init; } = "";

    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
}

/// <summary>Finds and removes dead and repeated entries of Path and the other folder lists.</summary>
public static class EnvironmentRepair
{
    private const string Kind = "tuneups.env";
    private const string SystemKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    private const RegistryValueOptions Raw = RegistryValueOptions.DoNotExpandEnvironmentNames;

    public static List<EnvIssue> Scan()
    {
        var issues = new List<EnvIssue>();
        foreach (var scope in new[] { EnvScope.User, EnvScope.System })
        {
            using var key = Open(scope, false);
            if (key is null) continue;
            foreach (var name in key.GetValueNames())
                if (name.Length > 0 && key.GetValue(name, null, Raw) is string raw)
                    issues.AddRange(FindIssues(scope, name, raw));
        }
        return issues;
    }

    /// <summary>The issues of one variable: none unless it is Path or a ;-separated list of full paths.</summary>
    internal static List<EnvIssue> FindIssues(EnvScope scope, string variable, string raw)
    {
        var issues = new List<EnvIssue>();
        var entries = raw.Split(';');
        var used = entries.Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
        if (!variable.Equals("Path", StringComparison.OrdinalIgnoreCase) &&
            (used.Count < 2 || !used.All(e => IsFullPath(Folder(e))))) return issues;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i].Trim();
            var folder = Folder(entry);
            // Relative entries and ones naming a variable not set here can't be judged.
            if (entry.Length == 0 || folder.Contains('%') || !IsFullPath(folder)) continue;

            string? why = null;
            var kind = EnvIssueKind.MissingFolder;
            var ticked = true;
            if (!seen.Add(folder.TrimEnd('\\', '/')))
            {
                kind = EnvIssueKind.Repeated;
                why = "repeats an earlier entry";
            }
            else if (!Path.Exists(folder))
            {
                // A folder on a drive that isn't there now, or on the network, may come back.
                var away = folder.StartsWith(@"\\") ? "it is a network folder that can't be reached now"
                    : folder is [_, ':', ..] && !Directory.Exists(folder[..3]) ? $"drive {folder[..2]} isn't connected now"
                    : null;
                ticked = away is null;
                why = away is null ? "the folder doesn't exist" : $"the folder isn't there, but {away}";
            }
            if (why is null) continue;
            issues.Add(new EnvIssue
            {
                Kind = kind, Scope = scope, Variable = variable, Entry = entry, Index = i,
                Title = $"{entry} ({why})", IsSelected = ticked,
            });
        }
        return issues;
    }

    /// <summary>Removes the chosen entries, one change record per variable; one line per variable.</summary>
    public static List<string> Apply(IEnumerable<EnvIssue> issues)
    {
        var lines = new List<string>();
        var changed = false;
        foreach (var group in issues.GroupBy(i => (i.Scope, i.Variable)))
        {
            var (scope, variable) = group.Key;
            var where = Where(scope, variable);
            if (scope == EnvScope.System && !Env.IsAdmin)
            {
                lines.Add($"Left {where} as it is: system variables need administrator rights. Restart Prunable as administrator to repair them.");
                continue;
            }
            try
            {
                using var key = Open(scope, true);
                var raw = key?.GetValue(variable, null, Raw) as string;
                var entries = raw?.Split(';').ToList();
                if (key is null || raw is null || entries is null ||
                    group.Any(i => i.Index >= entries.Count || entries[i.Index].Trim() != i.Entry))
                {
                    lines.Add($"Left {where} as it is: it changed since the check. Press Check to look again.");
                    continue;
                }
                var valueKind = key.GetValueKind(variable);
                var indexes = group.Select(i => i.Index).Distinct().OrderDescending().ToList();
                foreach (var index in indexes) entries.RemoveAt(index);
                var removed = $"{indexes.Count} entr{(indexes.Count == 1 ? "y" : "ies")}";
                // Saved before the write, so the old value can always be put back.
                ChangeJournal.Add(new ChangeRecord
                {
                    Kind = Kind,
                    Text = $"Removed {removed} from {where}",
                    Data = { ["scope"] = scope.ToString(), ["variable"] = variable, ["value"] = raw, ["kind"] = valueKind.ToString() },
                });
                key.SetValue(variable, string.Join(';', entries), valueKind);
                changed = true;
                lines.Add($"Removed {removed} from {where}.");
            }
            catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
            {
                lines.Add($"Couldn't change {where}: {e.Message}");
            }
        }
        if (changed) Broadcast();
        return lines;
    }

    /// <summary>Writes the saved value back with its old registry type.</summary>
    internal static string Undo(ChangeRecord record)
    {
        var scope = Enum.Parse<EnvScope>(record.Data["scope"]);
        var variable = record.Data["variable"];
        var where = Where(scope, variable);
        if (scope == EnvScope.System && !Env.IsAdmin)
            return $"Couldn't put back {where}: system variables need administrator rights. Restart Prunable as administrator to undo this.";
        try
        {
            using var key = Open(scope, true) ?? throw new IOException("The environment key is missing.");
            key.SetValue(variable, record.Data["value"], Enum.Parse<RegistryValueKind>(record.Data["kind"]));
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return $"Couldn't put back {where}: {e.Message}";
        }
        Broadcast();
        ChangeJournal.MarkUndone(record);
        return $"Undone: {where} is back as it was.";
    }

    private static RegistryKey? Open(EnvScope scope, bool write) => scope == EnvScope.System
        ? Registry.LocalMachine.OpenSubKey(SystemKey, write)
        : Registry.CurrentUser.OpenSubKey("Environment", write);

    private static string Where(EnvScope scope, string variable) =>
        $"the {(scope == EnvScope.System ? "system" : "user")} {variable}";

    // Path entries may be quoted.
    private static string Folder(string entry) => Environment.ExpandEnvironmentVariables(entry).Trim().Trim('"');

    // Drive and network paths are judged on any platform, so the tests see Windows entries.
    private static bool IsFullPath(string path) =>
        path.StartsWith(@"\\") || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
        || Path.IsPathFullyQualified(path);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam,
        uint flags, uint timeout, out UIntPtr result);

    /// <summary>Tells Explorer and other open programs to read the environment again.</summary>
    private static void Broadcast() =>
        SendMessageTimeout(0xffff /* HWND_BROADCAST */, 0x1A /* WM_SETTINGCHANGE */, UIntPtr.Zero, "Environment",
            2 /* SMTO_ABORTIFHUNG */, 5000, out _);
}
