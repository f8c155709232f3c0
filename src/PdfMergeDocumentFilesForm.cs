/*
 * Lets the operator edit the ordered list of PDF paths behind one merged document, plus an
 * optional validity date. A mode string controls the date: "none" hides it, "required" locks its
 * checkbox on, and any other value shows it as optional. The constructor builds the layout first,
 * then applies the date settings and loads the starting paths. The buttons change the ListBox in
 * place, and UpdateButtons keeps their enabled states in step with the selection. Callers read
 * Files and ValidityDate once the dialog closes.
 */
namespace PelsaTor;

/// <summary>
/// Modal editor for the PDF files that make up one logical merged document.
/// </summary>
internal sealed class PdfMergeDocumentFilesForm : Form
{
    private readonly ListBox _list = new();
    private readonly string _validityMode;
    private readonly DateTimePicker _validity = new();
    private readonly CheckBox _hasValidity = new();
    private Button? _replace;
    private Button? _remove;
    private Button? _up;
    private Button? _down;

    /// <summary>
    /// Null when the mode is "none" or the box is unchecked; otherwise only the date part of the
    /// picker is returned, dropping any time of day.
    /// </summary>
    public DateTime? ValidityDate => _validityMode != "none" && _hasValidity.Checked ? _validity.Value.Date : null;

    /// <summary>
    /// Paths come back in displayed list order, as arranged by the move buttons.
    /// </summary>
    public IReadOnlyList<string> Files => _list.Items.Cast<FileItem>().Select(x => x.Path).ToList();

    public PdfMergeDocumentFilesForm(string documentName, IEnumerable<string> files, string validityMode = "none", DateTime? validityDate = null)
    {
        // A null mode is treated as "none", which leaves the date controls out of the layout.
        _validityMode = validityMode ?? "none";
        Text = "Fichiers — " + documentName;
        Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(780, 500);
        BackColor = ModernUi.Background;
        // Build must run before the date settings below, because it wires the CheckedChanged
        // handler and places the date controls.
        Build();
        if (_validityMode != "none")
        {
            // In "required" mode the box is forced on even without a stored date, and
            // _hasValidity.Enabled below locks it so the operator cannot clear it.
            _hasValidity.Checked = validityDate != null || _validityMode == "required";
            _validity.Value = validityDate ?? DateTime.Today;
            _hasValidity.Enabled = _validityMode != "required";
            // Set explicitly because no CheckedChanged is raised when Checked stays false, and the
            // picker would otherwise stay enabled.
            _validity.Enabled = _hasValidity.Checked;
        }
        foreach (var file in files)
        {
            _list.Items.Add(new FileItem(file));
        }

        // After loading, nothing is selected yet, so Replace, Remove and the move buttons start
        // disabled.
        UpdateButtons();
    }

