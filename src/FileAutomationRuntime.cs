using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace PelsaTor;

/// <summary>
/// One runtime per automation rule, the analogue of PrinterRuntime: it watches the rule's source folder and applies
/// the rule's action to each matching file, one at a time, once the file is stable.
/// </summary>
public sealed class FileAutomationRuntime : IDisposable
{
    /// <summary>
    /// Files that stay in the source folder once handled (copied, skipped, failed, renamed in place), with their size
    /// and write time: they are taken again only when they change. Kept across runtimes of the same rule settings,
    /// since every configuration save rebuilds the runtimes; an edited rule starts afresh.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> HandledByRule = new();
    private readonly FileAutomationRule _rule;
    private readonly FileAutomationHistoryStore _history;
    private readonly ConcurrentDictionary<string, string> _handled;
    private readonly ConcurrentDictionary<string, byte> _processing = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly FileSystemWatcher? _watcher;
    private readonly System.Threading.Timer _timer;
    /// <summary>For a rename in place: the form of the names the pattern makes, so renamed files (which stay in the
    /// folder and may still match the filter) are not renamed again, even after a restart.</summary>
    private readonly Regex? _renamedShape;
    private volatile bool _disposed;

    public event Action? Changed;

    public FileAutomationRuntime(FileAutomationRule rule, FileAutomationHistoryStore history, AppConfig config)
    {
        _rule = rule; _history = history;
        _handled = HandledByRule.GetOrAdd(string.Join("|", rule.Id, rule.SourceFolder, rule.DestinationFolder, rule.Filter, rule.Action, rule.RenamePattern, rule.RenameDateFormat, rule.ConflictAction, rule.DeleteDestinationMatches, rule.DestinationDeleteFilter), _ => new(StringComparer.OrdinalIgnoreCase));
        if (ActionCode == "rename") _renamedShape = RenamedShape(rule.RenamePattern, rule.RenameDateFormat);
        AppLogger.Info($"Automatisation [{rule.Name}] : surveillance démarrée | Dossier={rule.SourceFolder} | Filtre={rule.Filter} | Action={ActionCode} | Actif={rule.Enabled} | Pause={rule.Paused}.");
        try
        {
            // Every file is watched: the filter may hold several patterns, so it is applied in Queue.
            Directory.CreateDirectory(rule.SourceFolder);
            _watcher = new FileSystemWatcher(rule.SourceFolder) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite, EnableRaisingEvents = true };
            _watcher.Created += (_, e) => Queue(e.FullPath);
            _watcher.Renamed += (_, e) => Queue(e.FullPath);
        }
        catch (Exception ex) { AppLogger.Error($"Automatisation [{rule.Name}] : surveillance du dossier impossible, scan périodique seul : {ex.Message}"); }
        // The scan picks up files the watcher missed and those left waiting.
        _timer = new System.Threading.Timer(_ => Scan(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));
    }

    /// <summary>A null, empty or unknown action is a move, as the automations grid shows it.</summary>
    private string ActionCode => (_rule.Action ?? "").Trim().ToLowerInvariant() is var action && action is "copy" or "rename" or "rename_move" ? action : "move";

    /// <summary>Matching files in the source folder not yet handled; an unreadable folder gives 0.</summary>
    public int PendingCount { get { try { return Matching().Count(x => !Handled(x)); } catch { return 0; } } }

    /// <summary>
    /// True when the name matches one of the filter's patterns separated by ";": * = any characters, ? = one
    /// character, case ignored. "*.*" and an empty filter match every file.
    /// </summary>
    public static bool MatchesFilter(string fileName, string? filter)
    {
        var patterns = (filter ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        return patterns.Count == 0 || patterns.Any(p => p == "*.*" || Regex.IsMatch(fileName, "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    public void Scan()
    {
        if (_disposed || !_rule.Enabled || _rule.Paused) return;
        // Oldest first; enumeration errors are ignored because the next tick tries again.
        try { foreach (var file in Matching().OrderBy(File.GetCreationTime)) Queue(file); } catch { }
    }

    private IEnumerable<string> Matching() => Directory.EnumerateFiles(_rule.SourceFolder).Where(x => MatchesFilter(Path.GetFileName(x), _rule.Filter));

    private bool Handled(string path) => (_handled.TryGetValue(path, out var signature) && signature == Signature(path)) || _renamedShape?.IsMatch(Path.GetFileNameWithoutExtension(path)) == true;

    private void Remember(string path) => _handled[path] = Signature(path);

    private static string Signature(string path) { var info = new FileInfo(path); return info.Exists ? $"{info.Length}|{info.LastWriteTimeUtc.Ticks}" : ""; }

    private void Queue(string path)
    {
        // A path already pending returns here, so a watcher event and a scan for the same file give one job.
        if (_disposed || !_rule.Enabled || _rule.Paused || !MatchesFilter(Path.GetFileName(path), _rule.Filter) || !File.Exists(path) || Handled(path) || !_processing.TryAdd(path, 0)) return;
        Changed?.Invoke();
        _ = Task.Run(async () =>
        {
            await _serial.WaitAsync();
            try { await ProcessAsync(path); }
            finally { _serial.Release(); _processing.TryRemove(path, out _); Changed?.Invoke(); }
        });
    }

    /// <summary>Each early return leaves the file for a later scan; every file handled gives one history item.</summary>
    private async Task ProcessAsync(string path)
    {
        var fileName = Path.GetFileName(path);
        var action = ActionCode;
        var folder = action == "rename" ? _rule.SourceFolder : _rule.DestinationFolder;
        if (_disposed || !File.Exists(path) || Handled(path)) return;
        // A copy already in the destination (same size and write time) is not made again, e.g. after a restart.
        if (action == "copy" && AlreadyCopied(path)) { Remember(path); return; }
        if (!Directory.Exists(folder)) { AppLogger.Error($"Automatisation [{_rule.Name}] : dossier de destination inaccessible, fichier conservé en attente : {fileName}."); return; }
        if (!await WaitStableAsync(path)) { AppLogger.Info($"Automatisation [{_rule.Name}] : fichier non stable, nouvelle tentative ultérieure : {fileName}."); return; }
        // Re-checked after the wait: the rule may have been paused, or its runtime rebuilt, meanwhile.
        if (_disposed || !_rule.Enabled || _rule.Paused || Handled(path)) return;
        var item = new FileAutomationHistoryItem { Date = DateTime.Now, RuleName = _rule.Name, FileName = fileName, Action = action switch { "copy" => "Copier", "rename" => "Renommer", "rename_move" => "Renommer + déplacer", _ => "Déplacer" }, Result = "OK" };
        try
        {
            var newName = action is "rename" or "rename_move" ? NameTemplateEngine.Render(_rule.RenamePattern, _rule.RenameDateFormat, fileName, path) : fileName;
            var target = Path.Combine(folder, newName);
            if (_rule.ConflictAction == "replace" && _rule.DeleteDestinationMatches && action != "rename" && !string.IsNullOrWhiteSpace(_rule.DestinationDeleteFilter))
            {
                // Old versions go first, except the one with the new file's name (which is replaced below).
                var deleted = Directory.EnumerateFiles(folder).Where(x => MatchesFilter(Path.GetFileName(x), _rule.DestinationDeleteFilter) && !string.Equals(Path.GetFileName(x), newName, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var file in deleted) File.Delete(file);
                if (deleted.Count > 0) item.DeletedFiles = string.Join(", ", deleted.Select(Path.GetFileName));
            }
            if (File.Exists(target) && _rule.ConflictAction == "skip")
            {
                // The file stays where it is and is not taken again until it changes.
                Remember(path);
                item.Message = "Ignoré : le fichier existe déjà : " + target;
            }
            else
            {
                if (File.Exists(target)) { if (_rule.ConflictAction != "replace") target = FreeName(folder, newName); else if (action != "copy") File.Delete(target); }
                if (action == "copy") { File.Copy(path, target, true); Remember(path); }
                else { File.Move(path, target); if (action == "rename") Remember(target); }
                item.Message = (action == "copy" ? "Copié vers : " : action == "rename" ? "Renommé en : " : "Déplacé vers : ") + target;
            }
            AppLogger.Info($"Automatisation [{_rule.Name}] : {fileName} : {item.Message}");
        }
        catch (Exception ex)
        {
            // A failed file stays in place and is not retried until it changes, so one error gives one history item.
            AppLogger.Error($"Automatisation [{_rule.Name}] : erreur pour {fileName} : {ex}");
            if (File.Exists(path)) Remember(path);
            item.Result = "ERREUR"; item.Message = ex.Message;
        }
        _history.Add(item);
    }

    private bool AlreadyCopied(string path)
    {
        var signature = Signature(path);
        for (var i = 0; ; i++)
        {
            var candidate = Path.Combine(_rule.DestinationFolder, i == 0 ? Path.GetFileName(path) : NumberedName(Path.GetFileName(path), i));
            if (!File.Exists(candidate)) return false;
            if (Signature(candidate) == signature) return true;
        }
    }

    /// <summary>The first free name of the form "a (1).pdf", "a (2).pdf"...</summary>
    private static string FreeName(string folder, string fileName)
    {
        for (var i = 1; ; i++) { var path = Path.Combine(folder, NumberedName(fileName, i)); if (!File.Exists(path)) return path; }
    }

    private static string NumberedName(string fileName, int i) => $"{Path.GetFileNameWithoutExtension(fileName)} ({i}){Path.GetExtension(fileName)}";

    /// <summary>
    /// {nom_fichier} becomes any text, {date} the format's own digits (one per letter of a specifier, one or two for a
    /// one-letter one; letters for month and day names) with its separators, and a free-name suffix " (n)" is
    /// allowed: "{nom_fichier}_{date}" with "yyyy-MM-dd" gives ^.*_\d{4}-\d{2}-\d{2}( \(\d+\))?$.
    /// </summary>
    private static Regex RenamedShape(string pattern, string dateFormat)
    {
        var date = Regex.Replace(Regex.Escape(string.IsNullOrWhiteSpace(dateFormat) ? NameTemplateEngine.DefaultDateFormat : dateFormat), @"([a-zA-Z])\1*", m => m.Length > 2 && m.Value[0] is 'M' or 'd' ? @"\p{L}+\.?" : m.Length == 1 ? @"\d{1,2}" : $@"\d{{{m.Length}}}");
        var shape = Regex.Escape(string.IsNullOrWhiteSpace(pattern) ? "{nom_fichier}" : pattern).Replace(@"\{nom_fichier}", ".*").Replace(@"\{date}", date);
        return new Regex("^" + shape + @"( \(\d+\))?$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// As PrinterRuntime: true when the file is non-empty, can be opened alone, and its size and write time stay the
    /// same for three checks one second apart; false if it disappears or 90 seconds pass.
    /// </summary>
    private static async Task<bool> WaitStableAsync(string path)
    {
        long? previousLength = null; DateTime? previousWrite = null; var stableChecks = 0;
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            if (!File.Exists(path)) return false;
            try
            {
                var info = new FileInfo(path);
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) _ = stream.Length;
                if (info.Length > 0 && previousLength == info.Length && previousWrite == info.LastWriteTimeUtc) stableChecks++;
                else { stableChecks = 0; previousLength = info.Length; previousWrite = info.LastWriteTimeUtc; }
                if (stableChecks >= 3) return true;
            }
            catch (IOException) { stableChecks = 0; }
            catch (UnauthorizedAccessException) { stableChecks = 0; }
            await Task.Delay(1000);
        }
        return false;
    }

    public void Dispose()
    {
        // Set first so that Scan, Queue and jobs under way return early.
        _disposed = true;
        _watcher?.Dispose();
        _timer.Dispose();
    }
}
