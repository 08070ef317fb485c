/*
 * Holds the programs page's bindable state: installed programs, a status line, and a change list
 * read back from ChangeJournal. NoChanges is computed from Changes rather than stored.
 */
using System.Collections.ObjectModel;
using DiskCleaner.Core;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;

namespace DiskCleaner;

/// <summary>The installed programs list, plus the record of what Prunable changed.</summary>
public sealed class ProgramsState : Observable
{
    public ObservableCollection<InstalledProgram> Programs { get; } = new();
    public ObservableCollection<ChangeRecord> Changes { get; } = new();

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }

    public bool NoChanges => Changes.Count == 0;

    /// <summary>
    /// Each call clears Changes and refills it newest first from the journal, then raises NoChanges
    /// by hand because nothing else announces it.
    /// </summary>
    public void ReloadChanges()
    {
        Changes.Clear();
        foreach (var change in ChangeJournal.Load().OrderByDescending(c => c.Time))
            Changes.Add(change);
        Raise(nameof(NoChanges));
    }
}
