/*
 * Keeps one PrinterRuntime per configured printer id and relays every runtime's Changed event
 * through its own Changed event, so one subscription covers all printers. The constructor and
 * SetLicenseAllowed both end in Reload, and while the license flag is false the set of runtimes
 * stays empty.
 */
namespace PelsaTor;

public sealed class PrintManager : IDisposable
{
    private readonly AppConfig _config;
    private readonly HistoryStore _history;
    private readonly Dictionary<string, PrinterRuntime> _runtimes = new();
    private bool _licenseAllowed;

    public event Action? Changed;
    public IReadOnlyDictionary<string, PrinterRuntime> Runtimes => _runtimes;

    public PrintManager(AppConfig config, HistoryStore history, bool licenseAllowed = true)
    {
        _config = config;
        _history = history;
        _licenseAllowed = licenseAllowed;
        Reload();
    }

    public void SetLicenseAllowed(bool allowed)
    {
        // Returns early when the flag is unchanged, so running runtimes and their watchers are not
        // torn down for nothing.
        if (_licenseAllowed == allowed) return;
        _licenseAllowed = allowed;
        Reload();
    }

    /// <summary>
    /// Every runtime is disposed and rebuilt, so config changes take effect. Printers sharing an id
    /// keep only the last one; the earlier runtime is disposed.
    /// </summary>
    public void Reload()
    {
        foreach (var runtime in _runtimes.Values) runtime.Dispose();
        _runtimes.Clear();
        // Changed still fires here so listeners see the now empty set.
        if (!_licenseAllowed) { Changed?.Invoke(); return; }
        foreach (var printer in _config.Printers)
        {
            var runtime = new PrinterRuntime(_config, printer, _history);
            runtime.Changed += () => Changed?.Invoke();
            if (_runtimes.TryGetValue(printer.Id, out var earlier)) earlier.Dispose();
            _runtimes[printer.Id] = runtime;
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        foreach (var runtime in _runtimes.Values) runtime.Dispose();
    }
}
