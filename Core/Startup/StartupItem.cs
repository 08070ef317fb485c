namespace DiskCleaner.Core.Startup;

/// <summary>Where Windows keeps an entry, which decides how it is switched and removed.</summary>
internal enum StartupPlace { Run, Folder, Task, Service }

/// <summary>One thing Windows starts by itself: a Run value, a Startup-folder file, a logon task or a service.</summary>
public sealed class StartupItem : Observable
{
    private readonly string? _program;
    private bool _enabled;
    private string _memory = "";

    public string Name { get; init; } = "";

    /// <summary>The command line as registered.</summary>
    public string Command { get; init; } = "";

    /// <summary>The program it starts, env vars expanded, full path; null when unknown.</summary>
    public string? ProgramPath
    {
        get => _program;
        init
        {
            _program = value;
            // Checked once here, off the UI thread, rather than on every sort and binding.
            FileMissing = value != null && !Path.Exists(value);
        }
    }

    public bool FileMissing { get; private init; }

    /// <summary>Where it is registered: the registry key, the Startup folder, the task or the service.</summary>
    public string Location { get; init; } = "";

    /// <summary>What its program uses now ("350 MB in use"), empty when it isn't running.</summary>
    public string MemoryText { get => _memory; internal set => Set(ref _memory, value); }

    /// <summary>Set off the UI thread without a change notice; NotifyEnabled raises it.</summary>
    public bool Enabled { get => _enabled; internal set => _enabled = value; }

    /// <summary>Whether the switch is offered: services only in Advanced mode.</summary>
    public bool CanSwitch => Place != StartupPlace.Service || !SafeMode.Current.IsOn;

    /// <summary>A leftover whose program is gone; services are never removed here.</summary>
    public bool CanRemove => FileMissing && Place != StartupPlace.Service;

    public int GroupOrder => Place switch { StartupPlace.Task => 1, StartupPlace.Service => 2, _ => 0 };

    public string KindText => GroupOrder switch
    {
        0 => "Apps that start when you sign in",
        1 => "Tasks that run when you sign in",
        _ => "Services that start with Windows",
    };

    internal StartupPlace Place { get; init; }
    /// <summary>"HKCU" or "HKLM": whose Run key or Startup folder, and so whose StartupApproved key.</summary>
    internal string Hive { get; init; } = "HKCU";
    /// <summary>The 32-bit (WOW6432Node) Run key.</summary>
    internal bool Wow { get; init; }
    /// <summary>The shortcut's file, the task's path or the service's name.</summary>
    internal string Key { get; init; } = "";

    /// <summary>The StartupApproved key and value name that switch a Run value or Startup-folder file.</summary>
    internal (string Key, string Value) Approved => Place == StartupPlace.Folder
        ? (StartupScanner.ApprovedPath + "StartupFolder", Path.GetFileName(Key))
        : (StartupScanner.ApprovedPath + (Wow ? "Run32" : "Run"), Name);

    public void NotifyEnabled() => Raise(nameof(Enabled));

    public void RefreshActions() => Raise(nameof(CanSwitch));
}
