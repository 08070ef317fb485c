/*
 * Holds the state the main window binds to: drive cards, large-item lists, status and log text,
 * and the progress overlay. Most setters go through Set and, only when it reports a change, also
 * raise the computed properties that depend on them. The three busy flags feed IsBusy, and the
 * busy flags, SelectedBytes and HasUnknownSizeSelection all feed CanClean. RefreshDrives rebuilds
 * the drive cards and the roots offered for the large-item search from the local drives.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using DiskCleaner.Core;

namespace DiskCleaner;

/// <summary>State the window binds to. Kept apart from the layout.</summary>
public sealed class MainState : Observable
{
    public ObservableCollection<DriveCard> Drives { get; } = new();
    public ObservableCollection<string> LargeRoots { get; } = new();
    public ObservableCollection<LargeEntry> LargeFiles { get; } = new();
    public ObservableCollection<LargeEntry> LargeFolders { get; } = new();

    private bool _isScanning;

    public bool IsScanning
    {
        get => _isScanning;
        // IsBusy and CanClean have no setters, so every flag they read must raise them itself, or
        // bound controls keep showing stale values.
        set { if (Set(ref _isScanning, value)) RaiseBusy(); }
    }

    private bool _isCleaning;

    public bool IsCleaning
    {
        get => _isCleaning;
        set { if (Set(ref _isCleaning, value)) RaiseBusy(); }
    }

    private bool _largeBusy;

    public bool LargeBusy
    {
        get => _largeBusy;
        set { if (Set(ref _largeBusy, value)) RaiseBusy(); }
    }

    public bool IsBusy => IsScanning || IsCleaning || LargeBusy;

    private void RaiseBusy()
    {
        Raise(nameof(IsBusy));
        Raise(nameof(CanClean));
    }

    private string _status = "";

    public string StatusText
    {
        get => _status;
        set => Set(ref _status, value);
    }

    private string _summary = "Nothing selected yet";

    public string SelectedSummary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    private long _selectedBytes;

    public long SelectedBytes
    {
        get => _selectedBytes;
        set { if (Set(ref _selectedBytes, value)) Raise(nameof(CanClean)); }
    }

    private bool _unknownSelected;

    // Whether the selection includes anything whose size couldn't be read, so
    // Clean can be used for that even when the measured bytes are zero.
    public bool CanClean => !IsBusy && (SelectedBytes > 0 || _unknownSelected);

    /// <summary>
    /// Drives CanClean together with SelectedBytes; a selection of items with unreadable sizes
    /// alone is enough to allow cleaning.
    /// </summary>
    public bool HasUnknownSizeSelection
    {
        get => _unknownSelected;
        set { if (Set(ref _unknownSelected, value)) Raise(nameof(CanClean)); }
    }

    public string AdminText => Env.IsAdmin
        ? "Running as administrator"
        : "Not running as administrator: Windows items can't be cleaned";

    private string _largeStatus = "";

    public string LargeStatus
    {
        get => _largeStatus;
        set => Set(ref _largeStatus, value);
    }

    private bool _overlayVisible;

    public bool OverlayVisible
    {
        get => _overlayVisible;
        set => Set(ref _overlayVisible, value);
    }

    private bool _overlayRunning;

    public bool OverlayRunning
    {
        get => _overlayRunning;
        // OverlayDone is the inverse of this flag and is raised here, because nothing else raises
        // it.
        set { if (Set(ref _overlayRunning, value)) Raise(nameof(OverlayDone)); }
    }

    public bool OverlayDone => !OverlayRunning;

    private string _overlayTitle = "";

    public string OverlayTitle
    {
        get => _overlayTitle;
        set => Set(ref _overlayTitle, value);
    }

    private string _overlayText = "";

    public string OverlayText
    {
        get => _overlayText;
        set => Set(ref _overlayText, value);
    }

    private double _overlayProgress;

    public double OverlayProgress
    {
        get => _overlayProgress;
        set => Set(ref _overlayProgress, value);
    }

    public string? LastLogFile { get; set; }

    private string _overlayStop = "Stop after the current item";

    public string OverlayStopText
    {
        get => _overlayStop;
        set => Set(ref _overlayStop, value);
    }

    /// <summary>
    /// The log only grows; each append rebuilds the whole string for LogText and raises its change.
    /// </summary>
    private readonly StringBuilder _log = new();

    public string LogText => _log.ToString();

    public void AppendLog(string line)
    {
        _log.AppendLine(line);
        Raise(nameof(LogText));
    }

    public void RefreshDrives()
    {
        // Both lists are cleared first so that calling this again replaces the entries rather than
        // adding duplicates.
        Drives.Clear();
        LargeRoots.Clear();
        // The first root is a caption naming the profile folder rather than a bare path. Drive
        // roots follow in the same order as the cards in Drives.
        LargeRoots.Add("Your user folder (" + Env.Profile + ")");
        foreach (DriveInfo d in Env.LocalDrives())
        {
            Drives.Add(new DriveCard(d));
            LargeRoots.Add(d.RootDirectory.FullName);
        }
    }
}

/// <summary>One bar in the drive list.</summary>
public sealed class DriveCard
{
    /// <summary>
    /// Reads everything once in the constructor, so the card shows the drive as it was at creation
    /// until RefreshDrives builds new cards.
    /// </summary>
    public DriveCard(DriveInfo d)
    {
        Root = d.RootDirectory.FullName;
        IsIncluded = DriveChoice.IsIncluded(Root);
        // "C:\" becomes "C:".
        Name = Root.TrimEnd('\\');
        // Reading the label can throw for some drives; the card then shows a blank label instead
        // of failing.
        try
        {
            Label = d.VolumeLabel;
        }
        catch
        {
            Label = "";
        }

        long total = d.TotalSize, free = d.AvailableFreeSpace;
        // 500 GB total with 100 GB free gives 0.8 used. A total of 0 gives 0 instead of dividing
        // by zero.
        UsedFraction = total > 0 ? 1.0 - (double)free / total : 0;
        FreeText = Format.Bytes(free) + " free of " + Format.Bytes(total);
        // Integer division: with a total of 1000 bytes the limit is 100, so 99 bytes free marks
        // the drive low and switches the bar to the alert brush.
        _low = free < total / 10;
    }

    /// <summary>Whether Scan includes this drive.</summary>
    public bool IsIncluded { get; set; }

    public string Root { get; }
    public string Name { get; }
    public string Label { get; }
    public double UsedFraction { get; }
    public string FreeText { get; }

    private readonly bool _low;
    public System.Windows.Media.Brush BarBrush =>
        _low ? Palette.MeterAlert : Palette.Meter;

    public override string ToString() => $"{Name} {Label}: {FreeText}";
}
