using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DiskCleaner.Core.Memory;
using Microsoft.Win32;

namespace DiskCleaner.Core.Startup;

/// <summary>Reads every place Windows starts things from.</summary>
public static class StartupScanner
{
    internal const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    // Programs that only host the one named in their arguments.
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
        { "rundll32.exe", "rundll32", "wscript.exe", "cscript.exe" };

    // An unquoted program ends at its extension, even when the path holds spaces.
    private static readonly Regex Unquoted = new(@"^.*?\.(exe|com|bat|cmd|dll|vbs|js|ps1)(?=[\s,]|$)", RegexOptions.IgnoreCase);

    public static List<StartupItem> Scan()
    {
        var items = new List<StartupItem>();
        foreach (var (hive, wow) in new[] { ("HKCU", false), ("HKLM", false), ("HKLM", true) })
            ScanRun(items, hive, wow);
        ScanFolder(items, "HKCU", Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        ScanFolder(items, "HKLM", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
        // Without the Task Scheduler the rest of the list still shows.
        try { items.AddRange(ReadTasks(Schtasks("/Query", "/XML", "ONE"))); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or XmlException) { }
        ScanServices(items);
        return items;
    }

    /// <summary>Gives each item the memory of its program's group in the snapshot, matched by executable.</summary>
    public static void AttachMemory(IEnumerable<StartupItem> items, MemorySnapshot snapshot)
    {
        foreach (var item in items)
        {
            var exe = Path.GetFileName(item.ProgramPath);
            var group = exe is null ? null : snapshot.Groups.FirstOrDefault(g => g.ExeNames.Contains(exe));
            item.MemoryText = group is null ? "" : Format.Bytes(group.PrivateBytes) + " in use";
        }
    }

    /// <summary>Explorer's StartupApproved value: an odd first byte (0x03, 0x07) is off, an even
    /// one (0x02, 0x06) on, and no value at all means on.</summary>
    internal static bool IsApprovedOn(byte[]? value) => value is not { Length: > 0 } || (value[0] & 1) == 0;

    /// <summary>The program a command line starts: env vars expanded, quotes and arguments dropped,
    /// a bare name looked up where Windows looks; null when it can't be told.</summary>
    internal static string? ProgramOf(string command)
    {
        var line = Environment.ExpandEnvironmentVariables(command).Trim();
        // Service image paths may use the kernel's spellings.
        if (line.StartsWith(@"\??\")) line = line[4..];
        else if (line.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            line = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), line[12..]);

        string program, rest;
        if (line.StartsWith('"'))
        {
            int end = line.IndexOf('"', 1);
            program = end < 0 ? line[1..] : line[1..end];
            rest = end < 0 ? "" : line[(end + 1)..];
        }
        else
        {
            var m = Unquoted.Match(line);
            program = m.Success ? m.Value : line.Split(' ', ',')[0];
            rest = line[program.Length..];
        }
        if (program.Length == 0) return null;
        if (Hosts.Contains(Path.GetFileName(program)))
        {
            // wscript's own switches (//B) come before the script.
            var hosted = Regex.Replace(rest, @"^(\s*[/-]\S*)*\s*", "");
            return hosted.Length == 0 ? null : ProgramOf(hosted);
        }
        if (Path.IsPathRooted(program)) return Path.GetFullPath(program);

        var dirs = new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        var names = Path.HasExtension(program) ? new[] { program } : new[] { program + ".exe", program };
        return dirs.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }

    /// <summary>The logon tasks in `schtasks /Query /XML ONE` output, which puts each task's path
    /// in a comment before it; Windows' own tasks under \Microsoft\ are left out.</summary>
    internal static IEnumerable<StartupItem> ReadTasks(string xml)
    {
        string? path = null;
        foreach (var node in XDocument.Parse(xml).Root?.Nodes() ?? [])
        {
            if (node is XComment comment) path = comment.Value.Trim();
            if (node is not XElement task || path is null || path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)
                || !task.Descendants().Any(e => e.Name.LocalName == "LogonTrigger"))
                continue;
            var exec = Child(task, "Actions")?.Elements().FirstOrDefault(e => e.Name.LocalName == "Exec");
            if (exec is null) continue;
            var program = Child(exec, "Command")?.Value.Trim() ?? "";
            var command = (program + " " + Child(exec, "Arguments")?.Value).Trim();
            yield return new StartupItem
            {
                Place = StartupPlace.Task, Key = path, Name = path[(path.LastIndexOf('\\') + 1)..],
                Command = command, ProgramPath = ProgramOf(command), Location = "Task Scheduler: " + path,
                Enabled = Child(Child(task, "Settings"), "Enabled")?.Value != "false",
            };
        }
    }

    private static XElement? Child(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>Opens a key of HKCU or HKLM; to write, creates it when missing.</summary>
    internal static RegistryKey? Open(string hive, bool wow, string path, bool write)
    {
        var root = RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            wow ? RegistryView.Registry32 : RegistryView.Registry64);
        return write ? root.CreateSubKey(path, true) : root.OpenSubKey(path);
    }

    /// <summary>Runs schtasks and returns what it printed; throws with its error when it fails.</summary>
    internal static string Schtasks(params string[] args)
    {
        var (code, output) = Tool.Run("schtasks.exe", args);
        if (code != 0)
            throw new InvalidOperationException(output.Replace("ERROR:", "").Trim());
        return output;
    }

    private static void ScanRun(List<StartupItem> items, string hive, bool wow)
    {
        using var key = Open(hive, wow, RunPath, false);
        if (key is null) return;
        using var approved = Open(hive, false, ApprovedPath + (wow ? "Run32" : "Run"), false);
        var location = hive + @"\" + (wow ? RunPath.Replace(@"Software\", @"Software\WOW6432Node\") : RunPath);
        foreach (var name in key.GetValueNames())
        {
            if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command) continue;
            items.Add(new StartupItem
            {
                Place = StartupPlace.Run, Hive = hive, Wow = wow, Name = name, Command = command,
                ProgramPath = ProgramOf(command), Location = location,
                Enabled = IsApprovedOn(approved?.GetValue(name) as byte[]),
            });
        }
    }

    private static void ScanFolder(List<StartupItem> items, string hive, string folder)
    {
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        using var approved = Open(hive, false, ApprovedPath + "StartupFolder", false);
        dynamic? shell = null;
        foreach (var file in Directory.GetFiles(folder))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            string? program = file;
            string command = file;
            if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                // The shell reads the shortcut; WScript.Shell needs no interop assembly.
                shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                var link = shell.CreateShortcut(file);
                string target = link.TargetPath, args = link.Arguments;
                program = target.Length == 0 ? null : Environment.ExpandEnvironmentVariables(target);
                command = ("\"" + target + "\" " + args).Trim();
            }
            items.Add(new StartupItem
            {
                Place = StartupPlace.Folder, Hive = hive, Key = file, Name = Path.GetFileNameWithoutExtension(file),
                Command = command, ProgramPath = program, Location = folder,
                Enabled = IsApprovedOn(approved?.GetValue(fileName) as byte[]),
            });
        }
    }

    /// <summary>Automatic services that are not Microsoft's, and those Prunable switched to manual.</summary>
    private static void ScanServices(List<StartupItem> items)
    {
        var switchedOff = ChangeJournal.Load().Where(r => r.Kind == "startup.service" && !r.Undone)
            .Select(r => r.Data["service"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var service in ServiceController.GetServices())
        {
            using (service)
            {
                // The registry's Start value (2 is automatic) needs no rights on the service itself.
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName);
                bool on = key?.GetValue("Start") is 2;
                if (!on && !switchedOff.Contains(service.ServiceName)) continue;
                var command = key?.GetValue("ImagePath") as string ?? "";
                var program = ProgramOf(command);
                if (program is null || IsMicrosoft(program)) continue;
                items.Add(new StartupItem
                {
                    Place = StartupPlace.Service, Key = service.ServiceName, Name = service.DisplayName,
                    Command = command, ProgramPath = program, Location = "Service: " + service.ServiceName, Enabled = on,
                });
            }
        }
    }

    private static bool IsMicrosoft(string program) =>
        File.Exists(program) && (FileVersionInfo.GetVersionInfo(program).CompanyName ?? "")
            .Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
}
