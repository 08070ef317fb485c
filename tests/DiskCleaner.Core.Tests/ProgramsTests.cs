/*
 * Tests how installed programs are built and judged. Uninstall values and Appx JSON become
 * InstalledProgram records with a category and a bloat verdict, and the last-used date decides
 * Unused. Startup items are matched to an install folder, and LeftoverScanner grades folders by
 * how surely they belong to a program. Inputs are dictionaries, strings and TestData folders, so
 * no registry or package store is read.
 */
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;

namespace DiskCleaner.Core.Tests;

public class ProgramsTests
{
    [Theory]
    [InlineData("Contoso Editor 5.2", 0, ProgramCategory.App)]
    [InlineData("Microsoft .NET Runtime - 8.0.11 (x64)", 0, ProgramCategory.Shared)]
    [InlineData("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.40.33810", 0, ProgramCategory.Shared)]
    [InlineData("Contoso Helper Service", 1, null)] // a system component: not listed
    public void UninstallEntriesBecomeProgramsOfTheirCategory(string name, int systemComponent, ProgramCategory? category)
    {
        // The values follow uninstall-key names. FromEntry is expected to strip the quotes from
        // InstallLocation, parse the yyyyMMdd InstallDate, and read EstimatedSize as KB, so 2048
        // becomes 2 MB.
        var values = new Dictionary<string, object?>
        {
            ["DisplayName"] = name,
            ["Publisher"] = "Contoso",
            ["InstallLocation"] = @"""C:\Program Files\Contoso""",
            ["UninstallString"] = @"C:\Program Files\Contoso\uninstall.exe /x",
            ["InstallDate"] = "20240131",
            ["EstimatedSize"] = 2048,
            ["SystemComponent"] = systemComponent,
        };

        // A non-zero SystemComponent makes FromEntry return null, which is why p?.Category is
        // compared with a null category.
        var p = ProgramScanner.FromEntry(values, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Contoso");

        Assert.Equal(category, p?.Category);
        if (p is null) return;
        Assert.Equal(name, p.Name);
        Assert.Equal(@"C:\Program Files\Contoso", p.InstallLocation);
        Assert.Equal(new DateTime(2024, 1, 31), p.InstallDate);
        Assert.Equal(2L << 20, p.SortBytes); // the estimate until measured
        Assert.True(p.CanUninstall);
    }

    [Theory]
    [InlineData("Microsoft.BingNews", true, "Microsoft News", "Usually safe to remove")]
    [InlineData("Microsoft.YourPhone", true, "Phone Link", "Keep if you use it")]
    [InlineData("McAfee LiveSafe", false, "McAfee LiveSafe", "Usually safe to remove")]
    [InlineData("Contoso Editor", false, "Contoso Editor", "")]
    public void BloatIsMatchedByPackageOrDisplayName(string name, bool store, string title, string verdict)
    {
        // Store packages come through ParseAppx and are matched by package Name, with the
        // Publisher distinguished name shortened to the plain name. Other programs come from
        // FromEntry and are matched by display name.
        var p = store
            ? ProgramScanner.ParseAppx($$"""
                [{"Name":"{{name}}","FullName":"{{name}}_1.0_x64__8wekyb3d8bbwe","Family":"{{name}}_8wekyb3d8bbwe",
                  "Publisher":"CN=Microsoft Corporation, O=Microsoft Corporation, C=US","NonRemovable":false,"Kind":"Store"}]
                """).Single()
            : ProgramScanner.FromEntry(new Dictionary<string, object?> { ["DisplayName"] = name, ["UninstallString"] = "u.exe" }, @"HKLM\X\Y")!;

        Assert.Equal(store, p.IsStore);
        Assert.Equal(title, p.Title);
        Assert.Equal(verdict, p.VerdictText);
        // An empty verdict means no bloat entry. Only Usually safe to remove counts as a
        // recommended removal; Keep if you use it is bloat but is not recommended.
        Assert.Equal(verdict == "Usually safe to remove", p.IsRecommendedRemoval);
        Assert.Equal(verdict != "", p.Bloat != null);
        if (store) Assert.Equal("Microsoft Corporation", p.Publisher);
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(30, false)]
    [InlineData(null, false)] // unknown is not counted as unused
    public void UnusedMeansNotUsedInSixMonths(int? daysAgo, bool unused) =>
        Assert.Equal(unused, new InstalledProgram { LastUsed = daysAgo is { } d ? DateTime.Now.AddDays(-d) : null }.Unused);

    [Fact]
    public void BackgroundItemsAreThoseStartingSomethingInsideTheInstallFolder()
    {
        var dir = TestData.NewDir();
        var install = Path.Combine(dir, "Contoso Editor");
        var program = new InstalledProgram { Name = "Contoso Editor", InstallLocation = install };
        var inside = new StartupItem { Name = "Contoso tray", ProgramPath = Path.Combine(install, "bin", "tray.exe") };
        // Its name starts the same, but it is another folder.
        var outside = new StartupItem { Name = "Contoso updater", ProgramPath = Path.Combine(dir, "Contoso Editor Updater", "update.exe") };

        // Only the item whose program lies under the install folder is kept. So the match needs a
        // folder boundary, not a plain prefix of the path string.
        Assert.Equal([inside], ProgramScanner.BackgroundItems(program, [inside, outside]));
    }

    [Fact]
    public void LeftoversAreFoundWithTheirEvidence()
    {
        var dir = TestData.NewDir();
        // Each folder made here holds one 4-byte file, so Bytes of 4 shows that the install
        // folder's size was measured.
        string Make(params string[] parts)
        {
            var path = Path.Combine([dir, .. parts]);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "data.bin"), "1234");
            return path;
        }
        var install = Make("Program Files", "Contoso Editor");
        var named = Make("AppData", "Contoso Editor");
        // Contoso holds another Contoso program, so the shared publisher folder is expected to be
        // reported as Information only and cannot be selected. Fabrikam matches neither the name
        // nor the publisher and must not appear.
        Make("LocalAppData", "Contoso", "Contoso Viewer");
        var shared = Path.Combine(dir, "LocalAppData", "Contoso");
        Make("LocalAppData", "Fabrikam");
        var footprint = new ProgramFootprint
        {
            Name = "Contoso Editor 5.2 (x64)",
            Publisher = "Contoso, Inc.",
            InstallLocation = install,
            DataRoots = [Path.Combine(dir, "AppData"), Path.Combine(dir, "LocalAppData")],
        };

        var found = LeftoverScanner.Scan(footprint).ToDictionary(l => l.Detail);

        Assert.Equal([named, shared, install], found.Keys.Order());
        Assert.Equal(("Certain", true, 4L), (found[install].EvidenceText, found[install].IsSelected, found[install].Bytes));
        Assert.Equal(("Likely", true), (found[named].EvidenceText, found[named].CanSelect));
        var info = found[shared];
        Assert.Equal(LeftoverEvidence.Information, info.Evidence);
        Assert.False(info.CanSelect);
        info.IsSelected = true;
        Assert.False(info.IsSelected);
    }
}
