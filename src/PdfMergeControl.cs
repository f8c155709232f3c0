/*
 * A WinForms user control for merging PDF files with an optional header, footer and watermark. The
 * constructor builds the layout, loads the file-name templates and restores the last output
 * folder. A top combo box switches the content area between the free-merge layout and an embedded
 * template-run control. The user picks files through dialogs, folder import or drag-and-drop into
 * a list whose top-to-bottom order is the merge order. MergePdf validates the inputs, hands the
 * ordered paths and decoration options to PdfMergeService.Merge, saves the output folder in the
 * shared config and writes a success or error entry to the history store, which a lazily built
 * history view displays.
 */
using System.Diagnostics;
using PelsaTor.RenroRelAutomatisation;

namespace PelsaTor
{
    public sealed class PdfMergeControl : UserControl
    {
        /// <summary>
        /// Shared with the template-run control and the template manager form. This control changes
        /// OpenPdfAfterMerge and LastPdfMergeDestination on it and persists each change at once
        /// through _store.Save.
        /// </summary>
        private readonly AppConfig _config;
        private readonly ConfigStore _store;
        /// <summary>
        /// Persisted at AppPaths.PdfMergeHistoryPath. MergePdf adds one entry per merge attempt
        /// that gets past the overwrite prompt, and RefreshHistoryView reads it back.
        /// </summary>
        private readonly PdfMergeHistoryStore _history;
        /// <summary>
        /// _mainView is set to the layout root in BuildUi and _historyView is created on first use
        /// by ShowHistory; the two replace each other by toggling Visible.
        /// </summary>
        private Control? _mainView;
        private Control? _historyView;

        /// <summary>
        /// Holds only PdfListItem objects, because ContainsPath and MergePdf cast every item to
        /// that type. The item order is the order in which the files are merged.
        /// </summary>
        private readonly ListBox _files = new();
        private readonly TextBox _destination = new();
        private readonly TextBox _fileName = new();
        private readonly CheckBox _openAfterMerge = new();
        private readonly ComboBox _nameTemplate = new();
        private readonly Label _status = new();

        private readonly CheckBox _headerEnabled = new();
        private readonly TextBox _headerText = new();
        private readonly CheckBox _footerEnabled = new();
        private readonly TextBox _footerText = new();
        private readonly CheckBox _watermarkEnabled = new();
        private readonly TextBox _watermarkText = new();
        private readonly NumericUpDown _watermarkOpacity = new();
        /// <summary>
        /// No control displays this value. It is changed only by the colour dialog or by applying a
        /// template, and starts as gray.
        /// </summary>
        private Color _watermarkColor = Color.Gray;

        /// <summary>
        /// Null arguments throw ArgumentNullException. BuildUi must run before ReloadNameTemplates,
        /// because the reload fills _nameTemplate and relies on its SelectedIndexChanged handler
        /// being wired. Selecting the first "Personnalisé" entry during the reload leaves the
        /// fields untouched.
        /// </summary>
        public PdfMergeControl(AppConfig config, ConfigStore store)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _history = new PdfMergeHistoryStore(AppPaths.PdfMergeHistoryPath);

            ModernUi.ModuleRoot(this);
            BuildUi();
            ReloadNameTemplates();

            // The saved folder is restored only if it still exists; otherwise the field stays
            // empty and MergePdf asks the user to choose a folder.
            if (!string.IsNullOrWhiteSpace(_config.LastPdfMergeDestination) &&
                Directory.Exists(_config.LastPdfMergeDestination!))
            {
                _destination.Text = _config.LastPdfMergeDestination;
            }
        }

        /// <summary>
        /// Builds the control tree once: a 44-pixel mode bar above a content host, in which the
        /// free-merge layout and the template-run control are stacked and shown one at a time.
        /// </summary>
        private void BuildUi()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = ModernUi.Background, Padding = new Padding(0) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            _mainView = root;

