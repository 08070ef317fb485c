/*
 * Tests the tune-ups that find clutter: broken entries in folder-list environment variables,
 * superseded driver packages in PnP Utility output, and .NET runtimes nothing installed uses.
 * FindIssues takes a scope, a variable name and its raw value; Parse takes the enumeration text
 * and the drivers in use; Scan takes install roots and the program list. None of them reads the
 * machine's own settings.
 */
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Tuneups;
using Xunit;

namespace DiskCleaner.Core.Tests;

public class TuneupsTests
{
    [Fact]
    public void PathEntriesGiveMissingAndRepeatedIssues()
    {
        var dir = TestData.NewDir();
        string kept = Path.Combine(dir, "bin"), other = Path.Combine(dir, "tools"), gone = Path.Combine(dir, "gone");
        Directory.CreateDirectory(kept);
        Directory.CreateDirectory(other);
        Environment.SetEnvironmentVariable("DC_TUNEUPS_TOOLS", other);
        // Entries by index: 0 kept; 1 gone; 2 kept in upper case with a trailing separator; 3 a
        // variable naming an existing folder; 4 a drive path; 5 a share; 6 empty; 7 under an unset
        // variable. Only 1, 2, 4 and 5 are reported, and 4 and 5 are left unselected. So repeats
        // compare without case or trailing separator, and empty or unexpanded entries raise
        // nothing.
        var raw = string.Join(';', kept, gone, kept.ToUpperInvariant() + Path.DirectorySeparatorChar,
            "%DC_TUNEUPS_TOOLS%", @"Q:\old\bin", @"\\server\share\bin", "", "%DC_TUNEUPS_UNSET%\\bin");

        var issues = EnvironmentRepair.FindIssues(EnvScope.System, "Path", raw);

        Assert.Equal(
            [(1, EnvIssueKind.MissingFolder, true), (2, EnvIssueKind.Repeated, true),
             (4, EnvIssueKind.MissingFolder, false), (5, EnvIssueKind.MissingFolder, false)],
            issues.Select(i => (i.Index, i.Kind, i.IsSelected)));
        Assert.All(issues, i => Assert.True(i.IsSystem && i.Variable == "Path"));
        Assert.StartsWith(gone, issues[0].Title);
        // Other variables count only when they are lists of folders.
        Assert.Empty(EnvironmentRepair.FindIssues(EnvScope.User, "PATHEXT", ".COM;.EXE;.BAT"));
        Assert.Single(EnvironmentRepair.FindIssues(EnvScope.User, "PSModulePath", $"{kept};{gone}"));
    }

    [Fact]
    public void FileEntriesThatExistAreNotOffered()
    {
        var dir = TestData.NewDir();
        string jar = Path.Combine(dir, "lib.jar"), gone = Path.Combine(dir, "gone.jar");
        File.WriteAllText(jar, "");

        // CLASSPATH entries can be files: the existing jar passes, and only the missing one is
        // reported.
        var issues = EnvironmentRepair.FindIssues(EnvScope.User, "CLASSPATH", $"{jar};{gone}");

        Assert.Equal(gone, Assert.Single(issues).Entry);
    }

    private const string EnumDrivers = """
        Microsoft PnP Utility

        Published Name:     oem3.inf
        Original Name:      nvhda.inf
        Provider Name:      NVIDIA Corporation
        Class Name:         Sound, video and game controllers
        Class GUID:         {4d36e96c-e325-11ce-bfc1-08002be10318}
        Driver Version:     03/11/2021 1.3.38.60
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher

        Published Name:     oem12.inf
        Original Name:      nvhda.inf
        Provider Name:      NVIDIA Corporation
        Class Name:         Sound, video and game controllers
        Class GUID:         {4d36e96c-e325-11ce-bfc1-08002be10318}
        Driver Version:     09/02/2023 1.4.0.1
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher

        Published Name:     oem20.inf
        Original Name:      nvhda.inf
        Provider Name:      Other Vendor
        Class Name:         Sound, video and game controllers
        Driver Version:     01/01/2020 1.0.0.0
        Signer Name:        Microsoft Windows Hardware Compatibility Publisher

        """;

