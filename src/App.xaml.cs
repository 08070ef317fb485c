using System.Windows;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner;

/// <summary>
/// The window colours are built here rather than kept in App.xaml, so that a
/// choice of Light or Dark can be applied the moment it is made, instead of
/// after a restart.
/// </summary>
public partial class App : Application
{
    public static string? SnapshotDir { get; private set; }
    public static bool QuickSnapshot { get; private set; }

    /// <summary>
    /// Order matters here: the control theme is applied before the palette and type scale are
    /// installed, and Pro is loaded before safe mode reads IsUnlocked.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandled;

        Core.Cloud.CloudFiles.ExposePlaceholders();

        var args = e.Args;
        int i = Array.IndexOf(args, "--theme");
        // The "--theme" flag needs a following value, parsed case-insensitively. A missing or
        // unparseable value leaves Forced unset.
        if (i >= 0 && i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out AppTheme t))
            Palette.Forced = t;
        // "--snapshot" takes the folder the screenshots walk writes to; "--quick" skips the slow rules.
        int snap = Array.IndexOf(args, "--snapshot");
        if (snap >= 0 && snap + 1 < args.Length)
            SnapshotDir = args[snap + 1];
        QuickSnapshot = args.Contains("--quick");
        // Only the exact strings "Light" and "Dark" pick a theme. Anything else follows the
        // system.
        Palette.Chosen = Core.Tuneups.MaintenanceSettings.Load().Theme switch
        {
            "Light" => AppTheme.Light,
            "Dark" => AppTheme.Dark,
            _ => null
        };
        ApplyControlTheme();

        Palette.Install(Resources);
        TypeScale.Install(Resources);
        Core.Pro.Current.Load();
        // Safe mode is off only when advanced mode is set and Pro is unlocked.
        Core.SafeMode.Current.IsOn = !MaintenanceSettings.Load().AdvancedMode || !Core.Pro.Current.IsUnlocked;
        if (args.Contains("--auto"))
        {
            // No window opens in auto mode. OnExplicitShutdown keeps the process alive with no
            // windows until RunAutomatic calls Shutdown.
            StartupUri = null;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = RunAutomatic();
        }
        base.OnStartup(e);
    }

    /// <summary>Set the theme of every standard Windows control (scrollbars,
    /// menus, the file dialog) from the forced or chosen theme.</summary>
    public static void ApplyControlTheme()
    {
        // A forced theme wins even under high contrast. A chosen theme is dropped under high
        // contrast, so the system theme applies.
        var t = Palette.Forced ?? (SystemParameters.HighContrast ? null : Palette.Chosen);
        Current.ThemeMode = t switch
        {
            null => ThemeMode.System,
            AppTheme.Light => ThemeMode.Light,
            AppTheme.Dark => ThemeMode.Dark,
            _ => ThemeMode.System
        };
    }

    /// <summary>The unattended weekly run.</summary>
    private async Task RunAutomatic()
    {
        // Without an unlock it exits silently and runs nothing.
        if (!Core.Pro.Current.IsUnlocked) { Shutdown(); return; }
        string summary;
        try { summary = await Task.Run(() => AutoMaintenance.RunAsync()); }
        catch (Exception ex) { summary = "It stopped with an error: " + ex.Message; }
        // The drive check runs even when the run threw. When no drive is low, the app exits
        // without any message.
        var low = AutoMaintenance.LowDrives(MaintenanceSettings.Load().LowSpacePercent);
        if (low.Count > 0)
        {
            var ask = MessageBox.Show(
                "Prunable's weekly maintenance ran. " + summary +
                "\n\nRunning low on space:\n" + string.Join("\n", low.Select(d => "• " + d.Text)) +
                "\n\nOpen Prunable to see what can be freed?",
                "Prunable", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask == MessageBoxResult.Yes)
            {
                // Closing this window now ends the app.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow = new MainWindow();
                MainWindow.Show();
                return;
            }
        }
        Shutdown();
    }

    private static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "Prunable: unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after the message instead of terminating.
        e.Handled = true;
    }
}
