/*
 * Clears and records the application's history logs. HistoryStore keeps print history as one JSON
 * object per line in a single file. It appends under a per-instance lock, reads from the last line
 * backwards and exports to semicolon-separated CSV. HistoryMaintenanceService wipes that store,
 * the automation store passed in and seven more it builds itself. It counts each store before
 * deleting it, so the caller learns how many entries went per module.
 */
using System.Text;
using System.Text.Json;

namespace PelsaTor;

public static class HistoryMaintenanceService
{
    /// <summary>
    /// Every module follows read, count, then clear, so each count is what the store could read
    /// just before it was wiped. For HistoryStore, only lines that parse are counted; corrupt lines
    /// are deleted uncounted. The result always holds nine entries in this fixed order.
    /// </summary>
    public static List<HistoryCleanupResult> ClearAll(HistoryStore printHistory, FileAutomationHistoryStore automationHistory)
    {
        var results = new List<HistoryCleanupResult>();

        // int.MaxValue lifts ReadRecent's default cap of 1000, so the count covers the whole file.
        var printCount = printHistory.ReadRecent(int.MaxValue).Count;
        printHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Impressions", Count = printCount });

        var automationCount = automationHistory.ReadRecent(int.MaxValue).Count;
        automationHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Automatisations", Count = automationCount });

        var labelHistory = new LabelHistoryStore();
        var labelCount = labelHistory.ReadRecent(int.MaxValue).Count;
        labelHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Étiquettes", Count = labelCount });

        var ticketHistory = new TicketHistoryStore();
        var ticketCount = ticketHistory.ReadRecent(int.MaxValue).Count;
        ticketHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Tickets", Count = ticketCount });

        var pdfMergeHistory = new PdfMergeHistoryStore(AppPaths.PdfMergeHistoryPath);
        var pdfCount = pdfMergeHistory.ReadAll().Count;
        pdfMergeHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Outils PDF", Count = pdfCount });

        var renamingHistory = new RenamingHistoryStore(AppPaths.RenamingHistoryPath);
        var renameCount = renamingHistory.ReadAll().Count;
        renamingHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Renommage", Count = renameCount });

        var zipHistory = new ZipCreationHistoryStore(AppPaths.ZipCreationHistoryPath);
        var zipCount = zipHistory.ReadAll().Count;
        zipHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Création ZIP", Count = zipCount });

        var folderGenerationHistory = new FolderGenerationHistoryStore(AppPaths.FolderGenerationHistoryPath);
        var folderGenerationCount = folderGenerationHistory.ReadAll().Count;
        folderGenerationHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Génération dossiers", Count = folderGenerationCount });

        var folderComparisonHistory = new FolderComparisonHistoryStore(AppPaths.FolderComparisonHistoryPath);
        var folderComparisonCount = folderComparisonHistory.ReadAll().Count;
        folderComparisonHistory.Clear();
        results.Add(new HistoryCleanupResult { Module = "Comparaison dossiers", Count = folderComparisonCount });

        return results;
    }
}

public sealed class HistoryStore
{
    private readonly string _path;
    /// <summary>
    /// Guards the file only within this instance; two HistoryStore objects on the same path do not
    /// share this lock.
    /// </summary>
    private readonly object _sync = new();

    public HistoryStore(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public void Add(PrintHistoryItem item)
    {
        lock (_sync)
        {
            File.AppendAllText(_path, JsonSerializer.Serialize(item) + Environment.NewLine);
        }
    }

    /// <summary>
    /// Lines are reversed before Take, so max selects the last lines of the file, and the result
    /// lists the latest appended first. Parsing happens after Take, so a blank or malformed line
    /// uses a slot and is then dropped: with max 3 and one bad line among the last three, two items
    /// return.
    /// </summary>
    public List<PrintHistoryItem> ReadRecent(int max = 1000)
    {
        lock (_sync)
        {
            if (!File.Exists(_path)) return [];
            return File.ReadLines(_path)
                .Reverse()
                .Take(max)
                .Select(line => { try { return JsonSerializer.Deserialize<PrintHistoryItem>(line); } catch { return null; } })
                .Where(x => x is not null)
                .Cast<PrintHistoryItem>()
                .ToList();
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
    }

    /// <summary>
    /// Reading takes the lock, but the writing below does not. Any existing destination file is
    /// overwritten, and the UTF-8 output starts with a byte order mark.
    /// </summary>
    public void ExportCsv(string destinationPath)
    {
        var items = ReadRecent(int.MaxValue)
            .OrderBy(x => x.Date)
            .ToList();

        using var writer = new StreamWriter(destinationPath, false, new UTF8Encoding(true));
        writer.WriteLine("Date;Imprimante;Fichier;Resultat;Detail");
        foreach (var item in items)
        {
            writer.WriteLine(string.Join(";",
                Csv(item.Date.ToString("dd/MM/yyyy HH:mm:ss")),
                Csv(item.PrinterName),
                Csv(item.FileName),
                Csv(item.Result),
                Csv(item.Message)));
        }
    }

    /// <summary>
    /// Always quotes and doubles inner quotes, so null becomes "" and 5"x becomes "5""x".
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= "";
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
