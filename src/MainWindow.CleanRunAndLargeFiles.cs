/*
 * Runs a disk clean and a large-file search from the main window, keeping the shared _state object
 * in step so the overlay, log, status and result lists follow along. RunClean marks the window
 * busy, opens a CleanLog whose lines are posted to the dispatcher, and runs Cleaner.Run on a
 * worker thread with a fresh cancellation token. It then fills the overlay with a summary. The
 * stop handlers only cancel tokens. OnClosing refuses to close during a clean and cancels any scan
 * or large-file search. Large_Click scans the chosen root off the UI thread and copies the results
 * into the lists afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DiskCleaner.Core;

namespace DiskCleaner;

public partial class MainWindow : Window
{
    // Group by category, then by tier, then biggest first.
    private sealed class RuleOrder : IComparer
    {
        public int Compare(object? x, object? y)
        {
            // Both arguments must be Rule instances, because the casts have no fallback.
            Rule a = (Rule)x!, b = (Rule)y!;
            int cmp = a.CategoryIndex.CompareTo(b.CategoryIndex);
            if (cmp == 0) cmp = a.Tier.CompareTo(b.Tier);
            // The operands are swapped so bigger totals come first: within one category and tier,
            // a 5 MB rule sorts before a 2 MB one.
            if (cmp == 0) cmp = b.TotalBytes.CompareTo(a.TotalBytes);
            return cmp;
        }
    }

    // ------------------------------------------------------------------ run

    private async Task<CleanReport> RunClean(List<CleanupItem> items, CleanOptions options)
    {
        // Each run gets a new source, and StopClean_Click cancels whichever one is current.
        _cleanCts = new CancellationTokenSource();
        _state.IsCleaning = true;
        _state.OverlayRunning = true;
        _state.OverlayVisible = true;
        _state.OverlayTitle = "Cleaning…";
        _state.OverlayText = "Starting";
        _state.OverlayProgress = 0;

        using var log = new CleanLog("clean");
        _state.LastLogFile = log.FilePath;
        // The log can raise Line from the worker thread, so InvokeAsync moves the append onto the
        // UI thread without making the cleaner wait.
        log.Line += line => Dispatcher.InvokeAsync(() => _state.AppendLog(line));
        // The Progress is created on the UI thread, so its callback runs there and can set overlay
        // properties directly.
        var progress = new Progress<CleanProgress>(p =>
        {
            _state.OverlayText = p.Text;
            _state.OverlayProgress = p.Fraction;
        });

        CleanReport report;
        try
        {
            var token = _cleanCts.Token;
            report = await Task.Run(() => Cleaner.Run(items, options, log, progress, token));
        }
        catch (Exception e)
        {
            log.Write($"Stopped by an unexpected error (build {BuildStamp}): {e}");
            // Any unexpected exception becomes a report with one error, so the overlay still gets
            // a title and summary.
            report = new CleanReport { Errors = 1 };
        }
        finally
        {
            // These flags are cleared even after an error, so OnClosing stops blocking the window
            // afterwards.
            _state.IsCleaning = false;
            _state.OverlayRunning = false;
        }

        _state.OverlayTitle = report.Cancelled ? "Stopped" : "Finished";
        _state.OverlayText = Summarize(report);
        _state.RefreshDrives();

        // Freed bytes are recorded only when App.SnapshotDir is null.
        if (App.SnapshotDir == null) Pro.Current.RecordFreed(report.BytesFreed);
        return report;
    }

    /// <summary>
    /// This is computed once, from the assembly file's last write time, and is only used in the
    /// error line of the log.
    /// </summary>
    private static readonly string BuildStamp =
        File.GetLastWriteTime(typeof(MainWindow).Assembly.Location).ToString("yyyy-MM-dd HH:mm");

    private static string Summarize(CleanReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Freed {Format.Bytes(r.BytesFreed)} of disk space.");
        if (r.BytesRecycled > 0)
            sb.AppendLine($"Moved {Format.Bytes(r.BytesRecycled)} to the Recycle Bin. Empty the Recycle Bin when you're sure, to free that space too.");
        if (r.FilesSkipped > 0)
            sb.AppendLine($"{r.FilesSkipped:N0} files were in use by a running program and were left alone.");
        if (r.ItemsSkipped > 0)
            sb.AppendLine($"{r.ItemsSkipped} items were skipped because a program was running or administrator rights were missing.");
        if (r.Errors > 0)
            sb.AppendLine($"{r.Errors} items had problems. The log lists them.");
        if (r.Cancelled)
            sb.AppendLine("You stopped the run; everything after that point was left untouched.");
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private void StopClean_Click(object sender, RoutedEventArgs e)
    {
        _cleanCts?.Cancel();
        // Cancellation is cooperative, so the title changes at once while the run finishes its
        // current item.
        _state.OverlayTitle = "Stopping after the current item…";
    }

    private void CloseOverlay_Click(object sender, RoutedEventArgs e)
    {
        _state.OverlayVisible = false;
        // The scanned rules are cleared after a clean, and the user is told to scan again.
        _rules.Clear();
        ShowDetails(null);
        UpdateSummary();
        Placeholder.Text = "Cleaned. Press Scan to see what's left.";
        _state.StatusText = "Cleaned. Press Scan to look again.";
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        string? path = _state.LastLogFile;
        // LastLogFile is null until a clean has run, and in that case nothing opens.
        if (path != null && File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        string dir = Path.Combine(Env.Local, "Prunable", "logs");
        // This creates the folder if it is missing and does nothing if it already exists, so
        // Explorer always has a folder to show.
        Directory.CreateDirectory(dir);
        ShowInExplorer(dir);
    }

    /// <summary>
    /// Scrolls to the end so the newest log line stays visible as lines arrive.
    /// </summary>
    private void Log_TextChanged(object sender, TextChangedEventArgs e) =>
        ((TextBox)sender).ScrollToEnd();

    // ------------------------------------------------------------------ lifecycle

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_state.IsCleaning)
        {
            MessageBox.Show(this, "Cleaning is still running. Wait for it to finish, or press \"Stop after the current item\" first.",
                "Prunable", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting Cancel keeps the window open while the clean goes on.
            e.Cancel = true;
            return;
        }
        _scanCts?.Cancel();
        _largeCts?.Cancel();
        base.OnClosing(e);
    }

    // ------------------------------------------------------------------ large files

    private async void Large_Click(object sender, RoutedEventArgs e)
    {
        if (LargeRoot.SelectedItem is not string choice || _state.IsBusy) return;
        // The "Your user folder" entry maps to the profile path, and any other entry is used as a
        // path as it stands.
        string root = choice.StartsWith("Your user folder", StringComparison.Ordinal) ? Env.Profile : choice;

        _largeCts = new CancellationTokenSource();
        _state.LargeBusy = true;
        _state.LargeStatus = "Looking…";
        _state.LargeFiles.Clear();
        _state.LargeFolders.Clear();
        // The guard drops progress messages that arrive after LargeBusy is cleared, so they cannot
        // overwrite the final status.
        var progress = new Progress<string>(s => { if (_state.LargeBusy) _state.LargeStatus = s; });
        CancellationToken token = _largeCts.Token;

        try
        {
            (List<LargeEntry> files, List<LargeEntry> folders) =
                await Task.Run(() => LargeFiles.Scan(root, progress, token));
            // The results are copied here, back on the UI thread after the await, instead of
            // inside the worker.
            foreach (LargeEntry f in files) _state.LargeFiles.Add(f);
            foreach (LargeEntry f in folders) _state.LargeFolders.Add(f);
            _state.LargeStatus = $"Done: {files.Count} files of 200 MB or more in {root}.";
        }
        catch (OperationCanceledException) { _state.LargeStatus = "Stopped."; }
        finally { _state.LargeBusy = false; }
    }

    /// <summary>
    /// Cancelling makes the pending scan end with OperationCanceledException, which Large_Click
    /// turns into "Stopped.".
    /// </summary>
    private void StopLarge_Click(object sender, RoutedEventArgs e) => _largeCts?.Cancel();
}
