/*
 * Lists consumer apps that come preinstalled and finds the one a program is. BloatList.Match tests
 * each entry's Match as a case-insensitive prefix of a Store package name or display name, in
 * array order, and returns the first hit, or null when none fits. The entry's Safe flag then picks
 * its Verdict text.
 */
namespace DiskCleaner.Core.Programs;

/// <summary>A consumer app that comes preinstalled with Windows or on new PCs.</summary>
public sealed record BloatApp(string Match, string Title, bool Safe, string? Note = null)
{
    /// <summary>
    /// Safe entries read as usually removable; all others as keep-if-used, whatever their Note
    /// says.
    /// </summary>
    public string Verdict => Safe ? "Usually safe to remove" : "Keep if you use it";
}

internal static class BloatList
{
    /// <summary>
    /// One note shared by the antivirus entries, so McAfee and Norton show the same text.
    /// </summary>
    private const string Antivirus = "Often a trial on new PCs. Windows Security protects the PC once it is gone.";

    /// <summary>
    /// A prefix ending in "." matches any package of that publisher: "king.com.CandyCrushSaga" hits
    /// "king.com.". Names without a dot, such as "McAfee", also match display names like "McAfee
    /// LiveSafe". The first fitting entry wins, so a shorter prefix placed above a longer one would
    /// hide it.
    /// </summary>
    private static readonly BloatApp[] Apps =
    [
        new("Microsoft.BingNews", "Microsoft News", true),
        new("Microsoft.BingWeather", "Weather", true),
        new("Microsoft.GetHelp", "Get Help", true),
        new("Microsoft.Getstarted", "Tips", true),
        new("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", true),
        new("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office)", true),
        new("Microsoft.WindowsFeedbackHub", "Feedback Hub", true),
        new("Microsoft.ZuneVideo", "Films & TV", true),
        new("Microsoft.Microsoft3DViewer", "3D Viewer", true),
        new("Microsoft.549981C3F5F10", "Cortana", true),
        new("Microsoft.People", "People", true),
        new("Microsoft.SkypeApp", "Skype", true),
        new("Microsoft.WindowsMaps", "Maps", true),
        new("Microsoft.PowerAutomateDesktop", "Power Automate", true),
        new("Clipchamp.Clipchamp", "Clipchamp", true),
        new("MicrosoftTeams", "Microsoft Teams (personal)", true),
        new("Disney.", "Disney+", true),
        new("AmazonVideo.PrimeVideo", "Prime Video", true),
        new("BytedancePte.Ltd.TikTok", "TikTok", true),
        new("Facebook.", "Facebook or Instagram", true),
        new("king.com.", "Candy Crush or another King game", true),
        new("Microsoft.Todos", "Microsoft To Do", false),
        new("MSTeams", "Microsoft Teams", false, "Work and school accounts use it."),
        new("SpotifyAB.SpotifyMusic", "Spotify", false),
        new("Microsoft.ZuneMusic", "Media Player", false, "Windows' own music and video player."),
        new("Microsoft.YourPhone", "Phone Link", false, "It links an Android phone or iPhone to this PC."),
        new("Microsoft.Xbox", "Xbox", false, "Games from the Xbox app and Game Pass need it."),
        new("McAfee", "McAfee", true, Antivirus),
        new("Norton", "Norton", true, Antivirus),
        new("WildTangent", "WildTangent Games", true),
    ];

    /// <summary>The entry whose Match starts the Store package name or display name.</summary>
    public static BloatApp? Match(string name) =>
        Apps.FirstOrDefault(a => name.StartsWith(a.Match, StringComparison.OrdinalIgnoreCase));
}
