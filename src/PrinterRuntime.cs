/*
 * Watches one printer's queue folder for PDFs and prints them through SumatraPDF, then deletes,
 * moves or archives each file and records the outcome in the history store. Paths reach Queue from
 * the watcher's Created and Renamed events and from a periodic Scan timer. _processing stops a
 * path from being queued twice while in flight, and _serial lets only one ProcessAsync run at a
 * time. ProcessAsync checks the move destination, waits for the file to stop changing, checks the
 * printer is reachable and runs SumatraPDF; on failure the file goes to an "Erreurs" subfolder.
 * StatusText and Changed report each stage to listeners.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Net.Sockets;

namespace PelsaTor;

public sealed class PrinterRuntime : IDisposable
{
    private readonly AppConfig _app;
    private readonly PrinterConfig _printer;
    private readonly HistoryStore _history;
    private readonly FileSystemWatcher _watcher;
    /// <summary>
    /// Paths currently queued or being printed, used as a set (the byte value is ignored);
    /// case-insensitive because Windows paths are.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _processing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single slot, so jobs started from watcher and timer threads print strictly one after
    /// another.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Paths that printed but could not be moved to the custom folder; Queue skips them and the
    /// error handler leaves them in place, so they are not printed a second time.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _printedPendingMove = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volatile because it is read from timer, watcher and thread-pool threads.
    /// </summary>
    private volatile bool _disposed;

    public event Action? Changed;
    public string StatusText { get; private set; } = "Initialisation";
    public DateTime? LastPrint { get; private set; }

    public PrinterRuntime(AppConfig app, PrinterConfig printer, HistoryStore history)
    {
        _app = app;
        _printer = printer;
        _history = history;
        var queue = _printer.QueuePath(_app.DropboxRoot);
        // The queue folder must exist before the FileSystemWatcher is built on it.
        Directory.CreateDirectory(queue);

        AppLogger.Info(
            $"Impression [{_printer.DisplayName}] : surveillance démarrée | " +
            $"Type={_printer.PrinterType} | Windows={_printer.WindowsPrinterName} | " +
            $"Dossier={queue} | Actif={_printer.Enabled} | Pause={_printer.Paused}.");

        _watcher = new FileSystemWatcher(queue, "*.pdf")
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        // Only Created and Renamed are handled; whether the file is complete is checked later by
        // WaitStableAsync.
        _watcher.Created += (_, e) => Queue(e.FullPath);
        _watcher.Renamed += (_, e) => Queue(e.FullPath);
        // The interval is clamped to 1 to 15 seconds, e.g. 0 becomes 1 and 60 becomes 15; the
        // first scan after 1 s picks up PDFs already waiting at start-up.
        var interval = Math.Clamp(_printer.ScanIntervalSeconds, 1, 15);
        _timer = new System.Threading.Timer(_ => Scan(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(interval));
        // Only Enabled is reflected here; a paused printer still shows "Actif".
        SetStatus(_printer.Enabled ? "Actif" : "Désactivé");
    }

    public int PendingCount
    {
        get
        {
            // Counts top-level PDFs only, so files in the Archive and Erreurs subfolders are not
            // counted; an unreadable folder counts as 0.
            try { return Directory.EnumerateFiles(_printer.QueuePath(_app.DropboxRoot), "*.pdf").Count(); }
            catch { return 0; }
        }
    }

    public async Task<bool> IsOnlineAsync()
    {
        // Any type other than "thermal" is checked as a Windows printer by name; a thermal printer
        // is checked with a TCP connection.
        if (!string.Equals(_printer.PrinterType, "thermal", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(_printer.WindowsPrinterName))
            {
                AppLogger.Error($"Impression [{_printer.DisplayName}] : aucun nom d'imprimante Windows configuré.");
                return false;
            }
            try
            {
                var available = new PrinterSettings { PrinterName = _printer.WindowsPrinterName }.IsValid;
                AppLogger.Info(
                    $"Impression [{_printer.DisplayName}] : contrôle imprimante Windows " +
                    $"'{_printer.WindowsPrinterName}' => {(available ? "OK" : "INTROUVABLE")}.");
                return available;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Impression [{_printer.DisplayName}] : contrôle imprimante Windows impossible : {ex.Message}");
                return false;
            }
        }

        if (string.IsNullOrWhiteSpace(_printer.Ip))
        {
            AppLogger.Error($"Impression [{_printer.DisplayName}] : adresse IP absente pour l'imprimante thermique.");
            return false;
        }
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The port falls back to 9100 when Port is 0 or negative; after 2 s the token cancels
            // the connect and the exception below turns it into false.
            await client.ConnectAsync(_printer.Ip, _printer.Port > 0 ? _printer.Port : 9100, cts.Token);
            var online = client.Connected;
            AppLogger.Info(
                $"Impression [{_printer.DisplayName}] : contrôle TCP "
                + $"{_printer.Ip}:{(_printer.Port > 0 ? _printer.Port : 9100)} "
                + $"=> {(online ? "OK" : "ÉCHEC")}.");
            return online;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Impression [{_printer.DisplayName}] : contrôle TCP impossible : {ex.Message}");
            return false;
        }
    }

    public void Scan()
    {
        // Disabled or paused printers leave their files in the queue untouched.
        if (_disposed || !_printer.Enabled || _printer.Paused) return;
        try
        {
            // Oldest creation time first, so a backlog is queued roughly in arrival order; files
            // already in flight are dropped by Queue, so repeated scans add no duplicates.
            foreach (var file in Directory.EnumerateFiles(_printer.QueuePath(_app.DropboxRoot), "*.pdf").OrderBy(File.GetCreationTime))
                Queue(file);
        }
        catch { }
    }

    private void Queue(string path)
    {
        if (_disposed || !_printer.Enabled || _printer.Paused || !File.Exists(path)) return;
        if (_printedPendingMove.ContainsKey(path)) return;
        // TryAdd is the atomic claim: when a watcher event and a scan race for the same path, only
        // one of them starts a job.
        if (!_processing.TryAdd(path, 0)) return;

        AppLogger.Info($"Impression [{_printer.DisplayName}] : PDF détecté : {Path.GetFileName(path)}.");

        // Fire-and-forget: ProcessAsync catches its own exceptions and reports them through
        // history and status.
        _ = Task.Run(async () =>
        {
            await _serial.WaitAsync();
            try
            {
                await ProcessAsync(path);
            }
            finally
            {
                _serial.Release();
                // Released after the job, so a file still in the queue (not stable, printer
                // offline, destination missing) is claimed again by a later scan.
                _processing.TryRemove(path, out _);
            }
        });
    }

    private async Task ProcessAsync(string path)
    {
        var fileName = Path.GetFileName(path);
        AppLogger.Info($"Impression [{_printer.DisplayName}] : traitement de '{fileName}'.");
        try
        {
            // Contrôle préalable avant SumatraPDF / après déplacement vers un dossier personnalisé
            if (string.Equals(_printer.AfterPrintAction, "move", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(_printer.AfterPrintFolder?.Trim()))
            {
                AppLogger.Error($"Impression [{_printer.DisplayName}] : dossier de destination inaccessible, PDF conservé en attente : {fileName}.");
                SetStatus("Destination inaccessible");
                return;
            }

            SetStatus("Préparation : " + fileName);
            // The file was not stable within 90 s, or it disappeared; it is retried on a later
            // scan.
            if (!await WaitStableAsync(path))
            {
                AppLogger.Info($"Impression [{_printer.DisplayName}] : fichier non stable, nouvelle tentative ultérieure : {fileName}.");
                SetStatus("Attente fichier");
                return;
            }
            AppLogger.Info($"Impression [{_printer.DisplayName}] : fichier stable : {fileName}.");

            // An offline printer leaves the PDF in the queue, unlike the failures that are thrown
            // below, which move it to Erreurs.
            if (!await IsOnlineAsync())
            {
                AppLogger.Error($"Impression [{_printer.DisplayName}] : imprimante indisponible, PDF conservé en attente : {fileName}.");
                SetStatus("Hors ligne");
                return;
            }

            // Thrown so that the catch below moves the PDF to Erreurs.
            if (!File.Exists(_app.SumatraPath)) throw new FileNotFoundException("SumatraPDF intégré introuvable.", _app.SumatraPath);

            SetStatus("Impression : " + fileName);
            AppLogger.Info(
                $"Impression [{_printer.DisplayName}] : lancement SumatraPDF | " +
                $"Windows='{_printer.WindowsPrinterName}' | Profil={_printer.ColorMode} | Fichier={fileName}.");

            // Each ArgumentList entry is passed as one argument, so printer names and paths with
            // spaces need no manual quoting.
            var psi = new ProcessStartInfo
            {
                FileName = _app.SumatraPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            psi.ArgumentList.Add("-print-to");
            psi.ArgumentList.Add(_printer.WindowsPrinterName);

            // SumatraPDF applique les paramètres Windows du pilote uniquement si -print-settings est absent.
            // On ne l'ajoute que lorsqu'au moins un paramètre est demandé afin de respecter les réglages du pilote.
            var printSettings = new List<string>();

            // Any other ColorMode adds nothing, leaving colour to the driver.
            if (string.Equals(_printer.ColorMode, "color", StringComparison.OrdinalIgnoreCase))
                printSettings.Add("color");
            else if (string.Equals(_printer.ColorMode, "monochrome", StringComparison.OrdinalIgnoreCase))
                printSettings.Add("monochrome");

            if (string.Equals(_printer.PaperSize, "A4", StringComparison.OrdinalIgnoreCase))
                printSettings.Add("paper=A4");
            else if (string.Equals(_printer.PaperSize, "A3", StringComparison.OrdinalIgnoreCase))
                printSettings.Add("paper=A3");

            // Noms officiels SumatraPDF : simplex | duplexlong (relier le long au bord supérieur)
            // | duplexshort (relier le court au bord supérieur).
            var normalizedDuplex = (_printer.DuplexMode ?? "default")
                .Trim()
                .ToLowerInvariant();

            // Any other value, including the "default" a null DuplexMode becomes, adds no duplex
            // setting.
            switch (normalizedDuplex)
            {
                case "simplex":
                    printSettings.Add("simplex");
                    break;

                case "duplexlong":
                    printSettings.Add("duplexlong");
                    break;

                case "duplexshort":
                    printSettings.Add("duplexshort");
                    break;
            }

            // Example: ColorMode "color", PaperSize "A4" and DuplexMode "DuplexLong" produce
            // "-print-settings color,paper=A4,duplexlong".
            if (printSettings.Count > 0)
            {
                psi.ArgumentList.Add("-print-settings");
                psi.ArgumentList.Add(string.Join(",", printSettings));
            }

            AppLogger.Info(
                $"Impression [{_printer.DisplayName}] : paramètres Sumatra = " +
                (printSettings.Count == 0
                    ? "paramètres Windows"
                    : string.Join(",", printSettings)) +
                ".");

            // Final order: -print-to name, optional -print-settings list, -silent, then the PDF
            // path.
            psi.ArgumentList.Add("-silent");
            psi.ArgumentList.Add(path);

            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Impossible de lancer le moteur PDF.");
            await process.WaitForExitAsync();
            AppLogger.Info($"Impression [{_printer.DisplayName}] : SumatraPDF terminé avec code {process.ExitCode} pour {fileName}.");
            // A non-zero exit code is treated as a failed print and goes to the Erreurs handling.
            if (process.ExitCode != 0) throw new InvalidOperationException($"Code d'impression : {process.ExitCode}");

            await Task.Delay(750);
            LastPrint = DateTime.Now;
            string resultMessage;

            // "delete" removes the file, "move" sends it to the custom folder, and any other value
            // archives it into the queue's Archive subfolder, which neither the watcher nor Scan
            // looks into.
            if (string.Equals(_printer.AfterPrintAction, "delete", StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                resultMessage = "Fichier supprimé après impression.";
            }
            else if (string.Equals(_printer.AfterPrintAction, "move", StringComparison.OrdinalIgnoreCase))
            {
                var folder = _printer.AfterPrintFolder?.Trim() ?? string.Empty;
                // Checked again because the folder can vanish during printing; this throw happens
                // before the move is tried, so the printed file is then moved to Erreurs.
                if (!Directory.Exists(folder))
                    throw new InvalidOperationException("Le dossier de destination personnalisé est inaccessible : " + folder);
                var target = UniquePath(folder, fileName);
                try
                {
                    File.Move(path, target);
                }
                catch
                {
                    // Marked before rethrowing so the catch leaves the file in the queue and later
                    // scans do not print it again.
                    _printedPendingMove.TryAdd(path, 0);
                    throw;
                }
                resultMessage = "Fichier déplacé vers : " + target;
            }
            else
            {
                var archive = Path.Combine(_printer.QueuePath(_app.DropboxRoot), "Archive");
                Directory.CreateDirectory(archive);
                var target = UniquePath(archive, fileName);
                File.Move(path, target);
                resultMessage = target;
            }

            // History gets an "OK" entry only after the whole sequence, including the file move,
            // has succeeded.
            _history.Add(new PrintHistoryItem
            {
                Date = LastPrint.Value,
                PrinterId = _printer.Id,
                PrinterName = _printer.DisplayName,
                FileName = fileName,
                Result = "OK",
                Message = resultMessage
            });
            AppLogger.Info($"Impression [{_printer.DisplayName}] : impression terminée avec succès : {fileName}.");
            SetStatus("Actif");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Impression [{_printer.DisplayName}] : erreur pour {fileName} : {ex}");
            var detail = ex.Message;
            try
            {
                // Files already deleted, or printed and marked as awaiting their move, are left
                // alone; any other file goes to Erreurs, which is not scanned, so it is not
                // retried.
                if (File.Exists(path) && !_printedPendingMove.ContainsKey(path))
                {
                    var errorDir = Path.Combine(_printer.QueuePath(_app.DropboxRoot), "Erreurs");
                    Directory.CreateDirectory(errorDir);
                    var target = UniquePath(errorDir, fileName);
                    File.Move(path, target);
                    detail = ex.Message + " | Fichier déplacé vers : " + target;
                }
            }
            catch (Exception moveEx)
            {
                // The file then stays in the queue and a later scan will try it again.
                detail = ex.Message + " | Impossible de déplacer le fichier dans Erreurs : " + moveEx.Message;
            }
            _history.Add(new PrintHistoryItem { Date = DateTime.Now, PrinterId = _printer.Id, PrinterName = _printer.DisplayName, FileName = fileName, Result = "ERREUR", Message = detail });
            SetStatus("Erreur");
        }
    }

    /// <summary>
    /// Polls once a second for up to 90 s; opening with FileShare.None fails while another process
    /// holds the file, which resets the count. Stability needs a non-zero length and the same
    /// length and write time as the previous poll three times in a row: poll 1 sets the baseline,
    /// polls 2 to 4 raise the count to 3, so about 3 s at best. An empty file never qualifies and
    /// times out, and a vanished file returns false at once.
    /// </summary>
    private static async Task<bool> WaitStableAsync(string path)
    {
        long? previousLength = null;
        DateTime? previousWrite = null;
        var stableChecks = 0;
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            if (!File.Exists(path)) return false;
            try
            {
                var info = new FileInfo(path);
                var length = info.Length;
                var write = info.LastWriteTimeUtc;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    _ = stream.Length;
                if (length > 0 && previousLength == length && previousWrite == write) stableChecks++;
                else { stableChecks = 0; previousLength = length; previousWrite = write; }
                if (stableChecks >= 3) return true;
            }
            catch (IOException) { stableChecks = 0; }
            catch (UnauthorizedAccessException) { stableChecks = 0; }
            await Task.Delay(1000);
        }
        return false;
    }

    /// <summary>
    /// A clash appends the local time to the name, e.g. "facture.pdf" becomes
    /// "facture_yyyyMMdd_HHmmss.pdf" with the current values.
    /// </summary>
    private static string UniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path)) return path;
        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        return Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
    }

    /// <summary>
    /// Changed is raised on the calling thread, which for print jobs is a thread-pool thread.
    /// </summary>
    private void SetStatus(string status)
    {
        StatusText = status;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Set first so Queue and Scan stop taking work before the watcher and timer are released.
        _disposed = true;
        _watcher.Dispose();
        _timer.Dispose();
        _serial.Dispose();
    }
}
