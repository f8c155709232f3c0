/*
 * Shows the PDF merge templates held in the shared AppConfig and lets the user add, edit,
 * duplicate or delete them. Each action changes _config.PdfMergeTemplates in place, writes the
 * whole config through ConfigStore.Save, then rebuilds the grid with Reload. The affected
 * template's Id is passed to Reload so that its row is selected again. The grid holds Row
 * snapshots rather than the templates, and Selected maps the current row back to the live template
 * by Id.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor;

public sealed class PdfMergeTemplateManagerForm : Form
{
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    private readonly DataGridView _grid = new();

    public PdfMergeTemplateManagerForm(AppConfig config, ConfigStore store)
    {
        _config = config; _store = store;
        Text = "Modèles de fusion PDF"; Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 480); Size = new Size(860, 560);
        BackColor = ModernUi.Background;
        BuildUi();
        Reload();
    }

    private void BuildUi()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(16), BackColor = ModernUi.Background };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(layout);

        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false; _grid.AutoGenerateColumns = false; _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(Row.Name), HeaderText = "Modèle", FillWeight = 38 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(Row.DocumentsText), HeaderText = "Documents", FillWeight = 20 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(Row.OutputNamePattern), HeaderText = "Nom du fichier de sortie", FillWeight = 42 });
        layout.Controls.Add(_grid, 0, 0);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 7, 0, 0) };
        var add = ModernUi.Action("Ajouter", true, 105); add.Click += (_, _) => AddTemplate();
        var edit = ModernUi.Action("Modifier", false, 105); edit.Click += (_, _) => EditTemplate();
        var duplicate = ModernUi.Action("Dupliquer", false, 105); duplicate.Click += (_, _) => DuplicateTemplate();
        var remove = ModernUi.Action("Supprimer", false, 105); remove.Click += (_, _) => DeleteTemplate();
        var close = ModernUi.Action("Fermer", false, 105); close.Click += (_, _) => Close();
        buttons.Controls.AddRange(new Control[] { add, edit, duplicate, remove, close });
        layout.Controls.Add(buttons, 0, 1);
        // A RowIndex of -1 is the header row, so double-clicking a column header does not open the
        // editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditTemplate(); };
    }

    /// <summary>
    /// Matches by Id because the grid holds copies. It returns null when no row is current or the
    /// template is no longer in the config.
    /// </summary>
    private PdfMergeTemplate? Selected() => _grid.CurrentRow?.DataBoundItem is Row r ? _config.PdfMergeTemplates.FirstOrDefault(x => x.Id == r.Id) : null;
    private void AddTemplate()
    {
        using var dialog = new PdfMergeTemplateEditForm(null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The config is saved only after the dialog returns OK, so cancelling leaves both the list
        // and the stored config unchanged.
        _config.PdfMergeTemplates.Add(dialog.Template); _store.Save(_config); Reload(dialog.Template.Id);
    }
    private void EditTemplate()
    {
        var selected = Selected(); if (selected is null) return;
        using var dialog = new PdfMergeTemplateEditForm(selected);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's Template replaces the entry at its old position. If the Id is no longer
        // found (index -1), nothing is replaced, but the config is still saved and reloaded.
        var index = _config.PdfMergeTemplates.FindIndex(x => x.Id == selected.Id); if (index >= 0) _config.PdfMergeTemplates[index] = dialog.Template;
        _store.Save(_config); Reload(dialog.Template.Id);
    }
    private void DuplicateTemplate()
    {
        var source = Selected(); if (source is null) return;
        // Fresh Ids for the copy and for each of its documents keep it apart from the source,
        // since lookups and deletion match by Id. For example, a template named "Facture" becomes
        // "Facture - Copie".
        var copy = PdfMergeTemplateEditForm.Clone(source); copy.Id = Guid.NewGuid().ToString("N"); copy.Name += " - Copie";
        foreach (var doc in copy.Documents) doc.Id = Guid.NewGuid().ToString("N");
        _config.PdfMergeTemplates.Add(copy); _store.Save(_config); Reload(copy.Id);
    }
    private void DeleteTemplate()
    {
        var selected = Selected(); if (selected is null) return;
        if (MessageBox.Show(this, $"Supprimer le modèle « {selected.Name} » ?", "Modèles de fusion PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // RemoveAll drops every entry with that Id. Reload gets no Id afterwards, so no row is
        // explicitly reselected.
        _config.PdfMergeTemplates.RemoveAll(x => x.Id == selected.Id); _store.Save(_config); Reload();
    }
    private void Reload(string? selectedId = null)
    {
        // Rows are sorted by Name, so grid order can differ from list order. The document count is
        // shown as text.
        _grid.DataSource = _config.PdfMergeTemplates.OrderBy(x => x.Name)
            .Select(x => new Row(x.Id, x.Name, x.Documents.Count.ToString(), x.OutputNamePattern)).ToList();
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            // Setting CurrentCell moves the current row, which Selected reads. Setting
            // row.Selected alone would only highlight the row.
            foreach (DataGridViewRow row in _grid.Rows)
                if (row.DataBoundItem is Row r && r.Id == selectedId) { row.Selected = true; _grid.CurrentCell = row.Cells[0]; break; }
        }
    }
    /// <summary>
    /// The property names match the DataPropertyName values of the three grid columns.
    /// </summary>
    private sealed record Row(string Id, string Name, string DocumentsText, string OutputNamePattern);
}
