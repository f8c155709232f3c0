/*
 * Saves the application's settings into one ZIP archive, restores them, and supplies the dialog
 * that chooses what a restore takes. CreateBackup writes the marker entry, the serialized
 * configuration and whichever data and history files exist. RestoreBackup reads every entry into
 * memory and checks the marker and configuration before anything is written. It then copies the
 * current configuration, overlays only the chosen sections, writes back the chosen files and saves
 * the result through ConfigStore. The dialog's Options object is what a caller passes to
 * RestoreBackup.
 */
using System.IO.Compression;
using System.Text.Json;

namespace PelsaTor;

/// <summary>Which parts of a backup RestoreBackup takes; the others keep their current values.</summary>
public sealed class BackupRestoreOptions
{
    /// <summary>
    /// All true by default, matching the dialog's checkboxes, which all start checked.
    /// </summary>
    public bool Printers { get; set; } = true;
    public bool Automations { get; set; } = true;
    public bool Templates { get; set; } = true;
    public bool LabelsAndTickets { get; set; } = true;
    public bool Settings { get; set; } = true;
    public bool Histories { get; set; } = true;
}

/// <summary>
/// A .trbackup file is a ZIP holding backup.json (the marker), config.json, the other settings files
/// of the data folder under data/ and, when asked, every module's history under history/.
/// </summary>
public static class BackupService
{
    private const string Marker = "backup.json", ConfigEntry = "config.json";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Properties, so the paths come from AppPaths at each use. An entry keeps only the file name,
    /// which is how Extract matches it back to its target.
    /// </summary>
    private static string[] DataFiles => [AppPaths.LabelsPath, AppPaths.TicketsPath, AppPaths.LabelFormatsPath];
    private static string[] HistoryFiles => [AppPaths.HistoryPath, AppPaths.AutomationHistoryPath, AppPaths.PdfMergeHistoryPath, AppPaths.RenamingHistoryPath, AppPaths.ZipCreationHistoryPath, AppPaths.FolderGenerationHistoryPath, AppPaths.FolderComparisonHistoryPath, AppPaths.LabelHistoryPath, AppPaths.TicketHistoryPath];

    public static void CreateBackup(string backupPath, AppConfig config, bool includeHistory)
    {
        // ZipFile.Open in Create mode refuses an existing file, so an older backup at the same
        // path is removed first.
        if (File.Exists(backupPath)) File.Delete(backupPath);
        using var zip = ZipFile.Open(backupPath, ZipArchiveMode.Create);
        // The marker also records whether histories were included, but a restore only checks that
        // the entry exists.
        Write(zip, Marker, JsonSerializer.Serialize(new { Application = "BELTERA D. Utilities", Created = DateTime.Now, Histories = includeHistory }));
        Write(zip, ConfigEntry, JsonSerializer.Serialize(config, Options));
        // Files missing on disk are skipped; at restore, a file absent from the backup keeps its
        // current contents.
        foreach (var file in DataFiles.Where(File.Exists)) zip.CreateEntryFromFile(file, "data/" + Path.GetFileName(file));
        if (includeHistory) foreach (var file in HistoryFiles.Where(File.Exists)) zip.CreateEntryFromFile(file, "history/" + Path.GetFileName(file));
    }

    /// <summary>Reads the whole backup before writing anything, so a refused file changes nothing.</summary>
    public static AppConfig RestoreBackup(string backupPath, ConfigStore store, AppConfig currentConfig, BackupRestoreOptions options)
    {
        AppConfig saved;
        Dictionary<string, byte[]> entries;
        try
        {
            using var zip = ZipFile.OpenRead(backupPath);
            // Entries with an empty Name are folder entries and are dropped. Every file is read
            // fully into memory here, so nothing is read from the archive after it closes.
            entries = zip.Entries.Where(e => e.Name != "").ToDictionary(e => e.FullName, e => { using var s = e.Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); });
            // Both the marker and config.json must be present; a configuration that deserializes
            // to null is refused too. Each case becomes InvalidDataException, which is handled
            // below.
            saved = entries.ContainsKey(Marker) && entries.TryGetValue(ConfigEntry, out var json) ? JsonSerializer.Deserialize<AppConfig>(json, Options) ?? throw new InvalidDataException() : throw new InvalidDataException();
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            // Only these three exception kinds get this message; any other exception propagates.
            // The message holds because nothing has been written yet.
            throw new InvalidOperationException("Ce fichier n'est pas une sauvegarde BELTERA D. Utilities valide. Rien n'a été modifié.");
        }

