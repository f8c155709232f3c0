using System.Collections;

namespace PelsaTor;

/// <summary>One preview line: a file of the folder and the name the template gives it.</summary>
public sealed class RenamePreviewRow
{
    public string OldName { get; set; } = "";
    public string NewName { get; set; } = "";
}

/// <summary>Renames the files of one folder that match a filter, through a file-name template of the configuration.</summary>
public sealed class RenamingControl : HistoryPageControl
{
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    private readonly RenamingHistoryStore _history = new(AppPaths.RenamingHistoryPath);
    private readonly TextBox _folder = new();
    private readonly TextBox _filter = new() { Text = "*.*" };
    private readonly ComboBox _template = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(FileNameTemplate.Name) };
    private readonly DataGridView _preview = ReadOnlyGrid(("Nom actuel", nameof(RenamePreviewRow.OldName)), ("Nouveau nom", nameof(RenamePreviewRow.NewName)));

    public RenamingControl(AppConfig config, ConfigStore store)
        : base("Renommage", "Choisissez un dossier, un filtre et un modèle de nom, vérifiez l'aperçu puis renommez les fichiers.", "Historique des renommages",
            ("Date", nameof(RenamingHistoryItem.Date)), ("Dossier", nameof(RenamingHistoryItem.Folder)), ("Fichiers renommés", nameof(RenamingHistoryItem.RenamedFiles)),
            ("Résultat", nameof(RenamingHistoryItem.Result)), ("Détail", nameof(RenamingHistoryItem.Message)))
    {
        _config = config; _store = store;
        var body = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, BackColor = ModernUi.Background };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 168));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var fields = Fields(4);
        AddFolderField(fields, 0, "Dossier", _folder, "Choisissez le dossier dont les fichiers seront renommés");
        AddField(fields, 1, "Filtre des fichiers", _filter);
        fields.Controls.Add(new Label { Text = "Wildcards : * = plusieurs caractères, ? = un caractère. Ex. scan*.pdf ; *.jpg", Dock = DockStyle.Fill, ForeColor = ModernUi.Muted, TextAlign = ContentAlignment.TopLeft }, 1, 2);
        var manage = ModernUi.Action("Gérer les modèles", false, 160);
        manage.Click += (_, _) => { using (var form = new FileNameTemplateManagerForm(_config, _store)) form.ShowDialog(this); ReloadTemplates(); };
        AddField(fields, 3, "Modèle du nom", _template, manage);
        body.Controls.Add(fields, 0, 0);
        body.Controls.Add(ModernUi.SectionTitle("Aperçu"), 0, 1);
        body.Controls.Add(_preview, 0, 2);
        SetBody(body);
        AddCommand("Renommer", true, 140, RunRename);
        AddCommand("Actualiser l'aperçu", false, 170, RefreshPreview);
        ReloadTemplates();
        _folder.TextChanged += (_, _) => RefreshPreview();
        _filter.TextChanged += (_, _) => RefreshPreview();
        _template.SelectedIndexChanged += (_, _) => RefreshPreview();
    }

    protected override IList ReadHistory() => _history.ReadAll();
    protected override void ClearHistory() => _history.Clear();

    private void ReloadTemplates()
    {
        var selectedId = (_template.SelectedItem as FileNameTemplate)?.Id;
        _template.Items.Clear();
        foreach (var template in _config.FileNameTemplates) _template.Items.Add(template);
        _template.SelectedItem = _config.FileNameTemplates.FirstOrDefault(x => x.Id == selectedId) ?? _config.FileNameTemplates.FirstOrDefault();
    }

    private void RefreshPreview()
    {
        try { _preview.DataSource = _template.SelectedItem is FileNameTemplate template && Directory.Exists(_folder.Text.Trim()) ? Preview(_folder.Text.Trim(), _filter.Text, template) : null; }
        catch (Exception ex) { _preview.DataSource = null; SetStatus("✕ " + ex.Message, ModernUi.Danger); }
    }

    private void RunRename()
    {
        var item = Rename(_folder.Text.Trim(), _filter.Text, _template.SelectedItem as FileNameTemplate, _history);
        if (item.Result == "Réussie") SetStatus($"✓ {item.RenamedFiles} fichier(s) renommé(s).", ModernUi.Success);
        else { SetStatus("✕ " + item.Message, ModernUi.Danger); MessageBox.Show(this, item.Message, "Renommage", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        RefreshPreview();
    }

    /// <summary>
    /// The files of the folder (not its sub-folders) that match the filter, by name, with their new
    /// names. A new name already taken in the folder or by an earlier line gets _2, _3… before its
    /// extension; a file whose name does not change keeps its line.
    /// </summary>
    public static List<RenamePreviewRow> Preview(string folder, string filter, FileNameTemplate template)
    {
        if (!Directory.Exists(folder)) throw new InvalidOperationException("Choisissez un dossier existant.");
        var taken = new HashSet<string>(Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
        var rows = new List<RenamePreviewRow>();
        foreach (var path in Directory.EnumerateFiles(folder).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(path);
            if (!FileAutomationRuntime.MatchesFilter(name, filter)) continue;
            var wanted = NameTemplateEngine.Render(template.Pattern, template.DateFormat, path, path);
            var newName = wanted;
            for (var index = 2; taken.Contains(newName) && !string.Equals(newName, name, StringComparison.OrdinalIgnoreCase); index++)
                newName = $"{Path.GetFileNameWithoutExtension(wanted)}_{index}{Path.GetExtension(wanted)}";
            // The moves run in this order, so the name this file leaves is free for the next lines.
            taken.Remove(name);
            taken.Add(newName);
            rows.Add(new RenamePreviewRow { OldName = name, NewName = newName });
        }
        return rows;
    }

    /// <summary>Renames as Preview shows and adds one history entry for the run, failed or not.</summary>
    public static RenamingHistoryItem Rename(string folder, string filter, FileNameTemplate? template, RenamingHistoryStore history)
    {
        var item = new RenamingHistoryItem { Date = DateTime.Now, Folder = folder, Result = "Réussie" };
        try
        {
            if (template is null) throw new InvalidOperationException("Choisissez un modèle de nom.");
            foreach (var row in Preview(folder, filter, template).Where(x => x.OldName != x.NewName))
            {
                File.Move(Path.Combine(folder, row.OldName), Path.Combine(folder, row.NewName));
                item.RenamedFiles++;
            }
            if (item.RenamedFiles == 0) item.Message = "Aucun fichier à renommer.";
            AppLogger.Info($"Renommage : {item.RenamedFiles} fichier(s) dans {folder}");
        }
        catch (Exception ex)
        {
            item.Result = "Erreur"; item.Message = ex.Message;
            AppLogger.Error($"Renommage : {ex}");
        }
        history.Add(item);
        return item;
    }
}
