/*
 * Edits label templates, renders them to ZPL and prints them on network label printers.
 * LabelLibrary keeps the templates and the printers in one JSON file. The control loads that file
 * once, edits templates in memory and marks them dirty until they are saved, but saves printers at
 * once on every change. LabelZpl.Build turns a template into one ^XA…^XZ label per data row,
 * resolving each value through LabelDataSourceService. PrintAsync sends all those labels in one
 * TCP write and records the attempt in the label history. The preview paints the same geometry at
 * screen scale, with drawn look-alikes instead of real codes.
 */
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PelsaTor;

// Text stays first: LabelElement.Type defaults to it and templates store the number.
public enum LabelElementType { Text, Barcode128, QrCode }

/// <summary>The label templates and label printers, kept together in AppPaths.LabelsPath.</summary>
public sealed class LabelLibrary
{
    /// <summary>
    /// Defaults to empty lists, so a JSON file that lacks either property still yields usable
    /// lists.
    /// </summary>
    public List<LabelTemplate> Templates { get; set; } = [];
    public List<LabelPrinter> Printers { get; set; } = [];
    /// <summary>A missing or unreadable file reads as an empty library.</summary>
    public static LabelLibrary Load() { try { return File.Exists(AppPaths.LabelsPath) ? JsonSerializer.Deserialize<LabelLibrary>(File.ReadAllText(AppPaths.LabelsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new() : new(); } catch { return new(); } }
    /// <summary>A null part keeps what the file holds, so saving the printers leaves unsaved template edits out.</summary>
    public static void Save(List<LabelTemplate>? templates, List<LabelPrinter>? printers)
    { var file = Load(); Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LabelsPath)!); File.WriteAllText(AppPaths.LabelsPath, JsonSerializer.Serialize(new LabelLibrary { Templates = templates ?? file.Templates, Printers = printers ?? file.Printers }, new JsonSerializerOptions { WriteIndented = true })); }
}

/// <summary>Turns a label template into ZPL and sends it over raw TCP to a ZPL network printer.</summary>
public static class LabelZpl
{
    /// <summary>
    /// Only compared, in ascending order, against the value's UTF-8 byte count. The 1-based index
    /// of the first entry that is large enough becomes the version number used in the module count.
    /// </summary>
    private static readonly int[] QrBytes = [14, 26, 42, 62, 84, 106, 122, 152, 180, 213];
    /// <summary>
    /// Converts millimetres to printer dots, rounded to the nearest dot. For example, 57 mm at 203
    /// dpi gives 57 × 203 / 25.4 ≈ 455.55, which rounds to 456.
    /// </summary>
    private static int Dots(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);
    /// <summary>"center" centres the element on the label, "right" puts it against the right margin; anything else keeps Xmm.</summary>
    public static double X(LabelTemplate t, LabelElement e) => e.HorizontalPosition switch { "center" => (t.WidthMm - e.WidthMm) / 2, "right" => t.WidthMm - t.MarginMm - e.WidthMm, _ => e.Xmm };
    /// <summary>
    /// Shared by PrintAsync and LinkSource, so a missing column reads the same whether it is caught
    /// at link time or at print time.
    /// </summary>
    public static string MissingColumn(int column, int count) => $"Le modèle utilise {{col{column}}} mais le fichier de données n'a que {count} colonne(s).";
    /// <summary>^FH lets ^, ~ and _ in the data print as themselves.</summary>
    private static string Escape(string value) => value.Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");
    /// <summary>
    /// One label, ^XA … ^XZ, at the given dpi; each value is resolved against the data row (null:
    /// printed as typed). Rotation turns the field about its top-left corner (QR codes cannot turn in ZPL).
    /// </summary>
    public static string Build(LabelTemplate t, int dpi, string[]? row = null, int copies = 1)
    {
        // Print width and label length are set in dots from the template size. For example, a 57 ×
        // 32 mm template at 203 dpi gives ^PW456^LL256, with the origin at the top-left.
        var zpl = new StringBuilder($"^XA^CI28^PW{Dots(t.WidthMm, dpi)}^LL{Dots(t.HeightMm, dpi)}^LH0,0");
        foreach (var e in t.Elements)
        {
            // x goes through X(), so the centre and right modes apply in ZPL exactly as in the
            // preview. Width and height are floored at one dot, so a tiny element never emits a
            // zero-size field.
            int x = Dots(X(t, e), dpi), y = Dots(e.Ymm, dpi), w = Math.Max(1, Dots(e.WidthMm, dpi)), h = Math.Max(1, Dots(e.HeightMm, dpi));
            // Rotations other than 90, 180 and 270 fall back to normal orientation. The unescaped
            // raw value is kept because the QR case counts its bytes, while v is what gets
            // printed.
            var orientation = e.Rotation switch { 90 => "R", 180 => "I", 270 => "B", _ => "N" }; var raw = LabelDataSourceService.Resolve(e.Value, t.DataSource, row); var v = Escape(raw);
            switch (e.Type)
            {
                // Module width is dpi / 100 rounded, at least 1: 203 dpi gives 2, 300 gives 3 and
                // 600 gives 6. When the interpretation line is shown, the bars take three quarters
                // of the height in integer dots, leaving the rest for the text.
                case LabelElementType.Barcode128: var bars = e.ShowBarcodeText ? h * 3 / 4 : h; zpl.Append($"^FO{x},{y}^BY{Math.Max(1, (int)Math.Round(dpi / 100.0))},3,{bars}^BC{orientation},{bars},{(e.ShowBarcodeText ? "Y" : "N")},N,N^FH^FD{v}^FS"); break;
                // FindIndex returns −1 when the data is longer than every entry, so version
                // becomes 0 and the formula falls back to 20. Example: a 10-byte value in a 15 ×
                // 15 mm box at 203 dpi gives version 1, 21 modules and 120 / 21 = 5 as the
                // magnification, inside the 1..10 clamp.
                case LabelElementType.QrCode:
                    // Magnification fits the smallest QR version (level M, byte mode) that holds the data into the element's box.
                    var version = Array.FindIndex(QrBytes, c => c >= Encoding.UTF8.GetByteCount(raw)) + 1; zpl.Append($"^FO{x},{y}^BQN,2,{Math.Clamp(Math.Min(w, h) / (17 + 4 * (version == 0 ? 20 : version)), 1, 10)}^FH^FDMA,{v}^FS"); break;
                default:
                    // Font height is at least 10 dots; 10 pt at 203 dpi gives 10 × 203 / 72 ≈ 28
                    // dots. The field block holds h / fontDots lines, at least one, so an 8 mm box
                    // (64 dots) fits 2 lines. White text adds ^FR, so it prints reversed over
                    // whatever lies beneath.
                    var fontDots = Math.Max(10, Dots(e.FontSizePt * 25.4 / 72, dpi)); var text = $"^A0{orientation},{fontDots},{fontDots}^FB{w},{Math.Max(1, h / fontDots)},0,{(e.TextAlignment == "center" ? "C" : e.TextAlignment == "right" ? "R" : "L")}{(e.WhiteText ? "^FR" : "")}^FH^FD{v}^FS";
                    // A border thickness equal to the smaller side fills the whole box black,
                    // giving white text something to show against. The box is emitted before the
                    // text.
                    if (e.Filled) zpl.Append($"^FO{x},{y}^GB{w},{h},{Math.Min(w, h)},B,0^FS");
                    // Bold prints the text a second time one dot to the right; reversed (white) text would cancel out, so it prints once.
                    zpl.Append($"^FO{x},{y}{text}"); if (e.Bold && !e.WhiteText) zpl.Append($"^FO{x + Math.Max(1, dpi / 200)},{y}{text}"); break;
            }
        }
        // Copies below 1 still print one label. ^PQ sits inside each label, so every data row is
        // repeated copies times.
        return zpl.Append($"^PQ{Math.Max(1, copies)}^XZ").ToString();
    }
    /// <summary>
    /// One token covers both the connect and the write, so the timeout bounds the whole send, not
    /// each step.
    /// </summary>
    public static async Task SendAsync(string host, int port, string zpl, int timeoutMs = 5000)
    {
        using var client = new TcpClient(); using var cts = new CancellationTokenSource(timeoutMs);
        // The stream is disposed right after the write, which closes the connection; nothing is
        // read back from the printer.
        try { await client.ConnectAsync(host, port, cts.Token); var bytes = Encoding.UTF8.GetBytes(zpl); using var stream = client.GetStream(); await stream.WriteAsync(bytes, 0, bytes.Length, cts.Token); }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException) { throw new IOException($"Imprimante injoignable ({host}:{port}) : {ex.Message}", ex); }
    }
    /// <summary>
    /// Prints the template once, or once per row of the data file when the template has a data
    /// source, each label copies times, in one job. Every attempt is added to the history.
    /// </summary>
    public static async Task<(bool Ok, string Message)> PrintAsync(LabelTemplate t, LabelPrinter p, string? dataPath, int copies, LabelHistoryStore history)
    {
        // labels stays 0 on every failure path, and the success flag and the history result are
        // both derived from it.
        string message; var labels = 0;
        try
        {
            // A single null row means one label whose values print as typed.
            List<string[]?> rows = [null];
            if (t.DataSource.Enabled)
            {
                // The template's references are checked against the linked column count before any
                // data file is read or the printer is contacted.
                var highest = LabelDataSourceService.HighestReferencedColumn(t);
                if (highest > t.DataSource.ColumnCount) throw new InvalidOperationException(MissingColumn(highest, t.DataSource.ColumnCount));
                if (string.IsNullOrWhiteSpace(dataPath)) throw new InvalidOperationException("Choisissez le fichier de données à imprimer.");
                // Every data row becomes one label. A file with no rows sends an empty job and
                // leaves labels at 0, so the attempt counts as a failure.
                rows = LabelDataSourceService.Load(dataPath!, t.DataSource).Rows.Cast<string[]?>().ToList();
            }
            // The IP check comes after data loading, so data problems are reported first.
            if (string.IsNullOrWhiteSpace(p.IpAddress)) throw new InvalidOperationException($"L'imprimante « {p.Name} » n'a pas d'adresse IP.");
            // A port of zero or less falls back to 9100. All labels are concatenated into one
            // string and sent in a single connection.
            await SendAsync(p.IpAddress.Trim(), p.Port > 0 ? p.Port : 9100, string.Concat(rows.Select(r => Build(t, p.Dpi, r, copies))));
            // Example: 3 data rows × 2 copies is recorded as 6 labels.
            labels = rows.Count * copies; message = $"{labels} étiquette(s) envoyée(s) à {p.Name}.";
        }
        catch (Exception ex) { message = ex.Message; AppLogger.Error($"Étiquettes [{t.Name}] : {ex.Message}"); }
        // Runs after the try block as well as the catch, so successes and failures alike are
        // recorded with the message the caller receives.
        history.Add(new LabelHistoryItem { Date = DateTime.Now, TemplateName = t.Name, PrinterName = p.Name, Copies = labels, Result = labels > 0 ? "OK" : "Erreur", Message = message });
        return (labels > 0, message);
    }
}