            var topBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = ModernUi.Background, Margin = new Padding(0) };
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topBar.Controls.Add(LabelFor("Mode de fusion"), 0, 0);

            // Index 0 selects the free merge and index 1 the template-driven merge; the
            // SelectedIndexChanged handler below relies on these positions.
            var mergeMode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 5, 8, 5) };
            mergeMode.Items.Add("Fusion libre");
            mergeMode.Items.Add("Depuis un modèle");
            ModernUi.StyleInput(mergeMode);
            topBar.Controls.Add(mergeMode, 1, 0);

            topBar.Controls.Add(new Label
            {
                Text = "Choisissez une fusion libre ou une fusion guidée par un modèle.",
                Dock = DockStyle.Fill,
                ForeColor = ModernUi.Muted,
                TextAlign = ContentAlignment.MiddleLeft
            }, 2, 0);

            root.Controls.Add(topBar, 0, 0);

            var contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ModernUi.Background,
                Margin = new Padding(0)
            };
            root.Controls.Add(contentHost, 0, 1);

            // The four rows are the file list (takes all remaining height), the output settings
            // (155 px), the decorations (118 px) and the bottom action bar (54 px).
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = ModernUi.Background,
                Padding = new Padding(0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            contentHost.Controls.Add(layout);

            // Docked to fill the same host as the layout, so only Visible and the z-order decide
            // which view the user sees.
            var templateView = new PdfMergeTemplateRunControl(_config, _store) { Dock = DockStyle.Fill, Visible = false };
            contentHost.Controls.Add(templateView);
            mergeMode.SelectedIndexChanged += (_, _) =>
            {
                var templated = mergeMode.SelectedIndex == 1;
                layout.Visible = !templated;
                templateView.Visible = templated;
                if (templated) templateView.BringToFront();
                else layout.BringToFront();
            };
            // Set only after the handler is attached, so the handler runs once at startup and
            // leaves the free-merge layout visible and in front.
            mergeMode.SelectedIndex = 0;

            var filesPanel = new Panel { BackColor = ModernUi.Background, Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 8) };
            layout.Controls.Add(filesPanel, 0, 0);

            var filesLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = ModernUi.Background };
            filesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
            filesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            filesLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            filesPanel.Controls.Add(filesLayout);

            var filesTitle = ModernUi.SectionTitle("PDF à fusionner — ordre de haut en bas");
            filesLayout.Controls.Add(filesTitle, 0, 0);
            filesLayout.SetColumnSpan(filesTitle, 2);

            _files.Dock = DockStyle.Fill;
            _files.BackColor = ModernUi.SurfaceAlt;
            _files.ForeColor = ModernUi.Text;
            _files.BorderStyle = BorderStyle.FixedSingle;
            _files.Font = new Font("Segoe UI", 10);
            _files.AllowDrop = true;
            _files.DragEnter += Files_DragEnter;
            _files.DragDrop += Files_DragDrop;

            var fileToolTip = new ToolTip();
            // The list shows only file names, so hovering an item shows its full path as a
            // tooltip. IndexFromPoint returns a negative value off the items, and the empty text
            // then clears the tooltip.
            _files.MouseMove += (_, e) =>
            {
                var index = _files.IndexFromPoint(e.Location);
                if (index < 0 || index >= _files.Items.Count)
                {
                    fileToolTip.SetToolTip(_files, "");
                    return;
                }
                if (_files.Items[index] is PdfListItem item)
                {
                    fileToolTip.SetToolTip(_files, item.FullPath);
                }
            };

            filesLayout.Controls.Add(_files, 0, 1);

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(10, 0, 8, 0), BackColor = ModernUi.Background };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Six rows of equal height, one per button in the array placed below.
            for (var i = 0; i < 6; i++) actions.RowStyles.Add(new RowStyle(SizeType.Percent, 16.666666f));
            filesLayout.Controls.Add(actions, 1, 1);

            var addFiles = ModernUi.Action("Ajouter des PDF", true, 170);
            addFiles.Click += (_, _) => AddFiles();
            var importFolder = ModernUi.Action("Importer un dossier", true, 170);
            importFolder.Click += (_, _) => AddFolder();
            var removeFile = ModernUi.Action("Supprimer", width: 170);
            removeFile.Click += (_, _) => RemoveSelected();
            var up = ModernUi.Action("Monter ↑", width: 170);
            up.Click += (_, _) => MoveSelected(-1);
            var down = ModernUi.Action("Descendre ↓", width: 170);
            down.Click += (_, _) => MoveSelected(1);
            var clearFiles = ModernUi.Action("Tout retirer", width: 170);
            // Empties the list and resets the status line to the new count of zero.
            clearFiles.Click += (_, _) => { _files.Items.Clear(); UpdateSelectionStatus(); };
            var buttons = new[] { addFiles, importFolder, removeFile, up, down, clearFiles };
            // Each button's position in the array is its row, top to bottom.
            for (var row = 0; row < buttons.Length; row++)
            {
                var button = buttons[row];
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(0, 2, 0, 2);
                actions.Controls.Add(button, 0, row);
            }

            var paramsPanel = new Panel { BackColor = ModernUi.Background, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            layout.Controls.Add(paramsPanel, 0, 1);

            var outputGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, BackColor = ModernUi.Background, Padding = new Padding(0) };
            outputGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
            outputGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            outputGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            outputGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            outputGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            outputGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            outputGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            paramsPanel.Controls.Add(outputGrid);

            outputGrid.Controls.Add(LabelFor("Dossier d'enregistrement"), 0, 0);
            _destination.Dock = DockStyle.Fill;
            _destination.Margin = new Padding(0, 5, 8, 5);
            ModernUi.StyleInput(_destination);
            outputGrid.Controls.Add(_destination, 1, 0);

            var browse = ModernUi.Action("Parcourir…", width: 108);
            browse.Dock = DockStyle.Fill;
            browse.Margin = new Padding(0, 5, 0, 5);
            browse.Click += (_, _) => BrowseDestination();
            outputGrid.Controls.Add(browse, 2, 0);

            var destinationHelp = new Label
            {
                Text = "Le dernier emplacement utilisé est mémorisé automatiquement.",
                Dock = DockStyle.Fill,
                ForeColor = ModernUi.Muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            outputGrid.Controls.Add(destinationHelp, 1, 1);
            outputGrid.SetColumnSpan(destinationHelp, 2);

            outputGrid.Controls.Add(LabelFor("Modèle du nom"), 0, 2);
            _nameTemplate.Dock = DockStyle.Fill;
            _nameTemplate.Margin = new Padding(0, 6, 8, 6);
            _nameTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            // Picking a template overwrites the file name and all decoration settings (see
            // ApplySelectedNameTemplate). The "Personnalisé" entry leaves them as they are.
            _nameTemplate.SelectedIndexChanged += (_, _) => ApplySelectedNameTemplate();
            ModernUi.StyleInput(_nameTemplate);
            outputGrid.Controls.Add(_nameTemplate, 1, 2);

            var manageTemplates = ModernUi.Action("Gérer les modèles", width: 170);
            manageTemplates.Dock = DockStyle.Fill;
            manageTemplates.Margin = new Padding(0, 5, 0, 5);
            // The templates are reloaded after the dialog closes so that edits show up. The
            // previous choice is reselected by id, which applies that template again over any
            // manual changes.
            manageTemplates.Click += (_, _) =>
            {
                using var form = new FileNameTemplateManagerForm(_config, _store);
                form.ShowDialog(this);
                ReloadNameTemplates();
            };
            outputGrid.Controls.Add(manageTemplates, 2, 2);

            outputGrid.Controls.Add(LabelFor("Nom du fichier"), 0, 3);
            // The default name is "Fusion_" followed by today's date in year-month-day form.
            // MergePdf appends ".pdf" when the name lacks it.
            _fileName.Text = $"Fusion_{DateTime.Now:yyyy-MM-dd}";
            _fileName.Dock = DockStyle.Fill;
            _fileName.Margin = new Padding(0, 5, 8, 5);
            ModernUi.StyleInput(_fileName);
            outputGrid.Controls.Add(_fileName, 1, 3);
            outputGrid.SetColumnSpan(_fileName, 2);

            // Les cases de gauche restent fixes pour que le champ texte associé
            // ne se retrouve jamais hors de son bloc. Les zones de saisie sont
            // élastiques pour utiliser tout l'espace disponible.
            var decorationsGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 3,
                BackColor = ModernUi.Background,
                Margin = new Padding(0, 4, 0, 0),
                Padding = new Padding(0)
            };
            // Column widths, left to right: the 115 px check-box column, a half-share text column,
            // 75 px for the "Opacité" label, 100 px for the number box, 100 px for the colour
            // button and a half-share column for the token legend. The header and footer boxes
            // span five columns, so they reach the right edge.
            decorationsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            decorationsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            decorationsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75));
            decorationsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            decorationsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            decorationsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            decorationsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            decorationsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            decorationsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

            _headerEnabled.Text = "En-tête";
            _headerEnabled.Dock = DockStyle.Fill;
            _headerEnabled.ForeColor = ModernUi.Text;
            // The text box is usable only while its box is checked. It starts disabled to match
            // the unchecked state, and MergePdf still passes its text together with the checked
            // flag.
            _headerEnabled.CheckedChanged += (_, _) => _headerText.Enabled = _headerEnabled.Checked;
            decorationsGrid.Controls.Add(_headerEnabled, 0, 0);
            _headerText.PlaceholderText = "Ex. Dossier client — {date}";
            _headerText.Enabled = false;
            _headerText.Dock = DockStyle.Fill;
            _headerText.Margin = new Padding(0, 5, 10, 5);
            ModernUi.StyleInput(_headerText);
            decorationsGrid.Controls.Add(_headerText, 1, 0);
            decorationsGrid.SetColumnSpan(_headerText, 5);

            _footerEnabled.Text = "Pied de page";
            _footerEnabled.Dock = DockStyle.Fill;
            _footerEnabled.ForeColor = ModernUi.Text;
            _footerEnabled.CheckedChanged += (_, _) => _footerText.Enabled = _footerEnabled.Checked;
            decorationsGrid.Controls.Add(_footerEnabled, 0, 1);
            // The footer starts with a page-numbering pattern, so ticking the box is enough to get
            // one.
            _footerText.Text = "{nom_fichier} — Page {page}/{pages}";
            _footerText.PlaceholderText = "Ex. Page {page}/{pages}";
            _footerText.Enabled = false;
            _footerText.Dock = DockStyle.Fill;
            _footerText.Margin = new Padding(0, 5, 10, 5);
            ModernUi.StyleInput(_footerText);
            decorationsGrid.Controls.Add(_footerText, 1, 1);
            decorationsGrid.SetColumnSpan(_footerText, 5);

            _watermarkEnabled.Text = "Filigrane";
            _watermarkEnabled.Dock = DockStyle.Fill;
            _watermarkEnabled.ForeColor = ModernUi.Text;
            // A single check box enables or disables both the watermark text and its opacity.
            _watermarkEnabled.CheckedChanged += (_, _) =>
            {
                var enabled = _watermarkEnabled.Checked;
                _watermarkText.Enabled = enabled;
                _watermarkOpacity.Enabled = enabled;
            };
            decorationsGrid.Controls.Add(_watermarkEnabled, 0, 2);
            _watermarkText.PlaceholderText = "CONFIDENTIEL";
            _watermarkText.Enabled = false;
            _watermarkText.Dock = DockStyle.Fill;
            _watermarkText.Margin = new Padding(0, 5, 10, 5);
            ModernUi.StyleInput(_watermarkText);
            decorationsGrid.Controls.Add(_watermarkText, 1, 2);
            decorationsGrid.Controls.Add(new Label { Text = "Opacité", Dock = DockStyle.Fill, ForeColor = ModernUi.Text, TextAlign = ContentAlignment.MiddleRight }, 2, 2);
            // The range is 5 to 90 with a default of 18. ApplySelectedNameTemplate clamps template
            // values into this same range, so the two must stay in step.
            _watermarkOpacity.Minimum = 5;
            _watermarkOpacity.Maximum = 90;
            _watermarkOpacity.Value = 18;
            _watermarkOpacity.Enabled = false;
            _watermarkOpacity.Dock = DockStyle.Fill;
            _watermarkOpacity.Margin = new Padding(0, 5, 10, 5);
            decorationsGrid.Controls.Add(_watermarkOpacity, 3, 2);
            var watermarkColor = ModernUi.Action("Couleur…", width: 90);
            watermarkColor.Dock = DockStyle.Fill;
            watermarkColor.Margin = new Padding(0, 4, 8, 4);
            // The colour is replaced only when the dialog is confirmed; cancelling keeps the
            // previous value.
            watermarkColor.Click += (_, _) =>
            {
                using var dialog = new ColorDialog { Color = _watermarkColor, FullOpen = true };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _watermarkColor = dialog.Color;
                }
            };
            decorationsGrid.Controls.Add(watermarkColor, 4, 2);
            // The legend lists the placeholder tokens the user may type into the header, footer
            // and watermark texts.
            decorationsGrid.Controls.Add(new Label { Text = "{date}  {page}  {pages}  {nom_fichier}", Dock = DockStyle.Fill, ForeColor = ModernUi.Muted, TextAlign = ContentAlignment.MiddleLeft }, 5, 2);
            layout.Controls.Add(decorationsGrid, 0, 2);

            var bottomBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0), BackColor = ModernUi.Background };
            layout.Controls.Add(bottomBar, 0, 3);

            _openAfterMerge.Text = "Ouvrir le document après la fusion";
            _openAfterMerge.AutoSize = true;
            _openAfterMerge.Checked = _config.OpenPdfAfterMerge;
            _openAfterMerge.ForeColor = ModernUi.Text;
            // Every toggle is written to the config and saved right away, not only when a merge
            // runs.
            _openAfterMerge.CheckedChanged += (_, _) =>
            {
                _config.OpenPdfAfterMerge = _openAfterMerge.Checked;
                _store.Save(_config);
            };
            bottomBar.Controls.Add(_openAfterMerge);

            // Running the merge is the only action that reads the decoration and output fields.
            var start = ModernUi.Action("Fusionner les PDF", true, 165);
            start.Click += (_, _) => MergePdf();
            bottomBar.Controls.Add(start);
            _status.AutoSize = true;
            _status.Margin = new Padding(12, 8, 0, 0);
            bottomBar.Controls.Add(_status);
        }

        /// <summary>
        /// Rebuilds the template combo box. The first entry is always "Personnalisé" with an empty
        /// id, followed by the configured templates sorted by name. The previous selection is
        /// remembered by id and restored when a template with that id still exists; otherwise index
        /// 0 stays selected. Clearing and reselecting fires SelectedIndexChanged, so restoring a
        /// template applies its values again.
        /// </summary>
        private void ReloadNameTemplates()
        {
            // Read before Items.Clear, which removes the selected item.
            var selectedId = (_nameTemplate.SelectedItem as NameTemplateChoice)?.Id;
            _nameTemplate.Items.Clear();
            _nameTemplate.Items.Add(new NameTemplateChoice(string.Empty, "Personnalisé"));
            foreach (var template in _config.FileNameTemplates.OrderBy(x => x.Name))
            {
                _nameTemplate.Items.Add(new NameTemplateChoice(template.Id, template.Name));
            }
            _nameTemplate.SelectedIndex = 0;

            // An empty id (the custom entry) or an id that no longer exists leaves the selection
            // on "Personnalisé".
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                for (var i = 0; i < _nameTemplate.Items.Count; i++)
                {
                    if (_nameTemplate.Items[i] is NameTemplateChoice item && item.Id == selectedId)
                    {
                        _nameTemplate.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies a template's name pattern and decoration settings into the form. It returns
        /// without changes for the custom entry or when no template has the chosen id.
        /// </summary>
        private void ApplySelectedNameTemplate()
        {
            if (_nameTemplate.SelectedItem is not NameTemplateChoice choice || string.IsNullOrWhiteSpace(choice.Id))
            {
                return;
            }
            var template = _config.FileNameTemplates.FirstOrDefault(x => x.Id == choice.Id);
            if (template is null)
            {
                return;
            }

            // The name is rendered from the first listed file as it stands when the template is
            // picked, or from "Document.pdf" when the list is empty. Adding or reordering files
            // later does not re-render it.
            var sourcePath = _files.Items.Count > 0 && _files.Items[0] is PdfListItem first ? first.FullPath : "Document.pdf";
            _fileName.Text = NameTemplateEngine.Render(template.Pattern, template.DateFormat, sourcePath, sourcePath);
            _headerEnabled.Checked = template.PdfHeaderEnabled;
            _headerText.Text = template.PdfHeaderText ?? "";
            _footerEnabled.Checked = template.PdfFooterEnabled;
            // An empty stored footer falls back to the same default pattern the form starts with.
            _footerText.Text = string.IsNullOrWhiteSpace(template.PdfFooterText)
                ? "{nom_fichier} — Page {page}/{pages}"
                : template.PdfFooterText;
            _watermarkEnabled.Checked = template.PdfWatermarkEnabled;
            _watermarkText.Text = template.PdfWatermarkText ?? "";
            // A stored value of 0 or less becomes 18 and the result is clamped to 5..90. For
            // example, 0 gives 18, 3 gives 5 and 120 gives 90.
            _watermarkOpacity.Value = Math.Clamp(template.PdfWatermarkOpacity <= 0 ? 18 : template.PdfWatermarkOpacity, (int)_watermarkOpacity.Minimum, (int)_watermarkOpacity.Maximum);
            // A stored colour of 0 becomes gray; any other value is used as a full ARGB value,
            // alpha included.
            _watermarkColor = Color.FromArgb(template.PdfWatermarkColorArgb == 0 ? Color.Gray.ToArgb() : template.PdfWatermarkColorArgb);
        }

        /// <summary>
        /// Builds the history view on first use and adds it to the control only once. It then hides
        /// the main view, shows the history and reloads the grid so that it reflects the latest
        /// entries.
        /// </summary>
        private void ShowHistory()
        {
            _historyView ??= BuildHistoryView();
            if (!Controls.Contains(_historyView))
            {
                Controls.Add(_historyView);
            }
            if (_mainView is not null)
            {
                _mainView.Visible = false;
            }
            _historyView.Visible = true;
            _historyView.BringToFront();
            RefreshHistoryView();
        }

        /// <summary>
        /// Three rows: a back button with the title, the read-only history grid and the action
        /// buttons. "Retour" hides this view and shows the main view again. The grid's Name lets
        /// RefreshHistoryView find it later.
        /// </summary>
        private Control BuildHistoryView()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0), BackColor = ModernUi.Background };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = ModernUi.Background };
            var back = ModernUi.Action("← Retour", width: 105);
            back.Click += (_, _) =>
            {
                root.Visible = false;
                if (_mainView is not null) _mainView.Visible = true;
            };
            top.Controls.Add(back);
            top.Controls.Add(ModernUi.PageTitle("Historique des fusions PDF"));
            root.Controls.Add(top, 0, 0);

            // AutoGenerateColumns is off, so only the six declared columns appear; the entries'
            // Operation value is not shown.
            var grid = new DataGridView { Name = "PdfHistoryGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoGenerateColumns = false };
            ModernUi.Grid(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", DataPropertyName = nameof(PdfMergeHistoryItem.Date) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fichier", DataPropertyName = nameof(PdfMergeHistoryItem.FileName) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nombre de PDF", DataPropertyName = nameof(PdfMergeHistoryItem.PdfCount) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Résultat", DataPropertyName = nameof(PdfMergeHistoryItem.Result) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emplacement", DataPropertyName = nameof(PdfMergeHistoryItem.OutputPath) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Détail", DataPropertyName = nameof(PdfMergeHistoryItem.Message) });
            root.Controls.Add(grid, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0), BackColor = ModernUi.Background };
            var open = ModernUi.Action("Ouvrir le PDF", true, 145);
            open.Click += (_, _) =>
            {
                // Does nothing when no row is current or the output file no longer exists, for
                // example after a failed merge recorded with an empty path.
                if (grid.CurrentRow?.DataBoundItem is not PdfMergeHistoryItem item || !File.Exists(item.OutputPath)) return;
                Process.Start(new ProcessStartInfo(item.OutputPath) { UseShellExecute = true });
            };
            var folder = ModernUi.Action("Ouvrir le dossier", width: 155);
            folder.Click += (_, _) =>
            {
                if (grid.CurrentRow?.DataBoundItem is not PdfMergeHistoryItem item) return;
                var directory = Path.GetDirectoryName(item.OutputPath);
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
                // The directory is quoted so that paths containing spaces reach Explorer as a
                // single argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true });
            };
            var clear = ModernUi.Action("Vider l'historique", width: 155);
            clear.Click += (_, _) =>
            {
                // The history is cleared only after the user answers Yes.
                if (MessageBox.Show("Supprimer tout l'historique des PDF fusionnés ?", "Historique", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                _history.Clear();
                RefreshHistoryView();
            };
            actions.Controls.Add(open);
            actions.Controls.Add(folder);
            actions.Controls.Add(clear);
            root.Controls.Add(actions, 0, 2);
            return root;
        }

        /// <summary>
        /// Looks up the grid by name, searching nested controls as well, and rebinds it to a fresh
        /// ReadAll. Setting DataSource to null first makes the grid drop its old binding before
        /// taking the new list.
        /// </summary>
        private void RefreshHistoryView()
        {
            if (_historyView is null) return;
            var grid = _historyView.Controls.Find("PdfHistoryGrid", true).FirstOrDefault() as DataGridView;
            if (grid is null) return;
            grid.DataSource = null;
            grid.DataSource = _history.ReadAll();
        }

        /// <summary>
        /// Bold 9.5-point label used for the row captions of the top bar and the output grid.
        /// </summary>
        private static Label LabelFor(string text) => new()
        {
            Text = text,
            Dock = DockStyle.Fill,
            ForeColor = ModernUi.Text,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        /// <summary>
        /// Multi-selection picker limited to *.pdf. Cancelling changes nothing; chosen files go
        /// through AddPaths and its duplicate check.
        /// </summary>
        private void AddFiles()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "Fichiers PDF (*.pdf)|*.pdf",
                Multiselect = true,
                Title = "Sélectionner les PDF à fusionner"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            AddPaths(dialog.FileNames);
        }

        /// <summary>
        /// Imports PDFs from a folder the user picks, and asks afterwards whether to include
        /// subfolders. Files are matched by a case-insensitive ".pdf" extension and sorted by file
        /// name in natural order, then by full path. With subfolders, files from different folders
        /// are therefore interleaved by name, and "scan2.pdf" comes before "scan10.pdf".
        /// </summary>
        private void AddFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choisissez le dossier contenant les PDF à ajouter à la fusion",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            var includeSubfolders = MessageBox.Show(
                this,
                "Voulez-vous également importer les PDF présents dans les sous-dossiers ?",
                "Importer un dossier",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;

            try
            {
                var searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // Enumeration is lazy and runs inside ToList, so an access error in a subfolder is
                // thrown here, before anything is added to the list.
                var paths = Directory.EnumerateFiles(dialog.SelectedPath, "*", searchOption)
                    .Where(path => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => Path.GetFileName(path), NaturalStringComparer.Instance)
                    .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (paths.Count == 0)
                {
                    MessageBox.Show(this, "Aucun fichier PDF n'a été trouvé dans ce dossier.", "Importer un dossier", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var before = _files.Items.Count;
                AddPaths(paths);
                // Counts only files that were actually added. If 5 PDFs are found and 2 are
                // already listed, the message reports 3 added.
                var imported = _files.Items.Count - before;
                // Replaces the count text that AddPaths just wrote with a message that also names
                // the folder import.
                _status.Text = $"{imported} PDF ajouté(s) depuis le dossier — {_files.Items.Count} PDF au total.";
                _status.ForeColor = ModernUi.Muted;
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(this, "Certains dossiers ne sont pas accessibles. L'import a été interrompu.", "Importer un dossier", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception exception)
            {
                AppLogger.Error(exception.ToString());
                MessageBox.Show(this, "Impossible d'importer ce dossier.\n\n" + exception.Message, "Importer un dossier", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared entry point for the dialog, folder import and drag-and-drop. Non-PDF extensions
        /// are dropped, and each path is checked against the list as it grows, so duplicates inside
        /// the same batch are skipped too. Files are not checked for existence here.
        /// </summary>
        private void AddPaths(IEnumerable<string> paths)
        {
            foreach (var path in paths.Where(p => string.Equals(Path.GetExtension(p), ".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                if (!ContainsPath(path)) _files.Items.Add(new PdfListItem(path));
            }
            UpdateSelectionStatus();
        }

        /// <summary>
        /// Compares normalized full paths without regard to case, so the same file reached through
        /// a different relative spelling or casing counts as present. Each call scans the whole
        /// list.
        /// </summary>
        private bool ContainsPath(string path)
        {
            return _files.Items.Cast<PdfListItem>().Any(x =>
                string.Equals(Path.GetFullPath(x.FullPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes only the selected item; with nothing selected it does nothing.
        /// </summary>
        private void RemoveSelected()
        {
            if (_files.SelectedIndex < 0) return;
            _files.Items.RemoveAt(_files.SelectedIndex);
            UpdateSelectionStatus();
        }

        /// <summary>
        /// delta is -1 for up and +1 for down. A move past either end does nothing; for example,
        /// moving index 0 up gives -1 and returns. The item is removed and reinserted, then
        /// reselected so that repeated clicks keep moving the same file.
        /// </summary>
        private void MoveSelected(int delta)
        {
            var oldIndex = _files.SelectedIndex;
            if (oldIndex < 0) return;
            var newIndex = oldIndex + delta;
            if (newIndex < 0 || newIndex >= _files.Items.Count) return;
            var item = _files.Items[oldIndex];
            _files.Items.RemoveAt(oldIndex);
            _files.Items.Insert(newIndex, item);
            _files.SelectedIndex = newIndex;
        }

        private void BrowseDestination()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choisissez le dossier dans lequel enregistrer le PDF fusionné",
                UseDescriptionForTitle = true
            };
            // The destination is taken only when the dialog is confirmed; cancelling keeps the
            // typed or restored path.
            if (dialog.ShowDialog(this) == DialogResult.OK) _destination.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// Validates the form, merges and reports the outcome. Validation failures are thrown as
        /// InvalidOperationException so that they share the error path: red status, log entry,
        /// "Erreur" history entry and a message box.
        /// </summary>
        private void MergePdf()
        {
            // Initialized before the try block so that the catch can record whatever was known
            // when the failure happened; this stays empty if validation fails before the path is
            // built.
            var outputPath = "";
            var outputFileName = _fileName.Text.Trim();
            var pdfCount = _files.Items.Count;
            try
            {
                // A merge needs at least two files.
                if (_files.Items.Count < 2) throw new InvalidOperationException("Ajoutez au moins deux fichiers PDF.");
                if (string.IsNullOrWhiteSpace(_destination.Text)) throw new InvalidOperationException("Choisissez le dossier d'enregistrement.");
                var name = _fileName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Indiquez le nom du fichier généré.");
                // "Rapport" becomes "Rapport.pdf", while "Rapport.PDF" is kept as typed because
                // the check ignores case.
                if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
                // Checked after the extension is added; the destination folder is not checked for
                // existence here.
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidOperationException("Le nom du fichier contient un caractère interdit.");
                outputPath = Path.Combine(_destination.Text.Trim(), name);
                outputFileName = name;
                // Declining to overwrite returns silently: no status change, no history entry.
                if (File.Exists(outputPath) && MessageBox.Show(this, "Ce fichier existe déjà. Voulez-vous le remplacer ?", "Outils PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                // Paths are passed in list order. The header, footer and watermark texts are
                // passed along with their enabled flags, whatever those flags are. The watermark
                // font size is fixed at 44.
                PdfMergeService.Merge(_files.Items.Cast<PdfListItem>().Select(x => x.FullPath).ToList(), outputPath, new PdfDecorationOptions
                {
                    HeaderEnabled = _headerEnabled.Checked,
                    HeaderText = _headerText.Text,
                    FooterEnabled = _footerEnabled.Checked,
                    FooterText = _footerText.Text,
                    WatermarkEnabled = _watermarkEnabled.Checked,
                    WatermarkText = _watermarkText.Text,
                    WatermarkOpacity = (int)_watermarkOpacity.Value,
                    WatermarkFontSize = 44,
                    WatermarkColor = _watermarkColor
                });
                // Saved only after Merge returns, so a failed merge never replaces the remembered
                // folder.
                _config.LastPdfMergeDestination = _destination.Text.Trim();
                _store.Save(_config);
                _status.Text = "✓ PDF créé : " + outputPath;
                _status.ForeColor = ModernUi.Success;
                AppLogger.Info("Fusion PDF créée : " + outputPath);
                // The detail column records only whether each decoration was enabled, not its
                // text.
                _history.Add(new PdfMergeHistoryItem
                {
                    Date = DateTime.Now,
                    Operation = "Fusion",
                    FileName = outputFileName,
                    PdfCount = pdfCount,
                    Result = "Réussie",
                    OutputPath = outputPath,
                    Message = $"En-tête : {(_headerEnabled.Checked ? "Oui" : "Non")} — " +
                        $"Pied de page : {(_footerEnabled.Checked ? "Oui" : "Non")} — " +
                        $"Filigrane : {(_watermarkEnabled.Checked ? "Oui" : "Non")}"
                });
                // The confirmation is shown before the optional opening of the file below.
                MessageBox.Show(this, "La fusion PDF est terminée.", "Outils PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The file is opened through the shell, so it opens in whatever program the system
                // associates with PDF. The merge has succeeded by then, so a failure to open it is
                // only a warning.
                try { if (_openAfterMerge.Checked) Process.Start(new ProcessStartInfo(outputPath) { UseShellExecute = true }); }
                catch (Exception exception) { MessageBox.Show(this, "Impossible d'ouvrir le PDF créé.\n\n" + exception.Message, "Outils PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            catch (Exception exception)
            {
                // Also reached by the validation checks above, whose messages are meant for the
                // user.
                _status.Text = "✕ " + exception.Message;
                _status.ForeColor = ModernUi.Danger;
                AppLogger.Error(exception.ToString());
                // FileName holds the trimmed text as typed, without the added extension, when the
                // failure happened before the name was finalized.
                _history.Add(new PdfMergeHistoryItem
                {
                    Date = DateTime.Now,
                    Operation = "Fusion",
                    FileName = outputFileName,
                    PdfCount = pdfCount,
                    Result = "Erreur",
                    OutputPath = outputPath,
                    Message = exception.Message
                });
                MessageBox.Show(this, exception.Message, "Outils PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Overwrites any previous success or error message with the current file count.
        /// </summary>
        private void UpdateSelectionStatus()
        {
            _status.Text = $"{_files.Items.Count} PDF sélectionné(s).";
            _status.ForeColor = ModernUi.Muted;
        }

        /// <summary>
        /// The copy effect is granted only for file drops; for anything else the effect stays at
        /// its default, so the drop is refused.
        /// </summary>
        private void Files_DragEnter(object? sender, DragEventArgs e)
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
        }

        private void Files_DragDrop(object? sender, DragEventArgs e)
        {
            // Dropped folders are not expanded; AddPaths keeps only entries with a .pdf extension.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths);
        }

        /// <summary>
        /// A list entry that stores the full path and displays only the file name through ToString.
        /// Files with the same name in different folders look identical in the list; the hover
        /// tooltip tells them apart.
        /// </summary>
        private sealed class PdfListItem
        {
            public PdfListItem(string fullPath)
            {
                FullPath = fullPath;
                DisplayName = Path.GetFileName(fullPath);
            }

            public string FullPath { get; }
            public string DisplayName { get; }
            public override string ToString() => DisplayName;
        }

        /// <summary>
        /// A template combo entry. An empty Id marks the "Personnalisé" entry, which
        /// ApplySelectedNameTemplate ignores.
        /// </summary>
        private sealed class NameTemplateChoice
        {
            public NameTemplateChoice(string id, string label)
            {
                Id = id;
                Label = label;
            }

            public string Id { get; }
            public string Label { get; }
            public override string ToString() => Label;
        }

        /// <summary>
        /// Compare intelligemment des noms : Abeille1, Abeille2 ... Abeille10 puis Abeille20.
        /// </summary>
        private sealed class NaturalStringComparer : IComparer<string>
        {
            /// <summary>
            /// The comparer keeps no state, so one shared instance serves every sort.
            /// </summary>
            public static NaturalStringComparer Instance { get; } = new();

            /// <summary>
            /// Null sorts before any string. Both strings are walked together: runs of digits are
            /// compared by numeric value, and any other characters are compared one at a time
            /// without regard to case. For example, in "a9" against "a10" the digit runs "9" and
            /// "10" have lengths 1 and 2, so "a9" comes first.
            /// </summary>
            public int Compare(string? x, string? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x is null) return -1;
                if (y is null) return 1;

                var leftIndex = 0;
                var rightIndex = 0;
                while (leftIndex < x.Length && rightIndex < y.Length)
                {
                    if (char.IsDigit(x[leftIndex]) && char.IsDigit(y[rightIndex]))
                    {
                        var leftStart = leftIndex;
                        var rightStart = rightIndex;
                        while (leftIndex < x.Length && char.IsDigit(x[leftIndex])) leftIndex++;
                        while (rightIndex < y.Length && char.IsDigit(y[rightIndex])) rightIndex++;

                        // Leading zeros are removed so that the run length reflects the value; an
                        // all-zero run becomes empty, so "0" and "00" share the same value.
                        var leftDigits = x[leftStart..leftIndex].TrimStart('0');
                        var rightDigits = y[rightStart..rightIndex].TrimStart('0');

                        // Without leading zeros, a shorter run means a smaller number; runs of
                        // equal length are then ordered digit by digit.
                        if (leftDigits.Length != rightDigits.Length)
                        {
                            return leftDigits.Length.CompareTo(rightDigits.Length);
                        }

                        var digitCompare = string.Compare(leftDigits, rightDigits, StringComparison.Ordinal);
                        if (digitCompare != 0) return digitCompare;

                        // Même valeur, par exemple 01 après 1.
                        var lengthCompare = (leftIndex - leftStart).CompareTo(rightIndex - rightStart);
                        if (lengthCompare != 0) return lengthCompare;
                        continue;
                    }

                    // Uppercasing makes "a" and "A" equal. Order then follows UTF-16 code values,
                    // so "_" (0x5F) sorts after "Z" (0x5A).
                    var left = char.ToUpperInvariant(x[leftIndex]);
                    var right = char.ToUpperInvariant(y[rightIndex]);
                    var charCompare = left.CompareTo(right);
                    if (charCompare != 0) return charCompare;

                    leftIndex++;
                    rightIndex++;
                }

                // Reached when one string runs out before any difference is found, so the shorter
                // one sorts first: "Rapport" comes before "Rapport2".
                return x.Length.CompareTo(y.Length);
            }
        }
    }
}
