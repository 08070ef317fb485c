/*
 * Drives two panels of the main window: a bloatware list and a cloud files scan with a Google
 * Drive cache limit. The bloatware list is a filtered, sorted view over the shared program list.
 * Selecting items updates the remove button. Removing runs each chosen app through a fixed order:
 * record its footprint, uninstall it, scan for leftovers, then offer the leftovers for removal and
 * reload the programs. The cloud scan runs only on request and only when Pro is unlocked. Both
 * panels share `_state` for busy checks, the log and the progress overlay.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DiskCleaner.Core;
using DiskCleaner.Core.Cloud;
using DiskCleaner.Core.Programs;

namespace DiskCleaner;

public partial class MainWindow
{
    /// <summary>
    /// Null until InitBloat runs; BloatItems then yields nothing, so selection and removal do
    /// nothing.
    /// </summary>
    private ListCollectionView? _bloatView;
    /// <summary>
    /// Set only after a scan succeeds. A change of age then rescans, and the idle text is shown
    /// until the first scan.
    /// </summary>
    private bool _cloudLoaded;
    /// <summary>
    /// Stops a second LoadCloud from starting while one is running; it is cleared in LoadCloud's
    /// finally block.
    /// </summary>
    private bool _cloudBusy;
    private bool _healthLoaded;
    private bool _healthBusy;
    private DiskCleaner.Core.Memory.MemoryMonitor? _monitor;
    private bool _memoryRefreshing;
    private bool _memoryWatching;
    private ListCollectionView? _programView;
    private bool _programsLoaded;
    private bool _programsBusy;
    private CancellationTokenSource? _measureCts;
    private ListCollectionView? _recommendView;
    private bool _recommendBusy;
    private bool _showHidden;
    private bool _recommendBuilt;
    private long _recommendOverlap;
    private const string Space = "Free up space";
    private const string Healthy = "Keep it healthy";
    private const string Tidy = "Tidy up";
    private bool _startupLoaded;
    private bool _startupBusy;
    private bool _tuneupsLoaded;
    private bool _tuneupsBusy;
    private bool _autoEnabled;
    private bool _tuneupsBasicsLoaded;
    private readonly ListCollectionView _view;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _cleanCts;
    private CancellationTokenSource? _largeCts;
    private const string PressToStart = "Press Scan to look. Nothing is read until you do.";
    private const string PressToCheck = "Press Check to run it. Nothing is read until you do.";
    private bool _cleanScanned;

    private void InitBloat()
    {
        // Keeps only programs that have bloat data, are not system programs and are not marked
        // NoRemove, so the bulk actions below never touch anything else.
        _bloatView = new ListCollectionView(_programs.Programs)
        {
            Filter = o => o is InstalledProgram p && p.Bloat != null && p.Category != ProgramCategory.System && !p.NoRemove,
        };
        // Sorting descending on a bool puts recommended removals (true) above the rest, and titles
        // sort A–Z within each group.
        _bloatView.SortDescriptions.Add(new SortDescription("IsRecommendedRemoval", ListSortDirection.Descending));
        _bloatView.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
        BloatList.ItemsSource = _bloatView;
    }

    private bool ShowingBloat => ProgramShow.SelectedIndex == 1;

    private void ProgramShow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Until the window is loaded this handler changes nothing, so the panels keep their
        // initial visibility.
        if (!IsLoaded)
            return;
        BloatPanel.Visibility = ShowingBloat ? Visibility.Visible : Visibility.Collapsed;
        AllProgramsPanel.Visibility = ShowingBloat ? Visibility.Collapsed : Visibility.Visible;
        BloatIntro.Visibility = ShowingBloat ? Visibility.Visible : Visibility.Collapsed;
        ProgramsIntro.Visibility = ShowingBloat ? Visibility.Collapsed : Visibility.Visible;
        // Re-applies the filter and sort, so changes to item properties made while the panel was
        // hidden show up.
        _bloatView?.Refresh();
        UpdateBloatButton();
    }

    /// <summary>
    /// Enumerates the view, not the full list, so every bulk action here reaches only the filtered
    /// bloatware items.
    /// </summary>
    private IEnumerable<InstalledProgram> BloatItems() =>
        _bloatView?.Cast<InstalledProgram>() ?? Array.Empty<InstalledProgram>();

    private void BloatSelectRecommended_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in BloatItems())
            p.IsSelected = p.IsRecommendedRemoval && !(p.LastUsed > DateTime.Now.AddDays(-90));
        UpdateBloatButton();
    }

    private void BloatSelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in BloatItems())
            p.IsSelected = false;
        UpdateBloatButton();
    }

    /// <summary>
    /// The checkbox binding has already changed IsSelected, so only the count and button need
    /// refreshing.
    /// </summary>
    private void BloatItem_Click(object sender, RoutedEventArgs e)
    {
        UpdateBloatButton();
    }

    private void UpdateBloatButton()
    {
        var count = BloatItems().Count(p => p.IsSelected);
        // Stays disabled while another action holds the window busy, even if items are selected.
        BloatRemoveButton.IsEnabled = count > 0 && !_state.IsBusy;
        BloatRemoveButton.Content = count == 0 ? "Remove selected…" : $"Remove {count} selected…";
    }

    private async void BloatRemove_Click(object sender, RoutedEventArgs e)
    {
        var chosen = BloatItems().Where(p => p.IsSelected).ToList();
        // The checks run in order: an empty choice, another running action, then the Pro gate,
        // which may show its own message.
        if (chosen.Count == 0 || AnotherActionRunning()
            || !RequirePro("Removing several apps at once is part of Prunable Pro. In the free edition, uninstall them one at a time from All programs."))
            return;

        // At most 25 names are listed. With 30 chosen, the prompt shows 25 lines plus "…and 5
        // more".
        var list = string.Join("\n", chosen.Take(25).Select(p => $"• {p.Title}  ({p.VerdictText.ToLowerInvariant()})"))
            + (chosen.Count > 25 ? $"\n…and {chosen.Count - 25} more" : "");
        // Store apps are left out of this count, so the uninstaller note only appears when a
        // desktop program is among the chosen apps.
        var desktop = chosen.Count(p => !p.IsStore);
        var question = $"Remove these {chosen.Count} app(s)?\n\n{list}\n\n"
            + (desktop > 0
                ? $"{desktop} desktop program(s) use their own uninstallers"
                  + (BloatQuiet.IsChecked == true ? ", silently where supported" : "") + ". "
                : "")
            + "Leftovers are shown to you before anything else is removed. Removed apps can be reinstalled from the change list.";
        if (MessageBox.Show(this, question, "Remove bloatware", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var quiet = BloatQuiet.IsChecked == true;
        var deprovision = BloatDeprovision.IsChecked == true;
        // The field holds the token source that is checked between apps; a new one is created for
        // each run.
        _cleanCts = new CancellationTokenSource();
        var token = _cleanCts.Token;
        _state.IsCleaning = true;
        _state.OverlayStopText = "Stop after the current app";
        _state.OverlayRunning = true;
        _state.OverlayVisible = true;
        _state.OverlayProgress = 0;
        var removed = new List<InstalledProgram>();
        var notRemoved = new List<string>();
        var leftovers = new List<Leftover>();
        try
        {
            // Cancellation is checked between apps; during one, Stop ends only the wait (Uninstaller.Run
            // throws), so the current uninstaller still finishes, as the overlay text says.
            for (var i = 0; i < chosen.Count && !token.IsCancellationRequested; i++)
            {
                var p = chosen[i];
                _state.OverlayTitle = $"Removing {i + 1} of {chosen.Count}: {p.Name}";
                _state.OverlayText = "Recording what it has installed…";
                // Progress is set before the item starts. The third of four apps shows 0.5, and
                // the bar never reaches 1 inside the loop.
                _state.OverlayProgress = (double)i / chosen.Count;
                var progress = new Progress<string>(s => _state.OverlayText = s);
                // The footprint is captured before the uninstaller runs, so the leftover scan
                // afterwards has the pre-removal record to search from.
                var footprint = await Task.Run(() => ProgramFootprint.Capture(p));
                var result = await Task.Run(() => Uninstaller.Run(p, quiet, progress, token, deprovision));
                _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Bloatware: {result.Message}");
                if (result.Removed)
                {
                    removed.Add(p);
                    RecordUninstalled(p);
                    _state.OverlayText = "Looking for leftovers…";
                    // Leftovers are gathered only for apps that were actually removed, and are
                    // collected across the whole run for a single dialog.
                    leftovers.AddRange(await Task.Run(() => LeftoverScanner.Scan(footprint)));
                }
                else
                {
                    // Failures are kept with their message for the final summary instead of
                    // stopping the loop.
                    notRemoved.Add(p.Name + ": " + result.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The apps removed so far still get their summary, leftovers and reload below.
            notRemoved.Add("Stopped waiting. If an uninstaller is still open, let it finish.");
        }
        finally
        {
            // The overlay is always dismissed, even on unexpected exceptions. The stop text goes
            // back to the general wording used by other actions.
            _state.IsCleaning = false;
            _state.OverlayRunning = false;
            _state.OverlayVisible = false;
            _state.OverlayStopText = "Stop after the current item";
        }

        var leftoversRemoved = 0;
        // The dialog opens only if at least one leftover can be selected. Anything other than a
        // true result skips removal.
        if (leftovers.Any(l => l.CanSelect)
            && new LeftoversWindow($"{removed.Count} removed app(s)", leftovers) { Owner = this }.ShowDialog() == true)
        {
            var done = await Task.Run(() => LeftoverScanner.Remove(leftovers, "bloatware removal"));
            // Recorded after removal, so the record reflects what the removal step processed.
            RecordLeftovers(leftovers, removed);
            foreach (var line in done)
                _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Leftovers: {line}");
            // Counts the result lines returned by Remove, which is what the summary reports as
            // leftovers removed.
            leftoversRemoved = done.Count;
        }

        var summary = $"Removed {removed.Count} of {chosen.Count} app(s)"
            + (leftoversRemoved > 0 ? $" and {leftoversRemoved} leftover(s)" : "") + ".";
        if (notRemoved.Count > 0)
            summary += "\n\nNot removed:\n" + string.Join("\n", notRemoved.Select(n => "• " + n));
        // The status line gets only the first line, e.g. "Removed 3 of 4 app(s).", without the
        // failure list.
        _programs.StatusText = summary.Split('\n')[0];
        MessageBox.Show(this, summary, "Remove bloatware", MessageBoxButton.OK, MessageBoxImage.Information);
        // Marks the startup list as not loaded before the drive and program lists are refreshed.
        _startupLoaded = false;
        _state.RefreshDrives();
        await LoadPrograms();
        UpdateBloatButton();
    }

    /// <summary>
    /// Reads the day count from the selected item's Tag, and falls back to 60 when nothing is
    /// selected or the Tag is not a number.
    /// </summary>
    private int CloudAgeDays =>
        int.TryParse((CloudAge.SelectedItem as ComboBoxItem)?.Tag as string, out var days) ? days : 60;

    private void InitCloud()
    {
        CloudPanel.DataContext = _cloud;
        var view = (ListCollectionView)CollectionViewSource.GetDefaultView(_cloud.Folders);
        // Groups the shared default view by provider, so any other control bound to the same
        // collection sees the grouping too.
        view.GroupDescriptions.Add(new PropertyGroupDescription("Root.Provider"));
        CloudList.ItemsSource = view;
        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from inner selectors such as combo boxes, so only
            // changes raised by the tab control itself count.
            if (e.OriginalSource == Tabs && Tabs.SelectedItem == CloudTab && !_cloudLoaded)
                _cloud.StatusText = CloudIdleText;
        };
    }

    private string CloudIdleText => !Pro.Current.IsUnlocked
        ? "Cloud files is part of Prunable Pro. Press Scan to see what Pro adds."
        : PressToStart;

    private async Task LoadCloud()
    {
        // Returns silently when a scan is already running or Pro is locked. CloudRescan_Click
        // applies the Pro prompt before calling this.
        if (_cloudBusy || !Pro.Current.IsUnlocked)
            return;
        _cloudBusy = true;
        var days = CloudAgeDays;
        _cloud.StatusText = "Looking at your cloud storage folders…";
        try
        {
            // The scan runs on a worker thread and ignores cancellation; the age is read once
            // beforehand so a mid-scan change does not mix values.
            var folders = await Task.Run(() => CloudFiles.Roots()
                .SelectMany(r => CloudFiles.Scan(r, days, CancellationToken.None))
                .ToList());
            var drive = await Task.Run(() => GoogleDrive.Detect());
            _cloud.GoogleDrive = drive;
            // Moves the limit combo box to Drive's current setting before the folder list is
            // filled.
            if (drive != null)
                SelectDriveLimit(drive);
            _cloud.Folders.Clear();
            // Folders with no bytes are hidden from the list. The totals and the "none found"
            // check still use every scanned folder.
            foreach (var folder in folders.Where(f => f.TotalBytes > 0))
                _cloud.Folders.Add(folder);
            _cloudLoaded = true;
            var local = folders.Sum(f => f.LocalBytes);
            var freeable = folders.Sum(f => f.FreeableBytes);
            var buildOutput = folders.Sum(f => f.BuildOutputBytes);
            _cloud.StatusText = folders.Count == 0
                ? drive == null
                    ? "No cloud storage folders found."
                    : "No Windows cloud folders found (Google Drive is shown above)."
                : $"{Format.Bytes(local)} of cloud files stored on this PC; {Format.Bytes(freeable)} unchanged for {days}+ days can be freed."
                  + (buildOutput > 0
                      ? " " + Format.Bytes(buildOutput) + " is project build output (see Clean up › Project build folders)."
                      : "");
        }
        catch (Exception ex)
        {
            // Any failure ends up in the status text; the busy flag and button are still reset in
            // finally.
            _cloud.StatusText = "Couldn't read cloud folders: " + ex.Message;
        }
        finally
        {
            _cloudBusy = false;
            UpdateCloudButton();
        }
    }

    private void CloudRescan_Click(object sender, RoutedEventArgs e)
    {
        if (RequirePro("Cloud files is part of Prunable Pro."))
            _ = LoadCloud();
    }

    private void CloudAge_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && _cloudLoaded)
            _ = LoadCloud();
    }

    private void CloudItem_Click(object sender, RoutedEventArgs e)
    {
        UpdateCloudButton();
    }

    private void SelectDriveLimit(GoogleDriveInfo drive)
    {
        // Converts kilobytes to gigabytes at 1,048,576 KB per GB, e.g. 20,971,520 KB gives 20. A
        // missing limit becomes 0.
        var gb = drive.LimitKb is long kb ? kb / 1048576d : 0d;
        // Matches Tags by exact double equality. A limit such as 1.5 GB with no preset gets a new
        // item whose label comes from the byte size.
        var item = DriveLimit.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => double.Parse((string)i.Tag, CultureInfo.InvariantCulture) == gb);
        if (item == null)
        {
            item = new ComboBoxItem
            {
                Content = Format.Bytes(drive.LimitKb!.Value * 1024),
                Tag = gb.ToString(CultureInfo.InvariantCulture),
            };
            DriveLimit.Items.Add(item);
        }
        DriveLimit.SelectedItem = item;
    }

    private async void DriveLimit_Click(object sender, RoutedEventArgs e)
    {
        if (DriveLimit.SelectedItem is not ComboBoxItem item || _cloud.GoogleDrive is not { } drive
            || !RequirePro("Cloud files is part of Prunable Pro."))
            return;

        var gb = double.Parse((string)item.Tag, CultureInfo.InvariantCulture);
        // A Tag of 0 means no limit (null). "20" becomes 21,474,836,480 bytes.
        long? bytes = gb > 0 ? (long)(gb * 1024 * 1024 * 1024) : null;
        // Lifted comparison: two nulls match as "no limit", and equal byte counts match, so
        // nothing is written in either case.
        if (bytes == drive.LimitKb * 1024)
        {
            _cloud.StatusText = "Google Drive's cache limit is already set that way.";
            return;
        }

        var question = bytes == null
            ? "Remove the cache limit, so Google Drive decides how much to keep on this PC?"
            : "Limit Google Drive's cache to " + Format.Bytes(bytes.Value)
              + "?\n\nDrive removes the files it cached longest ago to stay under the limit; they download again when opened (internet needed). Files marked \"Available offline\" and files waiting to upload are never removed. It takes effect the next time Google Drive starts.";
        if (MessageBox.Show(this, question, "Google Drive cache", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The setting is written on a worker thread; its returned message goes to the log and to
        // the dialog.
        var message = await Task.Run(() => GoogleDrive.SetLimit(bytes));
        _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Cloud files: {message}");
        // Both change lists are reloaded after the setting is written.
        _programs.ReloadChanges();
        _startup.ReloadChanges();
        MessageBox.Show(this, message, "Google Drive cache", MessageBoxButton.OK, MessageBoxImage.Information);
        // Drive is detected again so the panel shows the state after the change, not the value
        // chosen here.
        _cloud.GoogleDrive = await Task.Run(() => GoogleDrive.Detect());
    }

    private void UpdateCloudButton()
    {
        var selected = _cloud.Folders.Where(f => f.IsSelected).ToList();
        // The label totals FreeableBytes of only the selected folders, e.g. two folders with 1 GB
        // and 500 MB freeable give about 1.5 GB.
        CloudFreeButton.IsEnabled = selected.Count > 0 && !_state.IsBusy;
        CloudFreeButton.Content = selected.Count == 0
            ? "Make selected online-only…"
            : "Make " + Format.Bytes(selected.Sum(f => f.FreeableBytes)) + " online-only…";
    }
}
