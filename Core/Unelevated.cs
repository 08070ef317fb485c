using System.Diagnostics;

namespace DiskCleaner.Core;

public static class Unelevated
{
    /// <summary>Opens a web address in the user's own browser at the user's own rights: the
    /// running shell opens it, so an elevated app never starts a browser as administrator.</summary>
    public static void OpenLink(string url)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false }); }
        catch (Exception) { }
    }
}
