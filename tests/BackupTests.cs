/*
 * Checks BackupService round trips: a backup made from a configuration tagged "A" is restored over
 * one tagged "B", and the tag read back from each section shows whether it came from the backup.
 * Restores go through a ConfigStore in a temp folder, so the test can also read back what was
 * saved. The history tests use the real AppPaths history files and clear them around their work,
 * which is why the assembly runs its tests one at a time.
 */
namespace PelsaTor.Tests;

public class BackupTests
{
    /// <summary>
    /// Returns a path inside a new GUID folder without creating the file itself.
    /// </summary>
    private static string Temp(string name) { var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return Path.Combine(dir, name); }

    /// <summary>
    /// Every section holds a single item carrying the tag, so Single() in the assertions also
    /// proves that the restore leaves no mix of items.
    /// </summary>
    private static AppConfig Config(string tag) => new()
    {
        Theme = tag == "A" ? "dark" : "light", DropboxRoot = "/files/" + tag,
        Printers = [new PrinterConfig { DisplayName = "Imprimante " + tag }],
        FileAutomations = [new FileAutomationRule { Name = "Règle " + tag }],
        FileNameTemplates = [new FileNameTemplate { Name = "Nom " + tag }],
        PdfMergeTemplates = [new PdfMergeTemplate { Name = "PDF " + tag }]
    };

    [Theory]
    [InlineData(nameof(BackupRestoreOptions.Printers))]
    [InlineData(nameof(BackupRestoreOptions.Automations))]
    [InlineData(nameof(BackupRestoreOptions.Templates))]
    [InlineData(nameof(BackupRestoreOptions.Settings))]
    public void RestoreTakesOnlyTheChosenPart(string part)
    {
        var backup = Temp("a.trbackup");
        BackupService.CreateBackup(backup, Config("A"), false);
        // All six options off, then reflection turns on only the property named by the case.
        var options = new BackupRestoreOptions { Printers = false, Automations = false, Templates = false, LabelsAndTickets = false, Settings = false, Histories = false };
        typeof(BackupRestoreOptions).GetProperty(part)!.SetValue(options, true);
        var store = new ConfigStore(Temp("config.json"));

        var result = BackupService.RestoreBackup(backup, store, Config("B"), options);

        // A chosen part must read "A" and the rest "B"; for Templates, both template lists give A
        // while Printers gives "Imprimante B".
        string Tag(bool chosen) => chosen ? "A" : "B";
        Assert.Equal("Imprimante " + Tag(options.Printers), result.Printers.Single().DisplayName);
        Assert.Equal("Règle " + Tag(options.Automations), result.FileAutomations.Single().Name);
        Assert.Equal("Nom " + Tag(options.Templates), result.FileNameTemplates.Single().Name);
        Assert.Equal("PDF " + Tag(options.Templates), result.PdfMergeTemplates.Single().Name);
        Assert.Equal("/files/" + Tag(options.Settings), result.DropboxRoot);
        // The restore must also save its result, so the store's DropboxRoot matches the returned
        // one.
        Assert.Equal(result.DropboxRoot, store.TryLoad()!.DropboxRoot);
    }

    [Fact]
    public void HistoriesAreKeptOnlyWhenAsked()
    {
        // Ensure runs before the first use of AppPaths.HistoryPath.
        AppPaths.Ensure();
        var history = new HistoryStore(AppPaths.HistoryPath);
        // Clearing first makes the one Add below the only entry either backup can hold.
        history.Clear();
        history.Add(new PrintHistoryItem { FileName = "a.pdf", Result = "OK" });
        var with = Temp("with.trbackup"); var without = Temp("without.trbackup");
        BackupService.CreateBackup(with, Config("A"), true);
        BackupService.CreateBackup(without, Config("A"), false);
        var store = new ConfigStore(Temp("config.json"));

        // The history is emptied between backing up and restoring, so only a restore can bring the
        // entry back.
        history.Clear();
        // With default options, the backup made without histories must leave the history empty,
        // and the one made with them must bring back its single entry.
        BackupService.RestoreBackup(without, store, Config("B"), new BackupRestoreOptions());
        Assert.Empty(history.ReadRecent());
        BackupService.RestoreBackup(with, store, Config("B"), new BackupRestoreOptions());
        Assert.Equal("a.pdf", history.ReadRecent().Single().FileName);
        // Cleared again so the shared history file is left empty for other tests.
        history.Clear();
    }

    [Fact]
    public void AFileThatIsNotABackupIsRefusedAndChangesNothing()
    {
        var store = new ConfigStore(Temp("config.json"));
        store.Save(Config("B"));
        var notZip = Temp("bad.trbackup");
        File.WriteAllText(notZip, "pas une sauvegarde");
        var otherZip = Temp("other.trbackup");
        // A valid ZIP holding only an empty config.json must be refused just like a plain text
        // file.
        using (var zip = System.IO.Compression.ZipFile.Open(otherZip, System.IO.Compression.ZipArchiveMode.Create)) zip.CreateEntry("config.json");

        foreach (var file in new[] { notZip, otherZip })
            Assert.Contains("pas une sauvegarde", Assert.Throws<InvalidOperationException>(() => BackupService.RestoreBackup(file, store, Config("B"), new BackupRestoreOptions())).Message);
        // The configuration saved before both failed restores must still read back as B.
        Assert.Equal("Imprimante B", store.TryLoad()!.Printers.Single().DisplayName);
    }

    [Fact]
    public void ClearingEveryHistoryCountsAndEmptiesEachModule()
    {
        AppPaths.Ensure();
        var print = new HistoryStore(AppPaths.HistoryPath); var automation = new FileAutomationHistoryStore(AppPaths.AutomationHistoryPath);
        var renaming = new RenamingHistoryStore(AppPaths.RenamingHistoryPath); var zip = new ZipCreationHistoryStore(AppPaths.ZipCreationHistoryPath);
        var generation = new FolderGenerationHistoryStore(AppPaths.FolderGenerationHistoryPath); var comparison = new FolderComparisonHistoryStore(AppPaths.FolderComparisonHistoryPath);
        var pdf = new PdfMergeHistoryStore(AppPaths.PdfMergeHistoryPath);
        // A first ClearAll empties every module, so the counts below reflect only the items added
        // next.
        HistoryMaintenanceService.ClearAll(print, automation);
        print.Add(new PrintHistoryItem()); renaming.Add(new RenamingHistoryItem()); renaming.Add(new RenamingHistoryItem()); zip.Add(new ZipCreationHistoryItem());
        generation.Add(new FolderGenerationHistoryItem()); comparison.Add(new FolderComparisonHistoryItem()); pdf.Add(new PdfMergeHistoryItem());

        var counts = HistoryMaintenanceService.ClearAll(print, automation).ToDictionary(x => x.Module, x => x.Count);

        // Nine modules are expected; Étiquettes, Tickets and Automatisations get no item here and
        // must report 0, while Renommage reports 2 for its two adds.
        Assert.Equal(new Dictionary<string, int> { ["Impressions"] = 1, ["Automatisations"] = 0, ["Étiquettes"] = 0, ["Tickets"] = 0, ["Outils PDF"] = 1, ["Renommage"] = 2, ["Création ZIP"] = 1, ["Génération dossiers"] = 1, ["Comparaison dossiers"] = 1 }, counts);
        Assert.Empty(renaming.ReadAll()); Assert.Empty(zip.ReadAll()); Assert.Empty(generation.ReadAll()); Assert.Empty(comparison.ReadAll()); Assert.Empty(print.ReadRecent());
    }
}
