/*
 * Handles the switch between Safe and Advanced mode, the Startup tab, the theme buttons and the
 * Tune-ups tab of the main window. The chosen mode is saved in MaintenanceSettings and mirrored
 * into SafeMode.Current.IsOn, and ApplyMode brings the memory groups, startup items, clean-up
 * rules, tune-up lists and recommendations in line with that flag. Startup and Tune-ups load only
 * on request. Each load is guarded by a busy flag, runs its scans on the thread pool, and fills
 * the bound collections back on the UI thread after each await. The tab-change handlers only show
 * a prompt until the first load has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DiskCleaner.Core;
using DiskCleaner.Core.Memory;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner;

public partial class MainWindow : Window
{
    private void ModeAdvanced_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePro("Advanced mode is part of Prunable Pro."))
        {
            return;
        }
        // The dialog defaults to No, so pressing Enter or closing it leaves the mode unchanged;
        // only an explicit Yes switches.
        var answer = MessageBox.Show(this,
            "Advanced mode also shows the tools that need more care:\n\n" +
            "• Clean up: the Ask first categories (personal and project files).\n" +
            "• Memory: End, which stops an app at once (unsaved work in it is lost).\n" +
            "• Startup: switching services.\n" +
            "• Tune-ups: repairing Path and environment variables, removing old driver versions, uninstalling .NET versions.\n" +
            "• Uninstalling: removing leftover registry settings and start-up entries.\n\n" +
            "Everything still shows you what it will do and asks first, and most changes can be undone.\n\nTurn on Advanced mode?",
            "Advanced mode", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer == MessageBoxResult.Yes)
        {
            SetMode(true);
        }
    }

    private void ModeSafe_Click(object sender, RoutedEventArgs e) => SetMode(false);

    /// <summary>
    /// Persists the choice before setting the live flag, and IsOn is the inverse of advanced. The
    /// method is static, so it touches no window state itself.
    /// </summary>
    private static void SetMode(bool advanced)
    {
        var settings = MaintenanceSettings.Load();
        settings.AdvancedMode = advanced;
        settings.Save();
        SafeMode.Current.IsOn = !advanced;
    }

    /// <summary>What is offered changed: redo everything that depends on the mode.</summary>
    private void ApplyMode()
    {
        // Each group and item rebuilds its offered actions so that they match the current mode.
        foreach (var group in _memory.Groups)
        {
            group.RefreshActions();
        }
        foreach (var item in _startup.Items)
        {
            item.RefreshActions();
        }
        if (SafeMode.Current.IsOn)
        {
            // ToList takes the Ask first rules out before the loop, because removing from _rules
            // while lazily enumerating a Where over it would change the collection during
            // enumeration.
            var advanced = _rules.Where(r => r.Tier == Tier.AskFirst).ToList();
            foreach (var rule in advanced)
            {
                _rules.Remove(rule);
            }
            // The summary and selection are redone only when something was removed. If the
            // selected rule was among those removed, the first remaining rule is selected.
            if (advanced.Count > 0)
            {
                UpdateSummary();
                if (RuleList.SelectedItem == null && _rules.Count > 0)
                {
                    RuleList.SelectedIndex = 0;
                }
            }
            ClearAdvancedTuneups();
        }
        else
        {
            // Switching to Advanced does not rescan or recheck. It only tells the user to do so,
            // and only when a scan or check has already produced results.
            if (_cleanScanned)
            {
                _state.StatusText = "Advanced mode is on: scan again to include the Ask first categories.";
            }
            if (_tuneupsLoaded)
            {
                _tuneups.StatusText = "Advanced mode is on: press Check to see the Path, driver and .NET tune-ups.";
            }
        }
        // Recommendations are rebuilt only if they were already built, so an unvisited view stays
        // unbuilt.
        if (_recommendBuilt)
        {
            BuildRecommendations();
        }
    }

    // --------------------------------------------------------------- Startup

    private void InitStartup()
    {
        StartupPanel.DataContext = _startup;

        // Groups the shared default view of _startup.Items by KindText and orders rows by
        // GroupOrder first. Inside that, the descending bool sorts put true first: an item with
        // FileMissing true comes before one with false, and enabled items come before disabled
        // ones, with Name breaking ties.
        var view = (System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource
            .GetDefaultView(_startup.Items);
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(StartupItem.KindText)));
        view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(StartupItem.GroupOrder),
            System.ComponentModel.ListSortDirection.Ascending));
        // Leftovers first, then what's switched on, then what's switched off
        view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(StartupItem.FileMissing),
            System.ComponentModel.ListSortDirection.Descending));
        view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(StartupItem.Enabled),
            System.ComponentModel.ListSortDirection.Descending));
        view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(StartupItem.Name),
            System.ComponentModel.ListSortDirection.Ascending));
        StartupList.ItemsSource = view;

        // SelectionChanged bubbles up from nested selectors such as lists and combo boxes, so only
        // events raised by Tabs itself count. Choosing the tab only shows a prompt and does not
        // start a scan.
        Tabs.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, Tabs) && ReferenceEquals(Tabs.SelectedItem, StartupTab)
                && !_startupLoaded)
            {
                _startup.StatusText = PressToStart;
            }
        };
    }

    private async Task LoadStartup()
    {
        // A call made while a scan is running returns at once without waiting for it, so
        // StartupUndoAll_Click's await can finish before fresh items arrive.
        if (_startupBusy)
        {
            return;
        }
        _startupBusy = true;
        _startup.StatusText = "Looking at startup apps, tasks and services…";
        try
        {
            // Scanning and the memory snapshot run off the UI thread, and the MemoryMonitor is
            // disposed once its snapshot is attached. The bound Items collection is refilled only
            // after the await, back on the UI thread.
            var items = await Task.Run(() =>
            {
                var found = StartupScanner.Scan();
                using var memory = new MemoryMonitor();
                StartupScanner.AttachMemory(found, memory.Snapshot());
                return found;
            });
            _startup.Items.Clear();
            foreach (var item in items)
            {
                _startup.Items.Add(item);
            }
            _startup.ReloadChanges();
            _startupLoaded = true;
            var on = items.Count(i => i.Enabled);
            var missing = items.Count(i => i.FileMissing);
            // For example, 12 items with 5 enabled and 1 missing gives "12 items, 5 switched on, 1
            // leftover(s) pointing at missing programs.", plus the administrator note when not
            // elevated.
            _startup.StatusText = $"{items.Count} items, {on} switched on"
                + (missing > 0 ? $", {missing} leftover(s) pointing at missing programs" : "") + "."
                + (Env.IsAdmin ? "" : " Not running as administrator: services and some entries can't be changed.");
        }
        catch (Exception ex)
        {
            // If Task.Run throws, Items has not been cleared yet, so the previous list stays on
            // screen.
            _startup.StatusText = "Couldn't read startup items: " + ex.Message;
        }
        finally
        {
            _startupBusy = false;
        }
    }

    private void StartupRescan_Click(object sender, RoutedEventArgs e) => _ = LoadStartup();

    private async void StartupUndoAll_Click(object sender, RoutedEventArgs e)
    {
        // Counts the journal records not yet undone, and stops early with a message when there are
        // none.
        var pending = ChangeJournal.Load().Count(r => !r.Undone);
        if (pending == 0)
        {
            _startup.StatusText = "There's nothing to undo.";
            return;
        }
        var answer = MessageBox.Show(this,
            $"Undo all {pending} startup change(s) Prunable has made, putting everything back as it was?",
            "Undo every change", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }
        // The undo runs on the thread pool and returns one text per change. Only those starting
        // with "Undone" count as successes in the final status, which is set after LoadStartup and
        // so replaces its status text.
        var results = await Task.Run(StartupChanger.UndoAll);
        foreach (var result in results)
        {
            _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Startup: {result}");
        }
        await LoadStartup();
        _startup.StatusText = $"Undid {results.Count(r => r.StartsWith("Undone"))} of {results.Count} change(s). " +
                              "Details are in the Log tab.";
    }

    /// <summary>
    /// Shows an action's result, logs it with a time stamp and refreshes the change list so that
    /// undo entries appear.
    /// </summary>
    private void Report(string result)
    {
        _startup.StatusText = result;
        _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Startup: {result}");
        _startup.ReloadChanges();
    }

    // ------------------------------------------------------------ Appearance

    private void InitTheme() => ShowTheme();

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // The Light and Dark tags map to themes. Any other tag, such as the System button's, gives
        // null, which is saved as a null Theme setting.
        var chosen = ((Button)sender).Tag switch
        {
            "Light" => AppTheme.Light,
            "Dark" => AppTheme.Dark,
            _ => (AppTheme?)null
        };
        var settings = MaintenanceSettings.Load();
        settings.Theme = chosen?.ToString();
        settings.Save();
        // The palette choice is set before the control theme and palette are applied, and
        // ShowTheme then moves the highlight to the chosen button.
        Palette.Chosen = chosen;
        App.ApplyControlTheme();
        Palette.Apply();
        ShowTheme();
    }

    private void ShowTheme()
    {
        // A null choice maps to "System", so the button tags must read "System", "Light" and
        // "Dark" for exactly one button to show as selected.
        var key = Palette.Chosen?.ToString() ?? "System";
        foreach (var button in new[] { ThemeSystem, ThemeLight, ThemeDark })
        {
            var selected = (string?)button.Tag == key;
            // The selected button gets the BandButton style and an accessible name ending in
            // "(on)", so the choice is not conveyed by colour alone.
            button.Style = (Style)FindResource(selected ? "BandButton" : "BandSegment");
            System.Windows.Automation.AutomationProperties.SetName(button,
                selected ? $"{button.Content} theme (on)" : $"{button.Content} theme");
        }
    }

    // --------------------------------------------------------------- Tune-ups

    private void InitTuneups()
    {
        TuneupsPanel.DataContext = _tuneups;
        // DayOfWeek runs from Sunday as 0 to Saturday as 6, so each item's index equals (int)day,
        // which AutoDay.SelectedIndex below relies on.
        foreach (var day in Enum.GetValues<DayOfWeek>())
        {
            AutoDay.Items.Add(new ComboBoxItem { Content = day.ToString(), Tag = day });
        }
        for (var hour = 0; hour < 24; hour++)
        {
            // Item index equals the hour from 0 to 23, which the SelectedIndex of AutoHour below relies on.
            AutoHour.Items.Add(new ComboBoxItem { Content = $"{hour:00}:00", Tag = hour });
        }
        var settings = MaintenanceSettings.Load();
        AutoDay.SelectedIndex = (int)settings.Day;
        AutoHour.SelectedIndex = settings.Hour;
        // Finds the preset whose Tag string equals the saved percentage. If none matches, the
        // second preset is selected.
        AutoLowPercent.SelectedItem = AutoLowPercent.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == settings.LowSpacePercent.ToString()) ?? AutoLowPercent.Items[1];

        Tabs.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, Tabs) && ReferenceEquals(Tabs.SelectedItem, TuneupsTab)
                && !_tuneupsLoaded)
            {
                _tuneups.StatusText = PressToCheck;
            }
        };
    }

    private async Task LoadTuneups()
    {
        // Same guard as LoadStartup: a repeated press while checking is ignored.
        if (_tuneupsBusy)
        {
            return;
        }
        _tuneupsBusy = true;
        try
        {
            // Safe mode skips all scans: it empties the advanced lists and marks both flags
            // loaded. The early return still passes through finally, so the buttons are updated.
            if (SafeMode.Current.IsOn)
            {
                ClearAdvancedTuneups();
                LoadAutoStatus();
                _tuneupsBasicsLoaded = _tuneupsLoaded = true;
                _tuneups.StatusText = $"Checked {DateTime.Now:HH:mm}.";
                return;
            }
            _tuneups.StatusText = "Checking environment variables…";
            var issues = await Task.Run(EnvironmentRepair.Scan);
            _tuneups.EnvProblems.Clear();
            _tuneups.EnvRepeats.Clear();
            // Sorted by scope. Repeated entries go to EnvRepeats and every other kind goes to
            // EnvProblems.
            foreach (var issue in issues.OrderBy(i => i.Scope))
            {
                (issue.Kind == EnvIssueKind.Repeated ? _tuneups.EnvRepeats : _tuneups.EnvProblems).Add(issue);
            }
            _tuneups.EnvRepeatsHeader = $"{_tuneups.EnvRepeats.Count} repeated entries (ticked; the first copy of each stays). Show them";
            var gone = issues.Count(i => i.Kind != EnvIssueKind.Repeated);
            var repeated = issues.Count(i => i.Kind == EnvIssueKind.Repeated);
            // For example, 2 missing folders and 1 repeat give "2 entries point to missing
            // folders, and 1 repeated entry."
            _tuneups.EnvSummary = issues.Count == 0 ? "Nothing to repair."
                : $"{gone} entr{(gone == 1 ? "y points" : "ies point")} to missing folders"
                  + (repeated > 0 ? $", and {repeated} repeated entr{(repeated == 1 ? "y" : "ies")}." : ".");

            _tuneups.StatusText = "Reading the driver store…";
            var packages = await Task.Run(() => DriverStore.Scan(CancellationToken.None));
            _tuneups.OldDrivers.Clear();
            // Only superseded packages are listed, while the summary counts every package found.
            foreach (var package in packages.Where(d => d.Superseded))
            {
                _tuneups.OldDrivers.Add(package);
            }
            var old = _tuneups.OldDrivers;
            _tuneups.DriverSummary = old.Count == 0
                ? $"All {packages.Count} driver packages are current or in use."
                : $"{old.Count} older version{(old.Count == 1 ? "" : "s")} of drivers that have been updated, " +
                  $"{Format.Bytes(old.Sum(d => d.Bytes))}, out of {packages.Count} packages.";
            // Set before the .NET step, so if that step throws, the basics count as loaded while
            // _tuneupsLoaded stays false.
            _tuneupsBasicsLoaded = true;

            _tuneups.StatusText = "Finding which programs use .NET…";
            // Reuses the Programs tab's list when it has already been filled, copied with ToList
            // for the background thread. Otherwise it scans the installed programs here.
            var programs = _programs.Programs.Count > 0
                ? _programs.Programs.ToList()
                : await Task.Run(() => ProgramScanner.Scan(null));
            // Progress<T> is created on the UI thread, so status updates reported from the
            // background scan are posted back to it.
            var progress = new Progress<string>(s => _tuneups.StatusText = s);
            var runtimes = await Task.Run(() => DotNetRuntimes.Scan(programs, progress, default));
            _tuneups.Runtimes.Clear();
            foreach (var major in runtimes)
            {
                _tuneups.Runtimes.Add(major);
            }
            // HasAction marks a runtime that can be removed. With none, the summary says all are
            // in use.
            var removable = runtimes.Where(r => r.HasAction).ToList();
            _tuneups.RuntimeSummary = $"{runtimes.Count} version{(runtimes.Count == 1 ? "" : "s")} installed, " +
                                      $"{Format.Bytes(runtimes.Sum(r => r.Bytes))}." +
                                      (removable.Count > 0 ? $" {removable.Count} can be removed." : " All are in use.");
            LoadAutoStatus();
            _tuneupsLoaded = true;
            _tuneups.StatusText = $"Checked {DateTime.Now:HH:mm}.";
            TuneupsScroll.ScrollToHome();
        }
        catch (Exception ex)
        {
            // Lists already filled before the failure stay as they were.
            _tuneups.StatusText = "Couldn't finish checking: " + ex.Message;
        }
        finally
        {
            _tuneupsBusy = false;
            // Runs on every exit, including the Safe mode return and failures, so the buttons
            // always match the lists.
            UpdateTuneupButtons();
        }
    }

    /// <summary>
    /// Removes the advanced tune-up lists, which aren't offered in Safe mode,
    /// and empties their summaries.
    /// </summary>
    private void ClearAdvancedTuneups()
    {
        _tuneups.EnvProblems.Clear();
        _tuneups.EnvRepeats.Clear();
        _tuneups.EnvRepeatsHeader = "";
        _tuneups.OldDrivers.Clear();
        _tuneups.Runtimes.Clear();
        _tuneups.EnvSummary = _tuneups.DriverSummary = _tuneups.RuntimeSummary = "";
        // Refreshes the buttons so that they are disabled now that nothing is ticked.
        UpdateTuneupButtons();
    }

    private void LoadAutoStatus()
    {
        _autoEnabled = AutoMaintenance.IsEnabled();
        var settings = MaintenanceSettings.Load();
        // Combines on or off, the last run with its summary when one is saved, and a note when
        // this process is not the installed copy.
        _tuneups.AutoStatus = (_autoEnabled ? "On." : "Off.")
            + (settings.LastRun is { } last
                ? $" Last run {last:yyyy-MM-dd HH:mm}: {settings.LastSummary}"
                : "")
            + (AutoMaintenance.IsInstalledCopy(Environment.ProcessPath)
                ? "" : " (This copy isn't the installed one; turn it on from the installed Prunable.)");
        // Without Pro the whole status is replaced, for example "Paused: weekly maintenance is
        // part of Prunable Pro.", while the button text still reflects the real state.
        if (!Pro.Current.IsUnlocked)
        {
            _tuneups.AutoStatus = (_autoEnabled ? "Paused: weekly" : "Weekly") + " maintenance is part of Prunable Pro.";
        }
        _tuneups.AutoButtonText = _autoEnabled ? "Turn off" : "Turn on";
    }

    private void TuneupsRescan_Click(object sender, RoutedEventArgs e) => _ = LoadTuneups();

    private void TuneupItem_Click(object sender, RoutedEventArgs e) => UpdateTuneupButtons();

    private void UpdateTuneupButtons()
    {
        // Counts ticks across EnvIssues, the EnvProblems and EnvRepeats lists together.
        var envTicked = _tuneups.EnvIssues.Count(i => i.IsSelected);
        var driversTicked = _tuneups.OldDrivers.Count(d => d.IsSelected);
        // Each button is enabled only when something is ticked. One ticked entry gives "Repair 1
        // entry…", and three drivers give "Remove 3 (size)…" with their total bytes.
        EnvApplyButton.IsEnabled = envTicked > 0;
        EnvApplyButton.Content = envTicked == 0 ? "Repair selected…"
            : $"Repair {envTicked} entr{(envTicked == 1 ? "y" : "ies")}…";
        DriverRemoveButton.IsEnabled = driversTicked > 0;
        DriverRemoveButton.Content = driversTicked == 0 ? "Remove selected…"
            : $"Remove {driversTicked} ({Format.Bytes(_tuneups.OldDrivers.Where(d => d.IsSelected).Sum(d => d.Bytes))})…";
    }

    private void TuneupReport(string area, IEnumerable<string> lines)
    {
        // The lines are materialised once, so a lazy sequence is not enumerated twice for the log
        // and the dialog.
        var text = lines.ToList();
        foreach (var line in text)
        {
            _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Tune-ups: {area}: {line}");
        }
        // Both change lists are reloaded because the dialog points the user to undo in either the
        // Startup or the Programs tab.
        _programs.ReloadChanges();
        _startup.ReloadChanges();
        MessageBox.Show(this, string.Join("\n", text) + "\n\nUndo is in the change list (Startup or Programs tab).",
            area, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
