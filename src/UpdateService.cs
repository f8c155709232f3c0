using Velopack;

namespace PelsaTor;

// Build skeleton; issue 11 writes the updates.
public sealed class UpdateService(Func<AppConfig> configProvider)
{
    private readonly Func<AppConfig> _configProvider = configProvider;
    public SemanticVersion CurrentVersion { get; } = SemanticVersion.Parse(typeof(UpdateService).Assembly.GetName().Version!.ToString(3));
    public Task<UpdateInfo?> CheckAsync() => Task.FromResult<UpdateInfo?>(null);
    public Task<DateTimeOffset?> GetReleasePublishedAtAsync(string version) => Task.FromResult<DateTimeOffset?>(null);
    public Task DownloadAndInstallAsync(UpdateInfo update, Action<int> progress) => Task.CompletedTask;
    public Task<(bool Success, string Message)> TestConnectionAsync() => Task.FromResult((false, "Non disponible."));
}
