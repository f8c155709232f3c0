/*
 * Edits a copy of a file automation rule in a fixed-size dialog. The constructor copies the given
 * rule, or a new one, into Rule, lays out the controls row by row, fills them from Rule, and then
 * refreshes which rows are shown. Changing the action or the conflict option shows, hides, enables
 * or disables the destination, name-template and cleanup rows. SaveValues checks the inputs,
 * creates the folders, writes the values back into Rule and closes with OK. The caller reads Rule
 * after that. The template list comes from the shared config and is rebuilt after the template
 * manager dialog closes.
 */
using System.Linq;
namespace PelsaTor;

/// <summary>Fenêtre de configuration d'une automatisation.</summary>
public sealed class FileAutomationEditForm : Form
{
    /// <summary>
    /// Provides FileNameTemplates for the template combo and for the template lookup in SaveValues;
    /// _store is only passed on to the template manager dialog.
    /// </summary>
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    private readonly TextBox _name = new();
    private readonly TextBox _source = new();
    private readonly TextBox _destination = new();
    private readonly TextBox _filter = new();
    private readonly ComboBox _action = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _nameTemplate = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _conflict = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _deleteDestinationMatches = new() { Text = "Supprimer les anciennes versions dans la destination avant le traitement" };
    private readonly TextBox _destinationDeleteFilter = new();
    private readonly Label _destinationDeleteLabel = new();
    private readonly Label _destinationDeleteHelp = new();
    private readonly CheckBox _enabled = new() { Text = "Automatisation activée" };
    private readonly Label _destinationLabel = new();
    private readonly Label _templateLabel = new();
    /// <summary>
    /// Kept as a field, unlike the source browse button, so UpdateActionUi can disable it.
    /// </summary>
    private readonly Button _destinationBrowse;
    private readonly Button _manageTemplates;
    /// <summary>
    /// Holds the edited copy, so the rule passed in is never changed here, even when the user
    /// saves.
    /// </summary>
    public FileAutomationRule Rule { get; }

