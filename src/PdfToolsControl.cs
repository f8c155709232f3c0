/*
 * Hosts the PDF tools screen: a title row with a history toggle button, a row of four tool
 * buttons, and a content panel that shows either one tool page or a history grid. ShowTool records
 * the chosen key in _activeTool and builds a new page for it, so leaving the history view reopens
 * the last tool. ShowHistory hides the tool row and shows the history grid, which reads rows from
 * the shared history store and can filter them by operation type. The history button's own text
 * acts as the mode flag: text starting with "Retour" means the history view is showing.
 */
using PelsaTor.Tools.Pdf;

namespace PelsaTor;

public sealed class PdfToolsControl : UserControl
{
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    /// <summary>
    /// Assigned in BuildUi, not at declaration; the Click handler reads its Text to decide which
    /// way to toggle.
    /// </summary>
    private Button _historyButton;
    private readonly Panel _content = new();
    private readonly FlowLayoutPanel _nav = new();
    /// <summary>
    /// One store instance, passed to the split, edit and compress pages and read by the history
    /// grid.
    /// </summary>
    private readonly PdfMergeHistoryStore _history = new(AppPaths.PdfMergeHistoryPath);
    private readonly ComboBox _historyFilter = new();
    private readonly DataGridView _historyGrid = new();
    /// <summary>
    /// Tool buttons keyed by "merge", "split", "edit" and "compress"; ShowTool walks this map to
    /// mark the selected one.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = [];
    /// <summary>
    /// Last tool shown; the history view returns to it.
    /// </summary>
    private string _activeTool = "merge";
    public PdfToolsControl(AppConfig config, ConfigStore store)
    {
        // BuildUi has to run after the fields are set, because the merge page it opens receives
        // _config and _store.
        _config = config; _store = store; ModernUi.ModuleRoot(this); BuildUi();
    }
    private void BuildUi()
    {
        // Row heights are 48 px for the title, 42 px for tool navigation and the rest for content;
        // row 1 is collapsed to 0 in history mode and restored to 42 by ShowTool.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = ModernUi.Background, Margin = new Padding(0), Padding = new Padding(0) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(root);
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ModernUi.Background, Margin = new Padding(0) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
        top.Controls.Add(ModernUi.PageTitle("Outils PDF"), 0, 0);
        _historyButton = ModernUi.Action("Voir l'historique", width: 150); _historyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // While the history view is showing, the text starts with "Retour" and a click returns to
        // _activeTool. Otherwise the click opens history. ShowTool and ShowHistory keep the text
        // in step.
        _historyButton.Click += (_, _) => { if (_historyButton.Text.StartsWith("Retour", StringComparison.OrdinalIgnoreCase)) { ShowTool(_activeTool); return; } ShowHistory(root); };
        top.Controls.Add(_historyButton, 1, 0); root.Controls.Add(top, 0, 0);
        _nav.Dock = DockStyle.Fill; _nav.FlowDirection = FlowDirection.LeftToRight; _nav.WrapContents = false; _nav.BackColor = ModernUi.Background; _nav.Padding = new Padding(0, 4, 0, 4);
        root.Controls.Add(_nav, 0, 1);
        AddToolButton("merge", "Fusionner", 110); AddToolButton("split", "Séparer", 110); AddToolButton("edit", "Modifier les pages", 145); AddToolButton("compress", "Compresser", 120);
        _content.Dock = DockStyle.Fill; _content.BackColor = ModernUi.Background; _content.Margin = new Padding(0); root.Controls.Add(_content, 0, 2);
        // Opening merge here also applies the selected style to its button.
        ShowTool("merge");
    }
    private void AddToolButton(string key, string text, int width)
    {
        var button = ModernUi.Action(text, width: width); button.Click += (_, _) => ShowTool(key); _buttons[key] = button; _nav.Controls.Add(button);
    }
    private void ShowTool(string key)
    {
        _activeTool = key; _historyButton.Text = "Voir l'historique"; _nav.Visible = true;
        // Undoes the 0 height set by ShowHistory; _nav's parent is the root table built in
        // BuildUi.
        if (_nav.Parent is TableLayoutPanel main) main.RowStyles[1].Height = 42;
        foreach (var pair in _buttons) ApplySelectedStyle(pair.Value, pair.Key == key);
        // A new page is built on every switch, replacing the one in _content. Any key other than
        // the three listed, "merge" included, yields the merge page.
        Control page = key switch { "split" => new PdfSplitControl(_history), "edit" => new PdfEditControl(_history), "compress" => new PdfCompressControl(_history), _ => new PdfMergeControl(_config, _store) };
        _content.Controls.Clear(); page.Dock = DockStyle.Fill; _content.Controls.Add(page);
    }
    private static void ApplySelectedStyle(Button button, bool selected)
    {
        button.BackColor = selected ? ModernUi.Accent : ModernUi.Surface;
        button.ForeColor = selected ? Color.Black : ModernUi.Text;
        button.FlatAppearance.BorderColor = selected ? ModernUi.Accent : ModernUi.Border;
        // A new Font is created on every call; bold marks the selected tool.
        button.Font = new Font("Segoe UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
    }
    private void ShowHistory(TableLayoutPanel mainRoot)
    {
        // Collapsing row 1 to 0 lets the history view use the space the hidden tool buttons
        // occupied.
        _historyButton.Text = "Retour aux outils PDF"; _nav.Visible = false; mainRoot.RowStyles[1].Height = 0;
        var view = BuildHistoryView(mainRoot);
        _content.Controls.Clear(); view.Dock = DockStyle.Fill; _content.Controls.Add(view);
    }
    /// <summary>
    /// _historyFilter and _historyGrid are fields reused on every build, which is why their items
    /// and columns are cleared before being set again.
    /// </summary>
    private Control BuildHistoryView(TableLayoutPanel mainRoot)
    {
        var container = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = ModernUi.Background, Padding = new Padding(0) };
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F)); container.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); container.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        var back = ModernUi.Action("← Retour aux outils PDF", width: 170);
        // Restores the same state as the header button's return path; ShowTool also resets the
        // text, visibility and height itself.
        back.Click += (_, _) => { _historyButton.Text = "Voir l'historique"; _nav.Visible = true; mainRoot.RowStyles[1].Height = 42; ShowTool(_activeTool); };
        filters.Controls.Add(back);
        filters.Controls.Add(new Label { Text = "Type d'opération", AutoSize = false, Width = 120, Height = 32, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ModernUi.Text });
        // A filter entry only matches rows whose stored Operation equals it, ignoring case;
        // "Toutes" disables filtering.
        _historyFilter.Items.Clear(); _historyFilter.Items.AddRange(["Toutes", "Fusion", "Séparation", "Modification", "Compression"]);
        _historyFilter.SelectedIndex = 0; _historyFilter.DropDownStyle = ComboBoxStyle.DropDownList; _historyFilter.Width = 150; _historyFilter.Height = 30;
        _historyFilter.SelectedIndexChanged += (_, _) => RefreshHistory(); ModernUi.StyleInput(_historyFilter); filters.Controls.Add(_historyFilter);
        container.Controls.Add(filters, 0, 0);
        // With AutoGenerateColumns off, only the columns added below appear, each bound through
        // DataPropertyName.
        _historyGrid.Dock = DockStyle.Fill; _historyGrid.ReadOnly = true; _historyGrid.AllowUserToAddRows = false; _historyGrid.AllowUserToDeleteRows = false; _historyGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _historyGrid.AutoGenerateColumns = false; _historyGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _historyGrid.Columns.Clear();
        // The widths are relative FillWeights under Fill sizing. They total 785, so for example
        // "Emplacement" gets about 170/785 of the grid width.
        AddColumn("Date", nameof(PdfHistoryRow.DateAffiche), 90); AddColumn("Opération", nameof(PdfHistoryRow.Operation), 80); AddColumn("Fichier", nameof(PdfHistoryRow.FileName), 130); AddColumn("Pages", nameof(PdfHistoryRow.Pages), 90); AddColumn("Résultat", nameof(PdfHistoryRow.Result), 75); AddColumn("Emplacement", nameof(PdfHistoryRow.OutputPath), 170); AddColumn("Détail", nameof(PdfHistoryRow.Message), 150);
        ModernUi.Grid(_historyGrid); container.Controls.Add(_historyGrid, 0, 1);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        // Does nothing when no row is current or when the path exists as neither a file nor a
        // folder; UseShellExecute hands the path to the shell to open.
        var open = ModernUi.Action("Ouvrir le résultat", primary: true, width: 145); open.Click += (_, _) => { if (_historyGrid.CurrentRow?.DataBoundItem is not PdfHistoryRow x) return; var p = x.OutputPath; if (File.Exists(p) || Directory.Exists(p)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p){UseShellExecute=true}); };
        // Clears only after a Yes answer, then rebinds the grid so it shows the empty store.
        var clear = ModernUi.Action("Vider l'historique", width: 145); clear.Click += (_, _) => { if (MessageBox.Show(this,"Supprimer tout l'historique Outils PDF ?","Outils PDF",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return; _history.Clear(); RefreshHistory(); };
        footer.Controls.Add(open); footer.Controls.Add(clear); container.Controls.Add(footer, 0, 2);
        RefreshHistory(); return container;
    }
    private void AddColumn(string header, string property, float weight)
    {
        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = property, FillWeight = weight });
    }
    private void RefreshHistory()
    {
        // Returns early while the grid has no columns, meaning BuildHistoryView has not set them
        // up yet.
        if (_historyGrid.Columns.Count == 0) return;
        // A null selection is treated as "Toutes".
        string filter = _historyFilter.SelectedItem?.ToString() ?? "Toutes"; var rows = _history.ReadAll();
        if (!string.Equals(filter, "Toutes", StringComparison.OrdinalIgnoreCase)) rows = rows.Where(x => string.Equals(x.Operation, filter, StringComparison.OrdinalIgnoreCase)).ToList();
        // Binding a fresh list replaces the grid contents; dates are formatted as day/month/year
        // with 24-hour time.
        _historyGrid.DataSource = rows.Select(x => new PdfHistoryRow { DateAffiche = x.Date.ToString("dd/MM/yyyy HH:mm:ss"), Operation = x.Operation, FileName = x.FileName, Pages = x.Pages, Result = x.Result, OutputPath = x.OutputPath, Message = x.Message }).ToList();
    }
    /// <summary>
    /// Display-only row whose string properties match the column DataPropertyNames; every property
    /// defaults to an empty string.
    /// </summary>
    private sealed class PdfHistoryRow { public string DateAffiche { get; set; } = ""; public string Operation { get; set; } = ""; public string FileName { get; set; } = ""; public string Pages { get; set; } = ""; public string Result { get; set; } = ""; public string OutputPath { get; set; } = ""; public string Message { get; set; } = ""; }
}
