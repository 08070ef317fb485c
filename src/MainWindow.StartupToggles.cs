using System.Windows;
using DiskCleaner.Core.Startup;

namespace DiskCleaner;

/// <summary>Startup apps: each switch turns one on or off, and Undo on a recorded change puts it back.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Only the row's DataContext is used, so any element whose DataContext is a StartupItem can
    /// raise this; anything else is ignored.
    /// </summary>
    private async void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        var item = (sender as FrameworkElement)?.DataContext as StartupItem;
        if (item == null) return;
        // The target state is read before the background call, so the request flips whatever the
        // item showed when clicked.
        bool enable = !item.Enabled;
        string msg = await Task.Run(() => StartupChanger.SetEnabled(item, enable));
        // Runs back on the UI thread after the await, so the switch is refreshed whether or not
        // the change succeeded.
        item.NotifyEnabled();
        Report(msg);
    }

    private async void OnChangeUndo(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChangeRecord record) return;
        string msg = await Task.Run(() => StartupChanger.Undo(record));
        Report(msg);
        // Undo can alter any startup entry, so the whole list is reloaded rather than patched.
        await LoadStartup();
    }
}
