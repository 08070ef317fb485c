/*
 * Holds the Tune-ups page's bindable state: environment issues split into problems and repeats,
 * old driver packages, runtime majors, and summary and status strings. The driver backup root is
 * read from DriverStore once, when the state is created, and has no setter.
 */
using System.Linq;
using System.Collections.ObjectModel;
using DiskCleaner.Core;
using DiskCleaner.Core.Tuneups;

namespace DiskCleaner;

/// <summary>The Tune-ups page's state: the environment summary, the driver list and the runtimes.</summary>
public sealed class TuneupsState : Observable
{
    public string DriverBackupRoot { get; } = DriverStore.DefaultBackupRoot();

    public ObservableCollection<EnvIssue> EnvProblems { get; } = new();
    public ObservableCollection<EnvIssue> EnvRepeats { get; } = new();

    private string _repeatsHeader = "";
    /// <summary>
    /// HasEnvRepeats is computed from the EnvRepeats count, but it is only announced here, when the
    /// header text actually changes; setting the same header again raises nothing.
    /// </summary>
    public string EnvRepeatsHeader { get => _repeatsHeader; set { if (Set(ref _repeatsHeader, value)) Raise(nameof(HasEnvRepeats)); } }
    public bool HasEnvRepeats => EnvRepeats.Count > 0;

    /// <summary>Both lists as one.</summary>
    public IEnumerable<EnvIssue> EnvIssues => EnvProblems.Concat(EnvRepeats);
    public ObservableCollection<DriverPackage> OldDrivers { get; } = new();
    public ObservableCollection<RuntimeMajor> Runtimes { get; } = new();

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }

    private string _env = "";
    public string EnvSummary { get => _env; set => Set(ref _env, value); }

    private string _drivers = "";
    public string DriverSummary { get => _drivers; set => Set(ref _drivers, value); }

    private string _runtimes = "";
    public string RuntimeSummary { get => _runtimes; set => Set(ref _runtimes, value); }

    private string _auto = "";
    public string AutoStatus { get => _auto; set => Set(ref _auto, value); }
    /// <summary>
    /// The button text starts as "Turn on" until code sets it, independently of AutoStatus.
    /// </summary>
    private string _autoButton = "Turn on";
    public string AutoButtonText { get => _autoButton; set => Set(ref _autoButton, value); }
}
