/*
 * Supplies the shared page frame for the tool pages: a five-row main layout, helpers that
 * subclasses call to fill its body and command bar, and a history view built on first use. A
 * subclass passes its title, intro, history title and history columns to the constructor. It calls
 * SetBody once with its own layout, calls AddCommand for each button, and implements ReadHistory
 * and ClearHistory over its store. The history view swaps visibility with the main layout and
 * rebinds its grid from ReadHistory each time it is shown or cleared.
 */
using System.Collections;

namespace PelsaTor;

/// <summary>
/// The frame shared by the renaming, folder generation and folder comparison pages, in the style of
/// ZipCreationControl: title with "Voir l'historique", intro, body, status line and commands; the
/// history view (a grid bound by property name and "Vider l'historique") replaces the main view.
/// </summary>
public abstract class HistoryPageControl : UserControl
{
    private readonly TableLayoutPanel _main = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = ModernUi.Background };
    private readonly FlowLayoutPanel _commands = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0), BackColor = ModernUi.Background };
    private readonly Label _status = new() { Text = "Prêt.", Dock = DockStyle.Fill, ForeColor = ModernUi.Muted, TextAlign = ContentAlignment.MiddleLeft };
    private readonly string _historyTitle;
    /// <summary>
    /// Kept until the history grid is built, which happens only when the history is first opened.
    /// </summary>
    private readonly (string Header, string Property)[] _columns;
    /// <summary>
    /// Null until the history is first shown.
    /// </summary>
    private Control? _historyView;
    private DataGridView? _historyGrid;

    protected HistoryPageControl(string title, string intro, string historyTitle, params (string Header, string Property)[] columns)
    {
        _historyTitle = historyTitle; _columns = columns;
        ModernUi.ModuleRoot(this);
        Font = new Font("Segoe UI", 9.5f);
        // A height of -1 marks the body row, which takes the remaining height; the others are
        // fixed: header 42, intro 38, status 34, commands 54.
        foreach (var height in new[] { 42f, 38f, -1f, 34f, 54f }) _main.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, height));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ModernUi.Background };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Fixed column wide enough for the 150-pixel history button.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
        var pageTitle = ModernUi.PageTitle(title); pageTitle.Anchor = AnchorStyles.Left;
        header.Controls.Add(pageTitle, 0, 0);
        var historyButton = ModernUi.Action("Voir l'historique", false, 150); historyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        historyButton.Click += (_, _) => ShowHistory();
        header.Controls.Add(historyButton, 1, 0);
        _main.Controls.Add(header, 0, 0);
        _main.Controls.Add(new Label { Text = intro, Dock = DockStyle.Fill, ForeColor = ModernUi.Muted, Font = new Font("Segoe UI", 10f), TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        // Row 2 is left empty here and filled later by SetBody.
        _main.Controls.Add(_status, 0, 3);
        _main.Controls.Add(_commands, 0, 4);
        Controls.Add(_main);
    }

    /// <summary>
    /// Must return a list the grid can bind, whose items expose the properties named in the
    /// columns.
    /// </summary>
    protected abstract IList ReadHistory();
    protected abstract void ClearHistory();

    /// <summary>
    /// Places the body in the flexible row; a subclass calls it once from its constructor.
    /// </summary>
    protected void SetBody(Control body) { body.Dock = DockStyle.Fill; _main.Controls.Add(body, 0, 2); }

    protected Button AddCommand(string text, bool primary, int width, Action click)
    {
        // The button is returned so the caller can disable it while its action runs; buttons
        // appear left to right in call order.
        var button = ModernUi.Action(text, primary, width); button.Click += (_, _) => click(); _commands.Controls.Add(button); return button;
    }

    protected void SetStatus(string text, Color color) { _status.Text = text; _status.ForeColor = color; }

    /// <summary>A label / input / optional button table of 42-pixel rows, as in the ZIP page's settings.</summary>
    protected static TableLayoutPanel Fields(int rows)
    {
        // The height matches the row styles: 2 rows give 84 pixels, which is the fixed first body
        // row the pages use.
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = rows, Height = rows * 42, BackColor = ModernUi.Background };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195f));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        for (var i = 0; i < rows; i++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        return fields;
    }

    protected static void AddField(TableLayoutPanel fields, int row, string label, Control input, Button? button = null)
    {
        fields.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 5, 8, 5); ModernUi.StyleInput(input);
        fields.Controls.Add(input, 1, row);
        // With no button, the input spans columns 1 and 2 and so fills the width a button would
        // take.
        if (button is null) { fields.SetColumnSpan(input, 2); return; }
        button.Dock = DockStyle.Fill; button.Margin = new Padding(0, 5, 0, 5);
        fields.Controls.Add(button, 2, row);
    }

    /// <summary>A folder text box with its "Parcourir…" button.</summary>
    protected void AddFolderField(TableLayoutPanel fields, int row, string label, TextBox box, string description)
    {
        var browse = ModernUi.Action("Parcourir…", false, 108);
        browse.Click += (_, _) =>
        {
            // The dialog starts at the current text only when that names an existing folder.
            using var dlg = new FolderBrowserDialog { Description = description, UseDescriptionForTitle = true, SelectedPath = Directory.Exists(box.Text) ? box.Text : "" };
            // A cancelled dialog leaves the text box unchanged.
            if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.SelectedPath;
        };
        AddField(fields, row, label, box, browse);
    }

    protected static DataGridView ReadOnlyGrid(params (string Header, string Property)[] columns)
    {
        // With AutoGenerateColumns off, only the listed columns appear, each bound by property
        // name.
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        ModernUi.Grid(grid);
        foreach (var (header, property) in columns) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = property });
        return grid;
    }

    private void ShowHistory()
    {
        // Built once, then only hidden and shown again, like the ZIP page.
        if (_historyView is null) { _historyView = BuildHistoryView(); Controls.Add(_historyView); }
        // Hidden rather than removed, so switching back keeps the main view's inputs and results.
        _main.Visible = false;
        _historyView.Visible = true;
        // Both views fill the control; BringToFront puts the history in front.
        _historyView.BringToFront();
        // Reloaded on every opening, so entries added since the last visit appear.
        RefreshHistory();
    }

    private Control BuildHistoryView()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = ModernUi.Background };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var header = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = ModernUi.Background };
        var back = ModernUi.Action("← Retour", false, 105);
        // Only toggles visibility; the history view stays built for the next opening.
        back.Click += (_, _) => { root.Visible = false; _main.Visible = true; };
        header.Controls.Add(back);
        header.Controls.Add(ModernUi.PageTitle(_historyTitle));
        root.Controls.Add(header, 0, 0);
        _historyGrid = ReadOnlyGrid(_columns);
        root.Controls.Add(_historyGrid, 0, 1);
        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
        var clear = ModernUi.Action("Vider l'historique", false, 155);
        clear.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Supprimer tout l'historique de ce module ?", "Historique", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            ClearHistory();
            // Rebinds so the emptied history shows at once.
            RefreshHistory();
        };
        commands.Controls.Add(clear);
        root.Controls.Add(commands, 0, 2);
        return root;
    }

    private void RefreshHistory()
    {
        // Nothing to refresh before the view has been built.
        if (_historyGrid is null) return;
        // Clearing first drops the previous binding before the freshly read list is bound.
        _historyGrid.DataSource = null;
        _historyGrid.DataSource = ReadHistory();
    }
}