        // A JSON round trip gives an independent copy, so unchosen sections keep their current
        // values and currentConfig itself is never changed.
        var result = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(currentConfig, Options), Options)!;
        // A list missing from an older backup becomes empty rather than null.
        if (options.Printers) result.Printers = saved.Printers ?? [];
        if (options.Automations) result.FileAutomations = saved.FileAutomations ?? [];
        if (options.Templates) { result.FileNameTemplates = saved.FileNameTemplates ?? []; result.PdfMergeTemplates = saved.PdfMergeTemplates ?? []; }
        if (options.Settings)
        {
            // Only these five settings come from the backup; UpdateUrl, SumatraPath, ConfigVersion
            // and the others keep their current values.
            result.Theme = saved.Theme; result.DropboxRoot = saved.DropboxRoot; result.OpenPdfAfterMerge = saved.OpenPdfAfterMerge;
            result.LastPdfMergeDestination = saved.LastPdfMergeDestination; result.LastZipDestination = saved.LastZipDestination;
        }
        // Files are written before the configuration is saved; a chosen file absent from the
        // backup is left as it is, not deleted.
        if (options.LabelsAndTickets) Extract(entries, "data/", DataFiles);
        if (options.Histories) Extract(entries, "history/", HistoryFiles);
        store.Save(result);
        return result;
    }

    /// <summary>
    /// Disposing the writer closes the entry, which Create mode requires before the next entry can
    /// be created.
    /// </summary>
    private static void Write(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    private static void Extract(Dictionary<string, byte[]> entries, string folder, string[] targets)
    {
        foreach (var target in targets)
            if (entries.TryGetValue(folder + Path.GetFileName(target), out var data)) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.WriteAllBytes(target, data); }
    }
}

/// <summary>Asks which parts of the backup to restore; OK needs at least one.</summary>
public sealed class BackupRestoreSelectionForm : Form
{
    /// <summary>
    /// Changed live by the checkbox handlers, so it already holds the choice when the dialog
    /// closes.
    /// </summary>
    public BackupRestoreOptions Options { get; } = new();

    public BackupRestoreSelectionForm()
    {
        Text = "Éléments à restaurer"; Icon = AppIcon.Load(); Width = 470; Height = 380; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Controls.Add(new Label { Text = "Choisissez les éléments de la sauvegarde à restaurer :", Left = 20, Top = 16, Width = 420, Height = 24 });
        var ok = ModernUi.Action("Restaurer", true, 120);
        // Each pair ties a caption to the option it sets; the boxes sit 34 pixels apart from 48,
        // so the sixth (index 5) lands at 218, above the buttons at 264.
        var boxes = new (string Text, Action<bool> Set)[]
        {
            ("Imprimantes", v => Options.Printers = v), ("Automatisations", v => Options.Automations = v), ("Modèles de noms et modèles PDF", v => Options.Templates = v),
            ("Étiquettes et tickets (modèles, imprimantes, formats)", v => Options.LabelsAndTickets = v), ("Paramètres (thème, dossiers)", v => Options.Settings = v), ("Historiques", v => Options.Histories = v)
        }.Select((part, index) => { var box = new CheckBox { Text = part.Text, Checked = true, Left = 24, Top = 48 + index * 34, Width = 400, Height = 28 }; box.CheckedChanged += (_, _) => part.Set(box.Checked); Controls.Add(box); return box; }).ToList();
        // A second handler disables Restore once every box is cleared, so OK cannot be clicked
        // with nothing chosen.
        foreach (var box in boxes) box.CheckedChanged += (_, _) => ok.Enabled = boxes.Any(b => b.Checked);
        ok.SetBounds(190, 264, 120, 36); ok.DialogResult = DialogResult.OK; Controls.Add(ok);
        var cancel = ModernUi.Action("Annuler", false, 110); cancel.SetBounds(320, 264, 110, 36); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;
        // Applied last so the styling reaches every control added above.
        ModernUi.ApplyToControlTree(this);
    }
}
