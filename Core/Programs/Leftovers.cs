using System.Text.RegularExpressions;
using DiskCleaner.Core.Startup;
using Microsoft.VisualBasic.FileIO;
using static DiskCleaner.Core.Programs.LeftoverEvidence;
using static DiskCleaner.Core.Programs.LeftoverKind;

namespace DiskCleaner.Core.Programs;

/// <summary>How sure it is that a leftover belonged to the removed program; in display order.</summary>
public enum LeftoverEvidence { Certain, Likely, Information }

internal enum LeftoverKind { Folder, RegistryKey, StartupEntry }

/// <summary>Something an uninstaller left behind.</summary>
public sealed class Leftover : Observable
{
    public string Label { get; init; } = "";
    /// <summary>The folder's path, the registry key, or the path a start-up entry starts.</summary>
    public string Detail { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>0 when unknown.</summary>
    public long Bytes { get; init; }
    public LeftoverEvidence Evidence { get; init; }
    /// <summary>"Certain", "Likely" or "Information": the leftovers window groups on it.</summary>
    public string EvidenceText => Evidence.ToString();
    public bool CanSelect => Evidence != Information;

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value && CanSelect); }

    internal LeftoverKind Kind { get; init; }
    internal StartupItem? Startup { get; init; }

    public override string ToString() => Label + (Bytes > 0 ? $" ({Format.Bytes(Bytes)})" : "") + ": " + Reason;
}

/// <summary>What a program had installed, taken before it is removed.</summary>
public sealed class ProgramFootprint
{
    internal string Name { get; init; } = "";
    internal string Publisher { get; init; } = "";
    internal string? InstallLocation { get; init; }
    internal string? PackageFamilyName { get; init; }
    internal List<string> DataRoots { get; init; } = [];
    internal List<string> RegistryKeys { get; init; } = [];
    internal List<StartupItem> Startup { get; init; } = [];

    public static ProgramFootprint Capture(InstalledProgram program)
    {
        var names = LeftoverScanner.NamesOf(program.Name);
        var publisher = LeftoverScanner.PublisherOf(program.Publisher);
        var keys = from root in new[] { @"HKCU\Software", @"HKLM\SOFTWARE", @"HKLM\SOFTWARE\WOW6432Node" }
                   from parent in publisher.Length > 0 ? new[] { root, root + "\\" + publisher } : [root]
                   from name in names
                   select parent + "\\" + name;
        return new ProgramFootprint
        {
            Name = program.Name,
            Publisher = program.Publisher,
            // Windows removes a Store app's own files itself, once no user has it.
            InstallLocation = program.IsStore ? null : program.InstallLocation,
            PackageFamilyName = program.PackageFamilyName,
            DataRoots = [Env.Local, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)],
            RegistryKeys = keys.Where(Tools.KeyExists).ToList(),
            Startup = ProgramScanner.BackgroundItems(program, StartupScanner.Scan()),
        };
    }
}

/// <summary>The one leftover search and removal.</summary>
public static class LeftoverScanner
{
    internal const string RecycleKind = "programs.recycle";
    internal const string RegistryKind = "programs.registry";

    // Folders Windows and many programs keep data in: never one program's leftover.
    private static readonly HashSet<string> SharedNames = new(StringComparer.OrdinalIgnoreCase)
        { "Microsoft", "Windows", "Packages", "Programs", "Temp", "Package Cache", "Common Files" };

    private const string SafeModeReason =
        "Leftover registry settings and start-up entries are removed only in Advanced mode.";

    /// <summary>What the uninstaller left, each with its evidence and reason. The footprint's start-up entries
    /// and registry keys are looked up again; its folders are looked for by name.</summary>
    public static List<Leftover> Scan(ProgramFootprint footprint)
    {
        var found = new List<Leftover>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(LeftoverKind kind, string detail, LeftoverEvidence evidence, string reason, long bytes = 0, StartupItem? item = null)
        {
            if (seen.Add(detail))
                found.Add(new Leftover
                {
                    Kind = kind, Label = item is null ? detail : "Start-up entry " + item.Name, Detail = detail,
                    Evidence = evidence, Reason = reason, Bytes = bytes, Startup = item, IsSelected = evidence == Certain,
                });
        }
        void AddFolder(string path, LeftoverEvidence evidence, string reason)
        {
            if (Directory.Exists(path) && !seen.Contains(path))
                Add(Folder, path, evidence, reason, evidence == Information ? 0 : Tree.Measure(path, default).Bytes);
        }

        if (footprint.InstallLocation is { } install)
            AddFolder(install, ProgramScanner.IsSharedPlace(install) ? Information : Certain,
                ProgramScanner.IsSharedPlace(install)
                    ? "Its uninstall entry names a folder other programs share, so it stays."
                    : "Its install folder, left behind by the uninstaller.");

        var names = NamesOf(footprint.Name);
        var publisher = PublisherOf(footprint.Publisher);
        foreach (var root in footprint.DataRoots)
        {
            if (footprint.PackageFamilyName is { } family)
                AddFolder(Path.Combine(root, "Packages", family), Certain, "The app's own data folder.");
            foreach (var name in names)
                AddFolder(Path.Combine(root, name), Likely, "Named after the program.");
            var publisherFolder = Path.Combine(root, publisher);
            if (publisher.Length == 0 || !Directory.Exists(publisherFolder)) continue;
            // A publisher's folder that holds only this program goes with it; one holding other programs stays.
            if (Directory.EnumerateFileSystemEntries(publisherFolder)
                .All(e => names.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase)))
            {
                AddFolder(publisherFolder, Likely, $"Named after its publisher, {publisher}, and holds nothing else.");
                continue;
            }
            foreach (var name in names)
                AddFolder(Path.Combine(publisherFolder, name), Likely, "Named after the program, in its publisher's folder.");
            AddFolder(publisherFolder, Information, $"Other programs by {publisher} keep data here too, so it stays.");
        }

