using Microsoft.Win32;

namespace DiskCleaner.Core;

public enum ProMode { Free, Trial, Expired, Active }

/// <summary>Prunable Pro. Only the licence service unlocks it: an activation it confirmed, or a
/// trial it granted that has not ended. What it said is kept in the data folder.</summary>
public sealed class Pro : Observable
{
    public static Pro Current { get; } = new();

    /// <summary>The clean-up rules only Pro runs: project build folders and Rust build trimming.</summary>
    public static IReadOnlyList<string> Rules { get; } = ["dev.buildoutputs", "dev.rusttrim"];

    // An activation is confirmed again after a few days; while the service can't be reached it
    // stays on until the grace period after the last confirmation ends.
    private static readonly TimeSpan RevalidateAfter = TimeSpan.FromDays(3), Grace = TimeSpan.FromDays(14);
    private const string Service = "licence service", TrialUsed = "This PC has already had its Pro trial.";

    private static string StatePath => Path.Combine(Env.DataDir, "pro.json");

    private sealed class State
    {
        public string? Key { get; set; }
        public string? Instance { get; set; }   // this PC's activation, as the service names it
        public string? LicensedTo { get; set; }
        public DateTime? Validated { get; set; }
        public string? Problem { get; set; }
        public DateTime? TrialEnds { get; set; }
        public long TrialFreedBytes { get; set; }
        public bool SummaryShown { get; set; }
    }

    /// <summary>The licence service's answer; Ok is false for a refusal, with its reason in Error.</summary>
    private sealed record Reply(bool? Ok, string? Error, string? Instance, string? Customer, DateTime? Ends);

    private State _s = new();
    private ProMode _mode;
    private bool _unlocked, _needsCheck;

    private Pro() { }

    /// <summary>Pro is offered in this build.</summary>
    public bool Available => true;

    public ProMode Mode { get => _mode; private set => Set(ref _mode, value); }

    public bool IsUnlocked { get => _unlocked; private set => Set(ref _unlocked, value); }

    /// <summary>When the trial ends (UTC), once one was granted.</summary>
    public DateTime? TrialEnds => _s.TrialEnds;

    public int TrialDaysLeft =>
        _s.TrialEnds is { } ends ? Math.Max(0, (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays)) : 0;

    public long TrialFreedBytes => _s.TrialFreedBytes;

    public bool CanStartTrial => _s.TrialEnds == null;

    /// <summary>The last revalidation couldn't reach the licence service.</summary>
    public bool LicenseNeedsCheck => _needsCheck;

    public string? LicenseProblem => _s.Problem ?? (Activated && !Confirmed
        ? "Prunable couldn't confirm your licence with the licence service for two weeks, so Pro is paused."
        : null);

    public string? LicensedTo => _s.LicensedTo;

    private bool Activated => _s.Instance != null;

    private bool Confirmed => DateTime.UtcNow - _s.Validated < Grace;

    public void Load()
    {
        _s = JsonFile.Read<State>(StatePath) ?? new();
        Recheck();
    }

    /// <summary>Local and cheap: turns an ended trial into Expired (and an activation past its
    /// grace period off), raising IsUnlocked when that changes.</summary>
    public void Recheck()
    {
        Mode = Activated && Confirmed ? ProMode.Active
             : _s.TrialEnds is not { } ends ? ProMode.Free
             : DateTime.UtcNow < ends ? ProMode.Trial : ProMode.Expired;
        IsUnlocked = Mode is ProMode.Active or ProMode.Trial;
    }

