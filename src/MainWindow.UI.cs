/*
 * Runs the handlers behind several tabs of the main window: making cloud files online-only,
 * including or leaving out drives, the health check, the memory watcher, Pro locking and
 * unlocking, and the installed-programs list. Slow work runs on pool threads through Task.Run, and
 * the results are written back to shared view-model objects (_state, _cloud, _health, _memory,
 * _programs) after each await. Flags such as _cleanScanned, _recommendBuilt, _healthLoaded and
 * _memoryWatching decide which follow-up steps run. Several handlers subscribe to
 * Tabs.SelectionChanged, and each one ignores events that did not come from Tabs itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DiskCleaner.Core;
using DiskCleaner.Core.Cloud;
using DiskCleaner.Core.Health;
using DiskCleaner.Core.Memory;
using DiskCleaner.Core.Programs;

namespace DiskCleaner;

#pragma warning disable WPF0041
public partial class MainWindow
{
    // ---- Cloud files -------------------------------------------------

    private async void CloudFree_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no folder is ticked or another action is running. The Pro check
        // comes after these tests, so the unlock window never opens for an empty selection.
        var chosen = _cloud.Folders.Where(f => f.IsSelected).ToList();
        if (chosen.Count == 0 || AnotherActionRunning()) return;
        if (!RequirePro("Cloud files is part of Prunable Pro.")) return;

        // The age limit is read once, so the confirmation text and every FreeUp call use the same
        // number of days.
        var days = CloudAgeDays;
        // This figure is only an estimate for the dialog; for example, folders of 2 GB and 500 MB
        // show 2.5 GB. The amount recorded as freed comes later from each r.BytesFreed.
        var before = chosen.Sum(f => f.FreeableBytes);
        var confirm = MessageBox.Show(this,
            $"Make {Format.Bytes(before)} of files online-only?\n\n" +
            string.Join("\n", chosen.Select(f => $"• {f.Root.Provider}: {f.Name} ({f.FreeableText})")) +
            $"\n\nOnly files unchanged for {days}+ days. They stay in the cloud and in File Explorer, and download again when opened " +
            "(internet needed). Files marked \"Always keep on this device\" aren't touched. Undo downloads them again.",
            Space, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // The default button is No, so pressing Enter or closing the dialog makes no change.
        if (confirm != MessageBoxResult.Yes) return;

        // Each run gets a new token source, and its token goes into every FreeUp call so a cancel
        // reaches the roots still waiting.
        _cleanCts = new CancellationTokenSource();
        var token = _cleanCts.Token;
        // The cleaning flag and the overlay are switched on together, and the finally block below
        // switches them off even if FreeUp throws.
        _state.IsCleaning = true;
        _state.OverlayStopText = "Stop";
        _state.OverlayRunning = true;
        _state.OverlayVisible = true;
        _state.OverlayTitle = "Making files online-only";
        _state.OverlayText = "Starting…";
        _state.OverlayProgress = 0;

        var messages = new List<string>();
        try
        {
            // The Progress is created on the UI thread, so reports from FreeUp on a pool thread
            // are posted back to that thread before OverlayText is set.
            var progress = new Progress<string>(s => _state.OverlayText = s);
            // Folders under the same sync root are handled together, one root at a time.
            foreach (var group in chosen.GroupBy(f => f.Root.Path))
            {
                var folders = group.ToList();
                // Roots are awaited one after another. An exception leaves the loop through the
                // finally block and skips the reloads and the summary below.
                var r = await Task.Run(() => CloudFiles.FreeUp(folders, days, progress, token));
                Pro.Current.RecordFreed(r.BytesFreed);
                // GroupBy never yields an empty group, so folders[0] always exists and supplies
                // the provider name for the whole root.
                messages.Add(folders[0].Root.Provider + ": " + r.Message);
                _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Cloud files: {folders[0].Root.Provider}: {r.Message}");
            }
        }
        finally
        {
            _state.IsCleaning = false;
            _state.OverlayRunning = false;
            _state.OverlayVisible = false;
            // The stop label goes back to its usual wording after this run used the shorter
            // "Stop".
            _state.OverlayStopText = "Stop after the current item";
        }

        // Dehydrates go through Changes, so Startup and Programs pick up the new
        // undo entries without waiting for someone to open those tabs.
        _programs.ReloadChanges();
        _startup.ReloadChanges();
        MessageBox.Show(this, string.Join("\n\n", messages)
            + "\n\nUndo is in the change list (Startup or Programs tab).",
            Space, MessageBoxButton.OK, MessageBoxImage.Information);
        // Freed space changes the drive totals, and reloading the cloud list shows the new
        // freeable sizes.
        _state.RefreshDrives();
        await LoadCloud();
    }

    private void Drive_Changed(object sender, RoutedEventArgs e)
    {
        // Only checkboxes whose DataContext is a DriveCard are handled.
        if (sender is not CheckBox c || c.DataContext is not DriveCard d) return;
        var include = c.IsChecked == true;
        // When DriveChoice.Set returns false, nothing else is updated.
        if (!DriveChoice.Set(d.Root, include)) return;

        // Before the first scan the choice is only stored, because there are no results to filter
        // yet.
        if (!_cleanScanned) return;

        // Ticking a drive again does not bring results back; its items only appear after a new
        // scan.
        if (include)
        {
            _state.StatusText = $"{d.Name} is ticked again. Press Scan to look on it too.";
            return;
        }

        // The loop walks a copy because empty rules are removed from _rules during the loop.
        foreach (var r in _rules.ToList())
        {
            r.RemoveItems(i => !DriveChoice.Covers(i));
            if (r.Items.Count == 0) _rules.Remove(r);
        }
        UpdateSummary();
        // Recommendations are rebuilt only if they were already built, so leaving out a drive
        // never builds them for the first time.
        if (_recommendBuilt) BuildRecommendations();
        _state.StatusText = $"{d.Name} is left out: what was found on it is off the list.";
    }
    // --- Health check --------------------------------------------------------

    private void InitHealth()
    {
        HealthPanel.DataContext = _health;
        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from lists and combo boxes inside the tabs, so events
            // from those controls are ignored.
            if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
            if (ReferenceEquals(Tabs.SelectedItem, HealthTab) && !_healthLoaded)
                _health.StatusText = PressToCheck;
        };
    }

    private async Task LoadHealth()
    {
        // A second press while a check is running returns at once instead of starting a parallel
        // check.
        if (_healthBusy) return;
        _healthBusy = true;
        _health.StatusText = "Reading Windows' records…";
        try
        {
            var found = await Task.Run(() => HealthCheck.Run());
            // The items are replaced only after the background run succeeds, so a failed check
            // keeps the earlier list.
            _health.Items.Clear();
            foreach (var i in found) _health.Items.Add(i);
            var bad = found.Count(i => i.Status == HealthStatus.Problem);
            var warn = found.Count(i => i.Status == HealthStatus.Warning);
            var missed = found.Any(i => i.Incomplete);
            // Example: bad = 1 and warn = 2 gives "1 thing needs attention, 2 worth a look."; bad
            // = 0 and warn = 3 gives "3 worth a look."; both zero with an incomplete item gives
            // the try-again text.
            _health.StatusText = (bad, warn) switch
            {
                (0, 0) when missed => "Some checks couldn't run; the rest look good. Press Check to try again.",
                (0, 0) => "Everything checked looks good.",
                _ => string.Join(", ",
                         new[] { bad > 0 ? $"{bad} thing{(bad == 1 ? "" : "s")} need{(bad == 1 ? "s" : "")} attention" : "",
                                 warn > 0 ? $"{warn} worth a look" : "" }
                         .Where(s => s.Length > 0)) + ".",
            } + $" Checked {DateTime.Now:HH:mm}.";
            // Set only on success, so after a failure the tab still shows the press-to-check
            // prompt when it is opened.
            _healthLoaded = true;
        }
        catch (Exception ex)
        {
            _health.StatusText = "Couldn't finish the check-up: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so that an exception does not block later checks.
            _healthBusy = false;
        }
    }

    // Lazy like startup and programs: runs only from the tab's own rescan button.
    private void HealthRescan_Click(object sender, RoutedEventArgs e) => _ = LoadHealth();

    private void HealthAction_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button has the row's HealthItem as its DataContext.
        if ((sender as FrameworkElement)?.DataContext is HealthItem h) HealthAction(h);
    }

    private void HealthAction(HealthItem h)
    {
        // A null action does nothing, an action starting with "tab:" switches tabs, and any other
        // action is handed to the shell.
        switch (h.Action)
        {
            case null: break;
            case var a when a.StartsWith("tab:"):
                // a[4..] drops the "tab:" prefix, so "tab:Memory" selects MemoryTab. An unknown
                // name yields null and the selected tab stays the same.
                if (a[4..] switch { "Clean" => CleanTab, "Startup" => StartupTab, "Programs" => ProgramsTab,
                                    "Tuneups" => TuneupsTab, "Memory" => MemoryTab, _ => null } is { } tab)
                    Tabs.SelectedItem = tab;
                break;
            default:
                // UseShellExecute lets Windows open a link, a URI or a file with its default
                // handler instead of starting it as an executable.
                try { Process.Start(new ProcessStartInfo(h.Action) { UseShellExecute = true }); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Couldn't open it: " + ex.Message, "Health",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                break;
        }
    }
    // --- Memory watcher ------------------------------------------------------

    private void InitMemory()
    {
        MemoryPanel.DataContext = _memory;
        _memoryTimer.Tick += async (_, _) => await RefreshMemory();
        // _monitor is null if watching was never started, hence the null-conditional Dispose.
        Closed += (_, _) => { _memoryTimer.Stop(); _monitor?.Dispose(); };
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
        // The footer belongs only to the Clean tab.
        Footer.Visibility = ReferenceEquals(Tabs.SelectedItem, CleanTab) ? Visibility.Visible : Visibility.Collapsed;
        // The timer runs only while the Memory tab is shown and watching is on. Leaving the tab
        // stops the timer but keeps _memoryWatching, so coming back resumes updates.
        if (ReferenceEquals(Tabs.SelectedItem, MemoryTab) && _memoryWatching)
        {
            _memory.StatusText = "Watching; updates every 3 seconds while this tab is open.";
            _memoryTimer.Start();
            _ = RefreshMemory();
        }
        else
        {
            _memoryTimer.Stop();
            if (ReferenceEquals(Tabs.SelectedItem, MemoryTab))
                _memory.StatusText = "Press Start watching to see what's using memory.";
        }
    }

    private void MemoryWatch_Click(object sender, RoutedEventArgs e)
    {
        // The underscore in each label marks the access key for the button.
        _memoryWatching = !_memoryWatching;
        MemoryWatchButton.Content = _memoryWatching ? "Stop _watching" : "Start _watching";
        if (_memoryWatching)
        {
            _memory.StatusText = "Watching; updates every 3 seconds while this tab is open.";
            // The monitor is created on the first start and kept across later stops and starts.
            _monitor ??= new MemoryMonitor();   // counters initialize, only when asked
            _memoryTimer.Start();
            _ = RefreshMemory();
        }
        else
        {
            _memoryTimer.Stop();
            _memory.StatusText = "Stopped. Press Start watching to resume.";
        }
    }

    /// <summary>Runs a one-click memory action with the panel's guards: busy
    /// text, a log line, and a 1 s settle before a fresh reading.</summary>
    private async Task RunMemoryAction(Func<string> action, string busyText)
    {
        _memory.StatusText = busyText;
        // The timer is stopped so that ticks during the action don't replace the busy text or the
        // result.
        _memoryTimer.Stop();
        try
        {
            var result = await Task.Run(action);
            _memory.StatusText = result;
            _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Memory: {result}");
        }
        finally
        {
            // This finally block also runs when the action throws. It still waits, restarts the
            // timer only if the tab is shown and watching is on, and takes a reading before the
            // exception continues.
            await Task.Delay(1000);             // one settled reading before resuming
            if (ReferenceEquals(Tabs.SelectedItem, MemoryTab) && _memoryWatching) _memoryTimer.Start();
            await RefreshMemory();
        }
    }

    /// <summary>Confirms a special memory action (restarting Explorer or shutting
    /// down WSL), then runs it.</summary>
    private async Task RunSpecial(SpecialAction action)
    {
        // Both actions ask for confirmation first; No or closing the dialog returns without
        // running anything. Any other enum value does nothing.
        switch (action)
        {
            case SpecialAction.RestartExplorer:
                if (MessageBox.Show(this,
                        "Restart Explorer?\n\nThe taskbar and desktop disappear for a few seconds and open File "
                        + "Explorer windows close. Other apps keep running.", "Restart Explorer",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                    != MessageBoxResult.Yes) return;
                await RunMemoryAction(MemoryActions.RestartExplorer, "Restarting Explorer…");
                break;
            case SpecialAction.ShutdownWsl:
                if (MessageBox.Show(this, "Shut down WSL?\n\nEvery running Linux distribution stops. "
                        + "Anything running inside them ends.", "Shut down WSL",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                    != MessageBoxResult.Yes) return;
                await RunMemoryAction(MemoryActions.ShutdownWsl, "Shutting down WSL…");
                break;
        }
    }
    // --- Pro -----------------------------------------------------------------

    private void InitPro()
    {
        Pro.Current.PropertyChanged += (_, e) =>
        {
            // Other Pro property changes are ignored; only a lock or unlock reapplies the texts
            // and gating.
            if (e.PropertyName == nameof(Pro.IsUnlocked)) ApplyPro();
        };
        ApplyProTexts();
        ContentRendered += (_, _) => ShowTrialSummaryIfDue();
        // Activated fires each time the window regains focus, so the licence recheck and the trial
        // summary can run many times a session, but never while busy or while App.SnapshotDir is
        // set.
        Activated += (_, _) =>
        {
            // Never over a scan or a cleanup.
            if (_state.IsBusy || App.SnapshotDir != null) return;
            Pro.Current.Recheck();
            ShowTrialSummaryIfDue();
        };
        // Revalidation is started without awaiting, so window start-up does not wait for it.
        _ = Pro.Current.RevalidateIfDueAsync();
    }

    private void ProButton_Click(object sender, RoutedEventArgs e) => new ProWindow(null) { Owner = this }.ShowDialog();
    private void ShowTrialSummaryIfDue()
    {
        if (App.SnapshotDir != null) return;  // never stack a dialog over the recovery window
        if (_state.IsBusy) return;
        // When TakeTrialSummary returns false, no window is shown.
        if (!Pro.Current.TakeTrialSummary()) return;
        // BeginInvoke opens the modal window after the current Activated or ContentRendered
        // handler has returned, not inside it.
        Dispatcher.BeginInvoke(() => new ProWindow(null) { Owner = this }.ShowDialog());
    }

    /// <summary>A Pro-only action calls this first: it opens the unlocking window
    /// (which explains what's being asked for) and returns whether Pro is on now.</summary>
    private bool RequirePro(string reason)
    {
        if (Pro.Current.IsUnlocked) return true;
        // ShowDialog blocks until the window closes, so an unlock made inside that window makes
        // the next line return true.
        new ProWindow(reason) { Owner = this }.ShowDialog();
        return Pro.Current.IsUnlocked;
    }

    private void ApplyPro()
    {
        ApplyProTexts();
        if (Pro.Current.IsUnlocked)
        {
            if (_cleanScanned) _state.StatusText = "Prunable Pro is on: scan again to include project build folders and Rust build trimming.";
            if (!_cloudLoaded) _cloud.StatusText = CloudIdleText;
        }
        else
        {
            // Relocking turns safe mode back on and removes results from Pro-only rules.
            SafeMode.Current.IsOn = true;           // back to the calm defaults
            var locked = _rules.Where(r => Pro.Rules.Contains(r.Id)).ToList();
            foreach (var r in locked) _rules.Remove(r);
            if (locked.Count > 0)
            {
                UpdateSummary();
                // If removing rules cleared the selection, the first remaining rule is selected.
                if (RuleList.SelectedItem == null && _rules.Count > 0) RuleList.SelectedIndex = 0;
            }
            _cloud.Folders.Clear();
            _cloud.GoogleDrive = null;
            // Clearing _cloudLoaded lets the cloud list load again after a later unlock.
            _cloudLoaded = false;               // a relock lets a re-unlock's first visit load
            _cloud.StatusText = CloudIdleText;
        }
        if (_tuneupsLoaded) LoadAutoStatus();    // the automation card needs Pro
        if (_recommendBuilt) BuildRecommendations();
    }

    private static void RecordUninstalled(InstalledProgram p) =>
        Pro.Current.RecordFreed(Math.Max(0, p.SortBytes));

    private static void RecordLeftovers(IEnumerable<Leftover> leftovers, IEnumerable<InstalledProgram> removed)
    {
        // Leftovers inside a folder whose removal was requested come with it.
        var folders = removed.Select(p => p.InstallLocation).OfType<string>()
                             .Where(d => d.Length > 0).Select(d => d.TrimEnd('\\') + "\\").ToList();
        // Only ticked leftovers count, and those inside a removed program's folder are skipped so
        // their bytes are not counted twice.
        Pro.Current.RecordFreed(leftovers
            .Where(l => l.IsSelected && !folders.Any(f => (l.Detail.TrimEnd('\\') + "\\")
                .StartsWith(f, StringComparison.OrdinalIgnoreCase)))
            .Sum(l => l.Bytes));
    }

    private void ApplyProTexts()
    {
        // When Pro is not available, the intro text stays as it is.
        if (!Pro.Current.Available) return;
        ProgramsIntro.Text = Pro.Current.IsUnlocked
            ? "Uninstall runs the program's own uninstaller. Afterwards Prunable looks for leftovers and shows you "
              + "each one, with the reason, before removing anything. Removed files go to the Recycle Bin and registry "
              + "settings are backed up, so everything can be undone."
            : "Uninstall runs the program's own uninstaller. Prunable Pro also finds what uninstallers leave behind, "
              + "and shows you each item, with the reason, before removing anything.";
    }

    // --- Programs ------------------------------------------------------------

    private void InitPrograms()
    {
        ProgramsPanel.DataContext = _programs;
        _programView = (ListCollectionView)CollectionViewSource.GetDefaultView(_programs.Programs);
        _programView.Filter = o => o is InstalledProgram p && ProgramVisible(p);
        // With live sorting, a row moves when its sort property changes later, without a manual
        // refresh.
        _programView.IsLiveSorting = true;
        ProgramList.ItemsSource = _programView;
        ApplyProgramSort();
        Tabs.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
            if (ReferenceEquals(Tabs.SelectedItem, ProgramsTab) && !_programsLoaded)
                _programs.StatusText = PressToStart;
        };
        // Closing the window cancels any size measuring still running.
        Closed += (_, _) => _measureCts?.Cancel();
    }

    private bool ProgramVisible(InstalledProgram p)
    {
        // Shared programs are hidden unless their box is ticked. The trimmed search text matches
        // the name or the publisher in any case, and an empty search matches everything.
        if (p.Category == ProgramCategory.Shared && ProgramShowShared.IsChecked != true) return false;
        var query = ProgramSearch.Text.Trim();
        return query.Length == 0 ||
               p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
               p.Publisher.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyProgramSort()
    {
        // Guards calls made before InitPrograms has created the view.
        if (_programView is null) return;
        // Index 0 and any unlisted index, including -1 when nothing is selected, sort by size with
        // the largest first.
        var (property, direction) = ProgramSort.SelectedIndex switch
        {
            1 => ("SortLeastRecent", ListSortDirection.Ascending),
            2 => ("Name", ListSortDirection.Ascending),
            3 => ("SortInstalled", ListSortDirection.Descending),
            _ => ("SortBytes", ListSortDirection.Descending),
        };
        using (_programView.DeferRefresh()) // one re-layout
        {
            _programView.SortDescriptions.Clear();
            _programView.SortDescriptions.Add(new SortDescription(property, direction));
            _programView.LiveSortingProperties.Clear();
            _programView.LiveSortingProperties.Add(property); // bars re-sort when a size lands
        }
    }

    private void ProgramSort_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyProgramSort();
    /// <summary>
    /// Refresh runs ProgramVisible again for every program so the list follows the new search text.
    /// </summary>
    private void ProgramSearch_TextChanged(object sender, TextChangedEventArgs e) => _programView?.Refresh();
    private void ProgramFilter_Changed(object sender, RoutedEventArgs e) => _programView?.Refresh();

    private void ProgramsRescan_Click(object sender, RoutedEventArgs e) => LoadPrograms();

}
#pragma warning restore WPF0041
