namespace DiskCleaner.Core.Health;

/// <summary>One finding of the health check, in the words the Health tab shows.</summary>
public sealed class HealthItem
{
    /// <summary>Which check made it: "space", "disks", "crashes", "shutdowns", "memory", "restart".
    /// Stable, because it is part of the key a hidden recommendation is saved under.</summary>
    public string Area { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    /// <summary>"" when there is nothing more to say.</summary>
    public string Detail { get; init; } = "";
    public HealthStatus Status { get; init; }

    /// <summary>The tag's words.</summary>
    public string StatusText => Incomplete ? "Not checked" : Status switch
    {
        HealthStatus.Good => "Good",
        HealthStatus.Warning => "Worth a look",
        HealthStatus.Problem => "Needs attention",
        _ => "Note",
    };

    /// <summary>The button's words; null when there is no button.</summary>
    public string? ActionText { get; init; }
    /// <summary>"tab:&lt;name&gt;" selects a tab; anything else is a target the shell opens.</summary>
    public string? Action { get; init; }
    /// <summary>For a Programs item, the program's name the list is filtered by.</summary>
    public string? Subject { get; init; }
    /// <summary>The check could not read what it needed.</summary>
    public bool Incomplete { get; init; }
}
