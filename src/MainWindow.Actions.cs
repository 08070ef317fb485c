/*
 * Handles main-window button clicks that act on list items. Each handler takes the item from the
 * clicked element's DataContext and returns quietly if it is not the expected type, then confirms,
 * runs the work with Task.Run and refreshes the affected views. Uninstall is the longest path: it
 * snapshots the program's footprint, runs its uninstaller, scans for leftovers only when removal
 * succeeded and Pro is unlocked, then lets the user approve removal in a dialog. The shared
 * overlay and IsCleaning flag are set before the work and reset in finally, so they are cleared
 * after a cancel or an exception too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DiskCleaner.Core;
using DiskCleaner.Core.Memory;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner;

public partial class MainWindow : Window
{
    // Ends an app outright, after warning that unsaved work is lost.
    private async void EndApp_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AppGroup group) return;

        // The extra warning is added only when the group name contains that word, ignoring case;
        // otherwise nothing is appended to the message.
        var claudeNote = group.Name.Contains("Claude", StringComparison.OrdinalIgnoreCase)
            ? "\n\nThis stops every Claude Code session and Cowork task that's running."
            : "";

        // No is the default button, so pressing Enter cancels, and any answer other than Yes
        // returns without ending anything.
        if (MessageBox.Show(this,
                $"End {group.Name} now?\n\nThis stops {group.Processes.Count} process(es) immediately ({group.PrivateText} reserved). Unsaved work in it is lost.{claudeNote}\n\nTo let the app save first, use Close instead.",
                "End app",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        await RunMemoryAction(() => MemoryActions.End(group), "Ending " + group.Name + "…");
    }

    private async void Special_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AppGroup group) return;
        await RunSpecial(group.Special);
    }

    private async void UndoChange_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChangeRecord record) return;

        // The undo runs off the UI thread, and its returned message is both shown and logged. Both
        // change lists are reloaded because the same journal feeds the Programs and Startup views.
        var message = await Task.Run(() => StartupChanger.Undo(record));
        _programs.StatusText = message;
        _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Undo: {message}");
        _programs.ReloadChanges();
        _startup.ReloadChanges();
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // AnotherActionRunning stops a second action from taking over the overlay while one is
        // already running.
        if ((sender as FrameworkElement)?.DataContext is not InstalledProgram program || AnotherActionRunning()) return;

        var extra =
            (program.BackgroundCount > 0
                ? $"\n\nIt starts {program.BackgroundCount} thing(s) automatically; those are checked afterwards too."
                : "")
            + (program.HasNote ? "\n\n" + program.Note : "");

        if (MessageBox.Show(this,
                $"Uninstall {program.Name}?\n\n{(program.IsStore ? "Windows removes the Store app." : "Its own uninstaller opens; follow its steps.")} "
                + (Pro.Current.IsUnlocked
                    ? "Afterwards Prunable looks for leftovers and shows them to you before removing anything."
                    : "")
                + extra,
                "Uninstall",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // A fresh token source is created for each run, so an earlier cancel does not carry over
        // into this one.
        _cleanCts = new CancellationTokenSource();
        _state.IsCleaning = true;
        _state.OverlayStopText = "Stop waiting";
        _state.OverlayRunning = true;
        _state.OverlayVisible = true;
        _state.OverlayTitle = "Uninstalling " + program.Name;
        _state.OverlayText = "Recording what it has installed…";
        _state.OverlayProgress = 0;

        UninstallResult result = new();
        List<Leftover>? leftovers = null;
        try
        {
            var token = _cleanCts.Token;
            // Progress created on the UI thread posts each reported line back to that thread, so
            // the worker can update the overlay text.
            var progress = new Progress<string>(line => _state.OverlayText = line);

            // The footprint is captured before the uninstaller runs because the later leftover
            // scan works from this snapshot, and that state would be gone after removal.
            var footprint = await Task.Run(() => ProgramFootprint.Capture(program));
            result = await Task.Run(() => Uninstaller.Run(program, false, progress, token, false));

            if (result.Removed) RecordUninstalled(program);
            _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Uninstall: {result.Message}");

            if (result.Removed)
            {
                if (Pro.Current.IsUnlocked) _state.OverlayText = "Looking for leftovers…";
                // Without Pro an empty list is used, which leads to the message below that does
                // not list any leftovers.
                leftovers = Pro.Current.IsUnlocked
                    ? await Task.Run(() => LeftoverScanner.Scan(footprint))
                    : new List<Leftover>();
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel leaves Removed false and leftovers null, so the code below shows this
            // message and reloads the program list.
            result = new UninstallResult
            {
                Message = "Stopped waiting. If the uninstaller is still open, finish it, then press Scan."
            };
        }
        catch (Exception ex)
        {
            // A removal that already happened stays reported as done when only the leftover search fails.
            result = result.Removed
                ? new UninstallResult { Removed = true, Message = result.Message + " Looking for leftovers failed: " + ex.Message }
                : new UninstallResult { Message = "Uninstall failed: " + ex.Message };
        }
        finally
        {
            _state.IsCleaning = false;
            _state.OverlayRunning = false;
            _state.OverlayVisible = false;
            _state.OverlayStopText = "Stop after the current item";
        }

        // Leftovers are null when removal was not reported, was stopped, or any step threw. In
        // those cases the whole list is reloaded instead of the single entry being dropped.
        if (leftovers is null)
        {
            _programs.StatusText = result.Message;
            MessageBox.Show(this, result.Message, "Uninstall", MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadPrograms();
            return;
        }

        // If nothing is selectable, the leftovers are only listed with their reasons. For example,
        // two entries with CanSelect false appear as two bullet lines and nothing is removed.
        if (!leftovers.Any(l => l.CanSelect))
        {
            var details = leftovers.Count > 0
                ? "\n\n" + string.Join("\n", leftovers.Select(l => "• " + l.Label + ": " + l.Reason))
                : "";

            _programs.StatusText = Pro.Current.IsUnlocked
                ? program.Name + " was uninstalled cleanly."
                : program.Name + " was uninstalled.";

            MessageBox.Show(this,
                Pro.Current.IsUnlocked
                    ? program.Name + " was uninstalled. Nothing removable was left behind." + details
                    : program.Name + " was uninstalled. Prunable Pro also finds what uninstallers leave behind, and removes it once you've checked the list.",
                "Uninstall",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else if (new LeftoversWindow(program.Name, leftovers) { Owner = this }.ShowDialog() == true)
        {
            // Removal happens only after the dialog returns true. Each returned line is then
            // logged separately, and its count goes into the status text.
            var handled = await Task.Run(() => LeftoverScanner.Remove(leftovers, "uninstall"));
            RecordLeftovers(leftovers, [program]);

            foreach (var line in handled)
                _state.AppendLog($"{DateTime.Now:HH:mm:ss}  Leftovers: {line}");

            _programs.StatusText =
                $"{program.Name} uninstalled; {handled.Count} leftover(s) handled. Details are in the Log tab; each can be undone on the right.";
        }
        else
        {
            _programs.StatusText = program.Name + " uninstalled; leftovers kept.";
        }

        _programs.ReloadChanges();
        _startup.ReloadChanges();
        // The removed entry is dropped locally instead of rescanning. Clearing _startupLoaded
        // marks the startup data stale, since the program may have had startup entries.
        _programs.Programs.Remove(program);
        _startupLoaded = false;
        _state.RefreshDrives();
    }

    // A recommendation disappears only once its action actually changed something.
    private async void Recommendation_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Recommendation recommendation) return;
        var act = recommendation.Act;
        if (act is null) return;

        // The journal count and last log file are captured before the action so the check
        // afterwards can tell whether the action did anything.
        var changesBefore = ChangeJournal.Load().Count;
        var logBefore = _state.LastLogFile;

        await act();

        // For example, if the journal grows from 3 to 4 entries, the item is removed. If the user
        // cancels and nothing changes, the item stays.
        if (recommendation.RemovesWhenDone &&
            (ChangeJournal.Load().Count != changesBefore || _state.LastLogFile != logBefore))
        {
            _recommend.Items.Remove(recommendation);
            UpdateRecommendSummary();
            _recommend.StatusText = "Done: " + recommendation.Title + ". Press Find recommendations to refresh the rest.";
        }
    }

    private async Task RefreshMemory()
    {
        // This guard skips the refresh while one is already running, for example when a timer tick
        // overlaps a slow snapshot.
        if (_memoryRefreshing || _monitor is null) return;
        _memoryRefreshing = true;

        try
        {
            try
            {
                var snapshot = await Task.Run(_monitor.Snapshot);
                // The snapshot is applied together with whether the pointer is currently over the
                // memory list.
                _memory.Apply(snapshot, MemoryList.IsMouseOver);
            }
            catch (Exception ex)
            {
                _memory.StatusText = "Couldn't read memory: " + ex.Message;
            }
        }
        finally
        {
            // The flag is reset in finally so that a failed refresh cannot block every later one.
            _memoryRefreshing = false;
        }
    }

    private async void RemoveRuntime_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RuntimeMajor runtime) return;
        await RemoveRuntime(runtime);
    }
}
