/*
 * Fills the Programs tab and drives the Recommended tab. LoadPrograms scans installed programs and
 * start-up entries off the UI thread, counts each program's background items against the start-up
 * list, then starts a cancellable background pass that posts sizes back through the Dispatcher.
 * FindRecommendations awaits a fixed sequence of tab checks, including LoadPrograms, and rebuilds
 * the list after each one. Busy flags stop either method from re-entering while it runs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DiskCleaner.Core;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;

namespace DiskCleaner;

public partial class MainWindow
{
    private async Task LoadPrograms()
    {
        // A second call while a load is running returns at once; the flag is cleared in finally,
        // so a failed scan still allows a retry.
        if (_programsBusy) return;
        _programsBusy = true;
        // Stops any size pass left from an earlier load before the list is replaced, so its late
        // results stop arriving.
        _measureCts?.Cancel();
        try
        {
            var progress = new Progress<string>(s => _programs.StatusText = s);
            // Both scans run together on one pool thread; the Progress was created on the UI
            // thread, so its status updates are posted back there.
            var (programs, startup) = await Task.Run(() => (ProgramScanner.Scan(progress), StartupScanner.Scan()));
            _programs.Programs.Clear();
            foreach (var p in programs)
            {
                // Runs after the await, on the UI thread, before the program is added, so each
                // entry has its count from the start.
                p.BackgroundCount = ProgramScanner.BackgroundItems(p, startup).Count;
                _programs.Programs.Add(p);
            }
            _programs.ReloadChanges();
            _programsLoaded = true;
            _bloatView?.Refresh();
            UpdateBloatButton();

            var unused = programs.Count(p => p.Unused);
            _programs.StatusText = $"{programs.Count} programs. Measuring sizes…"
                                 + (unused > 0 ? $" {unused} not used in 6+ months." : "");

            _measureCts = new CancellationTokenSource();
            var token = _measureCts.Token;
            // A separate copy for the background pass and the final total, so that work doesn't
            // enumerate the list the scanner returned.
            var toMeasure = programs.ToList();
            _ = Task.Run(() =>
            {
                try
                {
                    // Each size is applied through the Dispatcher, so the property changes happen
                    // on the UI thread rather than the pool thread.
                    ProgramScanner.MeasureAll(toMeasure, (p, bytes) =>
                        Dispatcher.InvokeAsync(() => { p.Bytes = bytes; p.Measured = true; }), token);
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        // Negative sizes count as zero in the total; for example, sizes of 2 GB,
                        // -1 and 500 MB add up to 2.5 GB.
                        _programs.StatusText = $"{toMeasure.Count} programs, {Format.Bytes(toMeasure.Sum(p => Math.Max(0L, p.Bytes)))} in total."
                            + (unused > 0 ? $" {unused} not used in 6+ months." : "")
                            + (Env.IsAdmin ? "" : " Not running as administrator: last-used dates are incomplete.");
                    });
                }
                catch (OperationCanceledException) { }
            }, token);
        }
        catch (Exception ex) { _programs.StatusText = "Couldn't list programs: " + ex.Message; }
        finally { _programsBusy = false; }
    }

    // Set up the Recommended list: sections in order, highest rank first.
    private void InitRecommended()
    {
        RecommendPanel.DataContext = _recommend;
        _recommendView = (ListCollectionView)CollectionViewSource.GetDefaultView(_recommend.Items);
        _recommendView.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
        _recommendView.SortDescriptions.Add(new SortDescription("SectionOrder", ListSortDirection.Ascending));
        _recommendView.SortDescriptions.Add(new SortDescription("Rank", ListSortDirection.Descending));
        // Hidden recommendations stay in the collection and only drop out of the view; while
        // _showHidden is true, every item shows.
        _recommendView.Filter = obj => _showHidden || (obj is Recommendation h && !h.Hidden);
        RecommendList.ItemsSource = _recommendView;
        _recommend.Headline = "What's worth doing on this PC";
        _recommend.SubHeadline = "Press Find recommendations. Prunable runs each tab's own check (health, start-up, tune-ups, programs, cloud files, then the full space scan), then lists what's worth doing here, biggest first. Nothing is changed until you choose an action and confirm it.";
    }

    // Run each tab's own check, then list what's actually worth doing, biggest first.
    private async void RecommendFind_Click(object sender, RoutedEventArgs e)
    {
        await FindRecommendations();
    }

    private async Task FindRecommendations()
    {
        if (_recommendBusy) return;
        _recommendBusy = true;
        RecommendFindButton.IsEnabled = false;
        try
        {
            // The unified finder: Prunable's own checks, then one list.
            var steps = new (string Label, Func<Task> Run)[]
            {
                ("health", LoadHealth),
                ("start-up", LoadStartup),
                ("programs", LoadPrograms),
                ("tune-ups", LoadTuneups),
                ("cloud files", LoadCloud),
                ("space (the full scan)", ScanAsync)
            };
            // The free version keeps the rest; the cloud files check is part of Pro.
            if (!Pro.Current.IsUnlocked) steps = steps.Where(s => s.Label != "cloud files").ToArray();
            // Each step is awaited before the next one starts, so the counter stays accurate;
            // without Pro there are five steps, and the last reads "5 of 5".
            for (int i = 0; i < steps.Length; i++)
            {
                _recommend.StatusText = $"Checking {steps[i].Label}… ({i + 1} of {steps.Length})";
                try { await steps[i].Run(); }
                catch { } // a step that can't run just doesn't count
                BuildRecommendations();   // show findings as they come in
            }
            _recommend.StatusText = $"Checked {DateTime.Now:HH:mm}.";
        }
        finally
        {
            _recommendBusy = false;
            RecommendFindButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Maps a section name to a sort position: Space gives 0, Healthy gives 1, and any other
    /// section gives 2.
    /// </summary>
    private static int Order(string section) => section switch
    {
        Space => 0,
        Healthy => 1,
        _ => 2
    };
}
