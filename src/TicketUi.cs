/*
 * Edits a single ticket element in a modal dialog, keeps a printing history file and shows that
 * history in a grid. The constructor calls BuildUi, which first copies the element's values into
 * every input through ConfigureInputs, then places only the rows that suit the element type. Save
 * writes all inputs back to the same element object and closes with OK, while Annuler closes with
 * Cancel and leaves the element untouched. History records are appended as JSON lines under a lock
 * and read back newest first for a read-only grid.
 */
using System.Text.Json;

namespace PelsaTor;

public sealed class TicketElementEditForm : Form
{
    /// <summary>
    /// Edited in place, but only by Save; cancelling leaves it unchanged.
    /// </summary>
    private readonly TicketElement _element;
    private readonly LabelDataSourceDefinition? _dataSource;
    /// <summary>
    /// Set when the date rows are built and whenever the source combo changes; Save reads it to
    /// choose between a column token and a format.
    /// </summary>
    private bool _dateUsesFile;
    /// <summary>
    /// For text, barcode and QR elements this is the visible content box. For date and time
    /// elements it is never shown and holds only the column token.
    /// </summary>
    private readonly TextBox _value = new();
    private readonly ComboBox _format = new();
    private readonly ComboBox _alignment = new();
    private readonly CheckBox _bold = new();
    private readonly ComboBox _scale = new();
    private readonly NumericUpDown _feed = new();
    private readonly NumericUpDown _imageWidth = new();
    private readonly CheckBox _showBarcodeText = new();

    public TicketElementEditForm(TicketElement element, LabelDataSourceDefinition? dataSource = null)
    {
        _element = element; _dataSource = dataSource;
        Text = "Élément du ticket — " + TypeName(_element.Type); Icon = AppIcon.Load(); Width = 620; Height = 500; MinimumSize = new(560, 420);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new("Segoe UI", 9.5f);
        BuildUi();
    }

