using System.Windows;
using DiskCleaner.Core;
using DiskCleaner.Core.Health;

namespace DiskCleaner;

/// <summary>One thing the page can say about the PC, already turned into English: what it is, why,
/// and what the button will do.</summary>
public sealed class Recommendation : Observable
{
    public required string Key { get; init; }
    public required string Section { get; init; }
    public int SectionOrder { get; init; }
    public double Rank { get; init; }

    public required string Title { get; init; }
    public string Why { get; init; } = "";

    /// <summary>
    /// Null or empty means there is no "after" text; HasAfter reads that.
    /// </summary>
    public string After { get; init; }
    public long Bytes { get; init; }
    public string PillText { get; init; } = "";
    public HealthStatus PillStatus { get; init; } = HealthStatus.Watch;
    public string ActionText { get; init; } = "";

    /// <summary>
    /// When false, the row's Bytes are meant to stay out of any summed total.
    /// </summary>
    public bool CountsTowardTotal { get; init; } = true;

    public Func<Task> Act { get; init; }

    /// <summary>Whether the row offers its Hide button.</summary>
    public bool CanHide { get; init; }

    /// <summary>True when finishing this removes the thing the row is about.</summary>
    public bool RemovesWhenDone { get; init; }

    private bool _hidden;
    public bool Hidden
    {
        get => _hidden;
        // HideText is raised only when Hidden really changes, since the button label follows it.
        set { if (Set(ref _hidden, value)) Raise(nameof(HideText)); }
    }

    public string HideText => Hidden ? "Show again" : "Hide";

    /// <summary>
    /// Zero or negative sizes show no text rather than "0 B".
    /// </summary>
    public string SizeText => Bytes > 0 ? Format.Bytes(Bytes) : "";
    public bool HasAfter => !string.IsNullOrEmpty(After);

    /// <summary>Title, size and reason in one line, so a screen reader reads the whole
    /// recommendation and not only its title.</summary>
    public override string ToString() =>
        Title + (Bytes > 0 ? ", " + SizeText : "") + ". " + Why;
}
