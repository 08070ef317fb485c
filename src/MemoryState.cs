/*
 * Turns each MemorySnapshot into the Memory page's bindable values: usage text, meter ratios, a
 * commit meter brush, and the insight and app-group lists. Apply is the class's one method. It
 * overwrites the scalar properties and rebuilds Insights from scratch. It then matches Groups to
 * the snapshot by key, so rows already in the list are refreshed in place and not swapped for the
 * snapshot's objects.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using DiskCleaner.Core;
using DiskCleaner.Core.Memory;

namespace DiskCleaner;

/// <summary>What the Memory page shows, filled from each memory sample.</summary>
public sealed class MemoryState : Observable
{
    private string _ram = "…";
    public string RamText { get => _ram; set => Set(ref _ram, value); }

    private double _ramRatio;
    public double RamRatio { get => _ramRatio; set => Set(ref _ramRatio, value); }

    private string _commit = "…";
    public string CommitText { get => _commit; set => Set(ref _commit, value); }

    private double _commitRatio;
    public double CommitRatio { get => _commitRatio; set => Set(ref _commitRatio, value); }

    private static Brush Ok => Palette.Meter;
    private static Brush Tight => Palette.MeterWarn;
    private static Brush Critical => Palette.MeterAlert;

    private Brush _commitBrush = Ok;
    public Brush CommitBrush { get => _commitBrush; set => Set(ref _commitBrush, value); }

    private string _pageFile = "…";
    public string PageFileText { get => _pageFile; set => Set(ref _pageFile, value); }

    private string _paging = "…";
    public string PagingText { get => _paging; set => Set(ref _paging, value); }

    private string _pagingSub = "";
    public string PagingSub { get => _pagingSub; set => Set(ref _pagingSub, value); }

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }

    public ObservableCollection<Insight> Insights { get; } = new();
    public ObservableCollection<AppGroup> Groups { get; } = new();

    public void Apply(MemorySnapshot s, bool holdRows)
    {
        RamText = Format.Bytes(s.TotalRam - s.AvailableRam) + " of " + Format.Bytes(s.TotalRam);
        RamRatio = s.RamRatio;
        CommitText = Format.Bytes(s.CommitUsed) + " of " + Format.Bytes(s.CommitLimit);
        CommitRatio = s.CommitRatio;
        // Thresholds are checked highest first. A commit ratio at or above CommitCritical gets the
        // alert brush, one at or above CommitTight gets the warning brush, and anything lower
        // keeps the normal meter brush.
        CommitBrush = s.CommitRatio >= MemoryMonitor.CommitCritical ? Critical : s.CommitRatio >= MemoryMonitor.CommitTight ? Tight : Ok;
        PageFileText = Format.Bytes(s.PageFile);

        bool memoryPressured = s.CommitRatio >= MemoryMonitor.CommitTight || s.RamRatio >= MemoryMonitor.RamFull;
        // A null PagesPerSec means no paging rate is available yet, so the text falls back to the
        // measuring placeholder.
        if (s.PagesPerSec is double pps)
        {
            // Below 500 pages a second it reads Calm, whatever the memory state. At 500 or more
            // without pressure, the paging is put down to file reads. Under pressure, 500 to 1999
            // is Busy and 2000 or more is Heavy, so 1500 with commit tight gives Busy.
            PagingText = pps < 500 ? "Calm"
                       : !memoryPressured ? "Busy reading files"
                       : pps < 2000 ? "Busy" : "Heavy";
            PagingSub = $"{pps:N0} pages a second. This also counts programs loading and antivirus scans, so it only matters when memory is tight.";
        }
        else { PagingText = "…"; PagingSub = "Measuring…"; }

        Insights.Clear();
        foreach (var i in s.Insights) Insights.Add(i);

        // Keyed lookups for both sides; ToDictionary throws if the snapshot or the current list
        // holds two groups with the same key.
        var incoming = s.Groups.ToDictionary(g => g.Key);
        var existing = Groups.ToDictionary(g => g.Key);

        if (holdRows)
        {
            // While the list is held, rows stay where they are: an app that closed is marked
            // gone rather than removed, and new ones join at the end.
            foreach (var g in Groups)
            {
                if (incoming.TryGetValue(g.Key, out var fresh)) g.CopyFrom(fresh);
                else g.IsGone = true;
            }
            foreach (var g in s.Groups.Where(f => !existing.ContainsKey(f.Key)))
                Groups.Add(g);
            // Returning here skips the reconcile below, so held rows, including those marked gone,
            // stay until a later unheld Apply removes keys missing from the snapshot.
            return;
        }

        // The loop walks backwards so that RemoveAt does not shift the rows still to be visited.
        for (int i = Groups.Count - 1; i >= 0; i--)   // drop apps that closed
            if (!incoming.ContainsKey(Groups[i].Key)) Groups.RemoveAt(i);

        for (int i = 0; i < s.Groups.Count; i++)      // keep rows in place, just refresh them
        {
            var g = s.Groups[i];
            // existing was captured before the removals, so the row is confirmed to be still in
            // Groups; a key with no row gets the snapshot's object inserted at position i.
            if (existing.TryGetValue(g.Key, out var row) && Groups.Contains(row))
            {
                row.CopyFrom(g);
                // Move keeps the same row object while putting it at the snapshot's position, so a
                // row at index 3 that the snapshot lists second moves to index 1; after the loop
                // Groups follows the snapshot's order.
                int from = Groups.IndexOf(row);
                if (from != i) Groups.Move(from, i);
            }
            else Groups.Insert(i, g);
        }
    }
}
