/*
 * Runs one FileAutomationRuntime for each configured rule while the license allows it. Reload
 * disposes all runtimes and then rebuilds them from the config, and each runtime's Changed event
 * is passed on through the manager's own event.
 */
namespace PelsaTor;
/// <summary>Chef d'orchestre des surveillances de fichiers.</summary>
public sealed class FileAutomationManager : IDisposable
{
    private readonly AppConfig _config;
    private readonly FileAutomationHistoryStore _history;
    /// <summary>
    /// Keyed by rule Id; if two rules share an Id, the later runtime takes the slot.
    /// </summary>
    private readonly Dictionary<string, FileAutomationRuntime> _runtimes = [];
    private bool _licenseAllowed;
    public event Action? Changed;
    public IReadOnlyDictionary<string, FileAutomationRuntime> Runtimes => _runtimes;
    public FileAutomationManager(AppConfig config, FileAutomationHistoryStore history, bool licenseAllowed = true)
    { _config = config; _history = history; _licenseAllowed = licenseAllowed; Reload(); }
    public void SetLicenseAllowed(bool allowed)
    {
        // An unchanged flag returns early so the running runtimes are not torn down and rebuilt.
        if (_licenseAllowed == allowed) return;
        _licenseAllowed = allowed;
        Reload();
    }
    public void Reload()
    {
        foreach (var runtime in _runtimes.Values) runtime.Dispose();
        _runtimes.Clear();
        // Without a license no runtime is created, but Changed is still raised so listeners see
        // the empty set.
        if (!_licenseAllowed)
        {
            Changed?.Invoke();
            return;
        }
        foreach (var rule in _config.FileAutomations)
        { var runtime = new FileAutomationRuntime(rule, _history, _config); runtime.Changed += () => Changed?.Invoke(); _runtimes[rule.Id] = runtime; }
        Changed?.Invoke();
    }
    public void Dispose() { foreach (var runtime in _runtimes.Values) runtime.Dispose(); }
}
