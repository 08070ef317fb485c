using System.Diagnostics;
using System.Text;
using DiskCleaner.Core.Startup;
using Microsoft.Win32;

namespace DiskCleaner.Core.Programs;

/// <summary>The Windows tools and registry access the Programs part shares.</summary>
internal static class Tools
{
    /// <summary>Runs a console tool without a window; cancelling stops only the wait.</summary>
    public static (int Code, string Output) Run(string file, string args, CancellationToken token = default)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        })!;
        var output = process.StandardOutput.ReadToEndAsync(token).GetAwaiter().GetResult();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>Runs a PowerShell script (passed encoded, so nothing needs quoting) and returns its output.</summary>
    public static string PowerShell(string script, CancellationToken token = default) =>
        Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
            Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script)),
            token).Output;

    public static void Record(string kind, string text, params (string Key, string? Value)[] data)
    {
        var record = new ChangeRecord { Kind = kind, Text = text };
        foreach (var (key, value) in data)
            if (value != null) record.Data[key] = value;
        ChangeJournal.Add(record);
    }

    /// <summary>Opens "HKLM\…" or "HKCU\…".</summary>
    public static RegistryKey? OpenKey(string path)
    {
        using var hive = Hive(path, out var sub);
        return hive.OpenSubKey(sub);
    }

    public static bool KeyExists(string path)
    {
        using var key = OpenKey(path);
        return key != null;
    }

    public static void DeleteKey(string path)
    {
        using var hive = Hive(path, out var sub);
        hive.DeleteSubKeyTree(sub, false);
    }

    // The 64-bit view, where the 32-bit programs' keys sit under WOW6432Node.
    private static RegistryKey Hive(string path, out string sub)
    {
        sub = path[(path.IndexOf('\\') + 1)..];
        return RegistryKey.OpenBaseKey(path.StartsWith("HKLM") ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            RegistryView.Registry64);
    }
}