    private void Build()
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        _list.Dock = DockStyle.Fill;
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        grid.Controls.Add(_list, 0, 0);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(8, 0, 0, 0),
            Height = 250
        };
        // Rows 0 to 2 hold the edit buttons, row 3 is a 14-pixel gap, rows 4 and 5 hold the move
        // buttons, and the last row takes the remaining height.
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 14));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Creates a full-width button, wires its click to the given delegate and places it in the
        // given row of the actions column.
        Button AddAction(string text, Action action, bool primary, int row)
        {
            var button = ModernUi.Action(text, primary, 150);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 0, 0, 6);
            button.Click += (_, _) => action();
            actions.Controls.Add(button, 0, row);
            return button;
        }
        AddAction("Ajouter", Add, true, 0);
        _replace = AddAction("Remplacer", Replace, false, 1);
        _remove = AddAction("Supprimer", Remove, false, 2);
        _up = AddAction("Monter ↑", () => MoveFile(-1), false, 4);
        _down = AddAction("Descendre ↓", () => MoveFile(1), false, 5);
        grid.Controls.Add(actions, 1, 0);

        // The right-to-left flow puts the first added button, Valider, at the far right, with
        // Annuler to its left.
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
        var ok = ModernUi.Action("Valider", true, 105);
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        var cancel = ModernUi.Action("Annuler", false, 95);
        // On a form shown modally, setting DialogResult is enough to close it.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        footer.Controls.Add(ok);
        footer.Controls.Add(cancel);
        if (_validityMode != "none")
        {
            var validityBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 7, 0, 0) };
            _hasValidity.Text = _validityMode == "required" ? "Date de validité obligatoire" : "Date de validité";
            _hasValidity.AutoSize = true;
            _hasValidity.ForeColor = ModernUi.Text;
            _validity.Format = DateTimePickerFormat.Short; _validity.Width = 120;
            _hasValidity.CheckedChanged += (_, _) => _validity.Enabled = _hasValidity.Checked;
            validityBar.Controls.Add(_hasValidity); validityBar.Controls.Add(_validity);
            grid.Controls.Add(validityBar, 0, 1); grid.SetColumnSpan(validityBar, 2);
        }
        grid.Controls.Add(footer, 0, 2);
        grid.SetColumnSpan(footer, 2);
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // With mode "none" the middle row has zero height, so the footer sits directly under the
        // list.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, _validityMode == "none" ? 0 : 48));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        Controls.Add(grid);
    }

    private void UpdateButtons()
    {
        // Returns early until Build has created the buttons, because SelectedIndexChanged is wired
        // before they exist; the null-forgiving operators below rely on the other buttons being
        // assigned in that same pass.
        if (_replace is null) return;
        var selected = _list.SelectedIndex;
        bool hasSelection = selected >= 0;
        _replace.Enabled = hasSelection;
        _remove!.Enabled = hasSelection;
        // Example: with three files and index 2 selected, Monter is enabled and Descendre is not.
        _up!.Enabled = hasSelection && selected > 0;
        _down!.Enabled = hasSelection && selected < _list.Items.Count - 1;
    }

    private void Add()
    {
        using var dialog = new OpenFileDialog { Filter = "Fichiers PDF (*.pdf)|*.pdf", Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        int selected = -1;
        foreach (var path in dialog.FileNames)
        {
            // Skips paths already in the list, compared without regard to case, including a second
            // copy within the same pick.
            if (_list.Items.Cast<FileItem>().Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            selected = _list.Items.Add(new FileItem(path));
        }
        // Selects the last file added; if every pick was a duplicate, the selection stays as it
        // was.
        if (selected >= 0) _list.SelectedIndex = selected;
    }

    private void Replace()
    {
        int selected = _list.SelectedIndex;
        if (selected < 0) return;
        using var dialog = new OpenFileDialog { Filter = "Fichiers PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _list.Items[selected] = new FileItem(dialog.FileName);
        // Re-selects the replaced slot so the selection and the button states stay on that row.
        _list.SelectedIndex = selected;
    }

    private void Remove()
    {
        int selected = _list.SelectedIndex;
        if (selected < 0) return;
        _list.Items.RemoveAt(selected);
        // Keeps the same index, or the new last one: removing index 2 of three selects index 1. An
        // emptied list keeps no selection.
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(selected, _list.Items.Count - 1);
        // Called directly so the buttons follow the new count even when no selection change is
        // raised.
        UpdateButtons();
    }

    private void MoveFile(int delta)
    {
        int selected = _list.SelectedIndex;
        int target = selected + delta;
        // Moves past either end are ignored; for example, index 0 with delta -1 gives target -1.
        if (selected < 0 || target < 0 || target >= _list.Items.Count) return;
        object item = _list.Items[selected];
        _list.Items.RemoveAt(selected);
        // Removing and then inserting at target swaps the item with its neighbour: A,B,C with B
        // selected and delta 1 becomes A,C,B.
        _list.Items.Insert(target, item);
        _list.SelectedIndex = target;
    }


    /// <summary>Small value item whose display is the file name while preserving the absolute path.</summary>
    private sealed record FileItem(string Path)
    {
        /// <summary>Returns the file name shown to the operator; the complete path remains the item identity.</summary>
        public override string ToString() => System.IO.Path.GetFileName(Path);
    }
}
