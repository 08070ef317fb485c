namespace DiskCleaner.Core.Memory;

/// <summary>How much a figure or an app deserves attention; Heavy and Severe are the names the
/// app rows use for the same levels.</summary>
public enum Severity { Normal, Watch, Attention, Heavy = Watch, Severe = Attention }

/// <summary>What sort of program a group is; Runtime is WSL and virtual machines.</summary>
public enum AppKind { App, Helper, Background, Runtime }

/// <summary>The one extra action a group's row offers besides End.</summary>
public enum SpecialAction { None, RestartExplorer, ShutdownWsl }

/// <summary>One running process as sampled; Product is null when its file can't be read.</summary>
public sealed record ProcessRecord(int Id, string Name, string? ExePath, string? Product, long PrivateBytes);

/// <summary>One sentence about a sample.</summary>
public sealed record Insight(string Text, Severity Severity);

/// <summary>One reading of memory: RAM, commit, paging and the apps using it.</summary>
public sealed class MemorySnapshot
{
    public long TotalRam { get; init; }
    public long AvailableRam { get; init; }
    public long CommitUsed { get; init; }
    public long CommitLimit { get; init; }
    public long PageFile { get; init; }
    /// <summary>Null on the first sample, before the counter has two readings to compare.</summary>
    public double? PagesPerSec { get; init; }
    public double RamRatio => TotalRam > 0 ? (double)(TotalRam - AvailableRam) / TotalRam : 0;
    public double CommitRatio => CommitLimit > 0 ? (double)CommitUsed / CommitLimit : 0;
    public List<Insight> Insights { get; init; } = new();
    /// <summary>Largest first, each Key once.</summary>
    public List<AppGroup> Groups { get; init; } = new();
}

/// <summary>One app's processes, one row of the Memory page. Rows stay in the list and take each
/// new sample's figures through CopyFrom.</summary>
public sealed class AppGroup : Observable
{
    private const long Gb = 1L << 30;

    internal AppGroup(string key, string name, SpecialAction special, AppKind kind,
        List<ProcessRecord> processes, HashSet<string> exeNames)
    {
        Key = key;
        Name = name;
        Special = special;
        _kind = kind;
        _processes = processes;
        _exeNames = exeNames;
        _bytes = processes.Sum(p => p.PrivateBytes);
    }

    /// <summary>The same for the same app from sample to sample.</summary>
    public string Key { get; }
    public string Name { get; }
    public SpecialAction Special { get; }

    private AppKind _kind;
    public AppKind Kind { get => _kind; private set => Set(ref _kind, value); }

    private IReadOnlyList<ProcessRecord> _processes;
    public IReadOnlyList<ProcessRecord> Processes
    {
        get => _processes;
        private set { if (Set(ref _processes, value)) Raise(nameof(ProcessText)); }
    }

    private IReadOnlySet<string> _exeNames;
    /// <summary>The executables' file names ("chrome.exe"), compared ignoring case.</summary>
    public IReadOnlySet<string> ExeNames { get => _exeNames; private set => Set(ref _exeNames, value); }

    private long _bytes;
    /// <summary>The private bytes of all its processes: the memory it has reserved for itself.</summary>
    public long PrivateBytes
    {
        get => _bytes;
        private set
        {
            if (!Set(ref _bytes, value)) return;
            Raise(nameof(PrivateText));
            Raise(nameof(Severity));
            Raise(nameof(SeverityText));
        }
    }

    public string PrivateText => Format.Bytes(PrivateBytes);
    public string ProcessText => Count(Processes.Count);
    public Severity Severity => PrivateBytes >= 4 * Gb ? Severity.Severe : PrivateBytes >= Gb ? Severity.Heavy : Severity.Normal;
    /// <summary>The row's tag; empty for an ordinary size.</summary>
    public string SeverityText => Severity switch { Severity.Severe => "Very heavy", Severity.Heavy => "Heavy", _ => "" };
    public string SpecialText => Special switch
    {
        SpecialAction.RestartExplorer => "Restart Explorer",
        SpecialAction.ShutdownWsl => "Shut down WSL",
        _ => "",
    };

    private bool _isGone;
    /// <summary>The app closed while the list was held still.</summary>
    public bool IsGone { get => _isGone; set { if (Set(ref _isGone, value)) RefreshActions(); } }

    /// <summary>End stops an app at once, so it is offered only in Advanced mode.</summary>
    public bool CanEnd => !SafeMode.Current.IsOn && !IsGone;
    public bool HasSpecial => Special != SpecialAction.None && !IsGone;

    /// <summary>Re-reads what the row offers after the mode changed.</summary>
    public void RefreshActions()
    {
        Raise(nameof(CanEnd));
        Raise(nameof(HasSpecial));
    }

    /// <summary>Takes the newer sample's figures for the same app.</summary>
    public void CopyFrom(AppGroup other)
    {
        Kind = other.Kind;
        Processes = other.Processes;
        ExeNames = other.ExeNames;
        PrivateBytes = other.PrivateBytes;
        IsGone = false;
    }

    internal static string Count(int processes) => processes == 1 ? "1 process" : $"{processes} processes";
}
