using System.Text;
using DiskCleaner.Core.Startup;
using Microsoft.Win32;

namespace DiskCleaner.Core.Programs;

/// <summary>The Windows tools and registry access the Programs part shares.</summary>
internal static class Tools
{
    /// <summary>Runs a PowerShell script (passed encoded, so nothing needs quoting) and returns its output.
    /// Without progress records, which an encoded command writes to its error output, after the script's own.</summary>
    public static string PowerShell(string script) =>
        Tool.Run("powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(
                "$ProgressPreference = 'SilentlyContinue'\n[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script))).Output;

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
