namespace DiskCleaner.Core;

/// <summary>A log file of one run in the data folder's logs folder.</summary>
public sealed class CleanLog : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _gate = new();

    public CleanLog(string name)
    {
        var dir = Path.Combine(Env.DataDir, "logs");
        Directory.CreateDirectory(dir);
        var stem = $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}";
        FilePath = Path.Combine(dir, stem + ".log");
        // A new name each time, even for two runs within the same second.
        for (int i = 2; File.Exists(FilePath); i++) FilePath = Path.Combine(dir, $"{stem}-{i}.log");
        _writer = new StreamWriter(new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
    }

    public string FilePath { get; }

    /// <summary>Raised for each line written, with its timestamp.</summary>
    public event Action<string>? Line;

    public void Write(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss}  {text}";
        lock (_gate) _writer.WriteLine(line);
        Line?.Invoke(line);
    }

    public void Dispose()
    {
        lock (_gate) _writer.Dispose();
    }
}
