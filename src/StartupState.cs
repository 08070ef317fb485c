/*
 * Holds the startup page's bindable state: startup items, a status line, and changes read back
 * from ChangeJournal, the same journal ProgramsState loads.
 */
using System.Collections.ObjectModel;
using DiskCleaner.Core;
using DiskCleaner.Core.Cloud;
using DiskCleaner.Core.Health;
using DiskCleaner.Core.Memory;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;

namespace DiskCleaner;

/// <summary>Startup apps plus the record of what Prunable has done to them.</summary>
public sealed class StartupState : Observable
{
    public ObservableCollection<StartupItem> Items { get; } = new();
    public ObservableCollection<ChangeRecord> Changes { get; } = new();

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }

    public bool NoChanges => Changes.Count == 0;

    /// <summary>
    /// Each call clears and refills Changes newest first. NoChanges is computed from the count
    /// rather than stored, so it is raised explicitly after the refill.
    /// </summary>
    public void ReloadChanges()
    {
        Changes.Clear();
        foreach (var change in ChangeJournal.Load().OrderByDescending(c => c.Time))
            Changes.Add(change);
        Raise(nameof(NoChanges));
    }
}
