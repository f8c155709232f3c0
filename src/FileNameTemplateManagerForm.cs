/*
 * Keeps the configuration's file-name templates editable from a grid and a modal edit dialog. The
 * manager turns each template into a read-only row sorted by name. It maps the current row back to
 * the live template through its Id. After every add, edit or delete it saves the whole
 * configuration through the store and rebuilds the grid, reselecting the template it touched. The
 * edit dialog works on its own copy and previews the resulting name through the shared Example
 * helper as the pattern or date format is typed. It will not close with OK until that preview is a
 * valid file name.
 */
namespace PelsaTor;

/// <summary>Lists, adds, edits and deletes the file-name templates; every change is saved at once through the store.</summary>
public sealed class FileNameTemplateManagerForm : Form
{
    /// <summary>
    /// The live configuration whose FileNameTemplates list is changed in place; this same object is
    /// handed to the store on every save.
    /// </summary>
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    /// <summary>
    /// Columns are declared by hand and bound by property name to TemplateRow; rows are never
    /// edited in the grid itself, only through the dialog.
    /// </summary>
    private readonly DataGridView _grid = new();
    public FileNameTemplateManagerForm(AppConfig config, ConfigStore store)
    { _config = config; _store = store; Text = "Modèles de noms"; Icon = AppIcon.Load(); Width = 860; Height = 520; StartPosition = FormStartPosition.CenterParent; BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new Font("Segoe UI", 9.5f); BuildUi(); RefreshGrid(); }
    private void BuildUi()
    { var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), BackColor = ModernUi.Background }; layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); Controls.Add(layout); layout.Controls.Add(ModernUi.PageTitle("Modèles de noms"), 0, 0);
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.RowHeadersVisible = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.AutoGenerateColumns = false; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nom", DataPropertyName = nameof(TemplateRow.Nom), FillWeight = 26 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Modèle", DataPropertyName = nameof(TemplateRow.Modèle), FillWeight = 28 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Format de date", DataPropertyName = nameof(TemplateRow.Date), FillWeight = 16 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Exemple", DataPropertyName = nameof(TemplateRow.Exemple), FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Décorations PDF", DataPropertyName = nameof(TemplateRow.Décorations), FillWeight = 22 });
        // A double-click on a header has RowIndex -1 and must not open the editor; EditTemplate
        // then works from the grid's current row.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditTemplate(); };
        ModernUi.Grid(_grid); layout.Controls.Add(_grid, 0, 1);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
        var add = ModernUi.Action("Nouveau", true, 105); var edit = ModernUi.Action("Modifier", false, 105); var remove = ModernUi.Action("Supprimer", false, 110); var close = ModernUi.Action("Fermer", false, 95);
        add.Click += (_, _) => AddTemplate(); edit.Click += (_, _) => EditTemplate(); remove.Click += (_, _) => DeleteTemplate(); close.Click += (_, _) => Close();
        buttons.Controls.Add(add); buttons.Controls.Add(edit); buttons.Controls.Add(remove); buttons.Controls.Add(close); layout.Controls.Add(buttons, 0, 2);
        ModernUi.ApplyToControlTree(this);
    }
    /// <summary>
    /// Goes from the grid row back to the template through Id rather than position, because the
    /// grid shows a sorted projection; gives null when no row is current or the Id is no longer in
    /// the configuration.
    /// </summary>
    private FileNameTemplate? Selected() => _grid.CurrentRow?.DataBoundItem is TemplateRow row ? _config.FileNameTemplates.FirstOrDefault(x => x.Id == row.Id) : null;
    /// <summary>
    /// The new template joins the list only after the dialog returns OK; its Id is passed on so the
    /// new row comes back selected.
    /// </summary>
    private void AddTemplate() { using var form = new FileNameTemplateEditForm(null); if (form.ShowDialog(this) != DialogResult.OK) return; _config.FileNameTemplates.Add(form.Template); SaveAndRefresh(form.Template.Id); }
    /// <summary>Fields are copied onto the existing instance. Rules keep the pattern they copied when they were saved.</summary>
    private void EditTemplate()
    { var template = Selected(); if (template is null) return; using var form = new FileNameTemplateEditForm(template); if (form.ShowDialog(this) != DialogResult.OK) return; var edited = form.Template;
        // Id is not copied, so the template keeps its identity and the reselect by Id finds it
        // again after the refresh.
        template.Name = edited.Name; template.Pattern = edited.Pattern; template.DateFormat = edited.DateFormat; template.PdfHeaderEnabled = edited.PdfHeaderEnabled; template.PdfHeaderText = edited.PdfHeaderText; template.PdfFooterEnabled = edited.PdfFooterEnabled; template.PdfFooterText = edited.PdfFooterText; template.PdfWatermarkEnabled = edited.PdfWatermarkEnabled; template.PdfWatermarkText = edited.PdfWatermarkText; template.PdfWatermarkOpacity = edited.PdfWatermarkOpacity; template.PdfWatermarkColorArgb = edited.PdfWatermarkColorArgb; SaveAndRefresh(template.Id); }
    /// <summary>
    /// Nothing is removed unless the user answers Yes; no Id is passed, so no row is reselected
    /// afterwards.
    /// </summary>
    private void DeleteTemplate() { var template = Selected(); if (template is null) return; if (MessageBox.Show(this, $"Supprimer le modèle « {template.Name} » ?", "Modèles de noms", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; _config.FileNameTemplates.Remove(template); SaveAndRefresh(); }
    /// <summary>
    /// Save runs first; the refresh then rebuilds the rows from the in-memory list, not from the
    /// saved file.
    /// </summary>
    private void SaveAndRefresh(string? selectedId = null) { _store.Save(_config); RefreshGrid(selectedId); }
    /// <summary>
    /// Clearing DataSource first drops the old binding before a new list of rows is bound.
    /// Decorations names only the enabled PDF options, in header, footer, watermark order: header
    /// and watermark on gives "En-tête, Filigrane", and none on gives an empty cell.
    /// </summary>
    private void RefreshGrid(string? selectedId = null)
    { _grid.DataSource = null; _grid.DataSource = _config.FileNameTemplates.OrderBy(x => x.Name).Select(x => new TemplateRow { Id = x.Id, Nom = x.Name, Modèle = x.Pattern, Date = x.DateFormat, Exemple = Example(x.Pattern, x.DateFormat), Décorations = string.Join(", ", new[] { x.PdfHeaderEnabled ? "En-tête" : null, x.PdfFooterEnabled ? "Pied de page" : null, x.PdfWatermarkEnabled ? "Filigrane" : null }.Where(d => d != null)) }).ToList();
        // Setting CurrentCell, not just Selected, is what moves CurrentRow, which Selected()
        // reads; an Id with no matching row leaves the grid's default position.
        if (selectedId is null) return; foreach (DataGridViewRow row in _grid.Rows) if (row.DataBoundItem is TemplateRow item && item.Id == selectedId) { row.Selected = true; _grid.CurrentCell = row.Cells[0]; break; } }
    /// <summary>The name the template gives "Document.pdf" today; an invalid date format gives an empty example.</summary>
    internal static string Example(string pattern, string dateFormat) { try { return NameTemplateEngine.Render(pattern, dateFormat, "Document.pdf", "Document.pdf"); } catch (FormatException) { return ""; } }
    /// <summary>
    /// Display-only projection whose property names must match the DataPropertyName values above;
    /// Id has no column but is how Selected finds the template again.
    /// </summary>
    private sealed class TemplateRow { public string Id { get; set; } = ""; public string Nom { get; set; } = ""; public string Modèle { get; set; } = ""; public string Date { get; set; } = ""; public string Exemple { get; set; } = ""; public string Décorations { get; set; } = ""; }
}

/// <summary>Edits a copy of a template, so cancelling leaves the caller's template untouched.</summary>
internal sealed class FileNameTemplateEditForm : Form
{
    private readonly TextBox _name = new(), _pattern = new(), _dateFormat = new(), _headerText = new(), _footerText = new(), _watermarkText = new();
    private readonly CheckBox _header = new() { Text = "En-tête" }, _footer = new() { Text = "Pied de page" }, _watermark = new() { Text = "Filigrane" };
    /// <summary>
    /// This 5 to 90 range is why the constructor clamps the stored opacity before assigning Value,
    /// since a NumericUpDown rejects a value outside its Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown _opacity = new() { Minimum = 5, Maximum = 90 };
    private readonly Label _example = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Watermark colour chosen through the colour dialog; it lives only here because no control
    /// displays it.
    /// </summary>
    private Color _color;
    /// <summary>
    /// The working copy, filled from the inputs only in Save, so after a cancel it still holds the
    /// values copied from the source.
    /// </summary>
    public FileNameTemplate Template { get; }
    public FileNameTemplateEditForm(FileNameTemplate? source)
    {
        // With no source, a fresh FileNameTemplate supplies the defaults, including the Id the new
        // template will keep.
        var original = source ?? new FileNameTemplate();
        // Field-by-field copy so edits never touch the caller's object; a new template property
        // must be copied here, in Save and in the manager's EditTemplate, or an edit will lose it.
        Template = new FileNameTemplate { Id = original.Id, Name = original.Name, Pattern = original.Pattern, DateFormat = original.DateFormat, PdfHeaderEnabled = original.PdfHeaderEnabled, PdfHeaderText = original.PdfHeaderText, PdfFooterEnabled = original.PdfFooterEnabled, PdfFooterText = original.PdfFooterText, PdfWatermarkEnabled = original.PdfWatermarkEnabled, PdfWatermarkText = original.PdfWatermarkText, PdfWatermarkOpacity = original.PdfWatermarkOpacity, PdfWatermarkColorArgb = original.PdfWatermarkColorArgb };
        Text = source is null ? "Nouveau modèle de nom" : "Modifier le modèle de nom"; Icon = AppIcon.Load();
        Width = 640; Height = 570; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new Font("Segoe UI", 9.5f);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 11, Padding = new Padding(22), BackColor = ModernUi.Background };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Ten fixed rows plus the percent row below give the 11 rows: name, pattern, date format,
        // placeholder hint, example, header, footer, watermark, watermark settings, PDF text hint,
        // buttons.
        foreach (var height in new[] { 44, 44, 44, 48, 34, 44, 44, 44, 44, 30 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); Controls.Add(layout);
        // Opacity 0 and colour 0 mean "not set", read by the PDF merge as 18 and gray.
        _name.Text = Template.Name; _pattern.Text = Template.Pattern; _dateFormat.Text = Template.DateFormat; _header.Checked = Template.PdfHeaderEnabled; _headerText.Text = Template.PdfHeaderText ?? ""; _footer.Checked = Template.PdfFooterEnabled; _footerText.Text = Template.PdfFooterText ?? ""; _watermark.Checked = Template.PdfWatermarkEnabled; _watermarkText.Text = Template.PdfWatermarkText ?? "";
        // Worked values: a stored opacity of 0 shows 18, 3 shows 5 and 95 shows 90; a colour of 0
        // shows gray, and any other ARGB value is used as it is.
        _opacity.Value = Math.Clamp(Template.PdfWatermarkOpacity <= 0 ? 18 : Template.PdfWatermarkOpacity, 5, 90); _color = Color.FromArgb(Template.PdfWatermarkColorArgb == 0 ? Color.Gray.ToArgb() : Template.PdfWatermarkColorArgb);
        AddRow(layout, 0, new Label { Text = "Nom" }, _name); AddRow(layout, 1, new Label { Text = "Modèle du nom" }, _pattern); AddRow(layout, 2, new Label { Text = "Format de date" }, _dateFormat);
        layout.Controls.Add(new Label { Text = NameTemplateEngine.Placeholders + " Ex. {nom_fichier}_{date}", Dock = DockStyle.Fill, ForeColor = ModernUi.Muted }, 1, 3);
        layout.Controls.Add(_example, 1, 4);
        // Each check box sits in the label column, beside the text box it enables.
        AddRow(layout, 5, _header, _headerText); AddRow(layout, 6, _footer, _footerText); AddRow(layout, 7, _watermark, _watermarkText);
        var watermarkOptions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; var colorButton = ModernUi.Action("Couleur…", false, 100);
        // Cancelling the colour dialog leaves _color as it was.
        colorButton.Click += (_, _) => { using var dialog = new ColorDialog { Color = _color, FullOpen = true }; if (dialog.ShowDialog(this) == DialogResult.OK) _color = dialog.Color; };
        _opacity.Width = 70; watermarkOptions.Controls.Add(_opacity); watermarkOptions.Controls.Add(new Label { Text = "% d'opacité", Width = 90, TextAlign = ContentAlignment.MiddleLeft, Height = 28 }); watermarkOptions.Controls.Add(colorButton);
        AddRow(layout, 8, new Label { Text = "Filigrane : réglages" }, watermarkOptions);
        layout.Controls.Add(new Label { Text = "Textes PDF : {date}  {page}  {pages}  {nom_fichier}", Dock = DockStyle.Fill, ForeColor = ModernUi.Muted }, 1, 9);
        // Right-to-left flow puts Save, added first, at the far right with Cancel to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
        var save = ModernUi.Action("Enregistrer", true, 120); var cancel = ModernUi.Action("Annuler", false, 100);
        save.Click += (_, _) => Save(); cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(save); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 1, 10);
        // Hooked before the closing calls so later typing updates the preview; the explicit calls
        // then set the first preview and enabled state from the loaded values.
        foreach (var box in new[] { _pattern, _dateFormat }) box.TextChanged += (_, _) => UpdateExample();
        foreach (var box in new[] { _header, _footer, _watermark }) box.CheckedChanged += (_, _) => UpdateEnabled();
        ModernUi.ApplyToControlTree(this); UpdateExample(); UpdateEnabled();
    }
    /// <summary>
    /// The label cell may be a CheckBox; only a real Label gets its text aligned, and only text
    /// boxes get the input style.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, int row, Control label, Control control)
    { label.Dock = DockStyle.Fill; if (label is Label text) text.TextAlign = ContentAlignment.MiddleLeft; layout.Controls.Add(label, 0, row); control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 6, 0, 6); if (control is TextBox) ModernUi.StyleInput(control); layout.Controls.Add(control, 1, row); }
    /// <summary>
    /// An empty result from Example is the only failure signal, and it is shown as an invalid date
    /// format.
    /// </summary>
    private void UpdateExample() { var example = FileNameTemplateManagerForm.Example(_pattern.Text, _dateFormat.Text); _example.Text = example.Length > 0 ? "Exemple : " + example : "Format de date invalide"; }
    /// <summary>
    /// Opacity follows the watermark box together with the watermark text.
    /// </summary>
    private void UpdateEnabled() { _headerText.Enabled = _header.Checked; _footerText.Enabled = _footer.Checked; _watermarkText.Enabled = _opacity.Enabled = _watermark.Checked; }
    private void Save()
    {
        // Name and pattern are both required; the dialog stays open if either is blank.
        if (string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_pattern.Text)) { MessageBox.Show(this, "Saisissez un nom et un modèle.", "Modèles de noms", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The example must be a valid file name: an invalid date format or one with "/" or ":" is refused here.
        var example = FileNameTemplateManagerForm.Example(_pattern.Text, _dateFormat.Text);
        if (example.Length == 0 || example.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { MessageBox.Show(this, "Le modèle ou le format de date donne un nom de fichier invalide.", "Modèles de noms", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Validation ran on the untrimmed text; trimming happens only here, and a blank date
        // format is stored as the engine's default rather than left empty.
        Template.Name = _name.Text.Trim(); Template.Pattern = _pattern.Text.Trim(); Template.DateFormat = string.IsNullOrWhiteSpace(_dateFormat.Text) ? NameTemplateEngine.DefaultDateFormat : _dateFormat.Text.Trim();
        // Header, footer and watermark texts are kept as typed, untrimmed, even when their box is
        // unchecked.
        Template.PdfHeaderEnabled = _header.Checked; Template.PdfHeaderText = _headerText.Text; Template.PdfFooterEnabled = _footer.Checked; Template.PdfFooterText = _footerText.Text; Template.PdfWatermarkEnabled = _watermark.Checked; Template.PdfWatermarkText = _watermarkText.Text; Template.PdfWatermarkOpacity = (int)_opacity.Value; Template.PdfWatermarkColorArgb = _color.ToArgb();
        // OK is the result the manager waits for before it changes its list.
        DialogResult = DialogResult.OK; Close();
    }
}
