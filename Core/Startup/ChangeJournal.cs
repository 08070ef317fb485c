using System.Text.Json.Serialization;

namespace DiskCleaner.Core.Startup;

/// <summary>One change that can be undone, as the change lists show it.</summary>
public sealed class ChangeRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.Now;
    /// <summary>Which part made it; Undo hands the record back to that part.</summary>
    public string Kind { get; set; } = "";
    /// <summary>What the change lists show, such as "Switched off OneDrive".</summary>
    public string Text { get; set; } = "";
    /// <summary>What the undo needs to put things back.</summary>
    public Dictionary<string, string> Data { get; set; } = new();
    public bool Undone { get; set; }

    [JsonIgnore]
    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm");
    [JsonIgnore]
    public bool CanUndo => !Undone;
}

/// <summary>Every change the app made that can be undone, as JSON in the data folder.</summary>
public static class ChangeJournal
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Env.DataDir, "changes.json");

    public static List<ChangeRecord> Load()
    {
        lock (Gate) return JsonFile.Read<List<ChangeRecord>>(FilePath) ?? new List<ChangeRecord>();
    }

    public static void Add(ChangeRecord record)
    {
        lock (Gate)
        {
            var all = Load();
            all.Add(record);
            JsonFile.Write(FilePath, all);
        }
    }

    /// <summary>Marks the saved record with this record's Id undone, and the record itself.</summary>
    public static void MarkUndone(ChangeRecord record)
    {
        lock (Gate)
        {
            var all = Load();
            foreach (var r in all.Where(r => r.Id == record.Id)) r.Undone = true;
            JsonFile.Write(FilePath, all);
            record.Undone = true;
        }
    }
}
