/*
 * Switches Windows startup entries on or off, removes entries whose program is gone, and undoes
 * recorded changes. SetEnabled and RemoveLeftover choose a handler by the item's Place. Each
 * handler makes the change and returns a Kind tag and a Data dictionary holding what puts it back,
 * which the caller then adds to ChangeJournal. Undo routes a record by its Kind, and startup kinds
 * go to UndoStartup, which reverses the change and marks the record undone. Public methods report
 * results and failures as sentences for the user rather than throwing.
 */
using System.Management;
using System.Security;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace DiskCleaner.Core.Startup;

/// <summary>Switches startup entries, removes leftovers, and undoes every recorded change.</summary>
public static class StartupChanger
{
    /// <summary>Switches the entry the way Windows does and records what to put back.</summary>
    public static string SetEnabled(StartupItem item, bool enable)
    {
        var verb = enable ? "on" : "off";
        // These checks come before the try, so a refused request never reaches the registry, Task
        // Scheduler or the journal.
        if (item.Enabled == enable) return $"{item.Name} is already switched {verb}.";
        if (!item.CanSwitch) return "Services can be switched in Advanced mode only.";
        if (item.Place == StartupPlace.Service && !Env.IsAdmin)
            return $"Couldn't switch {verb} {item.Name}: switching a service needs Prunable to run as administrator.";
        try
        {
            // Run and Startup-folder entries both fall to the default arm, because both are
            // switched through Explorer's StartupApproved values.
            var (kind, data) = item.Place switch
            {
                StartupPlace.Task => SwitchTask(item.Key, enable),
                StartupPlace.Service => SwitchService(item.Key, enable),
                _ => SwitchApproved(item, enable),
            };
            // The record is written only after the handler returns, so a switch that throws leaves
            // no undo entry behind.
            ChangeJournal.Add(new ChangeRecord { Kind = kind, Text = $"Switched {verb} {item.Name}", Data = data });
            // Setting the item's state does not raise a change notice; the UI calls NotifyEnabled.
            item.Enabled = enable;
            return $"Switched {verb} {item.Name}. It takes effect the next time "
                   + (item.Place == StartupPlace.Service ? "Windows starts." : "you sign in.");
        }
        catch (Exception e)
        {
            return $"Couldn't switch {verb} {item.Name}: {Why(e)}.";
        }
    }

    /// <summary>Deletes an entry whose program is gone, after saving what puts it back.</summary>
    public static string RemoveLeftover(StartupItem item)
    {
        if (!item.CanRemove) return $"{item.Name} isn't a leftover: its program is still there.";
        try
        {
            // Services go to RemoveRunValue here too, but CanRemove is false for services, so the
            // check above turns them away first.
            var (kind, data) = item.Place switch
            {
                StartupPlace.Folder => RemoveFile(item.Key),
                StartupPlace.Task => RemoveTask(item.Key),
                _ => RemoveRunValue(item),
            };
            ChangeJournal.Add(new ChangeRecord { Kind = kind, Text = $"Removed the start-up entry {item.Name}", Data = data });
            return $"Removed the start-up entry {item.Name}: its program is gone. Undo puts it back.";
        }
        catch (Exception e)
        {
            return $"Couldn't remove the start-up entry {item.Name}: {Why(e)}.";
        }
    }

    /// <summary>The one undo both change lists call: hands each record to the code that made it.</summary>
    public static string Undo(ChangeRecord record)
    {
        // This check stops a record already marked undone from being reversed a second time.
        if (record.Undone) return $"\"{record.Text}\" was already undone.";
        // Startup and program kinds match by prefix, and every other kind must match exactly; a
        // kind nobody handles gets Unknown's message instead of an exception.
        return record.Kind switch
        {
            var kind when kind.StartsWith("startup.") => UndoStartup(record),
            var kind when kind.StartsWith("programs.") => Programs.Uninstaller.Undo(record),
            "tuneups.env" => Tuneups.EnvironmentRepair.Undo(record),
            "tuneups.driver" => Tuneups.DriverStore.Undo(record),
            "cloud.freeup" => Cloud.CloudFiles.Undo(record),
            "cloud.gdrivelimit" => Cloud.GoogleDrive.Undo(record),
            _ => Unknown(record),
        };
    }