    private void BuildUi()
    {
        ConfigureInputs();
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new(22), BackColor = ModernUi.Background };
        outer.RowStyles.Add(new(SizeType.Percent, 100)); outer.RowStyles.Add(new(SizeType.Absolute, 54));
        Controls.Add(outer);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ModernUi.Background };
        outer.Controls.Add(scroll, 0, 0);
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 0, BackColor = ModernUi.Background, Margin = new(0), Padding = new(0) };
        fields.ColumnStyles.Add(new(SizeType.Absolute, 175)); fields.ColumnStyles.Add(new(SizeType.Percent, 100));
        scroll.Controls.Add(fields);
        // Separator has no case, so its dialog shows only the two buttons.
        switch (_element.Type) {
            case TicketElementType.Text:
                AddContentRows(fields);
                AddRow(fields, "Position horizontale", _alignment);
                AddRow(fields, "Style", _bold);
                AddRow(fields, "Taille du texte", _scale);
                break;
            case TicketElementType.Date: case TicketElementType.Time: case TicketElementType.DateTime:
                AddDateTimeRows(fields);
                AddRow(fields, "Position horizontale", _alignment);
                AddRow(fields, "Style", _bold);
                AddRow(fields, "Taille du texte", _scale);
                break;
            case TicketElementType.Image:
                // Only the file name is shown; the form cannot change the image path.
                AddRow(fields, "Image", StaticValue(string.IsNullOrWhiteSpace(_element.Value) ? "Aucune image" : Path.GetFileName(_element.Value)));
                AddRow(fields, "Position horizontale", _alignment);
                AddRow(fields, "Largeur (points)", _imageWidth);
                break;
            case TicketElementType.Barcode128:
                AddContentRows(fields); AddRow(fields, "Position horizontale", _alignment); AddRow(fields, "Texte lisible", _showBarcodeText); break;
            case TicketElementType.QrCode:
                AddContentRows(fields); AddRow(fields, "Position horizontale", _alignment); break;
            case TicketElementType.Feed:
                AddRow(fields, "Nombre de lignes", _feed); break;
        }
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new(0, 10, 0, 0) };
        Button save = ModernUi.Action("Enregistrer", true, 120), cancel = ModernUi.Action("Annuler", false, 100);
        save.Click += (_, _) => Save();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        actions.Controls.Add(save); actions.Controls.Add(cancel);
        outer.Controls.Add(actions, 0, 1);
        ModernUi.ApplyToControlTree(this);
    }

    private void ConfigureInputs()
    {
        _value.Text = _element.Value; ModernUi.StyleInput(_value);
        _alignment.DropDownStyle = ComboBoxStyle.DropDownList; _alignment.Items.AddRange(["Gauche", "Centré", "Droite", "Libre"]);
        // Any alignment string it does not recognise selects Gauche, so Save then writes "left".
        _alignment.SelectedIndex = _element.Alignment == "center" ? 1 : _element.Alignment == "right" ? 2 : _element.Alignment == "free" ? 3 : 0;
        ModernUi.StyleInput(_alignment);
        _bold.Text = "Gras"; _bold.Checked = _element.Bold; _bold.AutoSize = true; _bold.ForeColor = ModernUi.Text;
        _scale.DropDownStyle = ComboBoxStyle.DropDownList; _scale.Items.AddRange(["Normale (1×)", "Grande (2×)", "Très grande (3×)", "Maximale (4×)"]);
        // Out-of-range scales are pulled into 1..4 before conversion to an index. For example, 0
        // selects index 0 and 7 selects index 3.
        _scale.SelectedIndex = Math.Clamp(_element.TextScale, 1, 4) - 1; ModernUi.StyleInput(_scale);
        _feed.Minimum = 1; _feed.Maximum = 12; _feed.Value = Math.Clamp(_element.FeedLines, 1, 12); ModernUi.StyleInput(_feed);
        // The width must lie in 64..576 dots, in steps of 8; a stored 1000 shows as 576.
        _imageWidth.Minimum = 64; _imageWidth.Maximum = 576; _imageWidth.Increment = 8; _imageWidth.Value = Math.Clamp(_element.ImageWidthDots, 64, 576); ModernUi.StyleInput(_imageWidth);
        _showBarcodeText.Text = "Afficher le texte sous le code-barres"; _showBarcodeText.Checked = _element.ShowBarcodeText; _showBarcodeText.AutoSize = true; _showBarcodeText.ForeColor = ModernUi.Text;
        _format.DropDownStyle = ComboBoxStyle.DropDownList;
        string[] formats = _element.Type switch {
            TicketElementType.Date => DynamicTextFormatter.DateFormats(),
            TicketElementType.Time => DynamicTextFormatter.TimeFormats(),
            TicketElementType.DateTime => DynamicTextFormatter.DateTimeFormats(),
            _ => []
        };
        foreach (var format in formats) _format.Items.Add(new FormatChoice(format, DynamicTextFormatter.Example(format)));
        // A stored value that is not one of the formats, such as "{col2}", falls back to the first
        // format. A non-date type has no formats, so the fallback is "".
        var selected = formats.Contains(_element.Value) ? _element.Value : formats.FirstOrDefault() ?? "";
        for (var i = 0; i < _format.Items.Count; i++)
            if (((FormatChoice)_format.Items[i]!).Format == selected) { _format.SelectedIndex = i; break; }
        // Fallback selection in case no item matched the chosen format.
        if (_format.SelectedIndex < 0 && _format.Items.Count > 0) _format.SelectedIndex = 0;
        ModernUi.StyleInput(_format);
    }

    private void AddContentRows(TableLayoutPanel fields)
    {
        AddRow(fields, "Contenu", _value);
        // The column picker is added only when the data source is enabled and has at least one
        // column.
        if (_dataSource is { Enabled: true, ColumnCount: > 0 })
            AddDataColumnPicker(fields, "Contenu du fichier");
    }

    private void AddDateTimeRows(TableLayoutPanel fields)
    {
        var hasFileSource = _dataSource is { Enabled: true, ColumnCount: > 0 };
        var fileMode = IsColumnToken(_element.Value);
        _dateUsesFile = fileMode;
        var source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        source.Items.Add("Date / heure actuelle");
        if (hasFileSource) source.Items.Add("Contenu du fichier");
        // Index 1 exists only when there is a file source. A stored token without a source
        // therefore opens in current-date mode, and the call at the end resets _dateUsesFile to
        // false.
        source.SelectedIndex = hasFileSource && fileMode ? 1 : 0;
        ModernUi.StyleInput(source);
        AddRow(fields, "Valeur", source);
        var formatLabel = FieldLabel("Format");
        // Added by hand rather than through AddRow so the label reference can be hidden in file
        // mode.
        int formatRowIndex = fields.RowCount++;
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        fields.Controls.Add(formatLabel, 0, formatRowIndex);
        _format.Dock = DockStyle.Fill; _format.Margin = new(0, 5, 0, 5);
        fields.Controls.Add(_format, 1, formatRowIndex);
        Control? filePicker = null;
        if (hasFileSource)
        {
            filePicker = CreateDataColumnPicker();
            AddRow(fields, "Contenu du fichier", filePicker);
        }

        var preview = StaticValue(fileMode ? _element.Value : DynamicTextFormatter.Example(CurrentFormat()), true);
        AddRow(fields, "Aperçu", preview);
        // In file mode the token is the content and is kept in _value for Save; _value itself is
        // never placed in this form, so only the Insérer button changes it. A stored format is not
        // content, so Insérer then starts from an empty box.
        _value.Text = fileMode ? _element.Value : "";

        // Switches between format mode and file mode by showing either the format row or the
        // column picker. The preview then shows the token held in _value or an example of the
        // chosen format.
        void UpdateSourceMode()
        {
            bool useFile = source.SelectedIndex == 1;
            _dateUsesFile = useFile;
            formatLabel.Visible = !useFile; _format.Visible = !useFile;
            if (filePicker is not null) filePicker.Visible = useFile;
            preview.Text = useFile ? _value.Text : DynamicTextFormatter.Example(CurrentFormat());
        }

        source.SelectedIndexChanged += (_, _) => UpdateSourceMode();
        // The preview follows the format only in current-date mode.
        _format.SelectedIndexChanged += (_, _) => { if (source.SelectedIndex == 0) preview.Text = DynamicTextFormatter.Example(CurrentFormat()); };
        source.Tag = "date-source";
        // Applies the initial visibility and preview before the dialog is shown.
        UpdateSourceMode();
    }

    /// <summary>
    /// Leading spaces are ignored and case does not matter: "  {COL3}" passes, "col3" does not.
    /// Only the prefix is checked.
    /// </summary>
    private static bool IsColumnToken(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith("{col", StringComparison.OrdinalIgnoreCase);

    private static void AddRow(TableLayoutPanel layout, string label, Control control)
    {
        // The post-increment yields the old count as the new row index; every row is a fixed 46
        // pixels high.
        int row = layout.RowCount++;
        layout.RowStyles.Add(new(SizeType.Absolute, 46));
        layout.Controls.Add(FieldLabel(label), 0, row);
        control.Dock = DockStyle.Fill; control.Margin = new(0, 5, 0, 5);
        layout.Controls.Add(control, 1, row);
    }

    private static Label FieldLabel(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = ModernUi.Text, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new(0) };
    private static Label StaticValue(string text, bool muted = false) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = muted ? ModernUi.Muted : ModernUi.Text, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new(0) };

    /// <summary>
    /// When nothing is selected, the first format for the element type is used; other types get "".
    /// </summary>
    private string CurrentFormat() => _format.SelectedItem is FormatChoice choice
        ? choice.Format
        : _element.Type switch { TicketElementType.Date => DynamicTextFormatter.DateFormats()[0], TicketElementType.Time => DynamicTextFormatter.TimeFormats()[0], TicketElementType.DateTime => DynamicTextFormatter.DateTimeFormats()[0], _ => "" };

    private void AddDataColumnPicker(TableLayoutPanel fields, string label)
    {
        AddRow(fields, label, CreateDataColumnPicker());
    }

    private Control CreateDataColumnPicker()
    {
        // Column names are prepared before ColumnNames is indexed below. Callers reach this only
        // after checking that _dataSource is enabled and has columns.
        LabelDataSourceService.EnsureColumnNames(_dataSource!);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new(0),
            Padding = new(0)
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new(SizeType.Absolute, 100));

        var columns = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            Margin = new(0, 0, 8, 0)
        };
        for (int i = 0; i < _dataSource!.ColumnCount; i++)
        {
            string column = $"Colonne {i + 1}";
            string name = _dataSource.ColumnNames[i];
            // Column 2 named "Prix" shows as "Colonne 2 — Prix". A name equal to "colonne 2",
            // ignoring case, shows only "Colonne 2".
            columns.Items.Add(string.Equals(name, column, StringComparison.OrdinalIgnoreCase)
                ? column
                : $"{column} — {name}");
        }
        if (columns.Items.Count > 0) columns.SelectedIndex = 0;
        ModernUi.StyleInput(columns);

        var insert = ModernUi.Action("Insérer", false, 90);
        insert.Dock = DockStyle.Fill;
        insert.Margin = new(0);
        insert.Click += (_, _) =>
        {
            if (columns.SelectedIndex < 0) return;
            // One-based token: the first item gives "{col1}". The doubled braces emit literal
            // braces.
            string token = $"{{col{columns.SelectedIndex + 1}}}";
            int start = _value.SelectionStart;
            int length = _value.SelectionLength;
            string text = _value.Text ?? "";
            // The token replaces the current selection, or is inserted at the caret. For example,
            // "A B" with the caret at 2 becomes "A {col1}B", and the caret is then placed after
            // the token.
            _value.Text = text.Remove(start, length).Insert(start, token);
            _value.SelectionStart = start + token.Length;
            _value.SelectionLength = 0;
            _value.Focus();
        };

        layout.Controls.Add(columns, 0, 0);
        layout.Controls.Add(insert, 1, 0);
        return layout;
    }

    private void Save()
    {
        // Date types keep a token only in file mode and only if the text really is one; otherwise
        // they store the selected format. Separator, Feed and Image keep their stored Value, and
        // all other types take the content box text.
        _element.Value = _element.Type is TicketElementType.Date or TicketElementType.Time or TicketElementType.DateTime
            ? (_dateUsesFile && IsColumnToken(_value.Text) ? _value.Text : CurrentFormat())
            : _element.Type is TicketElementType.Separator or TicketElementType.Feed or TicketElementType.Image
                ? _element.Value
                : _value.Text;
        _element.Alignment = _alignment.SelectedIndex == 1 ? "center" : _alignment.SelectedIndex == 2 ? "right" : _alignment.SelectedIndex == 3 ? "free" : "left";
        _element.Bold = _bold.Checked;
        // Guards against a missing selection: index -1 would give 0, which becomes 1.
        _element.TextScale = Math.Max(1, _scale.SelectedIndex + 1);
        // Every field is written whatever the type. Inputs that were not shown still hold the
        // values loaded in ConfigureInputs, so those values come back clamped but otherwise
        // unchanged.
        _element.FeedLines = (int)_feed.Value;
        _element.ImageWidthDots = (int)_imageWidth.Value;
        _element.ShowBarcodeText = _showBarcodeText.Checked;
        DialogResult = DialogResult.OK; Close();
    }

    private static string TypeName(TicketElementType type) => type switch {
        TicketElementType.Date => "Date",
        TicketElementType.Time => "Heure",
        TicketElementType.DateTime => "Date + heure",
        TicketElementType.Image => "Image / logo",
        TicketElementType.Barcode128 => "Code-barres Code 128",
        TicketElementType.QrCode => "QR Code",
        TicketElementType.Separator => "Séparateur",
        TicketElementType.Feed => "Espace",
        _ => "Texte"
    };

    /// <summary>
    /// The combo box displays items through ToString, for example the example text followed by the
    /// format in parentheses.
    /// </summary>
    private sealed record FormatChoice(string Format, string Example)
    {
        public override string ToString() => Example + "  (" + Format + ")";
    }
}
/// <summary>
/// One printing attempt. The grid shows a Result of "OK" as a success and any other value as an
/// error.
/// </summary>
public sealed class TicketHistoryItem
{
    public DateTime Date { get; set; }
    public string TemplateName { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public int Copies { get; set; }
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
}
public sealed class TicketHistoryStore
{
    /// <summary>
    /// Serialises file access only among callers that share this instance.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Creates the data folder first, then appends one JSON object per line.
    /// </summary>
    public void Add(TicketHistoryItem item) { lock (_sync) { Directory.CreateDirectory(AppPaths.DataRoot); File.AppendAllText(AppPaths.TicketHistoryPath, JsonSerializer.Serialize(item) + Environment.NewLine); } }
    /// <summary>
    /// Reads every line, reverses them so the newest come first and keeps the first max lines.
    /// Lines that fail to parse, or parse to null, are then dropped, so fewer than max items can be
    /// returned. A missing file yields an empty list.
    /// </summary>
    public List<TicketHistoryItem> ReadRecent(int max = 2000)
    { lock (_sync) { if (!File.Exists(AppPaths.TicketHistoryPath)) return []; return File.ReadLines(AppPaths.TicketHistoryPath).Reverse().Take(max).Select(line => { try { return JsonSerializer.Deserialize<TicketHistoryItem>(line); } catch { return null; } }).Where(x => x is not null).Cast<TicketHistoryItem>().ToList(); } }
    /// <summary>
    /// Deletes the whole file; the next Add recreates it.
    /// </summary>
    public void Clear() { lock (_sync) { if (File.Exists(AppPaths.TicketHistoryPath)) File.Delete(AppPaths.TicketHistoryPath); } }
}
public sealed class TicketHistoryForm : Form
{
    public TicketHistoryForm(TicketHistoryStore store)
    {
        Text = "Historique des tickets"; Icon = AppIcon.Load(); Width = 900; Height = 560; MinimumSize = new(700, 420); StartPosition = FormStartPosition.CenterParent;
        BackColor = ModernUi.Background; ForeColor = ModernUi.Text;
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        ModernUi.Grid(grid);
        // A one-time snapshot of up to 2000 entries, projected into display columns with the date
        // formatted as day/month/year and a 24-hour time; it is not refreshed while the form is
        // open.
        grid.DataSource = store.ReadRecent(2000).Select(x => new { Date = x.Date.ToString("dd/MM/yyyy HH:mm:ss"), Modele = x.TemplateName, Imprimante = x.PrinterName, Copies = x.Copies, Resultat = x.Result == "OK" ? "Réussie" : "Erreur", Detail = x.Message }).ToList();
        Controls.Add(grid);
        ModernUi.ApplyToControlTree(this);
    }
}