/// <summary>
/// The labels page: templates on the left, the preview and data source in the middle, the
/// selected template's elements on the right, the printers and printing at the bottom.
/// </summary>
public sealed class LabelsControl : UserControl
{
    /// <summary>
    /// Both stores are created with their default constructors; the page only passes them to the
    /// history and formats dialogs.
    /// </summary>
    private readonly LabelHistoryStore _history = new();
    private readonly LabelFormatStore _formats = new();
    /// <summary>
    /// Not readonly, because discarding changes replaces it with the templates reloaded from the
    /// file.
    /// </summary>
    private List<LabelTemplate> _templates;
    /// <summary>
    /// Edited in place by the printer actions, then written back whole by SavePrinters.
    /// </summary>
    private readonly List<LabelPrinter> _printers;
    /// <summary>
    /// Data file path per template Id, held for this session only. Switching templates restores the
    /// path last typed for that template.
    /// </summary>
    private readonly Dictionary<string, string> _dataPaths = [];
    private readonly ListBox _templateList = new(), _elementList = new();
    private readonly PictureBox _preview = new();
    private readonly Label _source = new(), _status = new();
    private readonly TextBox _dataPath = new(), _value = new();
    private readonly CheckBox _header = new(), _bold = new(), _white = new(), _filled = new(), _barcodeText = new();
    private readonly NumericUpDown _x = new(), _y = new(), _w = new(), _h = new(), _font = new(), _copies = new();
    private readonly ComboBox _rotation = new(), _position = new(), _align = new(), _printer = new();
    private readonly TableLayoutPanel _fields = new();
    private Button _print = null!;
    /// <summary>
    /// _dirty tracks unsaved template edits. _loading is raised while the code itself fills lists
    /// and inputs, so their change handlers do not write back or reload.
    /// </summary>
    private bool _dirty, _loading;
    /// <summary>
    /// Index order matches the Position and Alignment combo items, so a selected index maps to the
    /// stored string and back. "left" is not a case in X(), so it keeps Xmm.
    /// </summary>
    private static readonly string[] Sides = ["left", "center", "right"];