        // Registry settings and start-up entries are Advanced mode's: in safe mode they are shown only.
        var advanced = !SafeMode.Current.IsOn;
        foreach (var key in footprint.RegistryKeys.Where(Tools.KeyExists))
            Add(RegistryKey, key, advanced ? Likely : Information,
                advanced ? "Its settings in the registry, named after the program." : SafeModeReason);
        foreach (var item in footprint.Startup.Count > 0 ? StartupScanner.Scan() : [])
            if (footprint.Startup.Any(o => o.Name == item.Name && o.Command == item.Command))
                Add(StartupEntry, item.ProgramPath ?? item.Command,
                    advanced && item.CanRemove ? Certain : Information,
                    advanced ? "It starts a program in the removed folder." : SafeModeReason, item: item);
        return found;
    }

    /// <summary>Removes the selected items: folders to the Recycle Bin, registry keys after a backup, start-up
    /// entries through the Startup part. One line per handled item.</summary>
    public static List<string> Remove(List<Leftover> leftovers, string reason)
    {
        var lines = new List<string>();
        // Outer folders first: what sat inside one has gone with it.
        foreach (var leftover in leftovers.Where(l => l.IsSelected && l.CanSelect).OrderBy(l => l.Detail.Length))
        {
            try { lines.Add(RemoveOne(leftover, reason)); }
            catch (Exception e) { lines.Add($"Couldn't remove {leftover.Label}: {e.Message}"); }
        }
        return lines;
    }

    private static string RemoveOne(Leftover leftover, string reason)
    {
        var path = leftover.Detail;
        switch (leftover.Kind)
        {
            case StartupEntry:
                return StartupChanger.RemoveLeftover(leftover.Startup!);
            case RegistryKey:
                var backup = Path.Combine(Env.DataDir, "backups", "registry", $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.reg");
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                if (Tool.Run("reg.exe", "export", path, backup, "/y", "/reg:64").Code != 0)
                    return $"Couldn't back up the registry settings {path}, so they were kept.";
                Tools.DeleteKey(path);
                Tools.Record(RegistryKind, $"Removed leftover registry settings {path} ({reason})", ("key", path), ("backup", backup));
                return $"Removed the registry settings {path}; a backup is kept.";
            default:
                if (!Directory.Exists(path)) return $"{path} was already gone.";
                RecycleBin.Send(path);
                Tools.Record(RecycleKind, $"Moved leftover {path} to the Recycle Bin ({reason})", ("path", path));
                return $"Moved {path} to the Recycle Bin.";
        }
    }

    /// <summary>The folder names a program is kept under: "Contoso Editor 5.2 (x64)" as "Contoso Editor" and "ContosoEditor".</summary>
    internal static List<string> NamesOf(string name)
    {
        var plain = Regex.Replace(name, @"\s*\([^)]*\)|\s+v?\d+(\.\d+)+\b.*$|\s+-\s.*$", "").Trim();
        return new[] { plain, plain.Replace(" ", "") }.Where(Usable).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>"Contoso, Inc." and "Contoso Ltd" as "Contoso"; "" when it names no folder of its own.</summary>
    internal static string PublisherOf(string publisher)
    {
        var plain = Regex.Replace(publisher.Split(',')[0],
            @"(\s+(Inc|LLC|Ltd|Limited|Corporation|Corp|GmbH|AG|AB|SA|BV|Co)\.?)+$", "", RegexOptions.IgnoreCase).Trim();
        return Usable(plain) ? plain : "";
    }

    private static bool Usable(string name) =>
        name.Length >= 3 && !SharedNames.Contains(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}

/// <summary>Leftover folders go to the Recycle Bin, and undo takes them back out through the shell.</summary>
internal static class RecycleBin
{
    public static void Send(string folder) =>
        FileSystem.DeleteDirectory(folder, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

    /// <summary>Finds the folder deleted from this path in the Recycle Bin (the shell's namespace 10) and runs
    /// its "undelete" verb.</summary>
    public static bool Restore(string path)
    {
        if (Type.GetTypeFromProgID("Shell.Application") is not { } type) return false;
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic items = shell.NameSpace(10).Items();
        var folder = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);
        for (int i = 0, count = (int)items.Count; i < count; i++)
        {
            dynamic item = items.Item(i);
            var from = Convert.ToString((object)item.ExtendedProperty("System.Recycle.DeletedFrom"));
            if (!string.Equals(from, folder, StringComparison.OrdinalIgnoreCase)
                || !string.Equals((string)item.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            item.InvokeVerb("undelete");
            // The shell restores in the background.
            return SpinWait.SpinUntil(() => Directory.Exists(path), 5000);
        }
        return false;
    }
}
