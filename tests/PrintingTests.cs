/*
 * Runs PrintManager end to end against CUPS: PDFs are dropped into each printer's queue folder
 * under a temporary DropboxRoot. The tests then poll the history file, the queue folders and the
 * CUPS output files until the expected outcome appears or a timeout passes. They cover the
 * after-print actions (archive, delete, move), pausing and resuming, failed jobs moved to an
 * Erreurs folder, printers or destinations that are unavailable, the online check of a network
 * printer, the check run on a new PC and the CSV export of the history.
 */
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using StandIns;

namespace PelsaTor.Tests;

/// <summary>Needs CUPS with the printer PDF (stubs/setup-cups.sh); printed files land in $HOME/PDF.</summary>
public class PrintingTests
{
    /// <summary>
    /// When HOME is missing the base is empty, so the folder becomes a relative PDF path.
    /// </summary>
    private static readonly string CupsOutput = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "PDF");

    private static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Each setup gets its own root folder holding the queues and the history file, and the
    /// printing executable is looked up next to the test binaries.
    /// </summary>
    private static (AppConfig Config, HistoryStore History) NewSetup(params PrinterConfig[] printers)
    {
        var root = NewFolder();
        var config = new AppConfig { DropboxRoot = root, SumatraPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SumatraPDF.exe"), Printers = [.. printers] };
        return (config, new HistoryStore(Path.Combine(root, "history.jsonl")));
    }

    /// <summary>
    /// Draws a black rectangle so the page has real content to print.
    /// </summary>
    private static string DropPdf(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        using var document = new PdfDocument();
        var page = document.AddPage();
        using (var gfx = XGraphics.FromPdfPage(page)) gfx.DrawRectangle(XBrushes.Black, 50, 50, 200, 100);
        var path = Path.Combine(folder, name);
        document.Save(path);
        return path;
    }

    /// <summary>
    /// Checks the condition first and then every 200 ms, returning false once the deadline has
    /// passed so the caller can assert with a message instead of hanging.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > deadline) return false; await Task.Delay(200); }
        return true;
    }

    /// <summary>
    /// The printed file is looked up by the job's base file name followed by anything, taking the
    /// first match.
    /// </summary>
    private static string? CupsFile(string title) => Directory.Exists(CupsOutput) ? Directory.GetFiles(CupsOutput, Path.GetFileNameWithoutExtension(title) + "*").FirstOrDefault() : null;

    [Fact]
    public async Task DroppedPdfsPrintToCupsWithTheirOptionsThenAreArchivedDeletedOrMoved()
    {
        var moveTo = NewFolder();
        var archive = new PrinterConfig { DisplayName = "Archive", WindowsPrinterName = "PDF", WatchFolder = NewFolder(), ColorMode = "monochrome", PaperSize = "A3", DuplexMode = "duplexlong", ScanIntervalSeconds = 1 };
        var delete = new PrinterConfig { DisplayName = "Suppr", WindowsPrinterName = "PDF", AfterPrintAction = "delete", PaperSize = "A4", ScanIntervalSeconds = 1 };
        var move = new PrinterConfig { DisplayName = "Dépl", WindowsPrinterName = "PDF", AfterPrintAction = "move", AfterPrintFolder = moveTo, ColorMode = "color", DuplexMode = "simplex", ScanIntervalSeconds = 1 };
        var paused = new PrinterConfig { DisplayName = "Pause", WindowsPrinterName = "PDF", Paused = true, ScanIntervalSeconds = 1 };
        var (config, history) = NewSetup(archive, delete, move, paused);
        var id = Guid.NewGuid().ToString("N").Substring(0, 10);
        // A GUID fragment in each name keeps these files apart from earlier runs' output in the
        // shared CUPS folder.
        var files = new[] { archive, delete, move, paused }.Select((p, i) => DropPdf(p.QueuePath(config.DropboxRoot), $"t{id}{i}.pdf")).ToArray();

        using var manager = new PrintManager(config, history, licenseAllowed: true);
        // Only three jobs are expected, because the paused printer does not print until resumed.
        Assert.True(await Until(() => history.ReadRecent().Count >= 3, 60), "three jobs recorded");
        var items = history.ReadRecent();
        Assert.All(items, x => Assert.Equal("OK", x.Result));
        Assert.Equal(["Archive", "Dépl", "Suppr"], items.Select(x => x.PrinterName).OrderBy(x => x).ToArray());
        // With no action set, Archive's file is moved into an Archive subfolder of its watch
        // folder; delete removes the file and move puts it in moveTo.
        Assert.True(File.Exists(Path.Combine(archive.WatchFolder, "Archive", Path.GetFileName(files[0]))));
        Assert.False(File.Exists(files[1]));
        Assert.True(File.Exists(Path.Combine(moveTo, Path.GetFileName(files[2]))));
        Assert.False(File.Exists(files[0]) || File.Exists(files[2]));
        Assert.True(File.Exists(files[3]), "a paused printer leaves its queue alone");

        // CUPS received each job with its paper size (read once cups-pdf has finished writing it).
        string MediaBox(string f) => CupsFile(Path.GetFileName(f)) is { } o ? Regex.Match(File.ReadAllText(o, System.Text.Encoding.GetEncoding("ISO-8859-1")), @"MediaBox\s*\[0 0 (\d+ \d+)\]").Groups[1].Value : "";
        // Waits until the first three files appear in the CUPS output with a MediaBox. A3 is 842 ×
        // 1191 points and A4 is 595 × 842; the moved job sets no paper size and is not checked.
        Assert.True(await Until(() => files.Take(3).All(f => MediaBox(f) != ""), 30), "CUPS output in " + CupsOutput);
        Assert.Equal("842 1191", MediaBox(files[0]));
        Assert.Equal("595 842", MediaBox(files[1]));

        // Resuming (Reprendre saves the printer and reloads the manager) prints the waiting file.
        paused.Paused = false;
        manager.Reload();
        Assert.True(await Until(() => history.ReadRecent().Count == 4, 30), "resumed printer printed");
        // ReadRecent lists newest first, so entry 0 is the job from the resumed printer.
        Assert.Equal(("Pause", "OK"), (history.ReadRecent()[0].PrinterName, history.ReadRecent()[0].Result));
    }

    [Theory]
    [InlineData(true, "Code d'impression : 1")]
    [InlineData(false, "SumatraPDF intégré introuvable.")]
    public async Task AFailedJobIsRecordedAsErrorAndMovedToErreurs(bool withSumatra, string message)
    {
        var printer = new PrinterConfig { DisplayName = "Erreur", WindowsPrinterName = "PDF", ScanIntervalSeconds = 1 };
        var (config, history) = NewSetup(printer);
        // Without the executable, the path points to a file that does not exist in the root
        // folder.
        if (!withSumatra) config.SumatraPath = Path.Combine(config.DropboxRoot, "SumatraPDF.exe");
        var queue = printer.QueuePath(config.DropboxRoot);
        Directory.CreateDirectory(queue);
        var file = Path.Combine(queue, "texte.pdf");
        // With the executable, a text file named .pdf makes printing exit with code 1; without it,
        // only a PDF header is written.
        File.WriteAllText(file, withSumatra ? "Ceci n'est pas un PDF." : "%PDF-1.4");

        using var manager = new PrintManager(config, history, licenseAllowed: true);
        Assert.True(await Until(() => history.ReadRecent().Count > 0, 30));
        var item = history.ReadRecent().Single();
        Assert.Equal(("ERREUR", "texte.pdf"), (item.Result, item.FileName));
        Assert.StartsWith(message, item.Message);
        Assert.False(File.Exists(file));
        // In both cases the file leaves the queue for its Erreurs subfolder and the printer status
        // becomes Erreur.
        Assert.True(File.Exists(Path.Combine(queue, "Erreurs", "texte.pdf")));
        Assert.Equal("Erreur", manager.Runtimes[printer.Id].StatusText);
    }

    [Theory]
    [InlineData("Absente", "standard", null, "Hors ligne")]
    [InlineData("PDF", "move", "/nonexistent/folder", "Destination inaccessible")]
    public async Task AnUnavailablePrinterOrDestinationKeepsThePdfQueued(string windowsPrinter, string action, string? moveTo, string status)
    {
        // A printer name that is not installed gives Hors ligne, and a move to a folder that does
        // not exist gives Destination inaccessible. The 15-second scan interval still falls within
        // the 20-second wait.
        var printer = new PrinterConfig { DisplayName = "Attente", WindowsPrinterName = windowsPrinter, AfterPrintAction = action, AfterPrintFolder = moveTo, ScanIntervalSeconds = 15 };
        var (config, history) = NewSetup(printer);
        var file = DropPdf(printer.QueuePath(config.DropboxRoot), "attente.pdf");

        using var manager = new PrintManager(config, history, licenseAllowed: true);
        var runtime = manager.Runtimes[printer.Id];
        Assert.True(await Until(() => runtime.StatusText == status, 20), runtime.StatusText);
        // Either way the PDF stays queued, nothing is written to the history and one job is
        // pending.
        Assert.True(File.Exists(file));
        Assert.Empty(history.ReadRecent());
        Assert.Equal(1, runtime.PendingCount);
    }

    [Fact]
    public async Task ThermalPrinterTestReachesTheNetworkPrinter()
    {
        var received = NewFolder();
        // The network listener on a free port records each connection as a .prn file in received.
        var standIn = NetworkPrinterStandIn.Start(0, received);
        var printer = new PrinterConfig { DisplayName = "Zebra", WindowsPrinterName = "PDF", PrinterType = "thermal", Ip = "127.0.0.1", Port = standIn.Port };
        var (config, history) = NewSetup(printer);
        using var manager = new PrintManager(config, history, licenseAllowed: true);

        Assert.True(await manager.Runtimes[printer.Id].IsOnlineAsync());
        Assert.True(await Until(() => Directory.GetFiles(received, "*.prn").Length == 1, 5), "the stand-in saw the connection");
        standIn.Dispose();
        // Once the listener is disposed, the same check reports the printer offline.
        Assert.False(await manager.Runtimes[printer.Id].IsOnlineAsync());
    }

    [Fact]
    public void NewPcCheckFindsInstalledPrintersAndAccessibleFolders()
    {
        var (config, _) = NewSetup(
            new PrinterConfig { DisplayName = "Bureau", WindowsPrinterName = "PDF", WatchFolder = NewFolder() },
            new PrinterConfig { DisplayName = "Ancien", WindowsPrinterName = "Absente", WatchFolder = Path.Combine(NewFolder(), "absent") });
        config.FileAutomations.Add(new FileAutomationRule { Name = "Scans", SourceFolder = NewFolder(), DestinationFolder = Path.Combine(NewFolder(), "absent") });

        // Each printer yields one row, while the automation yields two rows, for its source
        // (accessible) and destination (missing) folders, labelled Automatisation : plus its name.
        var checks = MigrationValidator.Check(config);
        Assert.Equal([("Bureau", true, true), ("Ancien", false, false), ("Automatisation : Scans", true, true), ("Automatisation : Scans", true, false)], checks.Select(c => (c.PrinterName, c.PrinterFound, c.FolderAccessible)).ToArray());
        // The failing row reports the watch folder that was checked.
        Assert.Equal(config.Printers[1].WatchFolder, checks[1].Folder);
    }

    [Fact]
    public void HistoryExportsToCsvOldestFirstAndClears()
    {
        var (_, history) = NewSetup();
        // Entries are added newest first, with a quote and a semicolon in the message, to check
        // CSV ordering and escaping.
        history.Add(new PrintHistoryItem { Date = new DateTime(2026, 1, 2, 10, 0, 0), PrinterName = "B", FileName = "b.pdf", Result = "ERREUR", Message = "Code \"2\"; échec" });
        history.Add(new PrintHistoryItem { Date = new DateTime(2026, 1, 1, 9, 0, 0), PrinterName = "A", FileName = "a.pdf", Result = "OK" });
        var csv = Path.Combine(NewFolder(), "historique.csv");

        history.ExportCsv(csv);
        // The export sorts oldest first after a header row, quotes every field, doubles embedded
        // quotes and writes dates as day/month/year with seconds.
        Assert.Equal(["Date;Imprimante;Fichier;Resultat;Detail", "\"01/01/2026 09:00:00\";\"A\";\"a.pdf\";\"OK\";\"\"", "\"02/01/2026 10:00:00\";\"B\";\"b.pdf\";\"ERREUR\";\"Code \"\"2\"\"; échec\""], File.ReadAllLines(csv));
        history.Clear();
        Assert.Empty(history.ReadRecent());
    }
}