    public LabelsControl()
    {
        // Templates and printers come from one read of the library. The default printer is
        // preselected, and the first printer is chosen when none is marked default.
        ModernUi.ModuleRoot(this); Font = new Font("Segoe UI", 9.5f); var library = LabelLibrary.Load(); _templates = library.Templates; _printers = library.Printers;
        BuildUi(); RefreshTemplates(0); RefreshPrinters(_printers.FirstOrDefault(x => x.IsDefault)?.Id);
    }
    /// <summary>
    /// Bounds-checked, so a stale or −1 selection gives null instead of throwing; every action
    /// returns early on null.
    /// </summary>
    private LabelTemplate? Template => _templateList.SelectedIndex >= 0 && _templateList.SelectedIndex < _templates.Count ? _templates[_templateList.SelectedIndex] : null;
    private LabelElement? Element => Template is { } t && _elementList.SelectedIndex >= 0 && _elementList.SelectedIndex < t.Elements.Count ? t.Elements[_elementList.SelectedIndex] : null;

    private void BuildUi()
    {
        // In Table, −1 means a row that takes the remaining height and any other number is a fixed
        // pixel height.
        var root = Table(1, [48, -1, 76]); Controls.Add(root);
        var top = Table(3, [-1]); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        // A formats file that fails to load shows its message and the manager dialog does not
        // open.
        top.Controls.Add(ModernUi.PageTitle("Étiquettes"), 0, 0); top.Controls.Add(Act("Formats d'étiquettes", false, 170, () => { List<LabelFormatPreset> formats; try { formats = _formats.Load(); } catch (InvalidOperationException ex) { Ask(ex.Message, icon: MessageBoxIcon.Error); return; } using var f = new LabelFormatManagerForm(_formats, formats); f.ShowDialog(this); }), 1, 0); top.Controls.Add(Act("Voir l'historique", false, 160, () => { using var f = new LabelHistoryForm(_history); f.ShowDialog(this); }), 2, 0); root.Controls.Add(top, 0, 0);
        var main = Table(3, [-1]); main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330)); root.Controls.Add(main, 0, 1);
        // Templates.
        var left = Table(1, [30, -1, 222]); left.Controls.Add(ModernUi.SectionTitle("Modèles"), 0, 0); StyleList(_templateList); _templateList.SelectedIndexChanged += (_, _) => { if (!_loading) ShowTemplate(); }; left.Controls.Add(_templateList, 0, 1);
        // Save reports its result in the status line; the lambda discards its boolean.
        left.Controls.Add(Stack(Act("Nouveau modèle", true, 200, NewTemplate), Act("Renommer", false, 200, RenameTemplate), Act("Dupliquer", false, 200, DuplicateTemplate), Act("Supprimer", false, 200, DeleteTemplate), Act("Enregistrer", true, 200, () => SaveTemplates())), 0, 2); main.Controls.Add(left, 0, 0);
        // Preview and data source.
        var middle = Table(1, [30, -1, 230]); middle.Padding = new Padding(12, 0, 12, 0); middle.Controls.Add(ModernUi.SectionTitle("Aperçu à l'échelle"), 0, 0);
        // Every resize repaints, because the preview scale depends on the panel size.
        _preview.Dock = DockStyle.Fill; _preview.BackColor = ModernUi.Surface; _preview.BorderStyle = BorderStyle.FixedSingle; _preview.Paint += (_, e) => PaintPreview(e.Graphics); _preview.Resize += (_, _) => _preview.Invalidate(); middle.Controls.Add(_preview, 0, 1);
        var source = Table(3, [-1, 38, 120]); source.Margin = new Padding(0, 8, 0, 0); source.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); source.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); source.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        _source.Dock = DockStyle.Fill; _source.ForeColor = ModernUi.Muted; _source.TextAlign = ContentAlignment.MiddleLeft; source.Controls.Add(_source, 0, 0); source.SetColumnSpan(_source, 3);
        // Typing a path records it against the selected template, and that stored path is what
        // printing uses.
        source.Controls.Add(Caption("Fichier de données"), 0, 1); _dataPath.Dock = DockStyle.Fill; _dataPath.Margin = new Padding(0, 6, 8, 6); ModernUi.StyleInput(_dataPath); _dataPath.TextChanged += (_, _) => { if (Template is { } t) _dataPaths[t.Id] = _dataPath.Text; }; source.Controls.Add(_dataPath, 1, 1); source.Controls.Add(Act("Parcourir…", false, 112, BrowseData), 2, 1);
        // Reacts only through HeaderChanged, which ignores changes made while _loading is raised.
        _header.Text = "1re ligne = en-têtes"; _header.AutoSize = true; _header.Margin = new Padding(4, 8, 0, 0); _header.CheckedChanged += (_, _) => HeaderChanged();
        var sourceActions = Flow(Act("Lier un fichier CSV/TXT…", false, 190, LinkSource), Act("Créer un fichier modèle…", false, 190, CreateModelFile), Act("Délier", false, 80, Unlink), _header); sourceActions.WrapContents = true; source.Controls.Add(sourceActions, 0, 2); source.SetColumnSpan(sourceActions, 3);
        middle.Controls.Add(source, 0, 2); main.Controls.Add(middle, 1, 0);
        // Elements.
        var right = Table(1, [30, 130, 96, -1]); right.Controls.Add(ModernUi.SectionTitle("Éléments"), 0, 0); StyleList(_elementList); _elementList.SelectedIndexChanged += (_, _) => { if (!_loading) LoadFields(); }; right.Controls.Add(_elementList, 0, 1);
        // New elements are placed at the margin with type-specific defaults; removal acts on the
        // selected element.
        var add = Flow(Act("+ Texte", false, 100, () => AddElement(LabelElementType.Text)), Act("+ Code 128", false, 100, () => AddElement(LabelElementType.Barcode128)), Act("+ QR code", false, 100, () => AddElement(LabelElementType.QrCode)), Act("Supprimer l'élément", false, 200, DeleteElement)); add.WrapContents = true; add.Padding = new Padding(0, 6, 0, 0); right.Controls.Add(add, 0, 2);
        // Two columns of caption and input, growing one 34-pixel row per Field call and scrolled
        // inside a panel.
        _fields.Dock = DockStyle.Top; _fields.AutoSize = true; _fields.ColumnCount = 2; _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Numeric ranges bound what can be typed; values outside them on loaded templates are
        // clamped for display only.
        Field("Valeur", _value); Field("X (mm)", Num(_x, 0, 500, 1)); Field("Y (mm)", Num(_y, 0, 500, 1)); Field("Largeur (mm)", Num(_w, 1, 500, 1)); Field("Hauteur (mm)", Num(_h, 1, 500, 1)); Field("Police (pt)", Num(_font, 4, 144, 0));
        // Rotation index × 90 gives the stored degrees, and the other two combos map through
        // Sides.
        Field("Rotation", Combo(_rotation, "0°", "90°", "180°", "270°")); Field("Position", Combo(_position, "Libre (X)", "Centrée", "À droite")); Field("Alignement", Combo(_align, "Gauche", "Centré", "Droite"));
        // Each checkbox writes back through ApplyFields like the other inputs.
        foreach (var (box, text) in new[] { (_bold, "Gras"), (_white, "Texte blanc"), (_filled, "Fond plein (noir)"), (_barcodeText, "Texte sous le code-barres") }) { box.Text = text; box.AutoSize = true; box.CheckedChanged += (_, _) => ApplyFields(); Field("", box); }
        _value.TextChanged += (_, _) => ApplyFields(); var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; scroll.Controls.Add(_fields); right.Controls.Add(scroll, 0, 3); main.Controls.Add(right, 2, 0);
        // Printers and printing.
        Combo(_printer); _printer.Width = 230; _printer.Margin = new Padding(0, 12, 8, 0); Num(_copies, 1, 999, 0, false); _copies.Width = 70; _copies.Margin = new Padding(0, 12, 12, 0); _print = Act("Imprimer", true, 120, PrintClick);
        _status.AutoSize = true; _status.Margin = new Padding(4, 4, 0, 0); _status.ForeColor = ModernUi.Muted;
        // With no printer selected, Modifier passes null, which EditPrinter treats as adding a new
        // printer.
        var bottom = Flow(Caption("Imprimante", 80), _printer, Act("Ajouter", false, 90, () => EditPrinter(null)), Act("Modifier", false, 90, () => EditPrinter(_printer.SelectedIndex >= 0 ? _printers[_printer.SelectedIndex] : null)), Act("Supprimer", false, 95, DeletePrinter), Caption("Exemplaires", 85), _copies, _print, _status);
        // Button margins set here override the margins Flow gave, to line them up with the
        // captions and inputs.
        foreach (Control c in bottom.Controls) if (c is Button b) b.Margin = new Padding(0, 10, 8, 0); bottom.WrapContents = true; root.Controls.Add(bottom, 0, 2);
    }
    /// <summary>
    /// Rows only; callers add their own column styles where more than one column is needed.
    /// </summary>
    private static TableLayoutPanel Table(int columns, int[] rows) { var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows.Length, BackColor = ModernUi.Background, Margin = new Padding(0) }; foreach (var r in rows) t.RowStyles.Add(r < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, r)); return t; }
    /// <summary>
    /// Controls stay on one line unless the caller turns wrapping back on.
    /// </summary>
    private static FlowLayoutPanel Flow(params Control[] controls) { var f = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = ModernUi.Background }; f.Controls.AddRange(controls); foreach (Control c in controls) if (c is Button) c.Margin = new Padding(0, 4, 8, 4); return f; }
    private static FlowLayoutPanel Stack(params Control[] controls) { var f = Flow(controls); f.FlowDirection = FlowDirection.TopDown; f.Padding = new Padding(0, 8, 0, 0); return f; }
    private static Button Act(string text, bool primary, int width, Action action) { var b = ModernUi.Action(text, primary, width); b.Click += (_, _) => action(); return b; }
    /// <summary>
    /// A width of 0 means the caption fills its cell; any other width fixes it at that width.
    /// </summary>
    private static Label Caption(string text, int width = 0) => new() { Text = text, Dock = width == 0 ? DockStyle.Fill : DockStyle.None, Width = width, Height = 34, Margin = new Padding(0, 10, 4, 0), ForeColor = ModernUi.Text, TextAlign = ContentAlignment.MiddleLeft };
    // Under Mono a list whose handle is made at zero height (a page built hidden) scrolls past its selected item and fails to paint: it keeps room for a few rows.
    private static void StyleList(ListBox list) { list.Dock = DockStyle.Fill; list.MinimumSize = new Size(0, 60); list.BackColor = ModernUi.Surface; list.ForeColor = ModernUi.Text; list.BorderStyle = BorderStyle.FixedSingle; list.IntegralHeight = false; }
    /// <summary>
    /// field = false leaves ApplyFields unhooked; the copies box uses this because it is not an
    /// element property. Inputs with decimals step by 0.5.
    /// </summary>
    private NumericUpDown Num(NumericUpDown n, decimal min, decimal max, int decimals, bool field = true) { n.Minimum = min; n.Maximum = max; n.DecimalPlaces = decimals; n.Increment = decimals > 0 ? 0.5m : 1; ModernUi.StyleInput(n); if (field) n.ValueChanged += (_, _) => ApplyFields(); return n; }
    /// <summary>
    /// A combo filled later, like the printer list, is created without items and so never triggers
    /// ApplyFields.
    /// </summary>
    private ComboBox Combo(ComboBox c, params string[] items) { c.DropDownStyle = ComboBoxStyle.DropDownList; c.Items.AddRange(items); ModernUi.StyleInput(c); if (items.Length > 0) c.SelectedIndexChanged += (_, _) => ApplyFields(); return c; }
    /// <summary>
    /// Checkboxes are not docked, so they keep their own size inside the row.
    /// </summary>
    private void Field(string caption, Control input) { _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); _fields.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, ForeColor = ModernUi.Text, TextAlign = ContentAlignment.MiddleLeft }); input.Dock = input is CheckBox ? DockStyle.None : DockStyle.Fill; input.Margin = new Padding(0, 4, 4, 4); if (input is TextBox) ModernUi.StyleInput(input); _fields.Controls.Add(input); }
    private static string Describe(LabelElement e) => $"{(e.Type == LabelElementType.Barcode128 ? "Code 128" : e.Type == LabelElementType.QrCode ? "QR code" : "Texte")} — {e.Value}";
    /// <summary>
    /// Owned by the form that hosts the control, so the message box centres on it.
    /// </summary>
    private DialogResult Ask(string text, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information) => MessageBox.Show(FindForm(), text, "Étiquettes", buttons, icon);
    /// <summary>
    /// Every template or element edit funnels through here, which also repaints the preview.
    /// </summary>
    private void Changed() { _dirty = true; _status.Text = "Modifications non enregistrées."; _status.ForeColor = ModernUi.Muted; _preview.Invalidate(); }

    private void RefreshTemplates(int select)
    {
        _loading = true; _templateList.Items.Clear(); foreach (var t in _templates) _templateList.Items.Add($"{t.Name} ({t.WidthMm:0.#} × {t.HeightMm:0.#} mm)");
        // An empty list gives index −1, meaning no selection. ShowTemplate is called explicitly
        // because _loading kept the selection handler from running.
        _templateList.SelectedIndex = Math.Min(select, _templates.Count - 1); _loading = false; ShowTemplate();
    }
    /// <summary>
    /// Restores this session's data path for the template, or clears the box, then rebuilds the
    /// source text and the element list.
    /// </summary>
    private void ShowTemplate() { _dataPath.Text = Template is { } t && _dataPaths.TryGetValue(t.Id, out var path) ? path : ""; ShowSource(); RefreshElements(0); }
    private void RefreshElements(int select)
    {
        _loading = true; _elementList.Items.Clear(); var elements = Template?.Elements ?? []; foreach (var e in elements) _elementList.Items.Add(Describe(e));
        // Same pattern as RefreshTemplates: select the clamped index quietly, then fill the inputs
        // once.
        _elementList.SelectedIndex = Math.Min(select, elements.Count - 1); _loading = false; LoadFields();
    }
    private void LoadFields()
    {
        // The inputs are disabled when no element is selected and keep their last values.
        _preview.Invalidate(); _fields.Enabled = Element is not null; if (Element is not { } e) return; _loading = true;
        // Stored rotations that are not multiples of 90 map down: 45 shows as 0°, and anything
        // past 270 clamps to 270°.
        _value.Text = e.Value; Set(_x, e.Xmm); Set(_y, e.Ymm); Set(_w, e.WidthMm); Set(_h, e.HeightMm); Set(_font, e.FontSizePt); _rotation.SelectedIndex = Math.Clamp(e.Rotation / 90, 0, 3);
        // Unknown position or alignment strings show as the first item. ApplyFields would then
        // store "left", but only after some input changes.
        _position.SelectedIndex = Math.Max(0, Array.IndexOf(Sides, e.HorizontalPosition)); _align.SelectedIndex = Math.Max(0, Array.IndexOf(Sides, e.TextAlignment)); _bold.Checked = e.Bold; _white.Checked = e.WhiteText; _filled.Checked = e.Filled; _barcodeText.Checked = e.ShowBarcodeText; _loading = false;
        // Font, alignment, bold, white text and fill apply to text only; the caption option
        // applies to Code 128 only; QR codes cannot rotate.
        foreach (Control c in new Control[] { _font, _align, _bold, _white, _filled }) c.Enabled = e.Type == LabelElementType.Text; _barcodeText.Enabled = e.Type == LabelElementType.Barcode128; _rotation.Enabled = e.Type != LabelElementType.QrCode;
        // Clamps to the input's range. For example, an X of 600 mm shows as 500, and any later
        // edit saves 500.
        static void Set(NumericUpDown n, double v) => n.Value = Math.Clamp((decimal)v, n.Minimum, n.Maximum);
    }
    private void ApplyFields()
    {
        // Skips updates while the inputs are being filled, and when no element is selected.
        if (_loading || Element is not { } e) return;
        // All inputs are written back on any single change; the font size is truncated to whole
        // points.
        e.Value = _value.Text; e.Xmm = (double)_x.Value; e.Ymm = (double)_y.Value; e.WidthMm = (double)_w.Value; e.HeightMm = (double)_h.Value; e.FontSizePt = (int)_font.Value; e.Rotation = _rotation.SelectedIndex * 90;
        e.HorizontalPosition = Sides[Math.Max(0, _position.SelectedIndex)]; e.TextAlignment = Sides[Math.Max(0, _align.SelectedIndex)]; e.Bold = _bold.Checked; e.WhiteText = _white.Checked; e.Filled = _filled.Checked; e.ShowBarcodeText = _barcodeText.Checked;
        // Replacing the list item can reset the selection, so it is restored with _loading raised
        // to keep LoadFields from reloading the inputs mid-edit.
        var i = _elementList.SelectedIndex; _loading = true; _elementList.Items[i] = Describe(e); _elementList.SelectedIndex = i; _loading = false; Changed();
    }

    /// <summary>Name and size of a template; the size comes from a label format preset or is typed.</summary>
    private void NewTemplate()
    {
        // A formats file that cannot be read just leaves the free-entry choice; the page-level
        // error shows only from the formats button.
        List<LabelFormatPreset> presets; try { presets = _formats.Load(); } catch (InvalidOperationException) { presets = []; } var name = new TextBox { Text = "Nouveau modèle" }; var preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; preset.Items.Add("Saisie libre"); preset.Items.AddRange(presets.Cast<object>().ToArray()); preset.SelectedIndex = 0;
        NumericUpDown width = Size(57, 5), height = Size(32, 5), margin = Size(2, 0);
        // Choosing a preset copies its size into the inputs, clamped to their ranges. The
        // free-entry item leaves them as they are.
        preset.SelectedIndexChanged += (_, _) => { if (preset.SelectedItem is LabelFormatPreset p) { width.Value = Math.Clamp((decimal)p.WidthMm, 5, 500); height.Value = Math.Clamp((decimal)p.HeightMm, 5, 500); margin.Value = Math.Clamp((decimal)p.MarginMm, 0, 500); } };
        if (!Dialog("Nouveau modèle d'étiquette", ("Nom", name), ("Format", preset), ("Largeur (mm)", width), ("Hauteur (mm)", height), ("Marges (mm)", margin))) return;
        // A blank name falls back to the default. The new template is selected and, until saved,
        // marked dirty.
        _templates.Add(new LabelTemplate { Name = Named(name.Text, "Nouveau modèle"), WidthMm = (double)width.Value, HeightMm = (double)height.Value, MarginMm = (double)margin.Value }); Changed(); RefreshTemplates(_templates.Count - 1);
        // Dimensions start at a 5 mm minimum; the margin minimum is passed as 0.
        static NumericUpDown Size(double v, decimal min) => new() { Minimum = min, Maximum = 500, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)v };
    }
    private void RenameTemplate() { if (Template is not { } t) return; var name = new TextBox { Text = t.Name }; if (!Dialog("Renommer le modèle", ("Nom", name))) return; t.Name = Named(name.Text, t.Name); Changed(); RefreshTemplates(_templateList.SelectedIndex); }
    private void DuplicateTemplate()
    {
        // A JSON round trip makes a deep copy, so editing the duplicate never touches the
        // original's elements.
        if (Template is not { } t) return; var copy = JsonSerializer.Deserialize<LabelTemplate>(JsonSerializer.Serialize(t))!; copy.Id = Guid.NewGuid().ToString("N"); copy.Name = t.Name + " (copie)";
        // Fresh Ids keep the copy from sharing the original's data path entry or element
        // identities.
        foreach (var e in copy.Elements) e.Id = Guid.NewGuid().ToString("N"); _templates.Add(copy); Changed(); RefreshTemplates(_templates.Count - 1);
    }
    /// <summary>
    /// Selects the template just above the deleted one, or the first when the top one was removed.
    /// </summary>
    private void DeleteTemplate() { if (Template is not { } t || Ask($"Supprimer le modèle « {t.Name} » ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; var i = _templateList.SelectedIndex; _templates.Remove(t); Changed(); RefreshTemplates(Math.Max(0, i - 1)); }
    private bool SaveTemplates()
    {
        // Printers are passed as null, so the file keeps its saved printer list; only here and
        // after a discard is _dirty cleared.
        try { LabelLibrary.Save(_templates, null); _dirty = false; _status.Text = "Modèles enregistrés."; _status.ForeColor = ModernUi.Success; return true; }
        catch (Exception ex) { Ask("Enregistrement impossible : " + ex.Message, icon: MessageBoxIcon.Error); return false; }
    }
    /// <summary>
    /// Blank input keeps the fallback; otherwise the trimmed text is used.
    /// </summary>
    private static string Named(string text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();

    private void AddElement(LabelElementType type)
    {
        if (Template is not { } t) return; var isCode = type != LabelElementType.Text;
        // Defaults: text 30 × 8 mm, Code 128 40 × 12 mm, QR 15 × 15 mm, each at the top-left
        // margin with sample content.
        t.Elements.Add(new LabelElement { Type = type, Xmm = t.MarginMm, Ymm = t.MarginMm, Value = type == LabelElementType.Barcode128 ? "123456789" : type == LabelElementType.QrCode ? "https://exemple.fr" : "Texte", WidthMm = type == LabelElementType.QrCode ? 15 : isCode ? 40 : 30, HeightMm = type == LabelElementType.QrCode ? 15 : isCode ? 12 : 8 });
        // Selects the new element, the last one in the list.
        Changed(); RefreshElements(t.Elements.Count - 1);
    }
    /// <summary>
    /// Selection moves to the element above the removed one.
    /// </summary>
    private void DeleteElement() { if (Template is not { } t || Element is not { } e) return; var i = _elementList.SelectedIndex; t.Elements.Remove(e); Changed(); RefreshElements(Math.Max(0, i - 1)); }

    private void ShowSource()
    {
        // The header box only works when a source is linked; it is set with _loading raised so
        // HeaderChanged does not fire.
        var d = Template?.DataSource; _loading = true; _header.Checked = d?.HasHeader == true; _header.Enabled = d?.Enabled == true; _loading = false;
        // Lists each column as its {colN} placeholder beside its name, numbered from 1.
        _source.Text = d is not { Enabled: true } ? "Aucune source de données : le modèle s'imprime tel quel. Liez un fichier CSV ou TXT pour utiliser {col1}, {col2}… dans les valeurs."
            : $"Fichier {d.FileType.ToUpperInvariant()}, séparateur : {LabelDataSourceService.SeparatorDisplay(d.Separator)}, {d.ColumnCount} colonne(s) : " + string.Join(", ", d.ColumnNames.Select((n, i) => $"{{col{i + 1}}} = {n}"));
    }
    /// <summary>Detect gives the structure; with a header line its values name the columns.</summary>
    private void LinkSource()
    {
        // Cancelling the file dialog leaves the template unchanged.
        if (Template is not { } t) return; using var dialog = new OpenFileDialog { Filter = "Données (*.csv;*.txt)|*.csv;*.txt" }; if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The first row Validate returns, trimmed, becomes the column names. Any failure leaves
        // the previous source in place and shows the message.
        try { var d = LabelDataSourceService.Detect(dialog.FileName); d.ColumnNames = LabelDataSourceService.Validate(dialog.FileName, d, true)[0].Select(x => x.Trim()).ToList(); t.DataSource = d; _dataPath.Text = dialog.FileName; Changed(); ShowSource(); }
        catch (Exception ex) { Ask(ex.Message, icon: MessageBoxIcon.Warning); return; }
        // Too few columns only warns here; PrintAsync refuses to print until the template or the
        // source changes.
        var highest = LabelDataSourceService.HighestReferencedColumn(t); if (highest > t.DataSource.ColumnCount) Ask(LabelZpl.MissingColumn(highest, t.DataSource.ColumnCount), icon: MessageBoxIcon.Warning);
    }
    private void BrowseData()
    {
        // The chosen path is kept even when validation fails, so the warning is advisory.
        using var dialog = new OpenFileDialog { Filter = "Données (*.csv;*.txt)|*.csv;*.txt" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; _dataPath.Text = dialog.FileName;
        // Only linked templates are validated against their definition; for others the path is
        // ignored when printing.
        try { if (Template is { DataSource.Enabled: true } t) LabelDataSourceService.Validate(dialog.FileName, t.DataSource, false); } catch (Exception ex) { Ask(ex.Message, icon: MessageBoxIcon.Warning); }
    }
    /// <summary>An empty data file with the header line; an unlinked template is linked to as many columns as its values reference.</summary>
    private void CreateModelFile()
    {
        // The suggested file name is the template name with .csv.
        if (Template is not { } t) return; using var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv|Texte (*.txt)|*.txt", FileName = t.Name + ".csv" }; if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // An unlinked template gets a new definition with a header and as many columns as its
        // highest {colN}, at least one. A linked template reuses its own definition object.
        var d = t.DataSource.Enabled ? t.DataSource : new LabelDataSourceDefinition { Enabled = true, ColumnCount = Math.Max(1, LabelDataSourceService.HighestReferencedColumn(t)), HasHeader = true };
        // The chosen extension decides the type: .txt gives txt and anything else gives csv. For a
        // linked template this changes its definition even if creating the file then fails.
        d.FileType = Path.GetExtension(dialog.FileName).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "txt" : "csv";
        // The template is linked and the new file becomes its data path only after the file is
        // written.
        try { LabelDataSourceService.CreateTemplateFile(dialog.FileName, d); t.DataSource = d; _dataPath.Text = dialog.FileName; Changed(); ShowSource(); Ask($"Fichier modèle créé : {dialog.FileName}\nAjoutez une ligne par étiquette, puis imprimez."); }
        catch (Exception ex) { Ask(ex.Message, icon: MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Does nothing unless a source is linked; it resets to a fresh, disabled definition and clears
    /// the data path.
    /// </summary>
    private void Unlink() { if (Template is not { DataSource.Enabled: true } t) return; t.DataSource = new(); _dataPath.Text = ""; Changed(); ShowSource(); }
    private void HeaderChanged()
    {
        // Skips programmatic changes and templates without a linked source.
        if (_loading || Template is not { DataSource: { Enabled: true } d }) return; d.HasHeader = _header.Checked;
        // Without a header there are no names, so the list is emptied and EnsureColumnNames is
        // asked to supply them.
        if (!d.HasHeader) { d.ColumnNames = []; LabelDataSourceService.EnsureColumnNames(d); } Changed(); ShowSource();
    }

    private void RefreshPrinters(string? select)
    {
        _printer.Items.Clear(); foreach (var p in _printers) _printer.Items.Add($"{p.Name} ({p.IpAddress}:{p.Port}, {p.Dpi} dpi){(p.IsDefault ? " ★" : "")}");
        // Keeps the printer with the requested Id selected, else the first, else none. For
        // example, after a deletion, null selects the first remaining printer.
        _printer.SelectedIndex = _printers.FindIndex(p => p.Id == select) is var i && i >= 0 ? i : _printers.Count > 0 ? 0 : -1;
    }
    private void EditPrinter(LabelPrinter? existing)
    {
        // A new printer starts from LabelPrinter's defaults; an existing one is edited in place
        // after the dialog.
        var p = existing ?? new LabelPrinter(); var name = new TextBox { Text = p.Name }; var ip = new TextBox { Text = p.IpAddress }; var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "zpl" }, SelectedIndex = 0 };
        // Ports outside 1–65535 show as 9100. A dpi that is not in the list shows as the first
        // item.
        var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = p.Port is > 0 and <= 65535 ? p.Port : 9100 }; var dpi = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "203", "300", "600" } }; dpi.SelectedItem = p.Dpi.ToString(); if (dpi.SelectedIndex < 0) dpi.SelectedIndex = 0;
        NumericUpDown width = new() { Minimum = 5, Maximum = 500, DecimalPlaces = 1, Value = Math.Clamp((decimal)p.MediaWidthMm, 5, 500) }, height = new() { Minimum = 5, Maximum = 500, DecimalPlaces = 1, Value = Math.Clamp((decimal)p.MediaHeightMm, 5, 500) };
        // The first printer ever added is proposed as the default.
        var isDefault = new CheckBox { Text = "Imprimante par défaut", Checked = p.IsDefault || _printers.Count == 0 };
        if (!Dialog(existing is null ? "Nouvelle imprimante d'étiquettes" : "Modifier l'imprimante d'étiquettes", ("Nom", name), ("Langage", language), ("Adresse IP", ip), ("Port", port), ("Résolution (dpi)", dpi), ("Largeur support (mm)", width), ("Hauteur support (mm)", height), ("", isDefault))) return;
        // Language is always stored as zpl. A blank name falls back to "Zebra".
        p.Name = Named(name.Text, "Zebra"); p.Language = "zpl"; p.IpAddress = ip.Text.Trim(); p.Port = (int)port.Value; p.Dpi = int.Parse((string)dpi.SelectedItem!); p.MediaWidthMm = (double)width.Value; p.MediaHeightMm = (double)height.Value;
        // Marking this printer default clears the flag on every other one, so at most one is
        // default. The list is saved immediately, apart from template edits.
        if (isDefault.Checked) foreach (var other in _printers) other.IsDefault = false; p.IsDefault = isDefault.Checked; if (existing is null) _printers.Add(p); SavePrinters(p.Id);
    }
    /// <summary>
    /// Asks for confirmation, then saves the shortened list and selects the first remaining
    /// printer.
    /// </summary>
    private void DeletePrinter() { if (_printer.SelectedIndex < 0) return; var p = _printers[_printer.SelectedIndex]; if (Ask($"Supprimer l'imprimante « {p.Name} » ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; _printers.Remove(p); SavePrinters(null); }
    /// <summary>
    /// The combo is rebuilt even when saving fails, so it always matches the in-memory list.
    /// </summary>
    private void SavePrinters(string? select) { try { LabelLibrary.Save(null, _printers); } catch (Exception ex) { Ask("Enregistrement impossible : " + ex.Message, icon: MessageBoxIcon.Error); } RefreshPrinters(select); }

    /// <summary>
    /// PrintAsync returns its errors instead of throwing, so the awaited call always comes back and
    /// re-enables the button.
    /// </summary>
    private async void PrintClick()
    {
        if (Template is not { } t) { Ask("Sélectionnez ou créez un modèle."); return; }
        if (_printer.SelectedIndex < 0) { Ask("Ajoutez d'abord une imprimante d'étiquettes."); return; }
        // Disabled while printing to prevent a second job starting before the first returns.
        _print.Enabled = false; _status.Text = "Impression en cours…"; _status.ForeColor = ModernUi.Muted;
        // The data path box is passed as it stands; PrintAsync reads it only when the template has
        // a linked source.
        var (ok, message) = await LabelZpl.PrintAsync(t, _printers[_printer.SelectedIndex], _dataPath.Text, (int)_copies.Value, _history);
        _print.Enabled = true; _status.Text = message; _status.ForeColor = ok ? ModernUi.Success : ModernUi.Danger; if (!ok) Ask(message, icon: MessageBoxIcon.Warning);
    }

    /// <summary>Unsaved template changes: save, discard (the file's templates come back) or cancel, which vetoes the exit.</summary>
    public bool ConfirmPendingChanges()
    {
        // Nothing unsaved means the exit is allowed.
        if (!_dirty) return true;
        var answer = Ask("Les modèles d'étiquettes ont des modifications non enregistrées.\n\nVoulez-vous les enregistrer ?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (answer == DialogResult.Cancel) return false; if (answer == DialogResult.Yes) return SaveTemplates();
        // Discarding reloads the templates from the file, so later edits start from the saved
        // state.
        _templates = LabelLibrary.Load().Templates; _dirty = false; _status.Text = ""; RefreshTemplates(0); return true;
    }

    private bool Dialog(string title, params (string Caption, Control Input)[] fields)
    {
        // The form grows 40 pixels per field on top of a fixed base height.
        using var form = new Form { Text = title, Icon = AppIcon.Load(), Width = 480, Height = 140 + fields.Length * 40, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 9.5f) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18) }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (caption, input) in fields) { layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }); input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 6, 0, 6); ModernUi.StyleInput(input); layout.Controls.Add(input); }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        var ok = ModernUi.Action("Valider", true, 110); ok.DialogResult = DialogResult.OK; var cancel = ModernUi.Action("Annuler", false, 100); cancel.DialogResult = DialogResult.Cancel; buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        // Enter accepts and Escape cancels, through the accept and cancel buttons.
        layout.Controls.Add(buttons); layout.SetColumnSpan(buttons, 2); form.AcceptButton = ok; form.CancelButton = cancel; form.Controls.Add(layout); ModernUi.ApplyToControlTree(form);
        return form.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>The label at the largest scale the panel allows; rotation turns each element about the corner ZPL places it by.</summary>
    private void PaintPreview(Graphics g)
    {
        // The scale s is pixels per millimetre, leaving 12 pixels of border on each side. Example:
        // a 500 × 300 panel with a 57 × 32 mm label gives min(476 / 57, 276 / 32) ≈ 8.35.
        g.Clear(ModernUi.Surface); if (Template is not { WidthMm: > 0, HeightMm: > 0 } t) return; var s = (float)Math.Min((_preview.Width - 24) / t.WidthMm, (_preview.Height - 24) / t.HeightMm); if (s <= 0) return;
        // The offsets centre the label in the panel; m is the margin in pixels, drawn dashed
        // inside the edge.
        g.SmoothingMode = SmoothingMode.AntiAlias; float ox = (_preview.Width - (float)t.WidthMm * s) / 2, oy = (_preview.Height - (float)t.HeightMm * s) / 2, m = (float)t.MarginMm * s;
        g.FillRectangle(Brushes.White, ox, oy, (float)t.WidthMm * s, (float)t.HeightMm * s); g.DrawRectangle(Pens.Gray, ox, oy, (float)t.WidthMm * s, (float)t.HeightMm * s);
        using (var dash = new Pen(Color.LightGray) { DashStyle = DashStyle.Dash }) g.DrawRectangle(dash, ox + m, oy + m, (float)t.WidthMm * s - 2 * m, (float)t.HeightMm * s - 2 * m);
        foreach (var e in t.Elements)
        {
            // Rotation is clockwise about the element's origin, so a 90° turn moves the box to x ∈
            // [−h, 0]. Shifting by h brings it back to start at the anchor; 180° needs (w, h) and
            // 270° needs (0, w). QR codes are never rotated.
            float w = (float)e.WidthMm * s, h = (float)e.HeightMm * s; var (tx, ty) = e.Type == LabelElementType.QrCode ? (0f, 0f) : e.Rotation switch { 90 => (h, 0f), 180 => (w, h), 270 => (0f, w), _ => (0f, 0f) }; var state = g.Save();
            // The anchor uses X(), as Build does, so position modes match the printed label.
            g.TranslateTransform(ox + (float)LabelZpl.X(t, e) * s + tx, oy + (float)e.Ymm * s + ty); if (e.Type != LabelElementType.QrCode) g.RotateTransform(e.Rotation); DrawElement(g, e, w, h, s);
            // The selection outline is drawn in the element's rotated frame before the transform
            // is restored.
            if (e == Element) using (var pen = new Pen(ModernUi.Accent, 2)) g.DrawRectangle(pen, 0, 0, w, h); g.Restore(state);
        }
    }
    private static void DrawElement(Graphics g, LabelElement e, float w, float h, float s)
    {
        if (e.Type == LabelElementType.QrCode)
        {
            // A look-alike pattern (finder squares and value-seeded modules), not a readable code.
            var cell = Math.Min(w, h) / 21; var seed = e.Value.GetHashCode();
            // 21 × 21 cells scaled to the shorter side of the box.
            for (var i = 0; i < 21; i++) for (var j = 0; j < 21; j++)
            {
                // ring is the distance from the centre of a corner square. Finder cells are filled
                // except ring 2, which gives the solid 3 × 3 core inside a blank ring and a solid
                // border. The bottom-right corner is excluded.
                int finderRow = i < 7 ? i : i - 14, finderColumn = j < 7 ? j : j - 14; var finder = (i < 7 || i > 13) && (j < 7 || j > 13) && !(i > 13 && j > 13); var ring = Math.Max(Math.Abs(finderRow - 3), Math.Abs(finderColumn - 3));
                // Cells with both indexes at 7 or below and outside the finders stay blank as a
                // separator; the rest are filled from the seeded value.
                if (finder ? ring != 2 : i > 7 || j > 7 ? ((i * 31 + j * 17 + seed) & 5) == 0 : false) g.FillRectangle(Brushes.Black, j * cell, i * cell, cell, cell);
            }
            return;
        }
        // Point size is converted to millimetres and then to pixels at the preview scale, with at
        // least 1 pixel.
        using var font = new Font(FontFamily.GenericSansSerif, Math.Max(1f, (float)(e.FontSizePt * 25.4 / 72) * s), e.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = e.TextAlignment == "center" ? StringAlignment.Center : e.TextAlignment == "right" ? StringAlignment.Far : StringAlignment.Near };
        if (e.Type == LabelElementType.Barcode128)
        {
            // Bars seeded by the value's characters, for the look and size only.
            var bars = e.ShowBarcodeText ? h * .75f : h; var widths = (e.Value.Length == 0 ? "0" : e.Value).SelectMany(c => new[] { 1 + c % 3, 1 + c / 3 % 2, 1 + c / 7 % 3, 1 + c % 2 }).ToArray(); var unit = w / widths.Sum(); float x = 0;
            // Even-index widths are bars and odd-index widths are gaps, scaled so they span the
            // element width. For example, '1' (code 49) yields widths 2, 1, 2, 2, which sum to 7.
            for (var i = 0; i < widths.Length; x += widths[i] * unit, i++) if (i % 2 == 0) g.FillRectangle(Brushes.Black, x, 0, widths[i] * unit, bars);
            // The caption takes the lower quarter of the box, centred, at a size proportional to
            // the box height.
            if (e.ShowBarcodeText) { format.Alignment = StringAlignment.Center; using var small = new Font(FontFamily.GenericSansSerif, Math.Max(1f, h * .2f), GraphicsUnit.Pixel); g.DrawString(e.Value, small, Brushes.Black, new RectangleF(0, bars, w, h - bars), format); }
            return;
        }
        // Fill comes first, so white text drawn next shows against it.
        if (e.Filled) g.FillRectangle(Brushes.Black, 0, 0, w, h);
        g.DrawString(e.Value, font, e.WhiteText ? Brushes.White : Brushes.Black, new RectangleF(0, 0, w, h), format);
    }
}
