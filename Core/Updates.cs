using System.Net.Http.Json;
using System.Text.Json;

namespace DiskCleaner.Core;

/// <summary>The update check: asks the update service for the newest version.</summary>
public sealed class Updates : Observable
{
    public static Updates Current { get; } = new();

    private Updates() { }

    private bool _updateAvailable;

    /// <summary>The update service offers a newer version than this one.</summary>
    public bool UpdateAvailable { get => _updateAvailable; private set => Set(ref _updateAvailable, value); }

    private sealed record Latest(string? Version);

    /// <summary>Reads the newest version from the update service: null when the check worked,
    /// otherwise the reason it didn't, as a sentence.</summary>
    public async Task<string?> CheckAsync(CancellationToken token)
    {
        const string name = "update service";
        var (latest, failure) = await WebService.SendAsync<Latest>(
            name, "PRUNABLE_UPDATES_URL", "https://updates.example/", "latest.json", null, token);
        if (failure != null) return failure;
        if (!Version.TryParse(latest!.Version, out var newest)) return WebService.BadAnswer(name);
        // A served version with fewer parts ("2.1") compares below the same one with all four, so
        // it never counts as newer than itself.
        UpdateAvailable = newest > typeof(Updates).Assembly.GetName().Version;
        return null;
    }
}

/// <summary>The small JSON calls to the licence and update services.</summary>
internal static class WebService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string BadAnswer(string name) => $"The {name} sent an answer Prunable couldn't read. Try again later.";

    /// <summary>GETs path (or POSTs body as JSON) under the address in the environment variable,
    /// else under fallback. Returns the answer read as JSON, whatever its status (a refusal is an
    /// answer too), or why there is none, as a sentence.</summary>
    public static async Task<(T? Reply, string? Failure)> SendAsync<T>(string name, string variable, string fallback,
        string path, object? body, CancellationToken token) where T : class
    {
        try
        {
            var root = Environment.GetEnvironmentVariable(variable) is { Length: > 0 } set ? set : fallback;
            var address = new Uri(new Uri(root.TrimEnd('/') + "/"), path);
            using var response = body == null
                ? await Client.GetAsync(address, token)
                : await Client.PostAsJsonAsync(address, body, token);
            var reply = await response.Content.ReadFromJsonAsync<T>(token);
            return reply != null ? (reply, null) : (null, BadAnswer(name));
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            return (null, BadAnswer(name));
        }
        // A timeout is a TaskCanceledException too; the caller's own cancellation is passed on.
        catch (Exception e) when (e is HttpRequestException or UriFormatException
                                  || e is TaskCanceledException && !token.IsCancellationRequested)
        {
            return (null, $"Prunable couldn't reach the {name}. Check the internet connection and try again.");
        }
    }
}
