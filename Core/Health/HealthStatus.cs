namespace DiskCleaner.Core.Health;

/// <summary>
/// How much a finding matters, lowest first. The other names the window uses are aliases of these
/// levels. The values are spaced so that a level times 1000 ranks a recommendation, and Problem's
/// weight exceeds 1000.
/// </summary>
public enum HealthStatus
{
    Good = 0,
    Tip = 1,
    Notice = 2,
    Warning = 3,
    Problem = 4,

    Safe = Good,
    Watch = Warning,
    Caution = Warning,
    Attention = Problem,
    Bad = Problem,
    Critical = Problem,
}
