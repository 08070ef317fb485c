/*
 * Holds the health page's bindable state: the health item collection and a status line that starts
 * empty.
 */
using System.Collections.ObjectModel;
using DiskCleaner.Core;
using DiskCleaner.Core.Health;

namespace DiskCleaner;

public sealed class HealthState : Observable
{
    public ObservableCollection<HealthItem> Items { get; } = new();

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }
}
