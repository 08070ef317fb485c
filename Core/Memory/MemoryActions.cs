using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace DiskCleaner.Core.Memory;

/// <summary>The Memory page's one-click actions; each returns the sentence the page shows.</summary>
public static class MemoryActions
{
    /// <summary>Ends every process of the group at once and says what was ended and what could not be.</summary>
    public static string End(AppGroup group)
    {
        var (ended, failed, error) = Kill(group.Processes.Select(r => (r.Id, r.Name)));
        if (failed == 0)
            return ended == 0 ? $"{group.Name} had already closed." : $"Ended {group.Name}: {AppGroup.Count(ended)} stopped.";
        return ended == 0
            ? $"Couldn't end {group.Name}: {error}"
            : $"Ended {AppGroup.Count(ended)} of {group.Name}; {failed} couldn't be ended: {error}";
    }

    /// <summary>Ends Explorer and starts it again.</summary>
    public static string RestartExplorer()
    {
        var (ended, _, error) = Kill(Explorers());
        if (ended == 0 && error is not null) return $"Couldn't restart Explorer: {error}";

        // Windows starts its shell again by itself when Explorer is ended; starting another one
        // then would only open a File Explorer window, so it is started only if none came back.
        for (int i = 0; i < 20 && Explorers().Count == 0; i++) Thread.Sleep(250);
        if (Explorers().Count == 0)
        {
            try { Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true }); }
            catch (Exception ex)
            {
                return $"Explorer was ended but didn't start again ({ex.Message.TrimEnd('.')}). Press Ctrl+Shift+Esc and run explorer.exe from Task Manager.";
            }
        }
        return "Explorer restarted: the taskbar and desktop are back.";
    }

    /// <summary>Runs wsl --shutdown, which stops every distribution and hands their memory back.</summary>
    public static string ShutdownWsl()
    {
        try
        {
            // wsl.exe writes UTF-16.
            using var wsl = Process.Start(new ProcessStartInfo("wsl.exe", "--shutdown")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.Unicode,
            })!;
            var output = wsl.StandardOutput.ReadToEnd().Trim();
            wsl.WaitForExit();
            if (wsl.ExitCode == 0) return "WSL is shut down; the memory it held is back with Windows.";
            return "Couldn't shut down WSL: " + (output.Length > 0 ? output : $"wsl.exe ended with code {wsl.ExitCode}.");
        }
        catch (Win32Exception)
        {
            return "Couldn't shut down WSL: wsl.exe isn't installed on this PC.";
        }
    }

    /// <summary>Kills the processes all at once, then waits for them to go. A process that has already
    /// closed, or whose id now belongs to another program, is left alone and not counted.</summary>
    private static (int Ended, int Failed, string? Error) Kill(IEnumerable<(int Id, string Name)> processes)
    {
        var killed = new List<Process>();
        int failed = 0;
        string? error = null;
        foreach (var (id, name) in processes)
        {
            Process p;
            try { p = Process.GetProcessById(id); }
            catch (ArgumentException) { continue; }   // already closed
            try
            {
                if (!p.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)) { p.Dispose(); continue; }
                p.Kill();
                killed.Add(p);
            }
            catch (Exception ex)
            {
                failed++;
                error ??= ex.Message.TrimEnd('.') + ".";
                p.Dispose();
            }
        }
        foreach (var p in killed)
            using (p) p.WaitForExit(3000);
        return (killed.Count, failed, error);
    }

    /// <summary>Explorer in this session only: on a shared PC the other users' taskbars stay.</summary>
    private static List<(int Id, string Name)> Explorers()
    {
        using var self = Process.GetCurrentProcess();
        var found = Process.GetProcessesByName("explorer");
        var mine = found.Where(p => p.SessionId == self.SessionId).Select(p => (p.Id, p.ProcessName)).ToList();
        foreach (var p in found) p.Dispose();
        return mine;
    }
}
