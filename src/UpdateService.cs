/*
 * Checks for, downloads and applies updates through Velopack, reading the feed address from the
 * config provider on each use unless the environment override is set. CheckAsync and
 * DownloadAndInstallAsync both need a copy installed by its installer and throw otherwise.
 * TestConnectionAsync reads the channel's release list directly over HTTP and returns a result
 * instead of throwing. Publication dates come from a separate published.json beside the feed.
 */
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace PelsaTor;

/// <summary>Velopack updates from the configured feed (releases.{channel}.json), plus the feed's published.json of publication dates.</summary>
public sealed class UpdateService(Func<AppConfig> configProvider)
{
    /// <summary>PELSATOR_UPDATE_URL, read at start, replaces the configured address (e.g. a local update server).</summary>
    private static readonly string? UrlOverride = Environment.GetEnvironmentVariable("PELSATOR_UPDATE_URL");
    /// <summary>
    /// One shared client for every request; a request that runs past 20 seconds fails.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Func<AppConfig> _configProvider = configProvider;

    public SemanticVersion CurrentVersion { get; } = (VelopackLocator.IsCurrentSet ? VelopackLocator.Current.CurrentlyInstalledVersion : null)
        ?? SemanticVersion.Parse(typeof(UpdateService).Assembly.GetName().Version!.ToString(3));

    /// <summary>
    /// Trailing slashes are trimmed so the appended "/published.json" or "/releases..." paths never
    /// hold a double slash.
    /// </summary>
    private string FeedUrl => (string.IsNullOrWhiteSpace(UrlOverride) ? _configProvider().UpdateUrl : UrlOverride!).TrimEnd('/');

    /// <summary>The installed package's channel; a copy that is not installed reads the Windows feed.</summary>
    private static string Channel => VelopackLocator.IsCurrentSet && VelopackLocator.Current.Channel is { Length: > 0 } channel ? channel : "win";

    private UpdateManager InstalledManager()
    {
        // A new manager on each call picks up a feed address changed in the configuration since
        // the last call.
        var manager = new UpdateManager(new SimpleWebSource(FeedUrl));
        if (!manager.IsInstalled)
            throw new InvalidOperationException("Cette copie de BELTERA D. Utilities n'a pas été installée par son programme d'installation : les mises à jour automatiques ne sont pas disponibles.");
        return manager;
    }

    /// <summary>Null when the installed version is the newest.</summary>
    public async Task<UpdateInfo?> CheckAsync() => await InstalledManager().CheckForUpdatesAsync();

    /// <summary>Reads published.json ({"1.1.0": "2026-12-01T09:00:00+01:00", ...}) beside the feed; null when the version isn't listed.</summary>
    public async Task<DateTimeOffset?> GetReleasePublishedAtAsync(string version)
    {
        using var document = JsonDocument.Parse(await Http.GetStringAsync(FeedUrl + "/published.json"));
        // The key must match the version text exactly; a present but unparsable date, or an HTTP
        // failure above, throws to the caller.
        return document.RootElement.TryGetProperty(version, out var date) ? date.GetDateTimeOffset() : null;
    }

    public async Task DownloadAndInstallAsync(UpdateInfo update, Action<int> progress)
    {
        var manager = InstalledManager();
        await manager.DownloadUpdatesAsync(update, progress);
        // Applies the downloaded full release and restarts the application.
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    public async Task<(bool Success, string Message)> TestConnectionAsync()
    {
        try
        {
            using var response = await Http.GetAsync($"{FeedUrl}/releases.{Channel}.json");
            if (!response.IsSuccessStatusCode) return (false, $"Le serveur de mises à jour a répondu HTTP {(int)response.StatusCode}.");
            // Only full packages count; with none, Max yields null and the message says no version
            // is published.
            var latest = VelopackAssetFeed.FromJson(await response.Content.ReadAsStringAsync()).Assets
                .Where(asset => asset.Type == VelopackAssetType.Full).Select(asset => asset.Version).Max();
            return (true, latest is null ? "Serveur de mises à jour joignable, aucune version publiée." : $"Serveur de mises à jour joignable — dernière version publiée : {latest}.");
        }
        catch (Exception ex)
        {
            // Any failure, including the timeout or malformed JSON, becomes a failed result rather
            // than an exception.
            return (false, "Serveur de mises à jour injoignable : " + (ex.InnerException ?? ex).Message);
        }
    }
}
