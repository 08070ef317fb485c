using System.Security.Principal;

namespace DiskCleaner.Core;

/// <summary>Facts about this PC and this user that every part reads.</summary>
public static class Env
{
    private static readonly Lazy<bool> Admin = new(() =>
        OperatingSystem.IsWindows() &&
        new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));

    /// <summary>The process runs elevated.</summary>
    public static bool IsAdmin => Admin.Value;

    /// <summary>The user's profile folder.</summary>
    public static string Profile { get; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>LocalApplicationData.</summary>
    public static string Local { get; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The app's data folder: settings, the change journal, logs and backups.</summary>
    public static string DataDir => Path.Combine(Local, "Prunable");

    /// <summary>The fixed drives that are ready.</summary>
    public static List<DriveInfo> LocalDrives() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToList();
}