    /// <summary>Asks the licence service to activate this PC with the key.</summary>
    public async Task<string?> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return "Enter the licence key from your receipt, then press Activate.";
        var (r, failure) = await Call("activate", new { key, machine = MachineId(), name = Environment.MachineName });
        if (failure != null) return failure;
        if (r!.Ok == false)
            return r.Error switch
            {
                "limit_reached" => "This key is already active on 3 PCs. Deactivate Prunable Pro on one of them, then try again.",
                "not_found" => "The licence service doesn't recognise this key. Check it against your receipt and try again.",
                _ => "The licence service refused this key.",
            };
        if (r.Instance is not { Length: > 0 }) return WebService.BadAnswer(Service);
        _s.Key = key;
        _s.Instance = r.Instance;
        _s.LicensedTo = r.Customer;
        _s.Validated = DateTime.UtcNow;
        _s.Problem = null;
        _needsCheck = false;
        return Saved(null);
    }

    /// <summary>Releases this PC's activation with the licence service, then locks.</summary>
    public async Task<string?> DeactivateAsync()
    {
        if (!Activated) return null;
        var (r, failure) = await Call("deactivate", new { key = _s.Key, instance = _s.Instance });
        // Unreached, the activation stays: locking here would leave the key's slot taken.
        if (failure != null) return failure;
        _s.Key = _s.Instance = _s.LicensedTo = null;
        _s.Validated = null;
        _needsCheck = false;
        // A refusal means the service holds no activation for this PC either.
        return Saved(r!.Ok == true
            ? "This PC is deactivated. The key is free to activate Prunable Pro on another PC."
            : "The licence service had no activation for this PC, so Pro is now off here.");
    }

    /// <summary>Asks the licence service to grant this PC its one trial.</summary>
    public async Task<string?> StartTrialAsync()
    {
        if (!CanStartTrial) return TrialUsed;
        var (r, failure) = await Call("trial", new { machine = MachineId() });
        if (failure != null) return failure;
        if (r!.Ok == false)
            return r.Error == "trial_used" ? TrialUsed : "The licence service didn't grant a trial for this PC.";
        if (r.Ends is not { } ends) return WebService.BadAnswer(Service);
        _s.TrialEnds = ends.ToUniversalTime();
        return Saved(null);
    }

    /// <summary>Confirms the activation with the licence service once the last confirmation is a
    /// few days old. A refusal locks and says why; an unreachable service leaves the grace period.</summary>
    public async Task RevalidateIfDueAsync()
    {
        if (!Activated || DateTime.UtcNow - _s.Validated < RevalidateAfter) return;
        var (r, failure) = await Call("validate", new { key = _s.Key, instance = _s.Instance });
        _needsCheck = failure != null;
        if (r?.Ok == true)
        {
            _s.Validated = DateTime.UtcNow;
            _s.LicensedTo = r.Customer ?? _s.LicensedTo;
            _s.Problem = null;
        }
        else if (r?.Ok == false)
        {
            _s.Problem = "The licence service says this key is no longer valid on this PC.";
            _s.Instance = null;
            _s.Validated = null;
        }
        Saved(null);
    }

    /// <summary>Adds to the bytes freed during the trial, while it runs.</summary>
    public void RecordFreed(long bytes)
    {
        // No Recheck here: callers may be off the UI thread, and IsUnlocked's listeners are not.
        if (bytes <= 0 || !(DateTime.UtcNow < _s.TrialEnds)) return;
        _s.TrialFreedBytes += bytes;
        Save();
    }

    /// <summary>True exactly once, after the trial has ended.</summary>
    public bool TakeTrialSummary()
    {
        if (Mode != ProMode.Expired || _s.SummaryShown) return false;
        _s.SummaryShown = true;
        Save();
        return true;
    }

    // One call to the licence service: its answer (granted or refused), or why there is none.
    private static async Task<(Reply? Reply, string? Failure)> Call(string action, object body)
    {
        var (r, failure) = await WebService.SendAsync<Reply>(Service, "PRUNABLE_LICENSE_URL", "https://shop.example/",
            "api/license/" + action, body, default);
        return failure == null && r!.Ok == null ? (null, WebService.BadAnswer(Service)) : (r, failure);
    }

    // This PC as the licence service knows it: Windows' installation id, else the computer name.
    private static string MachineId()
    {
        if (!OperatingSystem.IsWindows()) return Environment.MachineName;
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
    }

    private string? Saved(string? notice)
    {
        Save();
        Recheck();
        return notice;
    }

    private void Save()
    {
        // A state that can't be written stays in memory for this session.
        try { JsonFile.Write(StatePath, _s); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
