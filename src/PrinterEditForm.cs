/*
 * A modal dialog that edits a copy of a printer configuration and writes the user's choices into
 * that copy only when Save passes validation. The constructor builds every control top to bottom
 * with a running y offset, fills the controls from the copy, then sets the visibility of dependent
 * fields. Changing the printer type or the after-print action re-runs UpdatePrinterTypeUi or
 * UpdateAfterPrintUi, which show or hide those fields. SaveValues runs on the Save click before
 * the button's OK result closes the form, and every failed check sets DialogResult to None so the
 * dialog stays open. Combo boxes hold Choice items: the Label is shown and the Value is stored.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace PelsaTor
{
    public sealed class PrinterEditForm : Form
    {
        private readonly TextBox _display = new();
        private readonly ComboBox _windowsPrinter = new();
        private readonly TextBox _ip = new();
        private readonly NumericUpDown _port = new();
        private readonly Label _ipLabel = new();
        private readonly Label _portLabel = new();
        private readonly TextBox _folder = new();
        private readonly CheckBox _enabled = new();
        private readonly ComboBox _afterPrint = new();
        private readonly TextBox _afterPrintFolder = new();
        private readonly Button _afterPrintBrowse = new();
        private readonly Label _afterPrintFolderLabel = new();
        private readonly ComboBox _printerType = new();
        private readonly ComboBox _colorMode = new();
        private readonly Label _colorLabel = new();
        private readonly ComboBox _paperSize = new();
        private readonly Label _paperLabel = new();
        private readonly ComboBox _duplexMode = new();
        private readonly Label _duplexLabel = new();
        private readonly NumericUpDown _scanInterval = new();

        /// <summary>
        /// Always a new PrinterConfig built in the constructor, never the instance passed in, so
        /// cancelling leaves the caller's object unchanged; the caller reads the edited values from
        /// here after OK.
        /// </summary>
        public PrinterConfig Printer { get; }

        public PrinterEditForm(PrinterConfig existing = null)
        {
            // Blank strings are replaced with the codes the combo boxes contain, so SelectValue
            // can find a match. The scan interval is clamped to 1..15 because a NumericUpDown
            // throws when Value is outside its Minimum/Maximum; for example, 30 becomes 15 and 0
            // becomes 1.
            Printer = existing == null ? new PrinterConfig() : new PrinterConfig { Id = existing.Id, DisplayName = existing.DisplayName, WindowsPrinterName = existing.WindowsPrinterName, Ip = existing.Ip, Port = existing.Port, WatchFolder = existing.WatchFolder, Enabled = existing.Enabled, Paused = existing.Paused, AfterPrintAction = string.IsNullOrWhiteSpace(existing.AfterPrintAction) ? "archive" : existing.AfterPrintAction, AfterPrintFolder = existing.AfterPrintFolder, ColorMode = string.IsNullOrWhiteSpace(existing.ColorMode) ? "default" : existing.ColorMode, PaperSize = string.IsNullOrWhiteSpace(existing.PaperSize) ? "default" : existing.PaperSize, DuplexMode = string.IsNullOrWhiteSpace(existing.DuplexMode) ? "default" : existing.DuplexMode, PrinterType = string.IsNullOrWhiteSpace(existing.PrinterType) ? "standard" : existing.PrinterType, ScanIntervalSeconds = Math.Clamp(existing.ScanIntervalSeconds, 1, 15) };
            Text = existing == null ? "Ajouter une imprimante" : "Modifier l'imprimante";
            Icon = AppIcon.Load();
            Width = 720; Height = 790; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            // y is the top of the current row. Rows advance by 48 pixels (42 after the folder
            // row), and input controls sit 4 pixels above their labels so the text lines up.
            int y = 22;
            AddLabel("Nom affiché", y); _display.SetBounds(190, y - 4, 470, 28); Controls.Add(_display); y += 48;
            AddLabel("Imprimante Windows", y); _windowsPrinter.SetBounds(190, y - 4, 470, 28); _windowsPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
            // Only installed Windows printer names are listed, and DropDownList stops free typing.
            // The first printer is preselected when any exist.
            foreach (string printer in PrinterSettings.InstalledPrinters) _windowsPrinter.Items.Add(printer);
            if (_windowsPrinter.Items.Count > 0) _windowsPrinter.SelectedIndex = 0; Controls.Add(_windowsPrinter); y += 48;
            AddLabel("Type d'imprimante", y); _printerType.SetBounds(190, y - 4, 300, 28); _printerType.DropDownStyle = ComboBoxStyle.DropDownList;
            _printerType.Items.Add(new Choice("Standard", "standard"));
            _printerType.Items.Add(new Choice("Thermique / Zebra", "thermal"));
            _printerType.SelectedIndexChanged += (_, _) => UpdatePrinterTypeUi();
            Controls.Add(_printerType); y += 48;
            _ipLabel.Text = "Adresse IP"; _ipLabel.SetBounds(24, y, 155, 28); Controls.Add(_ipLabel); _ip.SetBounds(190, y - 4, 300, 28); Controls.Add(_ip);
            // Minimum and Maximum are set before Value so the assignment cannot fall outside the
            // range; a stored port of 0 or less shows 9100 instead.
            _portLabel.Text = "Port"; _portLabel.SetBounds(505, y, 55, 28); Controls.Add(_portLabel); _port.SetBounds(560, y - 4, 100, 28); _port.Minimum = 1; _port.Maximum = 65535; _port.Value = Printer.Port > 0 ? Printer.Port : 9100; Controls.Add(_port); y += 48;
            AddLabel("Dossier surveillé", y); _folder.SetBounds(190, y - 4, 425, 28); Controls.Add(_folder);
            Button browse = new() { Text = "...", Left = 625, Top = y - 5, Width = 35, Height = 30 }; browse.Click += (_, _) => BrowseFolder(); Controls.Add(browse); y += 42;
            Controls.Add(new Label { Text = "Dossier local, Dropbox, OneDrive, Google Drive, NAS ou partage réseau.", Left = 190, Top = y, Width = 470, Height = 34 }); y += 48;
            // The clamp repeats the constructor's range check, so the value always fits the 1..15
            // bounds set just above.
            AddLabel("Intervalle de scan", y); _scanInterval.SetBounds(190, y - 4, 90, 28); _scanInterval.Minimum = 1; _scanInterval.Maximum = 15; _scanInterval.Value = Math.Clamp(Printer.ScanIntervalSeconds, 1, 15); Controls.Add(_scanInterval);
            Controls.Add(new Label { Text = "secondes (1 à 15)", Left = 290, Top = y, Width = 180, Height = 28 }); y += 48;
            AddLabel("Après impression", y); _afterPrint.SetBounds(190, y - 4, 300, 28); _afterPrint.DropDownStyle = ComboBoxStyle.DropDownList;
            _afterPrint.Items.Add(new Choice("Conserver dans Archive", "archive"));
            _afterPrint.Items.Add(new Choice("Supprimer le fichier", "delete"));
            _afterPrint.Items.Add(new Choice("Déplacer vers un dossier personnalisé", "move"));
            _afterPrint.SelectedIndexChanged += (_, _) => UpdateAfterPrintUi();
            Controls.Add(_afterPrint); y += 48;
            _afterPrintFolderLabel.Text = "Dossier de destination"; _afterPrintFolderLabel.SetBounds(24, y, 155, 28); Controls.Add(_afterPrintFolderLabel);
            _afterPrintFolder.SetBounds(190, y - 4, 425, 28); Controls.Add(_afterPrintFolder);
            _afterPrintBrowse.Text = "..."; _afterPrintBrowse.SetBounds(625, y - 5, 35, 30);
            _afterPrintBrowse.Click += (_, _) => BrowseAfterPrintFolder(); Controls.Add(_afterPrintBrowse); y += 48;
            _colorLabel.Text = "Mode d'impression"; _colorLabel.Left = 24; _colorLabel.Top = y; _colorLabel.Width = 155; Controls.Add(_colorLabel);
            _colorMode.SetBounds(190, y - 4, 300, 28); _colorMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _colorMode.Items.Add(new Choice("Paramètres de l'imprimante", "default"));
            _colorMode.Items.Add(new Choice("Couleur", "color"));
            _colorMode.Items.Add(new Choice("Noir et blanc", "monochrome"));
            Controls.Add(_colorMode);
            y += 48;
            _paperLabel.Text = "Format papier"; _paperLabel.SetBounds(24, y, 155, 28); Controls.Add(_paperLabel);
            _paperSize.SetBounds(190, y - 4, 300, 28); _paperSize.DropDownStyle = ComboBoxStyle.DropDownList;
            _paperSize.Items.Add(new Choice("Paramètres de l'imprimante", "default"));
            _paperSize.Items.Add(new Choice("A4", "A4"));
            _paperSize.Items.Add(new Choice("A3", "A3"));
            Controls.Add(_paperSize);
            y += 48;
            _duplexLabel.Text = "Recto-verso"; _duplexLabel.SetBounds(24, y, 155, 28); Controls.Add(_duplexLabel);
            _duplexMode.SetBounds(190, y - 4, 300, 28); _duplexMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _duplexMode.Items.Add(new Choice("Paramètres de l'imprimante", "default"));
            _duplexMode.Items.Add(new Choice("Recto uniquement", "simplex"));
            _duplexMode.Items.Add(new Choice("Recto-verso — bord long", "duplexlong"));
            _duplexMode.Items.Add(new Choice("Recto-verso — bord court", "duplexshort"));
            Controls.Add(_duplexMode);
            y += 48;
            _enabled.Text = "Imprimante activée"; _enabled.SetBounds(190, y - 4, 220, 28); Controls.Add(_enabled);
            // Because the button carries DialogResult.OK, the form closes after the Click handler
            // unless SaveValues resets DialogResult to None. Both buttons sit 111 pixels below the
            // last row.
            Button save = new() { Text = "Enregistrer", DialogResult = DialogResult.OK, Left = 445, Top = y + 111, Width = 105, Height = 34 }; save.Click += (_, _) => SaveValues(); Controls.Add(save);
            Controls.Add(new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Left = 560, Top = y + 111, Width = 100, Height = 34 });

            // The port also gets an upper bound of 65535 here, since a larger stored value would
            // throw when assigned to the NumericUpDown.
            _display.Text = Printer.DisplayName; _ip.Text = Printer.Ip; _port.Value = Printer.Port > 0 && Printer.Port <= 65535 ? Printer.Port : 9100; _folder.Text = Printer.WatchFolder; _afterPrintFolder.Text = Printer.AfterPrintFolder; _enabled.Checked = Printer.Enabled;
            // The name is matched against the installed printer strings; with no stored name, the
            // first printer chosen above stays selected.
            if (!string.IsNullOrWhiteSpace(Printer.WindowsPrinterName)) _windowsPrinter.SelectedItem = Printer.WindowsPrinterName;
            SelectValue(_printerType, Printer.PrinterType);
            SelectValue(_afterPrint, Printer.AfterPrintAction);
            SelectValue(_colorMode, Printer.ColorMode);
            SelectValue(_paperSize, Printer.PaperSize);
            SelectValue(_duplexMode, Printer.DuplexMode);
            // The theme is applied after every control has been added, so the walk over the
            // control tree reaches them all.
            ModernUi.ApplyToControlTree(this);
            BackColor = ModernUi.Background;
            ForeColor = ModernUi.Text;
            // Both methods are called explicitly so the dependent fields match the loaded values
            // once construction is done.
            UpdatePrinterTypeUi(); UpdateAfterPrintUi();
        }

        private void AddLabel(string text, int y) { Controls.Add(new Label { Text = text, Left = 24, Top = y, Width = 155 }); }
        /// <summary>
        /// Selects the first Choice whose Value equals the given string, using an exact,
        /// case-sensitive comparison. A null or unknown value falls back to the first item: for
        /// example, "Color" in the color combo selects "default".
        /// </summary>
        private static void SelectValue(ComboBox combo, string value)
        {
            for (int i = 0; i < combo.Items.Count; i++) if (combo.Items[i] is Choice c && c.Value == value) { combo.SelectedIndex = i; return; }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }
        private void UpdatePrinterTypeUi()
        {
            // Thermal printers show the IP and port fields and hide color, paper and duplex; the
            // standard type does the reverse.
            bool thermal = _printerType.SelectedItem is Choice c && c.Value == "thermal";
            _colorLabel.Visible = !thermal; _colorMode.Visible = !thermal;
            _paperLabel.Visible = !thermal; _paperSize.Visible = !thermal;
            _duplexLabel.Visible = !thermal; _duplexMode.Visible = !thermal;
            _ipLabel.Visible = thermal; _ip.Visible = thermal; _portLabel.Visible = thermal; _port.Visible = thermal;
            // Switching to thermal resets the hidden combos to "default", so switching back to
            // standard starts from the printer's own settings.
            if (thermal) { SelectValue(_colorMode, "default"); SelectValue(_paperSize, "default"); SelectValue(_duplexMode, "default"); if (_port.Value <= 0) _port.Value = 9100; }
        }
        private void UpdateAfterPrintUi()
        {
            // The destination folder, its label and its browse button are shown only for the
            // "move" action. Hidden text is kept and still saved.
            bool isMove = _afterPrint.SelectedItem is Choice c && c.Value == "move";
            _afterPrintFolderLabel.Visible = isMove; _afterPrintFolder.Visible = isMove; _afterPrintBrowse.Visible = isMove;
        }
        /// <summary>
        /// The picker opens on the current destination only when that folder exists; otherwise it
        /// opens with an empty starting path.
        /// </summary>
        private void BrowseAfterPrintFolder()
        {
            using FolderBrowserDialog dialog = new() { Description = "Choisir un dossier existant pour les fichiers imprimés", SelectedPath = Directory.Exists(_afterPrintFolder.Text) ? _afterPrintFolder.Text : "" };
            // The text box is overwritten only when the user confirms the picker.
            if (dialog.ShowDialog(this) == DialogResult.OK) _afterPrintFolder.Text = dialog.SelectedPath;
        }
        /// <summary>
        /// Same pattern as the destination picker, for the watched folder.
        /// </summary>
        private void BrowseFolder()
        {
            using FolderBrowserDialog dialog = new() { Description = "Choisir le dossier contenant les PDF à imprimer", SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : "" };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        }
        private void SaveValues()
        {
            // The pattern variables action, type, color, paper and duplex are bound only when
            // every check passes, and the code below relies on them. Combos hidden for thermal
            // printers still hold a selection, so they pass.
            if (string.IsNullOrWhiteSpace(_display.Text) || _windowsPrinter.SelectedItem == null || string.IsNullOrWhiteSpace(_folder.Text) || _afterPrint.SelectedItem is not Choice action || _printerType.SelectedItem is not Choice type || _colorMode.SelectedItem is not Choice color || _paperSize.SelectedItem is not Choice paper || _duplexMode.SelectedItem is not Choice duplex) { MessageBox.Show("Nom, imprimante Windows, type et dossier surveillé sont obligatoires."); DialogResult = DialogResult.None; return; }
            string watchFolder = _folder.Text.Trim();
            // A missing watched folder can be created on request. Answering No keeps the dialog
            // open, and a creation failure shows the exception message and also keeps it open.
            if (!Directory.Exists(watchFolder))
            {
                DialogResult choice = MessageBox.Show("Le dossier surveillé n'existe pas encore.\n\nVoulez-vous le créer ?", "Dossier surveillé", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (choice != DialogResult.Yes)
                {
                    DialogResult = DialogResult.None;
                    return;
                }
                try { Directory.CreateDirectory(watchFolder); }
                catch (Exception ex) { MessageBox.Show("Impossible de créer le dossier surveillé.\n\n" + ex.Message, "Dossier surveillé", MessageBoxButtons.OK, MessageBoxIcon.Warning); DialogResult = DialogResult.None; return; }
            }
            // The destination folder is checked only for "move"; for other actions any text in the
            // hidden field is stored without validation.
            if (action.Value == "move")
            {
                string target = _afterPrintFolder.Text.Trim();
                if (!Directory.Exists(target))
                {
                    MessageBox.Show("Sélectionnez un dossier de destination existant et accessible.", "Dossier de destination", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                    return;
                }
                // GetFullPath resolves relative segments and TrimEnd strips a trailing separator,
                // so "D:\Jobs\" and "D:\Jobs" compare equal. The comparison below also ignores
                // case.
                string normalizedTarget = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
                string normalizedWatch = Path.GetFullPath(watchFolder).TrimEnd(Path.DirectorySeparatorChar);
                if (string.Equals(normalizedTarget, normalizedWatch, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Le dossier de destination doit être différent du dossier surveillé.");
                    DialogResult = DialogResult.None;
                    return;
                }
            }
            // IP and port are kept only for thermal printers; a standard printer stores "" and 0,
            // which is why the constructor maps a port of 0 to 9100. The Windows printer name is
            // the selected item's string.
            Printer.DisplayName = _display.Text.Trim(); Printer.WindowsPrinterName = _windowsPrinter.SelectedItem.ToString(); Printer.Ip = type.Value == "thermal" ? _ip.Text.Trim() : ""; Printer.Port = type.Value == "thermal" ? (int)_port.Value : 0; Printer.WatchFolder = watchFolder; Printer.Enabled = _enabled.Checked;
            Printer.AfterPrintAction = action.Value; Printer.AfterPrintFolder = _afterPrintFolder.Text.Trim();
            // Thermal printers always store "default" for color, paper and duplex, whatever the
            // hidden combos hold.
            Printer.PrinterType = type.Value; Printer.ColorMode = type.Value == "thermal" ? "default" : color.Value; Printer.PaperSize = type.Value == "thermal" ? "default" : paper.Value; Printer.DuplexMode = type.Value == "thermal" ? "default" : duplex.Value;
            // The NumericUpDown bounds keep this value within 1..15.
            Printer.ScanIntervalSeconds = (int)_scanInterval.Value;
        }

        /// <summary>
        /// Pairs a French display label with the code that is stored in PrinterConfig. ToString
        /// returns the Label, so the ComboBox shows the label while SelectValue and SaveValues read
        /// the Value.
        /// </summary>
        private sealed class Choice
        {
            public string Label { get; }
            public string Value { get; }
            public Choice(string label, string value) { Label = label; Value = value; }
            public override string ToString() => Label;
        }
    }
}
