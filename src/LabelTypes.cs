/*
 * Label format presets are edited in a modal dialog and managed in a grid window, and every
 * confirmed add, edit or delete is saved through a JSON store. The manager works on the list
 * instance its caller passes in, while the edit dialog works on a copy; on OK the manager copies
 * the fields back, saves the whole list, then rebuilds the grid and reselects the row by Id. Print
 * history is appended as one JSON object per line and shown newest first. The remaining classes
 * are plain serializable data for templates, elements, data sources and printers.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace PelsaTor
{
    /// <summary>
    /// Modal dialog that returns its result in Format only when DialogResult is OK; the caller must
    /// read Format after ShowDialog and ignore it on cancel.
    /// </summary>
    public sealed class LabelFormatEditForm : Form
    {
        private readonly TextBox _name = new();
        private readonly NumericUpDown _width = new();
        private readonly NumericUpDown _height = new();
        private readonly NumericUpDown _margin = new();
        public LabelFormatPreset Format { get; }
        public LabelFormatEditForm(LabelFormatPreset? source = null)
        {
            // Editing a copy keeps the caller's preset untouched if the dialog is cancelled; the
            // copied Id lets the manager find and reselect the same preset, while a new preset
            // gets a fresh Id from its initializer.
            Format = source is null ? new LabelFormatPreset() : new LabelFormatPreset { Id = source.Id, Name = source.Name, WidthMm = source.WidthMm, HeightMm = source.HeightMm, MarginMm = source.MarginMm };
            Text = source is null ? "Nouveau format d'étiquette" : "Modifier le format d'étiquette";
            Icon = AppIcon.Load();
            Width = 520; Height = 360; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new Font("Segoe UI", 9.5f);
            BuildUi();
        }
        private void BuildUi()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(22), BackColor = ModernUi.Background };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Four fixed 50-pixel rows hold the fields; the fifth row takes the remaining height
            // and holds the buttons.
            for (var i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            _name.Text = Format.Name; ModernUi.StyleInput(_name);
            // Margins get their own range because a zero margin is valid, while width and height
            // must be at least 5 mm.
            ConfigureNumber(_width, Format.WidthMm); ConfigureNumber(_height, Format.HeightMm); ConfigureMargin(_margin, Format.MarginMm);
            AddRow(layout, 0, "Nom", _name); AddRow(layout, 1, "Largeur (mm)", _width); AddRow(layout, 2, "Hauteur (mm)", _height); AddRow(layout, 3, "Marges (mm)", _margin);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
            var save = ModernUi.Action("Enregistrer", true, 120); var cancel = ModernUi.Action("Annuler", false, 100);
            // Cancel sets DialogResult explicitly; Save sets OK only after validation, so closing
            // through the window frame leaves the default result, which the manager treats as not
            // OK.
            save.Click += (_, _) => Save(); cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 1, 4);
            ModernUi.ApplyToControlTree(this);
        }
        /// <summary>
        /// Minimum and Maximum are set before Value, and the stored size is clamped into them,
        /// because NumericUpDown rejects a Value outside its range; a stored width of 600 mm opens
        /// as 500 mm and is saved that way if the user confirms.
        /// </summary>
        private static void ConfigureNumber(NumericUpDown box, double value) { box.DecimalPlaces = 1; box.Increment = 0.5m; box.Minimum = 5; box.Maximum = 500; box.Value = Math.Clamp((decimal)value, box.Minimum, box.Maximum); ModernUi.StyleInput(box); }
        /// <summary>
        /// Same as ConfigureNumber but with a 0–50 mm range; a stored margin of 60 mm opens as 50
        /// mm.
        /// </summary>
        private static void ConfigureMargin(NumericUpDown box, double value) { box.DecimalPlaces = 1; box.Increment = 0.5m; box.Minimum = 0; box.Maximum = 50; box.Value = Math.Clamp((decimal)value, box.Minimum, box.Maximum); ModernUi.StyleInput(box); }
        private static void AddRow(TableLayoutPanel layout, int row, string label, Control control)
        { layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = ModernUi.Text, TextAlign = ContentAlignment.MiddleLeft }, 0, row); control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 6, 0, 6); layout.Controls.Add(control, 1, row); }
        /// <summary>
        /// A blank or whitespace-only name keeps the dialog open with a message and changes nothing
        /// in Format.
        /// </summary>
        private void Save()
        { if (string.IsNullOrWhiteSpace(_name.Text)) { MessageBox.Show(this, "Saisissez un nom pour le format.", "Formats d'étiquettes", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The margin is capped just under half the smaller side so some printable area always
            // remains: for 57 × 32 mm the cap is 32 / 2 − 0.1 = 15.9, so an entered 20 mm margin
            // is saved as 15.9 mm; Math.Max keeps the cap from going negative.
            Format.Name = _name.Text.Trim(); Format.WidthMm = (double)_width.Value; Format.HeightMm = (double)_height.Value; var maximumMargin = Math.Max(0, Math.Min(Format.WidthMm, Format.HeightMm) / 2 - .1); Format.MarginMm = Math.Min((double)_margin.Value, maximumMargin); DialogResult = DialogResult.OK; Close(); }
    }

    /// <summary>
    /// Changes to the list are made in place, so the caller's list reflects every add, edit and
    /// delete after the window closes.
    /// </summary>
    public sealed class LabelFormatManagerForm : Form
    {
        private readonly LabelFormatStore _store;
        /// <summary>
        /// Same instance the caller passed in; it is the data the store saves, and the grid only
        /// shows projections of it.
        /// </summary>
        private readonly List<LabelFormatPreset> _formats;
        private readonly DataGridView _grid = new();
        public LabelFormatManagerForm(LabelFormatStore store, List<LabelFormatPreset> formats)
        { _store = store; _formats = formats; Text = "Formats d'étiquettes"; Icon = AppIcon.Load(); Width = 760; Height = 520; StartPosition = FormStartPosition.CenterParent; BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new Font("Segoe UI", 9.5f); BuildUi(); RefreshGrid(); }
        private void BuildUi()
        { var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), BackColor = ModernUi.Background }; layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); Controls.Add(layout); layout.Controls.Add(ModernUi.PageTitle("Formats d'étiquettes"), 0, 0);
            _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.RowHeadersVisible = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.AutoGenerateColumns = false; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nom", DataPropertyName = nameof(FormatRow.Nom), FillWeight = 42 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Largeur", DataPropertyName = nameof(FormatRow.Largeur), FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hauteur", DataPropertyName = nameof(FormatRow.Hauteur), FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Marges", DataPropertyName = nameof(FormatRow.Marges), FillWeight = 16 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Dimensions", DataPropertyName = nameof(FormatRow.Dimensions), FillWeight = 28 });
            ModernUi.Grid(_grid); layout.Controls.Add(_grid, 0, 1);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
            var add = ModernUi.Action("Nouveau", true, 105); var edit = ModernUi.Action("Modifier", false, 105); var remove = ModernUi.Action("Supprimer", false, 110); var close = ModernUi.Action("Fermer", false, 95);
            add.Click += (_, _) => AddFormat(); edit.Click += (_, _) => EditFormat(); remove.Click += (_, _) => DeleteFormat(); close.Click += (_, _) => Close();
            buttons.Controls.Add(add); buttons.Controls.Add(edit); buttons.Controls.Add(remove); buttons.Controls.Add(close); layout.Controls.Add(buttons, 0, 2);
            ModernUi.ApplyToControlTree(this);
        }
        /// <summary>
        /// The grid is bound to FormatRow projections rather than presets, so the current row is
        /// mapped back to its preset by Id; this returns null when no row is current or the Id is
        /// no longer in the list.
        /// </summary>
        private LabelFormatPreset? Selected() => _grid.CurrentRow?.DataBoundItem is FormatRow row ? _formats.FirstOrDefault(x => x.Id == row.Id) : null;
        private void AddFormat() { using var form = new LabelFormatEditForm(); if (form.ShowDialog(this) != DialogResult.OK) return; _formats.Add(form.Format); SaveAndRefresh(form.Format.Id); }
        /// <summary>
        /// Fields are copied into the existing object instead of replacing it, so the list keeps
        /// the same instance and the Id stays unchanged.
        /// </summary>
        private void EditFormat() { var format = Selected(); if (format is null) return; using var form = new LabelFormatEditForm(format); if (form.ShowDialog(this) != DialogResult.OK) return; format.Name = form.Format.Name; format.WidthMm = form.Format.WidthMm; format.HeightMm = form.Format.HeightMm; format.MarginMm = form.Format.MarginMm; SaveAndRefresh(format.Id); }
        /// <summary>
        /// Deletion needs a Yes answer; afterwards no Id is passed, so the rebuilt grid has no
        /// preset reselected.
        /// </summary>
        private void DeleteFormat() { var format = Selected(); if (format is null) return; if (MessageBox.Show(this, $"Supprimer le format « {format.Name} » ?", "Formats d'étiquettes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; _formats.Remove(format); SaveAndRefresh(); }
        /// <summary>
        /// The whole list is written before the grid is rebuilt; if Save throws, the in-memory list
        /// has already changed but the grid is not refreshed.
        /// </summary>
        private void SaveAndRefresh(string? selectedId = null) { _store.Save(_formats); RefreshGrid(selectedId); }
        /// <summary>
        /// DataSource is cleared first to force a full rebind to the new projection list, which is
        /// sorted by name; the "0.#" format shows 57 as "57" and 57.5 as "57.5"; the loop selects
        /// the first row whose Id matches and makes it current so the selection is visible.
        /// </summary>
        private void RefreshGrid(string? selectedId = null)
        { _grid.DataSource = null; _grid.DataSource = _formats.OrderBy(x => x.Name).Select(x => new FormatRow { Id = x.Id, Nom = x.Name, Largeur = $"{x.WidthMm:0.#} mm", Hauteur = $"{x.HeightMm:0.#} mm", Marges = $"{x.MarginMm:0.#} mm", Dimensions = $"{x.WidthMm:0.#} × {x.HeightMm:0.#} mm" }).ToList(); if (selectedId is null) return; foreach (DataGridViewRow row in _grid.Rows) if (row.DataBoundItem is FormatRow item && item.Id == selectedId) { row.Selected = true; _grid.CurrentCell = row.Cells[0]; break; } }
        /// <summary>
        /// Display-only row holding preformatted strings; Id has no bound column, so it stays
        /// hidden but is used to find the matching preset.
        /// </summary>
        private sealed class FormatRow { public string Id { get; set; } = ""; public string Nom { get; set; } = ""; public string Largeur { get; set; } = ""; public string Hauteur { get; set; } = ""; public string Marges { get; set; } = ""; public string Dimensions { get; set; } = ""; }
    }
    /// <summary>
    /// Defaults describe a 57 × 32 mm label with 2 mm margins; the Id is a GUID in "N" format (32
    /// hex digits, no hyphens) and is kept across edits. ToString gives text like "Nom — 57 × 32
    /// mm".
    /// </summary>
    public sealed class LabelFormatPreset
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Nouveau format";
        public double WidthMm { get; set; } = 57;
        public double HeightMm { get; set; } = 32;
        public double MarginMm { get; set; } = 2;
        public override string ToString() => $"{Name} — {WidthMm:0.#} × {HeightMm:0.#} mm";
    }

    /// <summary>
    /// Reads and writes the whole preset list as a single JSON array in the file at
    /// AppPaths.LabelFormatsPath.
    /// </summary>
    public sealed class LabelFormatStore
    {
        /// <summary>
        /// A missing file or a literal null yield an empty list. A file that cannot be read or parsed
        /// throws, so that it is never saved over as if it held no formats. Property names are
        /// matched case-insensitively when reading.
        /// </summary>
        public List<LabelFormatPreset> Load()
        { try { return File.Exists(AppPaths.LabelFormatsPath) ? JsonSerializer.Deserialize<List<LabelFormatPreset>>(File.ReadAllText(AppPaths.LabelFormatsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [] : []; } catch (Exception ex) { throw new InvalidOperationException("Le fichier des formats d'étiquettes est illisible : " + ex.Message, ex); } }
        /// <summary>
        /// Creates the folder if needed, then overwrites the file with the full indented list, so
        /// the file always matches the list passed in.
        /// </summary>
        public void Save(IReadOnlyCollection<LabelFormatPreset> formats) { Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LabelFormatsPath)!); var json = JsonSerializer.Serialize(formats, new JsonSerializerOptions { WriteIndented = true }); File.WriteAllText(AppPaths.LabelFormatsPath, json); }
    }
    public sealed class LabelHistoryItem
    {
        public DateTime Date { get; set; }
        public string TemplateName { get; set; } = "";
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; }
        public string Result { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// History is stored as JSON Lines, one entry per line; the lock serializes Add, ReadRecent and
    /// Clear only among callers sharing this instance.
    /// </summary>
    public sealed class LabelHistoryStore
    {
        private readonly object _sync = new();
        /// <summary>
        /// Appending keeps earlier entries without rewriting the file, and AppendAllText creates
        /// the file on the first call.
        /// </summary>
        public void Add(LabelHistoryItem item)
        { lock (_sync) File.AppendAllText(AppPaths.LabelHistoryPath, JsonSerializer.Serialize(item) + Environment.NewLine); }
        /// <summary>
        /// Lines are reversed so the newest entries come first, and then max of them are taken;
        /// Reverse buffers every line, so the cost grows with the file size. A line that fails to
        /// parse, or that holds a literal null, is dropped instead of failing the whole read.
        /// </summary>
        public List<LabelHistoryItem> ReadRecent(int max = 1000)
        { lock (_sync) { if (!File.Exists(AppPaths.LabelHistoryPath)) return []; return File.ReadLines(AppPaths.LabelHistoryPath).Reverse().Take(max).Select(line => { try { return JsonSerializer.Deserialize<LabelHistoryItem>(line); } catch { return null; } }).Where(x => x is not null).Cast<LabelHistoryItem>().ToList(); } }
        /// <summary>
        /// Clearing deletes the file; the next Add starts a new one.
        /// </summary>
        public void Clear() { lock (_sync) if (File.Exists(AppPaths.LabelHistoryPath)) File.Delete(AppPaths.LabelHistoryPath); }
    }

    /// <summary>
    /// Read-only window that shows up to 2000 of the newest history entries.
    /// </summary>
    public sealed class LabelHistoryForm : Form
    {
        public LabelHistoryForm(LabelHistoryStore store)
        { Text = "Historique des étiquettes"; Icon = AppIcon.Load(); Width = 900; Height = 560; MinimumSize = new Size(700, 420); StartPosition = FormStartPosition.CenterParent; BackColor = ModernUi.Background; ForeColor = ModernUi.Text; var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill }; ModernUi.Grid(grid);
            // Anonymous-type properties become the grid columns, so their names are the French
            // headers; only a Result of exactly "OK" shows as "Réussie", and any other value,
            // including empty, shows as "Erreur".
            grid.DataSource = store.ReadRecent(2000).Select(x => new { Date = x.Date.ToString("dd/MM/yyyy HH:mm:ss"), Modèle = x.TemplateName, Imprimante = x.PrinterName, Exemplaires = x.Copies, Résultat = x.Result == "OK" ? "Réussie" : "Erreur", Message = x.Message }).ToList(); Controls.Add(grid); ModernUi.ApplyToControlTree(this); }
    }

    /// <summary>
    /// Item placed on a label, with position and size in millimetres; which other properties apply
    /// depends on Type.
    /// </summary>
    public sealed class LabelElement
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public LabelElementType Type { get; set; }
        public double Xmm { get; set; } = 2;
        public double Ymm { get; set; } = 2;
        public double WidthMm { get; set; } = 30;
        public double HeightMm { get; set; } = 8;
        public string Value { get; set; } = "Texte";
        public int FontSizePt { get; set; } = 10;
        public bool Bold { get; set; }
        public bool WhiteText { get; set; }
        public bool Filled { get; set; }
        public int Rotation { get; set; }
        public bool ShowBarcodeText { get; set; } = true;
        /// <summary>
        /// Positions and alignments are kept as free-form strings with "left" as the default, so
        /// any other value comes through serialization unchanged.
        /// </summary>
        public string HorizontalPosition { get; set; } = "left";
        public string TextAlignment { get; set; } = "left";
    }

    /// <summary>
    /// Describes an external data file for a template; ColumnCount and ColumnNames are stored
    /// separately, and HasHeader defaults to false.
    /// </summary>
    public sealed class LabelDataSourceDefinition
    {
        public bool Enabled { get; set; }
        public string FileType { get; set; } = "csv";
        public string Separator { get; set; } = ";";
        public List<string> ColumnNames { get; set; } = [];
        public int ColumnCount { get; set; }
        public bool HasHeader { get; set; }
    }

    /// <summary>
    /// Label layout with its own size, margin, resolution and rotation; new templates start at the
    /// same 57 × 32 mm with a 2 mm margin as new presets.
    /// </summary>
    public sealed class LabelTemplate
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Nouveau modèle";
        public double WidthMm { get; set; } = 57;
        public double HeightMm { get; set; } = 32;
        public double MarginMm { get; set; } = 2;
        public int Dpi { get; set; } = 203;
        public int Rotation { get; set; } = 0;
        public LabelDataSourceDefinition DataSource { get; set; } = new();
        public List<LabelElement> Elements { get; set; } = [];
    }
    /// <summary>
    /// Network printer settings with default media size matching the default label size; IsDefault
    /// is a plain flag, and nothing in this class limits it to one printer.
    /// </summary>
    public sealed class LabelPrinter
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Zebra";
        public string Language { get; set; } = "zpl";
        public string IpAddress { get; set; } = "";
        public int Port { get; set; } = 9100;
        public int Dpi { get; set; } = 203;
        public double MediaWidthMm { get; set; } = 57;
        public double MediaHeightMm { get; set; } = 32;
        public bool IsDefault { get; set; }
    }
}
