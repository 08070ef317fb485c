using System.Globalization;
using System.Runtime.CompilerServices;

namespace DiskCleaner.Core.Tests;

/// <summary>Points the data folder at a fresh temporary folder before Env is first read.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dc-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    /// <summary>A new empty folder for one test.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Tests that read or write the settings or the change journal run one at a time.</summary>
[CollectionDefinition("DataFolder")]
public class DataFolderCollection { }
