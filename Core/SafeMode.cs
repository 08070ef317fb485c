namespace DiskCleaner.Core;

/// <summary>Whether the tools that need more care are hidden.</summary>
public sealed class SafeMode : Observable
{
    public static SafeMode Current { get; } = new();

    private bool _isOn = true;
    public bool IsOn { get => _isOn; set => Set(ref _isOn, value); }
}