    /// <summary>Undoes every record not yet undone, newest first: one line per change.</summary>
    public static List<string> UndoAll() =>
        ChangeJournal.Load().Where(r => !r.Undone).Reverse().Select(Undo).ToList();

    /// <summary>Explorer's StartupApproved value for a state: 0x02 on, 0x03 off with when it was
    /// switched off as a FILETIME, as Windows' own Startup apps page writes it.</summary>
    internal static byte[] ApprovedValue(bool on, DateTime when)
    {
        // The value is always 12 bytes. Switching on gives 02 followed by eleven zero bytes.
        // Switching off gives 03, three zero bytes, and then the 8-byte little-endian FILETIME at
        // offsets 4 to 11.
        var value = new byte[12];
        value[0] = on ? (byte)2 : (byte)3;
        if (!on) BitConverter.GetBytes(when.ToFileTimeUtc()).CopyTo(value, 4);
        return value;
    }

    private static string UndoStartup(ChangeRecord record)
    {
        var d = record.Data;
        try
        {
            switch (record.Kind)
            {
                case "startup.registry": RestoreValue(d); break;
                // Data "enabled" is "1" only when the original switch turned the task off, so
                // undoing it enables the task again, and the reverse also holds.
                case "startup.task": StartupScanner.Schtasks("/Change", "/TN", d["task"], d["enabled"] == "1" ? "/ENABLE" : "/DISABLE"); break;
                case "startup.service": ChangeStartMode(d["service"], d["start"]); break;
                // The third argument set to true overwrites any file that has appeared at the old
                // path since the removal.
                case "startup.file": File.Copy(d["backup"], d["path"], true); break;
                case "startup.taskxml": CreateTask(d["task"], d["xml"]); break;
                default: return Unknown(record);
            }
            // The record is marked undone only when the reversal above didn't throw, so a failed
            // undo can be tried again.
            ChangeJournal.MarkUndone(record);
            return $"Undone: {record.Text}.";
        }
        catch (Exception e)
        {
            return $"Couldn't undo \"{record.Text}\": {Why(e)}.";
        }
    }

    private static (string, Dictionary<string, string>) SwitchApproved(StartupItem item, bool enable)
    {
        var (key, name) = item.Approved;
        // The old value is saved before the write, so undo can restore it, or delete it if there
        // was no value before.
        var saved = SaveValue(item.Hive, false, key, name);
        // Opening to write creates the StartupApproved key when it is missing. The key is always
        // the 64-bit view, whatever Wow says, because Run32 lives in its own key name instead.
        using (var approved = StartupScanner.Open(item.Hive, false, key, true)!)
            approved.SetValue(name, ApprovedValue(enable, DateTime.UtcNow), RegistryValueKind.Binary);
        return ("startup.registry", saved);
    }

    private static (string, Dictionary<string, string>) SwitchTask(string task, bool enable)
    {
        StartupScanner.Schtasks("/Change", "/TN", task, enable ? "/ENABLE" : "/DISABLE");
        // What is stored is the state to go back to: "1" means enabled. Switching off stores "1"
        // and switching on stores an empty string.
        return ("startup.task", new() { ["task"] = task, ["enabled"] = enable ? "" : "1" });
    }

    private static (string, Dictionary<string, string>) SwitchService(string service, bool enable)
    {
        string old;
        // The start type is read before the change, and its enum name is saved as the mode for
        // undo to put back.
        using (var controller = new ServiceController(service)) old = controller.StartType.ToString();
        ChangeStartMode(service, enable ? "Automatic" : "Manual");
        return ("startup.service", new() { ["service"] = service, ["start"] = old });
    }

    private static (string, Dictionary<string, string>) RemoveRunValue(StartupItem item)
    {
        // The value and its type are saved before the delete, so undo can write it back as it was.
        var saved = SaveValue(item.Hive, item.Wow, StartupScanner.RunPath, item.Name);
        using (var run = StartupScanner.Open(item.Hive, item.Wow, StartupScanner.RunPath, true)!)
            run.DeleteValue(item.Name, false);
        return ("startup.registry", saved);
    }

