/*
 * Tests licence activation, trials and the update check against local HTTP services. StandIns
 * launches these with dotnet run, one per served version, and the class fixture reuses them across
 * tests. Each test points Pro or Updates at a service through PRUNABLE_LICENSE_URL or
 * PRUNABLE_UPDATES_URL before calling it, and the DataFolder collection keeps these tests apart
 * from others that touch the data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DiskCleaner.Core.Tests;

/// <summary>The stand-in services (stubs/Services.cs) on loopback, one per served version,
/// started through `dotnet run` and killed afterwards.</summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Caching each version's address means a version is launched at most once per fixture.
    /// _running keeps every launched process so Dispose can end it.
    /// </summary>
    private readonly Dictionary<string, string> _addresses = new();
    private readonly List<Process> _running = new();

    public string Address(string version)
    {
        if (_addresses.TryGetValue(version, out var known)) return known;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "Services.cs"))) root = Path.GetDirectoryName(root)!;
        var port = FreePort();
        var process = Process.Start(new ProcessStartInfo("dotnet",
            ["run", Path.Combine("stubs", "Services.cs"), "--", port.ToString(), version])
            { WorkingDirectory = root, RedirectStandardOutput = true })!;
        _running.Add(process);
        // It prints this line once it listens; the first start builds it, which takes a while.
        while (process.StandardOutput.ReadLine() is { } line)
            if (line.StartsWith("Listening"))
                return _addresses[version] = $"http://127.0.0.1:{port}/";
        throw new InvalidOperationException("The stand-in services didn't start.");
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        // Binding port 0 makes the OS pick an unused port, which is read back before the listener
        // closes so the service can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        foreach (var process in _running)
        {
            // Killing the entire tree also ends whatever dotnet run launched beneath it.
            process.Kill(entireProcessTree: true);
            process.Dispose();
        }
    }
}

[Collection("DataFolder")]
public sealed class ProTests(StandIns stubs) : IClassFixture<StandIns>
{
    private const string Newer = "99.0";
    private static readonly string Running = typeof(Updates).Assembly.GetName().Version!.ToString();

    [Theory]
    [InlineData("ABCD-EFGH-1234-5678", "doesn't recognise this key")]
    [InlineData(null, "didn't grant a trial")]
    public async Task The_licence_service_refuses_and_Pro_stays_locked(string? key, string why)
    {
        Environment.SetEnvironmentVariable("PRUNABLE_LICENSE_URL", stubs.Address(Newer));
        var pro = Pro.Current;
        pro.Load();

        var notice = key == null ? await pro.StartTrialAsync() : await pro.ActivateAsync(key);

        Assert.Contains(why, notice);
        Assert.False(pro.IsUnlocked);
        Assert.Equal(ProMode.Free, pro.Mode);
        Assert.False(File.Exists(Path.Combine(Env.DataDir, "pro.json")));
    }

    [Fact]
    public async Task An_unreachable_service_gives_a_sentence()
    {
        // A port just released by FreePort has no listener, so both calls fail to connect and must
        // return a sentence instead of throwing.
        var nowhere = $"http://127.0.0.1:{StandIns.FreePort()}/";
        Environment.SetEnvironmentVariable("PRUNABLE_LICENSE_URL", nowhere);
        Environment.SetEnvironmentVariable("PRUNABLE_UPDATES_URL", nowhere);

        Assert.Equal("Prunable couldn't reach the licence service. Check the internet connection and try again.",
            await Pro.Current.ActivateAsync("ABCD-EFGH-1234-5678"));
        Assert.Equal("Prunable couldn't reach the update service. Check the internet connection and try again.",
            await Updates.Current.CheckAsync(default));
        Assert.False(Pro.Current.IsUnlocked);
    }

    [Theory]
    [InlineData(Newer, true)]
    [InlineData(null, false)]
    public async Task The_update_check_reports_only_a_newer_version(string? served, bool expected)
    {
        Environment.SetEnvironmentVariable("PRUNABLE_UPDATES_URL", stubs.Address(served ?? Running));

        // CheckAsync returns null when the check succeeds. UpdateAvailable is expected true only
        // when the served version, 99.0, is newer than Running.
        Assert.Null(await Updates.Current.CheckAsync(default));
        Assert.Equal(expected, Updates.Current.UpdateAvailable);
    }
}
