using System.ComponentModel;
using System.Diagnostics;
using DiskCleaner.Core.Startup;

namespace DiskCleaner.Core.Programs;

public sealed class UninstallResult
{
    /// <summary>The program is gone: its uninstall entry or Store package no longer exists.</summary>
    public bool Removed { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>The one uninstall, and the undo of everything the Programs part changes.</summary>
public static class Uninstaller
{
    private const string UninstallKind = "programs.uninstall";

    /// <summary>Removes a Store app, or runs a desktop program's uninstaller and waits for it (cancel stops
    /// only the wait). A removal is recorded in the change journal.</summary>
    public static UninstallResult Run(InstalledProgram program, bool quiet, IProgress<string> progress,
        CancellationToken token, bool deprovision)
    {
        var result = program.IsStore
            ? RemoveStoreApp(program, progress, deprovision)
            : RunUninstaller(program, quiet, progress, token);
        if (result.Removed)
            Tools.Record(UninstallKind, "Uninstalled " + program.Title, ("name", program.Title),
                ("family", program.PackageFamilyName), ("site", program.Website));
        return result;
    }

    private static UninstallResult RemoveStoreApp(InstalledProgram p, IProgress<string> progress, bool deprovision)
    {
        progress.Report($"Removing {p.Title}…");
        var name = $"'{p.Name}'";
        // Problems are written as sentences; the last line says whether the package is still there.
        var script = $"try {{ Remove-AppxPackage -Package '{p.PackageFullName}' -ErrorAction Stop }} catch {{ $_.Exception.Message }}\n"
            + (deprovision
                ? $"try {{ Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq {name} | Remove-AppxProvisionedPackage -Online -ErrorAction Stop | Out-Null }} catch {{ 'New user accounts may still get it: ' + $_.Exception.Message }}\n"
                : "")
            + $"if (Get-AppxPackage -Name {name}) {{ 'Installed' }} else {{ 'Gone' }}";
        var lines = Tools.PowerShell(script).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var removed = lines.LastOrDefault() == "Gone";
        var problems = string.Join(" ", lines.SkipLast(1));
        return new UninstallResult
        {
            Removed = removed,
            Message = ((removed ? $"Removed {p.Title}. " : $"Windows couldn't remove {p.Title}. ") + problems).TrimEnd(),
        };
    }

    private static UninstallResult RunUninstaller(InstalledProgram p, bool quiet, IProgress<string> progress, CancellationToken token)
    {
        if (CommandFor(p, quiet) is not { } command)
            return new UninstallResult { Message = $"{p.Name} lists no way to uninstall itself." };
        var (file, args) = SplitCommand(command);
        progress.Report(quiet ? $"Uninstalling {p.Name}…" : $"Waiting for {p.Name}'s uninstaller to finish…");
        try
        {
            // Through the shell, so an uninstaller that needs administrator rights can ask for them;
            // msiexec doesn't ask by itself when it runs without a window.
            using var process = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = true,
                Verb = quiet && p.MsiCode != null && !Env.IsAdmin ? "runas" : "",
            });
            process?.WaitForExitAsync(token).GetAwaiter().GetResult();
        }
        catch (Win32Exception e)
        {
            return new UninstallResult { Message = $"Couldn't start the uninstaller for {p.Name}: {e.Message}" };
        }
        // Some uninstallers hand over to a copy of themselves and return at once: give the entry time to go.
        progress.Report("Checking that it's gone…");
        bool Listed() => p.EntryKey != null && Tools.KeyExists(p.EntryKey);
        for (var i = 0; i < 15 && Listed(); i++)
            if (token.WaitHandle.WaitOne(1000)) token.ThrowIfCancellationRequested();
        return Listed()
            ? new UninstallResult { Message = $"{p.Name} is still installed. If its uninstaller is still open, finish it, then press Scan." }
            : new UninstallResult { Removed = true, Message = $"Uninstalled {p.Name}." };
    }

    /// <summary>The command to run: MSI products through msiexec, the quiet command when asked for and listed.</summary>
    internal static string? CommandFor(InstalledProgram p, bool quiet) =>
        p.MsiCode is { } code ? $"msiexec.exe /x {code}" + (quiet ? " /qn /norestart" : "")
        : quiet && p.QuietUninstallCommand != null ? p.QuietUninstallCommand
        : p.UninstallCommand ?? p.QuietUninstallCommand;

    /// <summary>A command line as the program and its arguments; unquoted paths with spaces end at ".exe".</summary>
    internal static (string File, string Args) SplitCommand(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"') && command.IndexOf('"', 1) is var close and > 0)
            return (command[1..close], command[(close + 1)..].Trim());
        var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        var end = exe > 0 ? exe + 4 : command.IndexOf(' ') is var space and > 0 ? space : command.Length;
        return (command[..end], command[end..].Trim());
    }

    /// <summary>Undoes a "programs." change record: opens where a removed app can be reinstalled from,
    /// imports a registry backup, or restores from the Recycle Bin.</summary>
    internal static string Undo(ChangeRecord record)
    {
        var data = record.Data;
        string message;
        switch (record.Kind)
        {
            case UninstallKind:
                var name = data["name"];
                var (url, place) = data.TryGetValue("family", out var family) ? ("ms-windows-store://pdp/?PFN=" + family, "its Store page")
                    : data.TryGetValue("site", out var site) && site.StartsWith("http") ? (site, "its publisher's site")
                    : ("https://www.bing.com/search?q=" + Uri.EscapeDataString(name + " download"), "a web search for it");
                Unelevated.OpenLink(url);
                message = $"Undone: {place} is open, so you can reinstall {name} from there.";
                break;
            case LeftoverScanner.RegistryKind:
                if (Tool.Run("reg.exe", "import", data["backup"], "/reg:64").Code != 0)
                    return $"Couldn't put back the registry settings {data["key"]}; the backup is still at {data["backup"]}.";
                message = $"Undone: put back the registry settings {data["key"]}.";
                break;
            case LeftoverScanner.RecycleKind:
                if (!RecycleBin.Restore(data["path"]))
                    return $"Couldn't restore {data["path"]}: it is no longer in the Recycle Bin.";
                message = $"Undone: restored {data["path"]} from the Recycle Bin.";
                break;
            default:
                return "This change can't be undone from here.";
        }
        ChangeJournal.MarkUndone(record);
        return message;
    }
}