    private static (string, Dictionary<string, string>) RemoveFile(string path)
    {
        var backup = Path.Combine(Env.DataDir, "backups", "startup", Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        // The file is copied before it is deleted, so a failed copy leaves the original in place.
        // The GUID name keeps backups from colliding, and the extension is kept.
        File.Copy(path, backup);
        File.Delete(path);
        return ("startup.file", new() { ["path"] = path, ["backup"] = backup });
    }

    private static (string, Dictionary<string, string>) RemoveTask(string task)
    {
        // The task's XML definition is exported before the delete, because it is the only way undo
        // can recreate the task.
        var xml = StartupScanner.Schtasks("/Query", "/TN", task, "/XML");
        StartupScanner.Schtasks("/Delete", "/TN", task, "/F");
        return ("startup.taskxml", new() { ["task"] = task, ["xml"] = xml });
    }

    private static void CreateTask(string task, string xml)
    {
        // schtasks reads the definition from a file, in the UTF-16 the XML declares.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // The temp file is deleted in finally, even when schtasks fails.
            File.WriteAllText(file, xml, Encoding.Unicode);
            StartupScanner.Schtasks("/Create", "/TN", task, "/XML", file, "/F");
        }
        finally { File.Delete(file); }
    }

    /// <summary>A registry value as it is now (type and value), or none, in a record's Data.</summary>
    private static Dictionary<string, string> SaveValue(string hive, bool wow, string key, string name)
    {
        // An empty "wow" means the 64-bit view. RestoreValue tests for "1".
        var data = new Dictionary<string, string> { ["hive"] = hive, ["wow"] = wow ? "1" : "", ["key"] = key, ["name"] = name };
        using var k = StartupScanner.Open(hive, wow, key, false);
        // Values are read unexpanded, so a REG_EXPAND_SZ value keeps its %VAR% text when it is
        // restored.
        if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is { } value)
        {
            data["type"] = k.GetValueKind(name).ToString();
            // Binary data is stored as Base64 so it fits in the string dictionary, and
            // RestoreValue decodes it the same way.
            data["value"] = value is byte[] bytes ? Convert.ToBase64String(bytes) : value.ToString()!;
        }
        return data;
    }

    /// <summary>Puts a value saved by SaveValue back, or deletes it when there was none.</summary>
    private static void RestoreValue(Dictionary<string, string> d)
    {
        using var key = StartupScanner.Open(d["hive"], d["wow"] == "1", d["key"], true)!;
        // A missing "type" entry means SaveValue found no value, so putting things back means
        // removing whatever is there now.
        if (!d.TryGetValue("type", out var type))
        {
            key.DeleteValue(d["name"], false);
            return;
        }
        var kind = Enum.Parse<RegistryValueKind>(type);
        key.SetValue(d["name"], kind == RegistryValueKind.Binary ? Convert.FromBase64String(d["value"]) : d["value"], kind);
    }

    /// <summary>Sets a service's start type through WMI, so the service manager knows at once.</summary>
    private static void ChangeStartMode(string service, string mode)
    {
        using var wmi = new ManagementObject($"Win32_Service.Name='{service}'");
        // A return value of 0 means success. Any other code is raised as an exception, which
        // callers turn into a "Couldn't" message.
        var result = Convert.ToInt32(wmi.InvokeMethod("ChangeStartMode", [mode]));
        if (result != 0) throw new InvalidOperationException($"Windows refused the change (error {result})");
    }

    private static string Unknown(ChangeRecord record) =>
        $"Couldn't undo \"{record.Text}\": Prunable doesn't know how to put this change back.";

    /// <summary>
    /// Access errors are turned into the administrator hint. Other messages lose their trailing
    /// period because every caller adds one.
    /// </summary>
    private static string Why(Exception e) => e is UnauthorizedAccessException or SecurityException
        ? "that needs Prunable to run as administrator"
        : e.Message.TrimEnd('.');
}
