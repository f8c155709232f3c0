using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PelsaTor;

/// <summary>
/// The numeric value of each member indexes TicketsControl.TypeNames, so a new or reordered member
/// needs its name at the same position there.
/// </summary>
public enum TicketElementType { Text, Date, Time, DateTime, Image, Barcode128, QrCode, Separator, Feed }

/// <summary>The French date and time formats the ticket element editor offers, shown with today's value.</summary>
public static class DynamicTextFormatter
{
    /// <summary>
    /// Month and day names come out in French whatever the machine's culture.
    /// </summary>
    public static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// The first entry of each list is the default for a new element.
    /// </summary>
    public static string[] DateFormats() => ["dd/MM/yyyy", "dd/MM/yy", "dd-MM-yyyy", "d MMMM yyyy", "dddd d MMMM yyyy", "yyyy-MM-dd"];
    public static string[] TimeFormats() => ["HH:mm", "HH:mm:ss", "HH'h'mm"];
    public static string[] DateTimeFormats() => ["dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yy HH:mm", "dddd d MMMM yyyy 'à' HH:mm", "yyyy-MM-dd HH:mm"];
    public static string Example(string format) => Format(format, DateTime.Now);
    public static string Format(string format, DateTime value) => value.ToString(format, French);
}

/// <summary>Ticket templates and printers, kept together in AppPaths.TicketsPath.</summary>
public sealed class TicketStore
{
    public List<TicketTemplate> Templates { get; set; } = [];
    public List<TicketPrinter> Printers { get; set; } = [];
    /// <summary>A missing or unreadable file reads as no templates and no printers.</summary>
    public static TicketStore Load() { try { return File.Exists(AppPaths.TicketsPath) ? JsonSerializer.Deserialize<TicketStore>(File.ReadAllText(AppPaths.TicketsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new() : new(); } catch (Exception ex) { AppLogger.Error("Lecture des tickets impossible : " + ex.Message); return new(); } }
    public void Save() { Directory.CreateDirectory(AppPaths.DataRoot); File.WriteAllText(AppPaths.TicketsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
}

/// <summary>Turns a ticket template into ESC/POS bytes and sends them to a raw TCP ticket printer.</summary>
public static class TicketEscPos
{
    /// <summary>PC858 (PC850 with the euro sign) for French accents; ESC t 19 selects it on the printer.</summary>
    private static readonly Encoding Pc858 = Encoding.GetEncoding(858);

    /// <summary>Printable width in dots (72 mm of 80 mm paper, 48 mm of 58 mm), in whole bytes: 576 / 384 at 203 dpi.</summary>
    public static int PrintableDots(int paperMm, int dpi) => Math.Max(8, (int)Math.Round((paperMm >= 80 ? paperMm - 8 : paperMm >= 58 ? paperMm - 10 : paperMm - 4) * dpi / 25.4 / 8) * 8);
    /// <summary>Characters per line in font A, which is 12 dots wide.</summary>
    public static int Columns(int paperMm, int dpi) => PrintableDots(paperMm, dpi) / 12;
    /// <summary>
    /// Leading spaces and case are ignored; only the "{col" prefix is checked.
    /// </summary>
    public static bool IsColumnToken(string value) => value.TrimStart().StartsWith("{col", StringComparison.OrdinalIgnoreCase);

    /// <summary>Date and time elements are formatted at print time unless they hold a column token; everything else takes the row's {colN} values.</summary>
    public static string ValueOf(TicketElement e, LabelDataSourceDefinition source, string[]? row, DateTime now) =>
        e.Type is TicketElementType.Date or TicketElementType.Time or TicketElementType.DateTime && !IsColumnToken(e.Value) ? DynamicTextFormatter.Format(e.Value, now) : LabelDataSourceService.Resolve(e.Value, source, row);

    public static byte[] Build(TicketTemplate t, TicketPrinter p, string[]? row, DateTime now)
    {
        // ESC @ resets the printer and ESC t 19 selects PC858 at the start of every ticket, so
        // bold, size or alignment never carry from one ticket of a job into the next.
        var output = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 19 };
        int dots = PrintableDots(t.PaperWidthMm, p.Dpi);
        foreach (var e in t.Elements)
        {
            var v = ValueOf(e, t.DataSource, row, now);
            // Any alignment other than "center" or "right" prints left.
            output.AddRange([0x1B, 0x61, (byte)(e.Alignment == "center" ? 1 : e.Alignment == "right" ? 2 : 0)]);
            switch (e.Type)
            {
                // The image path is used as entered, with no {colN} values, and is narrowed to the
                // printable width. A missing file throws and fails the whole print.
                case TicketElementType.Image: output.AddRange(Raster(e.Value, Math.Min(e.ImageWidthDots, dots))); break;
                // Code 128 set B; a literal '{' is doubled because '{' starts a code set change.
                case TicketElementType.Barcode128: var code = Encoding.ASCII.GetBytes("{B" + v.Replace("{", "{{")); output.AddRange([0x1D, 0x68, 80, 0x1D, 0x77, 2, 0x1D, 0x48, (byte)(e.ShowBarcodeText ? 2 : 0), 0x1D, 0x6B, 73, (byte)code.Length, .. code]); break;
                // QR code: model 2, module size 6, correction M, store the UTF-8 data, print.
                case TicketElementType.QrCode: var qr = Encoding.UTF8.GetBytes(v); output.AddRange([0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, 6, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31, 0x1D, 0x28, 0x6B, (byte)((qr.Length + 3) % 256), (byte)((qr.Length + 3) / 256), 0x31, 0x50, 0x30, .. qr, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30]); break;
                // One dash per font A column: 48 at 576 dots, 32 at 384.
                case TicketElementType.Separator: output.AddRange(Pc858.GetBytes(new string('-', dots / 12) + "\n")); break;
                // ESC d takes one byte, hence the clamp to 0..255.
                case TicketElementType.Feed: output.AddRange([0x1B, 0x64, (byte)Math.Clamp(e.FeedLines, 0, 255)]); break;
                // GS ! takes width in the high nibble and height in the low one, each 0..7 for
                // 1x..8x: a scale of 2 gives 0x11, double width and height. Bold and size are
                // reset after the line so they don't leak into the next element.
                default: var scale = Math.Clamp(e.TextScale, 1, 8) - 1; output.AddRange([0x1B, 0x45, (byte)(e.Bold ? 1 : 0), 0x1D, 0x21, (byte)(scale << 4 | scale), .. Pc858.GetBytes(v + "\n"), 0x1B, 0x45, 0, 0x1D, 0x21, 0]); break;
            }
        }
        output.AddRange([0x1B, 0x61, 0]);
        // ESC d feeds CutFeedLines lines before GS V 1 makes a partial cut. Every ticket, copy or
        // row gets its own cut.
        if (t.CutAfterPrint) output.AddRange([0x1B, 0x64, (byte)Math.Clamp(t.CutFeedLines, 0, 255), 0x1D, 0x56, 1]);
        return output.ToArray();
    }

    /// <summary>The image scaled to the width on white, as a GS v 0 raster whose set bits are the dark pixels.</summary>
    public static byte[] Raster(string path, int width)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Image introuvable : " + path, path);
        using var source = Image.FromFile(path);
        // The height keeps the aspect ratio and is at least 1; rows are padded to whole bytes. A
        // 600x300 image at 384 dots gives 192 rows of 48 bytes; a width of 300 gives 38 bytes a
        // row.
        int height = Math.Max(1, source.Height * width / source.Width), bytes = (width + 7) / 8;
        using var bitmap = new Bitmap(width, height);
        // A new Bitmap is transparent black, which would read as dark; clearing to white makes
        // transparent areas print as paper.
        using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(source, 0, 0, width, height); }
        // GS v 0 in normal mode, then bytes per row and row count, each low byte first.
        var output = new List<byte> { 0x1D, 0x76, 0x30, 0, (byte)(bytes % 256), (byte)(bytes / 256), (byte)(height % 256), (byte)(height / 256) };
        // Pixels are dark when their luma is below 128, with weights 0.299/0.587/0.114 scaled by
        // 1000. The leftmost pixel is the high bit, and pad bits past the width stay 0, so they
        // print as paper.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < bytes * 8; x += 8) { byte b = 0; for (int i = 0; i < 8 && x + i < width; i++) { var c = bitmap.GetPixel(x + i, y); if (c.R * 299 + c.G * 587 + c.B * 114 < 128000) b |= (byte)(0x80 >> i); } output.Add(b); }
        return output.ToArray();
    }

    public static void Send(string host, int port, byte[] data, int timeoutMs = 5000)
    {
        using var client = new TcpClient { SendTimeout = timeoutMs };
        // TcpClient has no connect timeout, so the connection is awaited with one. The
        // TimeoutException thrown here is caught below too, so every connection failure surfaces
        // as an IOException naming host and port.
        try { if (!client.ConnectAsync(host, port).Wait(timeoutMs)) throw new TimeoutException("délai de connexion dépassé"); }
        catch (Exception ex) { throw new IOException($"Imprimante injoignable ({host}:{port}) : {(ex is AggregateException a ? a.InnerException!.Message : ex.Message)}", ex); }
        using var stream = client.GetStream(); stream.Write(data, 0, data.Length); stream.Flush();
    }

    /// <summary>Prints the template once, or once per data row, copies times each, in one connection; the outcome goes to the history.</summary>
    public static (bool Ok, string Message) Print(TicketTemplate t, TicketPrinter p, string? dataPath, int copies, TicketHistoryStore history)
    {
        int count = 0; string message; bool ok;
        try
        {
            // Without a data source there is a single null row, so the ticket prints once per
            // copy. The rows are typed string[]? so both branches share one list type.
            var rows = t.DataSource.Enabled ? LabelDataSourceService.Load(dataPath ?? "", t.DataSource).Rows.Cast<string[]?>().ToList() : [null];
            // One timestamp for the whole job, so every ticket shows the same date and time.
            var now = DateTime.Now; var data = new List<byte>();
            // Every ticket is built before anything is sent, so a failing element, such as a
            // missing image, sends nothing. Order is all copies of row 1, then all copies of row
            // 2, and so on.
            foreach (var row in rows) for (int i = 0; i < copies; i++) data.AddRange(Build(t, p, row, now));
            // count is set only after Send returns, so a failed job is recorded with 0 copies.
            Send(p.IpAddress, p.Port, data.ToArray()); count = rows.Count * copies;
            message = $"{count} ticket(s) envoyé(s) à « {p.Name} »."; ok = true;
        }
        catch (Exception ex) { message = ex.Message; ok = false; AppLogger.Error($"Impression du ticket « {t.Name} » : {ex.Message}"); }
        // Written on success and on failure. TicketsControl.Print calls this from a worker thread.
        history.Add(new TicketHistoryItem { Date = DateTime.Now, TemplateName = t.Name, PrinterName = p.Name, Copies = count, Result = ok ? "OK" : "Erreur", Message = message });
        return (ok, message);
    }

    /// <summary>The ticket as plain text at font A's line width, one line per printed line.</summary>
    public static string Preview(TicketTemplate t, TicketPrinter? p, string[]? row, DateTime now)
    {
        // Without a printer, the preview assumes 203 dpi: 48 columns on 80 mm, 32 on 58 mm.
        int cols = Columns(t.PaperWidthMm, p?.Dpi ?? 203); var lines = new List<string>();
        // Centring pads by half the free space: 48 columns and a 5-character text give
        // PadLeft(26), that is 21 spaces. Text wider than the line is left as it is.
        string Place(string s, string align) => align == "center" ? s.PadLeft((cols + s.Length) / 2) : align == "right" ? s.PadLeft(cols) : s;
        foreach (var e in t.Elements)
        {
            var v = ValueOf(e, t.DataSource, row, now);
            switch (e.Type)
            {
                case TicketElementType.Image: lines.Add(Place($"[Image {Path.GetFileName(e.Value)}, {e.ImageWidthDots} points]", e.Alignment)); break;
                case TicketElementType.Barcode128: lines.Add(Place("||| ||| || |||| || |||", e.Alignment)); if (e.ShowBarcodeText) lines.Add(Place(v, e.Alignment)); break;
                case TicketElementType.QrCode: lines.Add(Place($"[QR Code : {v}]", e.Alignment)); break;
                // Full width whatever the alignment, the same number of dashes that Build prints.
                case TicketElementType.Separator: lines.Add(new string('-', cols)); break;
                // Enumerable.Repeat throws on a negative count, hence Math.Max.
                case TicketElementType.Feed: lines.AddRange(Enumerable.Repeat("", Math.Max(0, e.FeedLines))); break;
                // Bold and text scale don't show in the preview.
                default: lines.Add(Place(v, e.Alignment)); break;
            }
        }
        if (t.CutAfterPrint) { lines.AddRange(Enumerable.Repeat("", Math.Max(0, t.CutFeedLines))); lines.Add(Place("- - - coupe - - -", "center")); }
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>Tickets page: templates and their elements, the linked data file, ticket printers, preview and print.</summary>
public sealed class TicketsControl : UserControl
{
    /// <summary>
    /// Same order as TicketElementType, indexed by (int)type.
    /// </summary>
    private static readonly string[] TypeNames = ["Texte", "Date", "Heure", "Date + heure", "Image / logo", "Code-barres Code 128", "QR Code", "Séparateur", "Espace"];
    private readonly TicketStore _store = TicketStore.Load();
    private readonly TicketHistoryStore _history = new();
    /// <summary>The data file chosen for each template in this session; the template keeps only its structure.</summary>
    private readonly Dictionary<string, string> _dataPaths = [];
    private readonly ListBox _templates = new(), _elements = new();
    private readonly ComboBox _paper = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _printer = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _cut = new() { Text = "Couper après l'impression", AutoSize = true }, _header = new() { Text = "La première ligne contient les en-têtes", AutoSize = true, Margin = new(0, 8, 0, 0) };
    private readonly NumericUpDown _cutFeed = new() { Maximum = 20, Width = 70 }, _copies = new() { Minimum = 1, Maximum = 99, Width = 70 };
    private readonly Label _source = new() { ForeColor = ModernUi.Muted };
    private readonly TextBox _preview = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9f) };
    private Button _print = null!;
    /// <summary>
    /// Set while controls are being filled from a template, so their change events don't write the
    /// values back and save.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// BuildUi must run first; RefreshTemplates then selects the first template, which fires
    /// ShowTemplate.
    /// </summary>
    public TicketsControl() { ModernUi.ModuleRoot(this); Font = new Font("Segoe UI", 9.5f); BuildUi(); RefreshTemplates(0); RefreshPrinters(null); }

    /// <summary>
    /// The list boxes mirror _store's lists index for index; every change refreshes them.
    /// </summary>
    private TicketTemplate? Template => _templates.SelectedIndex >= 0 && _templates.SelectedIndex < _store.Templates.Count ? _store.Templates[_templates.SelectedIndex] : null;
    private TicketPrinter? Printer => _printer.SelectedIndex >= 0 && _printer.SelectedIndex < _store.Printers.Count ? _store.Printers[_printer.SelectedIndex] : null;
    /// <summary>
    /// Keyed by template Id, so a renamed template keeps its file and a duplicate starts without
    /// one.
    /// </summary>
    private string? DataPath => Template is { } t && _dataPaths.TryGetValue(t.Id, out var path) ? path : null;

    private void BuildUi()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new(0) };
        root.RowStyles.Add(new(SizeType.Absolute, 52)); root.RowStyles.Add(new(SizeType.Percent, 100));
        root.ColumnStyles.Add(new(SizeType.Absolute, 290)); root.ColumnStyles.Add(new(SizeType.Percent, 50)); root.ColumnStyles.Add(new(SizeType.Percent, 50));
        Controls.Add(root);
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new(0) }; top.ColumnStyles.Add(new(SizeType.Percent, 100)); top.ColumnStyles.Add(new(SizeType.Absolute, 170));
        top.Controls.Add(ModernUi.PageTitle("Tickets"), 0, 0); top.Controls.Add(Act("Voir l'historique", 160, () => { using var f = new TicketHistoryForm(_history); f.ShowDialog(this); }), 1, 0);
        root.Controls.Add(top, 0, 0); root.SetColumnSpan(top, 3);
        _paper.Items.AddRange(["58 mm", "80 mm"]); _paper.Width = 90;
        _paper.SelectedIndexChanged += (_, _) => Edit(t => t.PaperWidthMm = _paper.SelectedIndex == 0 ? 58 : 80);
        _cut.CheckedChanged += (_, _) => Edit(t => t.CutAfterPrint = _cut.Checked); _cutFeed.ValueChanged += (_, _) => Edit(t => t.CutFeedLines = (int)_cutFeed.Value);
        _templates.SelectedIndexChanged += (_, _) => ShowTemplate(); _templates.IntegralHeight = false; _elements.IntegralHeight = false; _templates.MinimumSize = _elements.MinimumSize = new Size(0, 60); // as in LabelsControl.StyleList
        _elements.DoubleClick += (_, _) => EditElement(); _header.CheckedChanged += (_, _) => HeaderChanged();
        root.Controls.Add(Stack((ModernUi.SectionTitle("Modèles"), 30), (_templates, 0), (Flow(Act("Nouveau", 128, NewTemplate, true), Act("Renommer", 128, RenameTemplate), Act("Dupliquer", 128, DuplicateTemplate), Act("Supprimer", 128, DeleteTemplate)), 86),
            (Flow(Caption("Largeur du papier"), _paper), 40), (_cut, 30), (Flow(Caption("Lignes avant la coupe"), _cutFeed), 40)), 0, 1);
        var menu = new ContextMenuStrip();
        // foreach gives each lambda its own type value.
        foreach (TicketElementType type in Enum.GetValues(typeof(TicketElementType))) menu.Items.Add(TypeNames[(int)type], null, (_, _) => AddElement(type));
        // Declared first so the lambda can anchor the menu under the button itself.
        Button add = null!; add = Act("Ajouter ▾", 95, () => menu.Show(add, new Point(0, add.Height)), true);
        root.Controls.Add(Stack((ModernUi.SectionTitle("Éléments du ticket"), 30), (_elements, 0), (Flow(add, Act("Modifier", 85, EditElement), Act("Monter", 75, () => MoveElement(-1)), Act("Descendre", 95, () => MoveElement(1)), Act("Supprimer", 95, DeleteElement)), 86),
            (ModernUi.SectionTitle("Fichier de données"), 30), (_source, 64), (Flow(Act("Lier un fichier…", 140, LinkFile), Act("Délier", 90, Unlink), _header), 80)), 1, 1);
        _print = Act("Imprimer", 120, Print, true);
        root.Controls.Add(Stack((ModernUi.SectionTitle("Aperçu"), 30), (_preview, 0), (ModernUi.SectionTitle("Imprimante de tickets"), 30), (_printer, 36),
            (Flow(Act("Ajouter", 90, () => EditPrinter(null)), Act("Modifier", 90, () => { if (Printer is { } p) EditPrinter(p); }), Act("Supprimer", 90, DeletePrinter)), 44), (Flow(Caption("Exemplaires"), _copies, _print), 46)), 2, 1);
        _printer.SelectedIndexChanged += (_, _) => RefreshPreview();
        ModernUi.ApplyToControlTree(this);
    }

    private static TableLayoutPanel Stack(params (Control Control, int Height)[] rows)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Margin = new(0, 0, 14, 0) };
        foreach (var (control, height) in rows) { panel.RowStyles.Add(height > 0 ? new RowStyle(SizeType.Absolute, height) : new RowStyle(SizeType.Percent, 100)); control.Dock = DockStyle.Fill; if (control is not Button) ModernUi.StyleInput(control); panel.Controls.Add(control); }
        return panel;
    }
    private static FlowLayoutPanel Flow(params Control[] controls) { var flow = new FlowLayoutPanel { WrapContents = true, Padding = new(0, 4, 0, 0), Margin = new(0) }; flow.Controls.AddRange(controls); return flow; }
    private static Button Act(string text, int width, Action click, bool primary = false) { var button = ModernUi.Action(text, primary, width); button.Margin = new(0, 0, 6, 6); button.Click += (_, _) => click(); return button; }
    private static Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = ModernUi.Text, Margin = new(0, 8, 8, 0) };
    /// <summary>
    /// Minimum and Maximum are set before Value, and the value is clamped, because NumericUpDown
    /// throws on a value outside its range.
    /// </summary>
    private static NumericUpDown Number(int value, int min, int max) => new() { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max) };
    private void Tell(string text, MessageBoxIcon icon = MessageBoxIcon.Information) => MessageBox.Show(this, text, "Tickets", MessageBoxButtons.OK, icon);
    private bool Confirm(string text) => MessageBox.Show(this, text, "Tickets", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>A small dialog of labelled inputs; true when the user saves.</summary>
    private bool Dialog(string title, params (string Label, Control Input)[] rows)
    {
        using var form = new Form { Text = title, Icon = AppIcon.Load(), Width = 480, Height = 140 + rows.Length * 42, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(18, 14, 18, 0) }; grid.ColumnStyles.Add(new(SizeType.Absolute, 160)); grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        foreach (var (label, input) in rows) { grid.RowStyles.Add(new(SizeType.Absolute, 42)); grid.Controls.Add(Caption(label)); input.Dock = DockStyle.Fill; ModernUi.StyleInput(input); grid.Controls.Add(input); }
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new(12, 8, 12, 0) };
        Button ok = ModernUi.Action("Enregistrer", true, 120), cancel = ModernUi.Action("Annuler", false, 100); ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel; actions.Controls.AddRange([ok, cancel]);
        form.Controls.Add(grid); form.Controls.Add(actions); form.AcceptButton = ok; form.CancelButton = cancel; ModernUi.ApplyToControlTree(form);
        return form.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>Every change is written to the file at once.</summary>
    private void Changed() { _store.Save(); RefreshPreview(); }
    private void Edit(Action<TicketTemplate> change) { if (_loading || Template is not { } t) return; change(t); Changed(); }

    private void RefreshTemplates(int select)
    {
        _templates.Items.Clear(); foreach (var t in _store.Templates) _templates.Items.Add(t.Name);
        // Items.Clear resets the selection to -1, so setting SelectedIndex always fires
        // ShowTemplate. With no templates it is called directly to clear the controls.
        if (_store.Templates.Count > 0) _templates.SelectedIndex = Math.Clamp(select, 0, _store.Templates.Count - 1); else ShowTemplate();
    }
    private void ShowTemplate()
    {
        var t = Template; _loading = true;
        // NumericUpDown throws outside 0..20, hence the clamp. Widths up to 58 select the 58 mm
        // entry; all others select 80 mm.
        _paper.SelectedIndex = t is null ? -1 : t.PaperWidthMm <= 58 ? 0 : 1; _cut.Checked = t?.CutAfterPrint == true; _cutFeed.Value = Math.Clamp(t?.CutFeedLines ?? 0, 0, 20);
        _loading = false; RefreshElements(0); ShowSource();
    }
    /// <summary>
    /// A blank or whitespace name counts as a cancel.
    /// </summary>
    private string? AskName(string title, string name) { var box = new TextBox { Text = name }; return Dialog(title, ("Nom du modèle", box)) && box.Text.Trim() is { Length: > 0 } text ? text : null; }
    /// <summary>A new template takes the default printer's paper width and feed before the cut.</summary>
    private void NewTemplate()
    {
        if (AskName("Nouveau modèle de ticket", "Nouveau ticket") is not { } name) return;
        // The default printer, else the first, else 80 mm and 5 lines.
        var p = _store.Printers.FirstOrDefault(x => x.IsDefault) ?? _store.Printers.FirstOrDefault();
        _store.Templates.Add(new TicketTemplate { Name = name, PaperWidthMm = p?.PaperWidthMm ?? 80, CutFeedLines = p?.CutFeedLines ?? 5 }); Changed(); RefreshTemplates(_store.Templates.Count - 1);
    }
    private void RenameTemplate() { if (Template is not { } t || AskName("Renommer le modèle", t.Name) is not { } name) return; t.Name = name; Changed(); RefreshTemplates(_templates.SelectedIndex); }
    private void DuplicateTemplate()
    {
        if (Template is not { } t) return;
        // The JSON round trip gives a deep copy. New Ids keep its elements apart, and it gets no
        // linked file from _dataPaths.
        var copy = JsonSerializer.Deserialize<TicketTemplate>(JsonSerializer.Serialize(t))!; copy.Id = Guid.NewGuid().ToString("N"); copy.Name = t.Name + " (copie)"; copy.Elements.ForEach(e => e.Id = Guid.NewGuid().ToString("N"));
        _store.Templates.Add(copy); Changed(); RefreshTemplates(_store.Templates.Count - 1);
    }
    /// <summary>
    /// The next template takes the deleted one's place; RefreshTemplates clamps when the last was
    /// deleted.
    /// </summary>
    private void DeleteTemplate() { if (Template is not { } t || !Confirm($"Supprimer le modèle « {t.Name} » ?")) return; int index = _templates.SelectedIndex; _store.Templates.Remove(t); Changed(); RefreshTemplates(index); }

    private void RefreshElements(int select)
    {
        _elements.Items.Clear(); var t = Template; if (t is null) { RefreshPreview(); return; }
        for (int i = 0; i < t.Elements.Count; i++) _elements.Items.Add($"{i + 1}. {TypeNames[(int)t.Elements[i].Type]} — {Describe(t.Elements[i])}");
        if (t.Elements.Count > 0) _elements.SelectedIndex = Math.Clamp(select, 0, t.Elements.Count - 1);
        RefreshPreview();
    }
    private static string Describe(TicketElement e) => e.Type switch
    {
        TicketElementType.Date or TicketElementType.Time or TicketElementType.DateTime => TicketEscPos.IsColumnToken(e.Value) ? e.Value : $"{DynamicTextFormatter.Example(e.Value)} ({e.Value})",
        TicketElementType.Image => $"{Path.GetFileName(e.Value)} ({e.ImageWidthDots} points)",
        TicketElementType.Separator => "ligne",
        TicketElementType.Feed => $"{e.FeedLines} ligne(s)",
        _ => e.Value
    };
    private void AddElement(TicketElementType type)
    {
        if (Template is not { } t) { Tell("Créez d'abord un modèle de ticket."); return; }
        var e = new TicketElement { Type = type, Value = type switch { TicketElementType.Date => DynamicTextFormatter.DateFormats()[0], TicketElementType.Time => DynamicTextFormatter.TimeFormats()[0], TicketElementType.DateTime => DynamicTextFormatter.DateTimeFormats()[0], TicketElementType.Barcode128 => "123456789", TicketElementType.QrCode => "https://", TicketElementType.Separator or TicketElementType.Feed => "", _ => "Texte" } };
        // Cancelling the file dialog adds nothing.
        if (type == TicketElementType.Image) { using var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; e.Value = dialog.FileName; e.Alignment = "center"; }
        // Inserted after the selection, or first when nothing is selected.
        int index = _elements.SelectedIndex + 1; t.Elements.Insert(index, e); Changed(); RefreshElements(index);
        if (type is not (TicketElementType.Separator or TicketElementType.Image)) EditElement();
    }
    /// <summary>The separator has nothing to edit.</summary>
    private void EditElement()
    {
        if (Template is not { } t || _elements.SelectedIndex < 0 || t.Elements[_elements.SelectedIndex] is not { Type: not TicketElementType.Separator } e) return;
        using var form = new TicketElementEditForm(e, t.DataSource); if (form.ShowDialog(this) != DialogResult.OK) return; Changed(); RefreshElements(_elements.SelectedIndex);
    }
    private void MoveElement(int step)
    {
        // Moves past either end are ignored.
        int i = _elements.SelectedIndex, j = i + step; if (Template is not { } t || i < 0 || j < 0 || j >= t.Elements.Count) return;
        (t.Elements[i], t.Elements[j]) = (t.Elements[j], t.Elements[i]); Changed(); RefreshElements(j);
    }
    /// <summary>
    /// RefreshElements clamps, so deleting the last element selects the new last one.
    /// </summary>
    private void DeleteElement() { if (Template is not { } t || _elements.SelectedIndex < 0) return; int i = _elements.SelectedIndex; t.Elements.RemoveAt(i); Changed(); RefreshElements(i); }

    private void ShowSource()
    {
        var d = Template?.DataSource; _loading = true; _header.Checked = d?.HasHeader == true; _header.Enabled = d?.Enabled == true; _loading = false;
        _source.Text = d is not { Enabled: true } ? "Aucun fichier lié : le ticket s'imprime une fois par exemplaire." : $"{d.FileType.ToUpperInvariant()}, séparateur : {LabelDataSourceService.SeparatorDisplay(d.Separator)}, " + string.Join(", ", d.ColumnNames.Select((n, i) => $"{{col{i + 1}}} = {n}"))
            + Environment.NewLine + (DataPath is { } path ? "Fichier : " + path : "Le fichier sera demandé à l'impression.");
    }
    /// <summary>LabelDataSourceService detects the structure; with a header line its values name the columns.</summary>
    private void LinkFile()
    {
        if (Template is not { } t) return; using var dialog = new OpenFileDialog { Filter = "Données (*.csv;*.txt)|*.csv;*.txt" }; if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The first row of the file names the columns. The template is changed only after
        // detection and reading both succeed.
        try { var d = LabelDataSourceService.Detect(dialog.FileName); d.ColumnNames = LabelDataSourceService.Validate(dialog.FileName, d, true)[0].Select(x => x.Trim()).ToList(); t.DataSource = d; _dataPaths[t.Id] = dialog.FileName; Changed(); ShowSource(); }
        catch (Exception ex) { Tell(ex.Message, MessageBoxIcon.Warning); }
    }
    private void Unlink() { if (Template is not { DataSource.Enabled: true } t || !Confirm("Délier le fichier de données de ce modèle ?")) return; t.DataSource = new(); _dataPaths.Remove(t.Id); Changed(); ShowSource(); }
    private void HeaderChanged()
    {
        // The names are cleared first, then read from the file only when it has a header and was
        // chosen this session; a read error is only logged.
        if (_loading || Template is not { DataSource: { Enabled: true } d }) return; d.HasHeader = _header.Checked; d.ColumnNames = [];
        if (d.HasHeader && DataPath is { } path) try { d.ColumnNames = LabelDataSourceService.Validate(path, d, true)[0].Select(x => x.Trim()).ToList(); } catch (Exception ex) { AppLogger.Error(ex.Message); }
        LabelDataSourceService.EnsureColumnNames(d); Changed(); ShowSource();
    }
    /// <summary>With a linked file the preview shows its first row.</summary>
    private void RefreshPreview()
    {
        string[]? row = null;
        // An unreadable or empty file previews with no row.
        if (Template is { DataSource.Enabled: true } t && DataPath is { } path) try { row = LabelDataSourceService.Load(path, t.DataSource).Rows[0]; } catch { row = null; }
        // A preview error is shown in the preview box itself.
        try { _preview.Text = Template is { } template ? TicketEscPos.Preview(template, Printer, row, DateTime.Now) : ""; } catch (Exception ex) { _preview.Text = ex.Message; }
    }

    private void RefreshPrinters(TicketPrinter? select)
    {
        _printer.Items.Clear(); foreach (var p in _store.Printers) _printer.Items.Add($"{p.Name} — {p.IpAddress}:{p.Port}, {p.PaperWidthMm} mm{(p.IsDefault ? " (par défaut)" : "")}");
        var chosen = select ?? _store.Printers.FirstOrDefault(x => x.IsDefault) ?? _store.Printers.FirstOrDefault(); _printer.SelectedIndex = chosen is null ? -1 : _store.Printers.IndexOf(chosen);
    }
    private void EditPrinter(TicketPrinter? printer)
    {
        // The first printer added becomes the default.
        var p = printer ?? new TicketPrinter { IsDefault = _store.Printers.Count == 0 };
        TextBox name = new() { Text = p.Name }, ip = new() { Text = p.IpAddress }; var paper = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; paper.Items.AddRange(["58 mm", "80 mm"]); paper.SelectedIndex = p.PaperWidthMm <= 58 ? 0 : 1;
        NumericUpDown port = Number(p.Port, 1, 65535), dpi = Number(p.Dpi, 100, 600), feed = Number(p.CutFeedLines, 0, 20); var isDefault = new CheckBox { Text = "Imprimante par défaut", Checked = p.IsDefault };
        if (!Dialog(printer is null ? "Nouvelle imprimante de tickets" : "Modifier l'imprimante de tickets", ("Nom", name), ("Adresse IP", ip), ("Port", port), ("Largeur du papier", paper), ("Résolution (dpi)", dpi), ("Lignes avant la coupe", feed), ("", isDefault))) return;
        p.Name = name.Text.Trim(); p.IpAddress = ip.Text.Trim(); p.Port = (int)port.Value; p.PaperWidthMm = paper.SelectedIndex == 0 ? 58 : 80; p.Dpi = (int)dpi.Value; p.CutFeedLines = (int)feed.Value;
        // Only one printer stays default; unchecking it can leave none.
        if (isDefault.Checked) _store.Printers.ForEach(x => x.IsDefault = false); p.IsDefault = isDefault.Checked;
        // A new printer is added only when the dialog is saved.
        if (printer is null) _store.Printers.Add(p); Changed(); RefreshPrinters(p);
    }
    private void DeletePrinter() { if (Printer is not { } p || !Confirm($"Supprimer l'imprimante « {p.Name} » ?")) return; _store.Printers.Remove(p); Changed(); RefreshPrinters(null); }

    /// <summary>A linked data file not chosen in this session is asked for; the send runs off the UI thread.</summary>
    private async void Print()
    {
        if (Template is not { } t) { Tell("Choisissez un modèle de ticket."); return; }
        if (Printer is not { } p) { Tell("Ajoutez d'abord une imprimante de tickets."); return; }
        var path = DataPath;
        // The chosen file is kept for the rest of the session.
        if (t.DataSource.Enabled && path is null) { using var dialog = new OpenFileDialog { Filter = "Données (*.csv;*.txt)|*.csv;*.txt" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; _dataPaths[t.Id] = path = dialog.FileName; ShowSource(); RefreshPreview(); }
        // The copy count is read on the UI thread before the worker starts. The button stays
        // disabled until the job ends, which blocks a second print meanwhile.
        _print.Enabled = false; int copies = (int)_copies.Value;
        // Tell runs back on the UI thread after the await; finally re-enables the button even if
        // Print throws.
        try { var (ok, message) = await Task.Run(() => TicketEscPos.Print(t, p, path, copies, _history)); Tell(message, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error); }
        finally { _print.Enabled = true; }
    }
}