    [Theory]
    [InlineData("oem12.inf", "oem3.inf")]   // the newer one is in use: the older goes
    [InlineData("", "oem3.inf")]            // neither in use: still only the older
    [InlineData("oem3.inf", "")]            // a device still uses the older one: it stays
    public void OlderDriverVersionNotInUseIsSuperseded(string inUse, string superseded)
    {
        // Line endings are normalised to \n so the parse sees the same text on any platform. The
        // in-use set ignores case.
        var packages = DriverStore.Parse(EnumDrivers.Replace("\r\n", "\n"), new HashSet<string>([inUse], StringComparer.OrdinalIgnoreCase));

        Assert.Equal(["oem3.inf", "oem12.inf", "oem20.inf"], packages.Select(p => p.PublishedName));
        var first = packages[0];
        // The version text puts the version first and reorders the MM/dd/yyyy date as yyyy-MM-dd.
        Assert.Equal(("nvhda.inf", "NVIDIA Corporation", "1.3.38.60 (2021-03-11)"),
            (first.OriginalName, first.Provider, first.VersionText));
        Assert.Equal(superseded, string.Join(",", packages.Where(p => p.Superseded && p.IsSelected).Select(p => p.PublishedName)));
    }

    [Fact]
    public void RuntimeUseComesFromRuntimeconfigAndNewestUpdateStays()
    {
        var root = TestData.NewDir();
        // Each runtime folder holds 1000 bytes. The runtimeconfig asks for 8.0.0, so major 8 is
        // expected to be used by Contoso App with 2000 bytes, while 6 is unused with 1000.
        foreach (var version in new[] { "6.0.36", "8.0.10", "8.0.11" })
        {
            var dir = Path.Combine(root, "dotnet", "shared", "Microsoft.NETCore.App", version);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "coreclr.dll"), new byte[1000]);
        }
        var app = Path.Combine(TestData.NewDir(), "App");
        Directory.CreateDirectory(Path.Combine(app, "bin"));
        File.WriteAllText(Path.Combine(app, "bin", "App.runtimeconfig.json"),
            """{ "runtimeOptions": { "framework": { "name": "Microsoft.NETCore.App", "version": "8.0.0" } } }""");
        InstalledProgram Program(string name, string? location = null) => new() { Name = name, InstallLocation = location };
        // Only runtime entries are offered for removal; the SDK, the Host and 8.0.9 (x86) are not.
        // Within 8 the newest update, 8.0.11, stays and 8.0.10 goes. 6.0.36, the only version of
        // an unused major, goes.
        var programs = new List<InstalledProgram>
        {
            Program("Contoso App", app),
            Program("Microsoft .NET Runtime - 6.0.36 (x64)"),
            Program("Microsoft .NET Runtime - 8.0.10 (x64)"), Program("Microsoft .NET Runtime - 8.0.11 (x64)"),
            Program("Microsoft .NET Runtime - 8.0.9 (x86)"),
            Program("Microsoft .NET SDK 8.0.404 (x64)"), Program("Microsoft .NET Host - 8.0.11 (x64)"),
        };

        var runtimes = DotNetRuntimes.Scan([root], programs, new Progress<string>(), default);

        Assert.Equal([6, 8], runtimes.Select(r => r.Major));
        var (six, eight) = (runtimes[0], runtimes[1]);
        Assert.Equal((true, "Nothing installed uses it.", 1000L), (six.Unused, six.UsedByText, six.Bytes));
        Assert.True(six.Unsupported);
        Assert.Equal(["Microsoft .NET Runtime - 6.0.36 (x64)"], six.ToRemove.Select(p => p.Name));
        Assert.Equal((false, "Used by Contoso App.", 2000L), (eight.Unused, eight.UsedByText, eight.Bytes));
        Assert.Equal(["Microsoft .NET Runtime - 8.0.10 (x64)"], eight.ToRemove.Select(p => p.Name));
    }

    [Fact]
    public void TheRuntimeThisAppRunsOnIsNotOffered()
    {
        var root = TestData.NewDir();
        // The folder matches the major version of the runtime running the tests. It must show as
        // used by Prunable and offer no action, even though no listed program uses it.
        var version = $"{Environment.Version.Major}.0.1";
        var dir = Path.Combine(root, "dotnet", "shared", "Microsoft.NETCore.App", version);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "coreclr.dll"), new byte[1000]);
        var programs = new List<InstalledProgram> { new() { Name = $"Microsoft .NET Runtime - {version} (x64)" } };

        var runtime = Assert.Single(DotNetRuntimes.Scan([root], programs, new Progress<string>(), default));

        Assert.Equal((false, "Used by Prunable.", false), (runtime.Unused, runtime.UsedByText, runtime.HasAction));
    }
}