    public FileAutomationEditForm(AppConfig config, ConfigStore store, FileAutomationRule? existing = null)
    {
        _config = config;
        _store = store;
        // Copies every field one by one, including Id and Paused, which this form never edits. A
        // null DestinationDeleteFilter becomes an empty string so the text box and later trims
        // never see null.
        Rule = existing == null ? new() : new() { Id = existing.Id, Name = existing.Name, SourceFolder = existing.SourceFolder, DestinationFolder = existing.DestinationFolder, Filter = existing.Filter, Action = existing.Action, RenameTemplateId = existing.RenameTemplateId, RenamePattern = existing.RenamePattern, RenameDateFormat = existing.RenameDateFormat, ConflictAction = existing.ConflictAction, DeleteDestinationMatches = existing.DeleteDestinationMatches, DestinationDeleteFilter = existing.DestinationDeleteFilter ?? "", Enabled = existing.Enabled, Paused = existing.Paused };
        Text = existing == null ? "Ajouter une automatisation" : "Modifier l'automatisation";
        Icon = AppIcon.Load(); Width = 820; Height = 760; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new Font("Segoe UI", 9.5f);
        // Running vertical offset. Most rows advance it by 48, and inputs sit 4 pixels above their
        // label so the text lines up.
        var y = 24;
        AddLabel("Nom", y); _name.SetBounds(220, y - 4, 520, 28); Controls.Add(_name); y += 48;
        // The browse button is discarded because the source row never changes state.
        AddFolderRow("Dossier source", _source, y, BrowseSource, out _);
        y += 48;
        _destinationLabel.Text = "Destination"; _destinationLabel.SetBounds(24, y, 185, 24); _destinationLabel.ForeColor = ModernUi.Text; Controls.Add(_destinationLabel);
        _destination.SetBounds(220, y - 4, 475, 28); Controls.Add(_destination);
        _destinationBrowse = ModernUi.Action("...", false, 40); _destinationBrowse.SetBounds(702, y - 5, 38, 30); _destinationBrowse.Click += BrowseDestination; Controls.Add(_destinationBrowse);
        y += 48; AddLabel("Filtre des fichiers", y); _filter.SetBounds(220, y - 4, 520, 28); Controls.Add(_filter); y += 29;
        Controls.Add(new Label { Text = "Wildcards : * = plusieurs caractères, ? = un caractère. Ex. test*_*2026*.pdf ; *.xml", Left = 220, Top = y, Width = 520, Height = 34, ForeColor = ModernUi.Muted }); y += 45;
        AddLabel("Action", y); _action.SetBounds(220, y - 4, 280, 28);
        // Each Choice pairs a French label with the code stored in Rule.Action; UpdateActionUi and
        // SaveValues test these codes.
        _action.Items.Add(new Choice("Déplacer", "move")); _action.Items.Add(new Choice("Copier", "copy")); _action.Items.Add(new Choice("Renommer", "rename")); _action.Items.Add(new Choice("Renommer + déplacer", "rename_move"));
        _action.SelectedIndexChanged += (_, _) => UpdateActionUi(); Controls.Add(_action); y += 48;
        _templateLabel.Text = "Modèle du nom"; _templateLabel.SetBounds(24, y, 185, 24); _templateLabel.ForeColor = ModernUi.Text; Controls.Add(_templateLabel);
        _nameTemplate.SetBounds(220, y - 4, 350, 28); Controls.Add(_nameTemplate);
        _manageTemplates = ModernUi.Action("Gérer les modèles", false, 160); _manageTemplates.SetBounds(580, y - 5, 160, 30);
        // Rebuilding the list makes templates added or removed in the manager appear. The
        // selection is matched again from Rule.RenameTemplateId, not from what the combo showed
        // before the manager opened.
        _manageTemplates.Click += (_, _) => { using var dialog = new FileNameTemplateManagerForm(_config, _store); dialog.ShowDialog(this); ReloadTemplates(); }; Controls.Add(_manageTemplates); y += 48;
        AddLabel("Si le fichier existe", y); _conflict.SetBounds(220, y - 4, 280, 28);
        _conflict.Items.Add(new Choice("Renommer automatiquement", "rename")); _conflict.Items.Add(new Choice("Remplacer", "replace")); _conflict.Items.Add(new Choice("Ignorer", "skip"));
        // The cleanup rows depend on the conflict choice as well as the action, so they are
        // refreshed here too.
        _conflict.SelectedIndexChanged += (_, _) => UpdateCleanupUi(); Controls.Add(_conflict); y += 48;
        _deleteDestinationMatches.SetBounds(220, y - 4, 510, 28);
        _deleteDestinationMatches.CheckedChanged += (_, _) => UpdateCleanupUi();
        Controls.Add(_deleteDestinationMatches);
        y += 42;
        _destinationDeleteLabel.Text = "Filtre de suppression";
        _destinationDeleteLabel.SetBounds(24, y, 185, 24);
        _destinationDeleteLabel.ForeColor = ModernUi.Text;
        Controls.Add(_destinationDeleteLabel);
        _destinationDeleteFilter.SetBounds(220, y - 4, 520, 28);
        Controls.Add(_destinationDeleteFilter);
        y += 30;
        _destinationDeleteHelp.Text = "Ex. Test - *.pdf : les fichiers correspondants dans la destination sont supprimés, sauf le même nom que le nouveau fichier.";
        _destinationDeleteHelp.SetBounds(220, y, 520, 42);
        _destinationDeleteHelp.ForeColor = ModernUi.Muted;
        Controls.Add(_destinationDeleteHelp);
        y += 52; _enabled.SetBounds(220, y - 4, 240, 28); Controls.Add(_enabled);
        // Save and Cancel use fixed coordinates, not y. Only Cancel carries a DialogResult; Save
        // sets OK in SaveValues once every check has passed, so a failed check leaves the dialog
        // open.
        var save = ModernUi.Action("Enregistrer", true, 115); save.SetBounds(505, 662, save.Width, 32); save.Click += (_, _) => SaveValues(); Controls.Add(save);
        var cancel = ModernUi.Action("Annuler", false, 105); cancel.SetBounds(625, 662, cancel.Width, 32); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
        // An empty stored filter is shown as *.*, which matches every file.
        _name.Text = Rule.Name; _source.Text = Rule.SourceFolder; _destination.Text = Rule.DestinationFolder; _filter.Text = string.IsNullOrWhiteSpace(Rule.Filter) ? "*.*" : Rule.Filter;
        _deleteDestinationMatches.Checked = Rule.DeleteDestinationMatches;
        _destinationDeleteFilter.Text = Rule.DestinationDeleteFilter ?? "";
        // Templates are loaded before the action is selected, so the template combo is already
        // filled when the action handlers run. An empty action defaults to move and an empty
        // conflict choice to rename.
        _enabled.Checked = Rule.Enabled; ReloadTemplates(); Select(_action, string.IsNullOrWhiteSpace(Rule.Action) ? "move" : Rule.Action); Select(_conflict, string.IsNullOrWhiteSpace(Rule.ConflictAction) ? "rename" : Rule.ConflictAction);
        ModernUi.ApplyToControlTree(this);
        // Set again after the theme pass so the help label ends up with the muted colour whatever
        // that pass assigned.
        _destinationDeleteHelp.ForeColor = ModernUi.Muted;
        // Called directly so the visibility also matches the loaded values when selecting the
        // action raised no change event.
        UpdateActionUi();
    }
    private void AddLabel(string text, int y) => Controls.Add(new Label { Text = text, Left = 24, Top = y, Width = 185, ForeColor = ModernUi.Text });
    private void AddFolderRow(string label, TextBox box, int y, EventHandler browseHandler, out Button browse)
    { AddLabel(label, y); box.SetBounds(220, y - 4, 475, 28); Controls.Add(box); browse = ModernUi.Action("...", false, 40); browse.SetBounds(702, y - 5, 38, 30); browse.Click += browseHandler; Controls.Add(browse); }
    /// <summary>
    /// Lists templates sorted by name. When there are none, one placeholder with an empty Id is
    /// added, which SaveValues refuses for rename actions. The item whose Id equals
    /// Rule.RenameTemplateId is selected, otherwise the first one.
    /// </summary>
    private void ReloadTemplates()
    {
        _nameTemplate.Items.Clear();
        foreach (var template in _config.FileNameTemplates.OrderBy(x => x.Name)) _nameTemplate.Items.Add(new TemplateChoice(template.Id, template.Name));
        if (_nameTemplate.Items.Count == 0) _nameTemplate.Items.Add(new TemplateChoice("", "Aucun modèle enregistré"));
        var selectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(Rule.RenameTemplateId))
            for (var i = 0; i < _nameTemplate.Items.Count; i++)
                if (_nameTemplate.Items[i] is TemplateChoice choice && choice.Id == Rule.RenameTemplateId) { selectedIndex = i; break; }
        _nameTemplate.SelectedIndex = selectedIndex;
    }
    /// <summary>
    /// With no selection the action counts as move. For rename alone the destination row stays
    /// visible but disabled, while the template row is hidden for move and copy.
    /// </summary>
    private void UpdateActionUi()
    {
        var action = (_action.SelectedItem as Choice)?.Value ?? "move";
        var needsTemplate = action is "rename" or "rename_move";
        var needsDestination = action is "move" or "copy" or "rename_move";
        _destinationLabel.Enabled = needsDestination;
        _destination.Enabled = needsDestination;
        _destinationBrowse.Enabled = needsDestination;
        _templateLabel.Visible = needsTemplate; _nameTemplate.Visible = needsTemplate; _manageTemplates.Visible = needsTemplate;
        UpdateCleanupUi();
    }
    /// <summary>
    /// The cleanup rows are visible only when the conflict choice is replace and the action writes
    /// to a destination; their inputs are enabled only while the checkbox is ticked. For example,
    /// rename with replace hides them, and rename_move with replace shows them.
    /// </summary>
    private void UpdateCleanupUi()
    {
        var action = (_action.SelectedItem as Choice)?.Value ?? "move";
        var isReplace = _conflict.SelectedItem is Choice conflict && conflict.Value == "replace";
        var needsDestination = action is "move" or "copy" or "rename_move";
        _deleteDestinationMatches.Visible = isReplace && needsDestination;
        _destinationDeleteLabel.Visible = isReplace && needsDestination;
        _destinationDeleteFilter.Visible = isReplace && needsDestination;
        _destinationDeleteHelp.Visible = isReplace && needsDestination;
        var usesCustomFilter = isReplace && needsDestination && _deleteDestinationMatches.Checked;
        _destinationDeleteLabel.Enabled = usesCustomFilter;
        _destinationDeleteFilter.Enabled = usesCustomFilter;
        _destinationDeleteHelp.Enabled = usesCustomFilter;
    }
    private void BrowseSource(object? sender, EventArgs e) => BrowseInto(_source);
    private void BrowseDestination(object? sender, EventArgs e) => BrowseInto(_destination);
    /// <summary>
    /// The dialog starts in the typed folder only when that folder exists; otherwise it gets an
    /// empty path.
    /// </summary>
    private void BrowseInto(TextBox box)
    { using var dialog = new FolderBrowserDialog(); dialog.SelectedPath = Directory.Exists(box.Text) ? box.Text : ""; if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath; }
    /// <summary>
    /// Checks run in order and each failure shows a message and returns before anything in Rule
    /// changes: required fields, destination, template, deletion filter, distinct folders, then
    /// folder creation.
    /// </summary>
    private void SaveValues()
    {
        if (string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_source.Text) || _action.SelectedItem is not Choice action || _conflict.SelectedItem is not Choice conflict) { MessageBox.Show("Nom, dossier source et options sont obligatoires."); return; }
        var needsDestination = action.Value is "move" or "copy" or "rename_move";
        var needsTemplate = action.Value is "rename" or "rename_move";
        if (needsDestination && string.IsNullOrWhiteSpace(_destination.Text)) { MessageBox.Show("Le dossier destination est obligatoire pour cette action."); return; }
        if (needsTemplate && (_nameTemplate.SelectedItem is not TemplateChoice selected || string.IsNullOrWhiteSpace(selected.Id))) { MessageBox.Show(this, "Créez ou sélectionnez un modèle de nom.", "Automatisations", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (conflict.Value == "replace" && needsDestination && _deleteDestinationMatches.Checked && string.IsNullOrWhiteSpace(_destinationDeleteFilter.Text))
        {
            MessageBox.Show("Indiquez un filtre de suppression, par exemple : Test - *.pdf", "Filtre de suppression", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var source = _source.Text.Trim(); var destination = _destination.Text.Trim();
        // The trimmed paths are compared as strings, ignoring case, so C:\In and c:\in count as
        // the same folder.
        if (needsDestination && string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("Le dossier source et le dossier destination doivent être différents."); return; }
        // Missing folders are created here. Any error aborts the save with the exception text and
        // leaves Rule untouched.
        try { Directory.CreateDirectory(source); if (needsDestination) Directory.CreateDirectory(destination); }
        catch (Exception ex) { MessageBox.Show("Impossible d'accéder aux dossiers.\n\n" + ex.Message); return; }
        // The destination text is stored even for rename, where it is unused. The deletion flag is
        // saved only for actions with a destination, and the deletion filter is emptied whenever
        // that flag is false.
        Rule.Name = _name.Text.Trim(); Rule.SourceFolder = source; Rule.DestinationFolder = destination; Rule.Filter = string.IsNullOrWhiteSpace(_filter.Text) ? "*.*" : _filter.Text.Trim(); Rule.Action = action.Value; Rule.ConflictAction = conflict.Value; Rule.DeleteDestinationMatches = needsDestination && _deleteDestinationMatches.Checked; Rule.DestinationDeleteFilter = Rule.DeleteDestinationMatches ? _destinationDeleteFilter.Text.Trim() : ""; Rule.Enabled = _enabled.Checked;
        // The selected Id is non-empty because of the earlier check, and the combo was built from
        // this same list, so First finds it. The pattern and date format are copied into the rule
        // as they are now.
        if (needsTemplate && _nameTemplate.SelectedItem is TemplateChoice chosen)
        {
            var template = _config.FileNameTemplates.First(x => x.Id == chosen.Id);
            Rule.RenameTemplateId = template.Id;
            Rule.RenamePattern = template.Pattern;
            Rule.RenameDateFormat = template.DateFormat;
        }
        else Rule.RenameTemplateId = "";
        DialogResult = DialogResult.OK;
        Close();
    }
    /// <summary>
    /// Selects the first Choice whose Value matches and falls back to index 0 when none does; an
    /// empty combo is left unchanged.
    /// </summary>
    private static void Select(ComboBox combo, string value)
    { for (var i = 0; i < combo.Items.Count; i++) if (combo.Items[i] is Choice choice && choice.Value == value) { combo.SelectedIndex = i; return; } if (combo.Items.Count > 0) combo.SelectedIndex = 0; }
    /// <summary>
    /// ToString gives the text the combo box shows, while Value is what the code stores and
    /// compares.
    /// </summary>
    private sealed class Choice(string label, string value) { public string Value { get; } = value; public string Label { get; } = label; public override string ToString() => Label; }
    private sealed class TemplateChoice(string id, string label) { public string Id { get; } = id; public string Label { get; } = label; public override string ToString() => Label; }
}
