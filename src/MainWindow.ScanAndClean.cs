/*
 * Builds the grouped and sorted list of cleanup rules, runs the scan on a worker thread and
 * streams each result back to the UI thread, keeps a running summary of what is selected, and
 * passes selected items through a confirm dialog to RunClean. It also routes keyboard shortcuts,
 * moves focus on the progress overlay, and carries several tune-up actions: environment repair,
 * old driver removal, runtime uninstall, the weekly maintenance toggle and the update check. The
 * driver and runtime actions share the IsCleaning flag, the overlay properties on _state and a
 * fresh _cleanCts, and they reset the overlay in finally blocks. The constructor sets up every
 * tab, but Loaded starts a scan only when App.SnapshotDir is set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DiskCleaner.Core;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner;

public partial class MainWindow : Window
{
    private readonly CloudState _cloud = new();
    private readonly HealthState _health = new();
    private readonly MemoryState _memory = new();
    private readonly DispatcherTimer _memoryTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    private readonly ProgramsState _programs = new();

    private readonly RecommendState _recommend = new();
    private readonly StartupState _startup = new();
    private readonly TuneupsState _tuneups = new();

    private readonly MainState _state = new();

    /// <summary>
    /// Rules that produced items in the current scan, in arrival order. AddResult fills it,
    /// ScanAsync clears it, and the UI sees it only through _view.
    /// </summary>
    private readonly ObservableCollection<Rule> _rules = new();

    public MainWindow()
    {
        // Must come first, because the named elements used below (RuleList, Placeholder,
        // LargeRoot) exist only after it.
        InitializeComponent();

        Title = "Prunable (build " + BuildStamp + ")";
        DataContext = _state;

        // Grouping by Category and the RuleOrder sort apply to this view only; _rules keeps its
        // arrival order, which the sums below do not depend on.
        _view = (ListCollectionView)CollectionViewSource.GetDefaultView(_rules);
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Rule.Category)));
        _view.CustomSort = new RuleOrder();
        RuleList.ItemsSource = _view;

        _state.RefreshDrives();
        // Each refill clears LargeRoots and with it the folder choice: the first folder is chosen again.
        _state.LargeRoots.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => { if (LargeRoot.SelectedIndex < 0) LargeRoot.SelectedIndex = 0; });
        InitMemory();
        InitStartup();
        InitPrograms();
        InitBloat();
        InitCloud();
        InitTuneups();
        InitSafeMode();
        InitTheme();
        InitPro();
        InitHealth();
        InitRecommended();
        InitWindowBehaviour();

        // Outside snapshot mode nothing is scanned at startup, and the placeholder texts say so
        // until the user presses Scan or F5.
        Loaded += (_, _) =>
        {
            if (App.SnapshotDir != null)
            {
                StartScan();
            }
            else
            {
                Placeholder.Text = "Press Scan to look for space you can free. Nothing is read until you do.";
                _state.StatusText = "Not scanned yet.";
                _recommend.StatusText = "Nothing checked yet.";
            }
        };
    }

    /// <summary>
    /// Declared async void because click handlers and Loaded call it. RunCheck against the snapshot
    /// folder runs only after ScanAsync has returned or stopped.
    /// </summary>
    private async void StartScan()
    {
        await ScanAsync();
        if (App.SnapshotDir is { } dir)
        {
            await RunCheck(dir);
        }
    }

    private async Task ScanAsync()
    {
        // A second Scan click or F5 while busy returns here, so two scans never fill _rules at
        // once.
        if (_state.IsBusy)
        {
            return;
        }
        // Each scan gets its own source, so StopScan_Click cancels only the scan that is current.
        _scanCts = new();
        _state.IsScanning = true;
        // Clearing first keeps categories from the previous scan out of the new results and hides
        // their details.
        _rules.Clear();
        ShowDetails(null);
        Placeholder.Text = "Scanning your drives… Categories appear on the left as they are found. " +
            "Select one to see exactly what it contains.";
        _state.StatusText = "Scanning…";

        // This can fire after the scan has finished — a check that was already running keeps
        // reporting until it notices it has been cancelled. Don't let that overwrite the
        // result someone is reading.
        var progress = new Progress<string>(text =>
        {
            if (_state.IsScanning) _state.StatusText = text;
        });
        var sw = Stopwatch.StartNew();
        var token = _scanCts.Token;

        try
        {
            await Task.Run(() =>
            {
                // Quick snapshot mode drops every rule marked Heavy; otherwise the full catalog
                // runs.
                IReadOnlyList<Rule> rules = App.QuickSnapshot
                    ? RuleCatalog.Create().Where(r => !r.Heavy).ToList()
                    : RuleCatalog.Create();

                // Task.Run unwraps the returned task, so the await waits for the whole scan. Each
                // result is sent to the UI thread with Dispatcher.InvokeAsync because AddResult
                // changes a collection bound to RuleList.
                return Scanner.ScanAsync(
                    rules,
                    progress,
                    token,
                    r => Dispatcher.InvokeAsync(() => AddResult(r)));
            });

            // Elapsed seconds are rounded by the "0" format: 41.6 seconds reads "Scan finished in
            // 42 seconds." The total adds TotalBytes over every rule kept.
            _state.StatusText =
                $"Scan finished in {sw.Elapsed.TotalSeconds:0} seconds. " +
                $"Found {Format.Bytes(_rules.Sum(r => r.TotalBytes))} " +
                $"in {_rules.Count} " + "categories.";
        }
        catch (OperationCanceledException)
        {
            // Rules added before the stop stay in _rules and are still counted and selectable.
            _state.StatusText = "Scan stopped. The results found so far are shown.";
        }
        finally
        {
            // Runs even when the scan throws something other than a cancellation; that exception
            // still leaves the method after this block.
            _state.IsScanning = false;
            UpdateSummary();
        }

        // Reached only after success or a stop, so the placeholder matches whatever _rules now
        // holds.
        Placeholder.Text = _rules.Count == 0
            ? "Nothing to clean was found."
            : "Select a category on the left to see exactly what it contains.";
        if (RuleList.SelectedItem == null && _rules.Count > 0)
        {
            RuleList.SelectedIndex = 0;
        }
        // Set after a stopped scan as well as after a finished one.
        _cleanScanned = true;
    }

    /// <summary>
    /// Only IsCleaning is checked. When it is true the user sees a message, and callers such as
    /// DriverRemove_Click and RemoveRuntime return without acting.
    /// </summary>
    private bool AnotherActionRunning()
    {
        if (!_state.IsCleaning)
        {
            return false;
        }
        MessageBox.Show(this,
            "Prunable is still finishing another task. Try again when it's done.",
            "One moment", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Runs on the UI thread once per rule result. A rule whose check failed is logged, yet it is
    /// still added if it returned some items.
    /// </summary>
    private void AddResult(ScanResult r)
    {
        if (r.Error != null)
        {
            _state.AppendLog($"Check \"{r.Rule.Title}\" failed: {r.Error}");
        }
        if (r.Items.Count == 0)
        {
            return;
        }
        // The settings are read fresh every time a result comes in, so there's no second copy
        // of "is it on" to drift out of date.
        if (r.Rule.Tier == Tier.Experimental && SafeMode.Current.IsOn)
        {
            return;
        }
        r.Rule.SetItems(r.Items);
        // Any change in this rule's selection recomputes the summary across all rules, not just
        // this one.
        r.Rule.SelectionChanged += (_, _) => UpdateSummary();
        _rules.Add(r.Rule);
        UpdateSummary();
        // Selects the first entry as soon as one exists, so the details pane shows while the scan
        // is still running.
        if (RuleList.SelectedItem == null)
        {
            RuleList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Sums SelectedBytes over rules with at least one selected item. For example, two such rules
    /// give "… selected in 2 categories", one gives "category", and ", plus Windows component
    /// cleanup" is added when any selected item has an unknown size.
    /// </summary>
    private void UpdateSummary()
    {
        var selected = _rules.Where(r => r.SelectedCount > 0).ToList();
        var bytes = selected.Sum(r => r.SelectedBytes);
        var unknown = selected.Any(r => r.Items.Any(i => i.IsSelected && i.SizeUnknown));

        _state.SelectedBytes = bytes;
        _state.HasUnknownSizeSelection = unknown;
        _state.SelectedSummary = selected.Count == 0
            ? "Nothing selected"
            : $"{Format.Bytes(bytes)} selected in {selected.Count} " +
              $"categor{(selected.Count == 1 ? "y" : "ies")}" +
              (unknown ? ", plus Windows component cleanup" : "");
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => StartScan();

    /// <summary>
    /// The null check covers a Stop press before any scan has created a source.
    /// </summary>
    private void StopScan_Click(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

    private void RuleList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ShowDetails(RuleList.SelectedItem as Rule);

    /// <summary>
    /// Shows either the details panel or the placeholder text, never both.
    /// </summary>
    private void ShowDetails(Rule? rule)
    {
        Details.Visibility = rule == null ? Visibility.Collapsed : Visibility.Visible;
        Placeholder.Visibility = rule == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the highlighted rule only, not on every rule in the list.
        if (RuleList.SelectedItem is Rule rule) rule.IsChecked = true;
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        if (RuleList.SelectedItem is Rule rule) rule.IsChecked = false;
    }

    private void OpenItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CleanupItem item &&
            item.OpenPath is { } path)
        {
            ShowInExplorer(path);
        }
    }

    private void OpenLarge_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LargeEntry entry)
        {
            ShowInExplorer(entry.Path);
        }
    }

    /// <summary>
    /// Picks Explorer arguments by what exists. A file is highlighted with /select, a folder is
    /// opened, and a missing path opens its parent if that exists; otherwise nothing happens.
    /// Example: with C:\a\b.txt deleted but C:\a present, C:\a opens. Paths are quoted so spaces
    /// survive.
    /// </summary>
    private static void ShowInExplorer(string path)
    {
        string args;
        if (File.Exists(path))
        {
            args = $"/select,\"{path}\"";
        }
        else if (Directory.Exists(path))
        {
            args = $"\"{path}\"";
        }
        else
        {
            var parent = Path.GetDirectoryName(path);
            if (parent != null && Directory.Exists(parent))
            {
                args = $"\"{parent}\"";
            }
            else
            {
                return;
            }
        }

        Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        // Takes selected items from every rule, not just the one highlighted.
        var items = _rules.SelectMany(r => r.Items).Where(i => i.IsSelected).ToList();
        if (items.Count == 0)
        {
            return;
        }

        // Owner makes the dialog modal to this window. ShowDialog returns bool?, so both false and
        // null count as a cancel.
        var confirm = new ConfirmWindow(items) { Owner = this };
        if (confirm.ShowDialog() != true)
        {
            return;
        }
        await RunClean(items, confirm.Options);
    }

    private void InitWindowBehaviour()
    {
        // Fit the window to the work area of the monitor it is on, so it never runs off the
        // screen or under the taskbar.
        WindowFit.ToWorkArea(this, 0.94);

        // The preview (tunnelling) event lets the window see keys before the focused control
        // handles them.
        PreviewKeyDown += Window_PreviewKeyDown;

        // When the overlay opens or changes state, put the keyboard focus on the button that
        // matters: Stop while it runs, Close once it's done.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(_state.OverlayVisible) or nameof(_state.OverlayDone)
                or nameof(_state.OverlayRunning))
            {
                if (_state.OverlayVisible)
                {
                    // Deferred to Input priority so the bindings have updated the buttons'
                    // visibility first. A hidden button cannot take focus, hence the IsVisible
                    // check.
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                    {
                        var target = _state.OverlayDone ? OverlayClose : OverlayStop;
                        if (target.IsVisible) target.Focus();
                    });
                }
            }
        };
    }

    // ── keyboard ─────────────────────────────────────────────

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The overlay covers the window, so nothing else should take the keys. Escape closes it
        // once there's a result, or stops the job while it's still running.
        if (_state.OverlayVisible)
        {
            // Only Escape is handled while the overlay shows; other keys return unhandled so the
            // overlay's own controls still get them.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (_state.OverlayDone) CloseOverlay_Click(this, new RoutedEventArgs());
                else if (_state.OverlayRunning) StopClean_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            return;
        }

        // An exact match, so Ctrl+Shift or Ctrl+Alt combinations do not count as Ctrl.
        var ctrlOnly = System.Windows.Input.Keyboard.Modifiers is System.Windows.Input.ModifierKeys.Control;

        // F5, browser-style — it's what anyone types.
        if (e.Key == System.Windows.Input.Key.F5 &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            ScanCurrentTab();
            e.Handled = true;
        }
        else if (ctrlOnly && e.Key == System.Windows.Input.Key.F)
        {
            Tabs.SelectedItem = ProgramsTab;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                ProgramSearch.Focus();
                ProgramSearch.SelectAll();
            });
            e.Handled = true;
        }
        else if (ctrlOnly && e.Key >= System.Windows.Input.Key.D1 && e.Key <= System.Windows.Input.Key.D9)
        {
            // D1 through D9 map to indexes 0 through 8: Ctrl+3 selects the third tab. The key is
            // marked handled even when there are fewer tabs than that.
            var i = e.Key - System.Windows.Input.Key.D1;
            if (i < Tabs.Items.Count)
            {
                Tabs.SelectedIndex = i;
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Sends F5 to the rescan handler of the visible tab. On the memory tab it only starts watching
    /// and never stops it, and tabs not listed here ignore F5.
    /// </summary>
    private void ScanCurrentTab()
    {
        var empty = new RoutedEventArgs();
        if (Tabs.SelectedItem == RecommendTab) RecommendFind_Click(this, empty);
        else if (Tabs.SelectedItem == CleanTab) Scan_Click(this, empty);
        else if (Tabs.SelectedItem == MemoryTab) { if (!_memoryWatching) MemoryWatch_Click(this, empty); }
        else if (Tabs.SelectedItem == StartupTab) StartupRescan_Click(this, empty);
        else if (Tabs.SelectedItem == ProgramsTab) ProgramsRescan_Click(this, empty);
        else if (Tabs.SelectedItem == CloudTab) CloudRescan_Click(this, empty);
        else if (Tabs.SelectedItem == TuneupsTab) TuneupsRescan_Click(this, empty);
        else if (Tabs.SelectedItem == HealthTab) HealthRescan_Click(this, empty);
    }

    // ── tune-ups ─────────────────────────────────────────────

    private async void EnvApply_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the driver and runtime actions, this runs without the overlay or the IsCleaning
        // flag.
        var chosen = _tuneups.EnvIssues.Where(i => i.IsSelected).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        var systemCount = chosen.Count(i => i.IsSystem);
        // Lists at most 12 entries: with 15 chosen, 12 lines are followed by "…and 3 more".
        // System-scope entries are counted separately because they affect every user.
        var text =
            $"Remove {chosen.Count} entr{(chosen.Count == 1 ? "y" : "ies")}?\n\n" +
            string.Join("\n", chosen.Take(12).Select(i => $"• {i.Scope} {i.Variable}: {i.Title}")) +
            (chosen.Count > 12 ? $"\n…and {chosen.Count - 12} more" : "") +
            (systemCount > 0
                ? $"\n\n{systemCount} {(systemCount == 1 ? "is" : "are")} in the system settings (for every user)."
                : "") +
            "\n\nEach changed variable is saved first and can be put back from the change list.";

        // The default button is No, so pressing Enter does not remove anything.
        if (MessageBox.Show(this, text, "Repair environment variables",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The repair runs on a worker thread; afterwards its messages are reported and the tune-up
        // lists reload.
        var messages = await Task.Run(() => EnvironmentRepair.Apply(chosen));
        TuneupReport("Environment variables", messages);
        await LoadTuneups();
    }

    private async void DriverRemove_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _tuneups.OldDrivers.Where(d => d.IsSelected).ToList();
        // The busy check comes after the empty check, so an empty selection never shows the "one
        // moment" message.
        if (chosen.Count == 0 || AnotherActionRunning())
        {
            return;
        }

        var text =
            $"Remove {chosen.Count} old driver version{(chosen.Count == 1 ? "" : "s")} " +
            $"({Format.Bytes(chosen.Sum(d => d.Bytes))})?\n\n" +
            string.Join("\n", chosen.Take(10).Select(d => $"• {d.Provider} {d.OriginalName} {d.VersionText}")) +
            (chosen.Count > 10 ? $"\n…and {chosen.Count - 10} more" : "") +
            "\n\nEach is backed up to " + _tuneups.DriverBackupRoot +
            " first. The newer versions your devices use stay installed.";

        if (MessageBox.Show(this, text, "Old driver versions",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        _cleanCts = new CancellationTokenSource();
        var token = _cleanCts.Token;
        _state.IsCleaning = true;
        // The Stop label is specific to drivers here and goes back to the generic text in the
        // finally block.
        _state.OverlayStopText = "Stop after the current driver";
        _state.OverlayRunning = true;
        _state.OverlayVisible = true;
        _state.OverlayTitle = "Removing old driver versions";
        _state.OverlayText = "Starting…";
        _state.OverlayProgress = 0;

        DriverStore.RemoveResult result;
        try
        {
            var progress = new Progress<string>(s => _state.OverlayText = s);
            result = await Task.Run(() => DriverStore.Remove(chosen, _tuneups.DriverBackupRoot, progress, token));
        }
        catch (Exception ex)
        {
            // Any failure, including a cancellation that surfaces as an exception, becomes a
            // result with zero counts plus the error text, so the report below still runs.
            result = new DriverStore.RemoveResult(0, 0, new List<string> { "Stopped by an error: " + ex.Message });
        }
        finally
        {
            _state.IsCleaning = false;
            _state.OverlayRunning = false;
            _state.OverlayVisible = false;
            _state.OverlayStopText = "Stop after the current item";
        }

        // Records result.Bytes, which is 0 when the removal failed.
        Pro.Current.RecordFreed(result.Bytes);
        TuneupReport("Old driver versions", result.Messages);
        _state.RefreshDrives();
        await LoadTuneups();
    }

    private async Task RemoveRuntime(RuntimeMajor runtime)
    {
        if (AnotherActionRunning())
        {
            return;
        }
        var toRemove = runtime.ToRemove;
        if (toRemove.Count == 0)
        {
            return;
        }

        var text =
            "Uninstall these with their own uninstallers?\n\n" +
            string.Join("\n", toRemove.Select(p => "• " + p.Name)) + "\n\n" +
            (runtime.Unused
                ? $"{runtime.UsedByText} If a program needs .NET {runtime.Major} later, it offers to install it again."
                : "Programs keep using the newest update, which stays installed.");

        if (MessageBox.Show(this, text, $".NET {runtime.Major}",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        _cleanCts = new CancellationTokenSource();
        var token = _cleanCts.Token;
        _state.IsCleaning = true;
        _state.OverlayStopText = "Stop waiting";
        _state.OverlayRunning = true;
        _state.OverlayVisible = true;
        _state.OverlayTitle = $"Uninstalling .NET {runtime.Major}";
        _state.OverlayProgress = 0;

        var messages = new List<string>();
        try
        {
            var progress = new Progress<string>(s => _state.OverlayText = s);
            // Programs are uninstalled one at a time. Cancellation is checked between programs,
            // and the token is also passed into each run.
            foreach (var program in toRemove)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }
                _state.OverlayText = "Uninstalling " + program.Name + "…";
                // Set before the uninstaller runs, whatever the outcome turns out to be.
                program.RuntimeCleared = true;
                var result = await Task.Run(() => Uninstaller.Run(program, true, progress, token, false));
                if (result.Removed)
                {
                    RecordUninstalled(program);
                }
                messages.Add(result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            messages.Add("Stopped waiting. If an uninstaller is still open, let it finish.");
        }
        catch (Exception ex)
        {
            messages.Add("Uninstall failed: " + ex.Message);
        }
        finally
        {
            _state.IsCleaning = false;
            _state.OverlayRunning = false;
            _state.OverlayVisible = false;
            _state.OverlayStopText = "Stop after the current item";
        }

        TuneupReport($".NET {runtime.Major}", messages);
        // Marks the programs list as not loaded because uninstalls change it.
        _programsLoaded = false;
        _state.RefreshDrives();
        await LoadTuneups();
    }

    private void AutoToggle_Click(object sender, RoutedEventArgs e)
    {
        // The chosen day, hour and low-space percent are saved before the toggle, so they persist
        // even when the task is being disabled. Day and Hour tags must already be a DayOfWeek and
        // an int, while the percent tag is a string that gets parsed.
        var settings = MaintenanceSettings.Load();
        settings.Day = (DayOfWeek)((ComboBoxItem)AutoDay.SelectedItem).Tag;
        settings.Hour = (int)((ComboBoxItem)AutoHour.SelectedItem).Tag;
        settings.LowSpacePercent = int.Parse((string)((ComboBoxItem)AutoLowPercent.SelectedItem).Tag);
        settings.Save();

        string outcome;
        if (_autoEnabled)
        {
            outcome = AutoMaintenance.Disable(@"\Prunable\Weekly maintenance");
        }
        else
        {
            // Only enabling needs Pro; disabling works without it.
            if (!RequirePro("Weekly maintenance is part of Prunable Pro."))
            {
                return;
            }
            outcome = AutoMaintenance.Enable(Environment.ProcessPath, settings.Day, settings.Hour, true,
                @"\Prunable\Weekly maintenance");
        }

        _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Tune-ups: {outcome}");
        _startupLoaded = false;
        LoadAutoStatus();
        // LoadAutoStatus refreshes AutoStatus first, then this action's outcome is put in front of
        // it.
        _tuneups.AutoStatus = outcome + " " + _tuneups.AutoStatus;
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var updates = Updates.Current;
        // When an update is already known, the download page opens through Unelevated and no new
        // check is made.
        if (updates.UpdateAvailable)
        {
            Unelevated.OpenLink("https://updates.example/#download");
            return;
        }

        // Passes no cancellation token. Only a failed check shows a message; a successful check
        // shows nothing here.
        var error = await updates.CheckAsync(default);
        if (error != null)
        {
            MessageBox.Show(this, "Couldn't check for updates: " + error, "Prunable",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
