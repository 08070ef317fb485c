/*
 * Tests startup items: reading and writing StartupApproved bytes, resolving a command line to its
 * program, removing leftovers and undoing them through ChangeJournal, and attaching memory from a
 * snapshot. The journal lives in the data folder, so the class joins the DataFolder collection.
 */
using DiskCleaner.Core.Memory;
using DiskCleaner.Core.Startup;

namespace DiskCleaner.Core.Tests;

[Collection("DataFolder")]
public class StartupTests
{
    [Theory]
    [InlineData((byte)2, true)]
    [InlineData((byte)6, true)]
    [InlineData((byte)3, false)]
    [InlineData((byte)7, false)]
    [InlineData(null, true)]
    public void AStartupApprovedValueReadsAsOnOrOffAndIsWrittenBack(byte? first, bool on)
    {
        // A first byte of 2 or 6 reads as on, and 3 or 7 reads as off. No value at all is expected
        // to read as on.
        var value = first is { } b ? new byte[12] { b, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 } : null;
        Assert.Equal(on, StartupScanner.IsApprovedOn(value));

        var when = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // The written value must read back with the same state. Bytes 4 to 11 hold zero when on
        // and the UTC file time of the change when off.
        var written = StartupChanger.ApprovedValue(on, when);
        Assert.Equal(12, written.Length);
        Assert.Equal(on, StartupScanner.IsApprovedOn(written));
        Assert.Equal(on ? 0 : when.ToFileTimeUtc(), BitConverter.ToInt64(written, 4));
    }

    [Theory]
    [InlineData("\"%DC_STARTUP%/App One/app.exe\" --minimized", "App One/app.exe", false)]
    [InlineData("%DC_STARTUP%/App One/app.exe /background", "App One/app.exe", false)]
    [InlineData("rundll32.exe \"%DC_STARTUP%/App One/hook.dll\",Start", "App One/hook.dll", false)]
    [InlineData("\"%DC_STARTUP%/Gone/gone.exe\" -silent", "Gone/gone.exe", true)]
    public void ACommandLineResolvesToItsProgramAndAMissingOneIsALeftover(string command, string program, bool missing)
    {
        // The commands cover a quoted path with arguments, an unquoted path whose folder name has
        // a space, and a DLL passed to rundll32. Gone/gone.exe is never created, so that item's
        // file is missing and only that item may be removed.
        var dir = TestData.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "App One"));
        File.WriteAllText(Path.Combine(dir, "App One", "app.exe"), "");
        File.WriteAllText(Path.Combine(dir, "App One", "hook.dll"), "");
        Environment.SetEnvironmentVariable("DC_STARTUP", dir);

        var item = new StartupItem { Name = "App", Command = command, ProgramPath = StartupScanner.ProgramOf(command) };

        Assert.Equal(Path.Combine(dir, program), item.ProgramPath);
        Assert.Equal(missing, item.FileMissing);
        Assert.Equal(missing, item.CanRemove);
    }

    [Fact]
    public void ARemovedLeftoverIsPutBackAndUndoAllLeavesUndoneRecordsAlone()
    {
        // Closing every earlier open record first leaves only this test's two removals for Undo
        // and UndoAll to act on.
        foreach (var earlier in ChangeJournal.Load().Where(r => !r.Undone)) ChangeJournal.MarkUndone(earlier);
        var dir = TestData.NewDir();
        string Remove(string name)
        {
            var shortcut = Path.Combine(dir, name + ".lnk");
            File.WriteAllText(shortcut, name);
            var item = new StartupItem
            {
                Place = StartupPlace.Folder, Key = shortcut, Name = name, Command = shortcut,
                ProgramPath = Path.Combine(dir, "gone.exe"),
            };
            Assert.StartsWith("Removed", StartupChanger.RemoveLeftover(item));
            Assert.False(File.Exists(shortcut));
            return shortcut;
        }
        var first = Remove("First");
        var second = Remove("Second");

        // The first open record is expected to be First's removal, and undoing it writes the
        // shortcut back with its contents.
        var record = ChangeJournal.Load().First(r => !r.Undone);
        Assert.StartsWith("Undone", StartupChanger.Undo(record));
        Assert.Equal("First", File.ReadAllText(first));
        Assert.True(ChangeJournal.Load().Single(r => r.Id == record.Id).Undone);

        // First is deleted again, so if UndoAll touched records already undone, First would
        // reappear. Only Second comes back, with one message.
        File.Delete(first);
        Assert.StartsWith("Undone", Assert.Single(StartupChanger.UndoAll()));
        Assert.Equal("Second", File.ReadAllText(second));
        Assert.False(File.Exists(first));
    }

    [Fact]
    public void AttachMemoryGivesAnItemItsProgramsMemory()
    {
        var dir = TestData.NewDir();
        var exe = Path.Combine(dir, "chat.exe");
        var running = new StartupItem { Name = "Chat", Command = exe, ProgramPath = exe };
        var idle = new StartupItem { Name = "Idle", Command = "idle.exe", ProgramPath = Path.Combine(dir, "idle.exe") };
        var snapshot = new MemorySnapshot
        {
            Groups = MemoryMonitor.GroupProcesses(new[] { new ProcessRecord(42, "chat", exe, "Chat", 300L << 20) }),
        };

        // Items are matched to groups by program path. idle has no running process, so its
        // MemoryText stays empty.
        StartupScanner.AttachMemory(new[] { running, idle }, snapshot);

        Assert.Equal(Format.Bytes(300L << 20) + " in use", running.MemoryText);
        Assert.Equal("", idle.MemoryText);
    }
}
