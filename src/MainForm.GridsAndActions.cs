/*
 * Manages the printer grid and the file-automation grid together with the actions run on them:
 * column setup, unbound row syncing, adding, editing, duplicating, deleting and pausing, history
 * export and clearing, backup and restore, and exit handling. Most actions read the hidden Id cell
 * of the current row, look up the matching entry in _config, change _config, then call SaveReload
 * or SaveReloadAll. Those persist through _store, reload both managers and refresh the UI. Closing
 * the form only hides it unless RequestExit has set ExitRequested first.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelsaTor;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Synchronise les lignes d'une grille DataGridView non liée avec la source fournie.
    /// </summary>
    private static void SyncUnboundGridRows(DataGridView grid, IEnumerable<object?[]> sourceRows)
    {
        // Touching a disposed or disposing control would throw, so the grid is left alone.
        if (grid.IsDisposed || grid.Disposing)
        {
            return;
        }

        // On détache d'abord une éventuelle source de données,
        // puis les données sont recopiées cellule par cellule.
        if (grid.DataSource is not null)
        {
            try
            {
                // Unbound rows cannot be added while a DataSource is set. If detaching throws
                // InvalidOperationException, the method returns with the grid unchanged and leaves
                // the work to a later call.
                grid.DataSource = null;
            }
            catch (InvalidOperationException)
            {
                return;
            }
        }

        // The source is materialised once so that its Count and indexed access are stable for the
        // three passes below.
        var source = sourceRows.ToList();
        // Suspending layout batches every cell write, add and removal into one layout pass, which
        // ResumeLayout in the finally block releases.
        grid.SuspendLayout();
        try
        {
            // For example, a grid with 5 rows and a source of 3 overwrites rows 0–2 and then
            // removes rows 4 and 3. A grid with 2 rows and a source of 4 overwrites rows 0–1 and
            // then appends 2 rows.
            var sharedRows = Math.Min(grid.Rows.Count, source.Count);
            for (var rowIndex = 0; rowIndex < sharedRows; rowIndex++)
            {
                var values = source[rowIndex];
                // Only cells present in both the grid and the value array are written. Surplus
                // values are ignored, and surplus columns keep their previous values.
                for (var colIndex = 0; colIndex < grid.Columns.Count && colIndex < values.Length; colIndex++)
                {
                    grid.Rows[rowIndex].Cells[colIndex].Value = values[colIndex];
                }
            }

            for (var rowIndex = sharedRows; rowIndex < source.Count; rowIndex++)
            {
                try
                {
                    // Rows.Add places the array's values into the columns in order. On
                    // InvalidOperationException the remaining rows are skipped rather than
                    // retried.
                    grid.Rows.Add(source[rowIndex]);
                }
                catch (InvalidOperationException)
                {
                    break;
                }
            }

            // Walking backwards keeps the indices still to visit valid as rows are removed. The
            // new-row placeholder is skipped because it cannot be removed.
            for (var rowIndex = grid.Rows.Count - 1; rowIndex >= source.Count; rowIndex--)
            {
                if (!grid.Rows[rowIndex].IsNewRow)
                {
                    try
                    {
                        grid.Rows.RemoveAt(rowIndex);
                    }
                    catch (InvalidOperationException)
                    {
                        // Une opération d'édition en attente peut empêcher le retrait immédiat.
                        // L'actualisation suivante resynchronisera l'état avec la source validée.
                        return;
                    }
                }
            }
        }
        finally
        {
            // Runs even when the removal loop returns early, so layout is never left suspended.
            grid.ResumeLayout();
        }
    }

    /// <summary>
    /// Static cache of bitmaps shared by every form instance, with keys matched case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> NavIconMasks
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Row model for the printer grid. Each property name matches a DataPropertyName set in
    /// BuildPrinterGridColumns. Strings default to empty rather than null.
    /// </summary>
    private sealed class PrinterGridRow
    {
        public string Id { get; set; } = "";

        public int Attente { get; set; }

        public string État { get; set; } = "";
        public string Nom { get; set; } = "";
        public string Type { get; set; } = "";
        public string Windows { get; set; } = "";
        public string IP { get; set; } = "";
        public string Dossier { get; set; } = "";
        public string Profil { get; set; } = "";
        public string Après { get; set; } = "";
        public string Scan { get; set; } = "";
    }

    /// <summary>
    /// Row model for the automation grid, with property names matching the columns from
    /// BuildAutomationGridColumns.
    /// </summary>
    private sealed class AutomationGridRow
    {
        public string Id { get; set; } = "";
        public string État { get; set; } = "";
        public string Nom { get; set; } = "";
        public string Source { get; set; } = "";
        public string Destination { get; set; } = "";
        public string Filtre { get; set; } = "";
        public string Action { get; set; } = "";
        public string Doublon { get; set; } = "";
    }

    /// <summary>
    /// Rebuilds the columns from scratch, and the order of the calls below is the left-to-right
    /// order on screen. The hidden Id column holds the key that SelectedPrinter, SelectPrinterRow
    /// and Printers_CellContentClick read back.
    /// </summary>
    private void BuildPrinterGridColumns()
    {
        _printers.Columns.Clear();
        _printers.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Id",
            DataPropertyName = "Id",
            Visible = false,
            ReadOnly = true
        });
        AddReadOnlyPrinterColumn("État", "État", 0.9f);
        AddReadOnlyPrinterColumn("Nom", "Nom", 1.1f);
        AddReadOnlyPrinterColumn("Type", "Type", 0.9f);
        AddReadOnlyPrinterColumn("Windows", "Windows", 1.4f);
        AddReadOnlyPrinterColumn("IP", "IP", 0.8f);
        AddReadOnlyPrinterColumn("Dossier", "Dossier", 1.8f);
        AddReadOnlyPrinterColumn("Profil", "Profil", 0.9f);
        AddReadOnlyPrinterColumn("Après", "Après", 1.2f);
        AddReadOnlyPrinterColumn("Scan", "Scan", 0.55f);
        AddReadOnlyPrinterColumn("Attente", "Attente", 0.65f);
    }

    private void AddReadOnlyPrinterColumn(
        string propertyName,
        string headerText,
        float fillWeight)
    {
        // FillWeight is scaled by 100, so a weight of 1.0 becomes 100 and 0.55 becomes 55,
        // relative to the other columns. The minimum width is chosen by property name, with 80 for
        // any name not listed.
        _printers.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = propertyName,
            HeaderText = headerText,
            DataPropertyName = propertyName,
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = fillWeight * 100f,
            MinimumWidth = propertyName switch
            {
                "État" => 92,
                "Nom" => 105,
                "Type" => 95,
                "Windows" => 130,
                "IP" => 80,
                "Dossier" => 155,
                "Profil" => 105,
                "Après" => 115,
                "Scan" => 55,
                "Attente" => 65,
                _ => 80
            }
        });
    }

    /// <summary>
    /// Same layout scheme as the printer grid, with a hidden Id column first, but these columns set
    /// no minimum width.
    /// </summary>
    private void BuildAutomationGridColumns()
    {
        _automationRules.Columns.Clear();
        _automationRules.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Id",
            DataPropertyName = "Id",
            Visible = false,
            ReadOnly = true
        });

        AddReadOnlyAutomationColumn("État", "État", 0.9f);
        AddReadOnlyAutomationColumn("Nom", "Nom", 1.0f);
        AddReadOnlyAutomationColumn("Source", "Source", 1.6f);
        AddReadOnlyAutomationColumn("Destination", "Destination", 1.6f);
        AddReadOnlyAutomationColumn("Filtre", "Filtre", 0.75f);
        AddReadOnlyAutomationColumn("Action", "Action", 0.75f);
        AddReadOnlyAutomationColumn("Doublon", "Doublon", 0.9f);
    }

    private void AddReadOnlyAutomationColumn(
        string propertyName,
        string headerText,
        float fillWeight)
    {
        _automationRules.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = propertyName,
            HeaderText = headerText,
            DataPropertyName = propertyName,
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = fillWeight * 100f
        });
    }

    /// <summary>
    /// Ignores header clicks (row or column index -1), out-of-range columns and any column not
    /// named "Actif", case-insensitively. The Id cell must hold a string. The printer's Enabled
    /// flag is then flipped and persisted.
    /// </summary>
    private void Printers_CellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= _printers.Columns.Count || !string.Equals(_printers.Columns[e.ColumnIndex].Name, "Actif", StringComparison.OrdinalIgnoreCase)) return;
        if (_printers.Rows[e.RowIndex].Cells["Id"].Value is not string id) return;
        var p = _config.Printers.FirstOrDefault(x => x.Id == id);
        if (p == null) return;
        p.Enabled = !p.Enabled;
        SaveReload();
    }

    /// <summary>
    /// Same guards as Printers_CellContentClick. It flips the rule's Enabled flag and saves through
    /// SaveReloadAll.
    /// </summary>
    private void Automations_CellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= _automationRules.Columns.Count || !string.Equals(_automationRules.Columns[e.ColumnIndex].Name, "Actif", StringComparison.OrdinalIgnoreCase)) return;
        if (_automationRules.Rows[e.RowIndex].Cells["Id"].Value is not string id) return;
        var rule = _config.FileAutomations.FirstOrDefault(x => x.Id == id);
        if (rule == null) return;
        rule.Enabled = !rule.Enabled;
        SaveReloadAll();
    }

    /// <summary>
    /// Returns null when there is no current row, when its Id cell is not a string, or when no rule
    /// has that Id.
    /// </summary>
    private FileAutomationRule? SelectedAutomation()
    {
        if (_automationRules.CurrentRow?.Cells["Id"].Value is not string id) return null;
        return _config.FileAutomations.FirstOrDefault(x => x.Id == id);
    }

    private void AddAutomation()
    {
        // Passing null as the rule opens the editor for a new rule. Its Rule is appended only if
        // the dialog returns OK.
        using var form = new FileAutomationEditForm(_config, _store, null);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _config.FileAutomations.Add(form.Rule);
        SaveReloadAll();
    }

    private void EditAutomation()
    {
        var rule = SelectedAutomation();
        if (rule is null) return;
        using var form = new FileAutomationEditForm(_config, _store, rule);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // The edited rule replaces the original at the same index, so the order of rules in the
        // configuration is kept.
        var index = _config.FileAutomations.FindIndex(x => x.Id == rule.Id);
        _config.FileAutomations[index] = form.Rule;
        SaveReloadAll();
    }

    private void DuplicateAutomation()
    {
        var source = SelectedAutomation();
        if (source is null) return;
        // The copy gets a new 32-hex-digit Id ("N" format, no hyphens). It is Enabled but Paused,
        // so it stays inactive until resumed. Only the properties listed here are copied; any
        // others keep their defaults.
        var copy = new FileAutomationRule
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = "[DUPLIQUEE] " + source.Name,
            SourceFolder = source.SourceFolder,
            DestinationFolder = source.DestinationFolder,
            Filter = source.Filter,
            Action = source.Action,
            RenameTemplateId = source.RenameTemplateId,
            RenamePattern = source.RenamePattern,
            RenameDateFormat = source.RenameDateFormat,
            ConflictAction = source.ConflictAction,
            DeleteDestinationMatches = source.DeleteDestinationMatches,
            DestinationDeleteFilter = source.DestinationDeleteFilter,
            Enabled = true,
            Paused = true
        };
        _config.FileAutomations.Add(copy);
        SaveReloadAll();
        MessageBox.Show(this, $"La règle '{copy.Name}' a été créée en pause.", "Automatisations", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void DeleteAutomation()
    {
        var rule = SelectedAutomation();
        if (rule is null) return;
        // Only the configuration entry is removed after a Yes answer. No folder or file is touched
        // here.
        if (MessageBox.Show($"Supprimer l'automatisation '{rule.Name}' ?\n\nLes fichiers source et destination ne seront pas supprimés.", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _config.FileAutomations.RemoveAll(x => x.Id == rule.Id);
        SaveReloadAll();
    }

    /// <summary>
    /// Flips Paused on the selected rule. This is separate from Enabled, which the "Actif" cell
    /// click toggles.
    /// </summary>
    private void ToggleAutomationPause()
    {
        var rule = SelectedAutomation();
        if (rule is null) return;
        rule.Paused = !rule.Paused;
        SaveReloadAll();
    }

    /// <summary>
    /// The order is persist first, then reload the printer and automation managers, then refresh
    /// the UI.
    /// </summary>
    private void SaveReloadAll()
    {
        _store.Save(_config);
        _manager.Reload();
        _automationManager.Reload();
        RefreshAll();
    }

    private void ExportAutomationHistory()
    {
        // The suggested file name carries the current date in yyyy-MM-dd form.
        using var dialog = new SaveFileDialog
        {
            Title = "Exporter l'historique des automatisations",
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = $"RenroRel_Automatisations_{DateTime.Now:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _automationHistory.ExportCsv(dialog.FileName);
            MessageBox.Show("L'historique des automatisations a été exporté.", "Export terminé", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossible d'exporter l'historique.\n\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ClearAutomationHistory()
    {
        // Button2 makes No the default, so pressing Enter does not clear the history.
        if (MessageBox.Show("Supprimer tout l'historique des automatisations ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _automationHistory.Clear();
        RefreshAutomationHistory();
    }

    private PrinterConfig? SelectedPrinter()
    {
        if (_printers.CurrentRow?.Cells["Id"].Value is not string id) return null;
        return _config.Printers.FirstOrDefault(x => x.Id == id);
    }

    private void AddPrinter()
    {
        using var dialog = new PrinterEditForm(null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The printer's queue folder under DropboxRoot is created before the printer is saved.
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dialog.Printer.QueuePath(_config.DropboxRoot));
        _config.Printers.Add(dialog.Printer);
        SaveReload();
    }

    private void EditPrinter()
    {
        var p = SelectedPrinter(); if (p == null) return;
        using var dialog = new PrinterEditForm(p);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The edited printer replaces the original at its index by Id. Its queue folder is created
        // again in case the edit changed the path.
        var i = _config.Printers.FindIndex(x => x.Id == p.Id);
        _config.Printers[i] = dialog.Printer;
        Directory.CreateDirectory(dialog.Printer.QueuePath(_config.DropboxRoot));
        SaveReload();
        // Runs after SaveReload because the refresh repopulates the grid. The edited printer is
        // found again by Id and reselected.
        SelectPrinterRow(dialog.Printer.Id);
    }

    private void SelectPrinterRow(string printerId)
    {
        // Linear scan that stops at the first row whose Id matches. The current cell is set on the
        // visible "Nom" column, and the grid scrolls so that row is the first one displayed.
        foreach (DataGridViewRow row in _printers.Rows)
        {
            if (row.Cells["Id"].Value is string id && id == printerId)
            {
                row.Selected = true;
                _printers.CurrentCell = row.Cells["Nom"];
                if (row.Index >= 0)
                    _printers.FirstDisplayedScrollingRowIndex = row.Index;
                break;
            }
        }
    }

    private void DeletePrinter()
    {
        var p = SelectedPrinter(); if (p == null) return;
        if (MessageBox.Show($"Supprimer '{p.DisplayName}' ?\nLe dossier surveillé sera conservé.", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _config.Printers.RemoveAll(x => x.Id == p.Id); SaveReload();
    }

    private void TogglePause()
    {
        var p = SelectedPrinter(); if (p == null) return;
        p.Paused = !p.Paused; SaveReload();
    }

    private async Task TestPrinterAsync()
    {
        // Nothing happens when no printer is selected or when _manager has no runtime for its Id.
        var p = SelectedPrinter(); if (p == null || !_manager.Runtimes.TryGetValue(p.Id, out var r)) return;
        var ok = await r.IsOnlineAsync();
        // A type of "thermal", in any case, is reported by IP and port, with 9100 used when Port
        // is 0 or negative. Any other type is reported by its Windows printer name.
        var isThermal = string.Equals(p.PrinterType, "thermal", StringComparison.OrdinalIgnoreCase);
        var success = isThermal
            ? $"L'imprimante répond sur {p.Ip}:{(p.Port > 0 ? p.Port : 9100)}."
            : $"L'imprimante Windows « {p.WindowsPrinterName} » est disponible.";
        var failure = isThermal
            ? "L'imprimante ne répond pas sur le réseau."
            : $"L'imprimante Windows « {p.WindowsPrinterName} » est introuvable sur ce PC.";
        MessageBox.Show(ok ? success : failure, p.DisplayName, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void SaveReload()
    {
        _store.Save(_config);
        _manager.Reload();
        _automationManager.Reload();
        RefreshAll();
    }

    private void BackupConfiguration()
    {
        // Asked before the save dialog. A Yes answer passes includeHistory = true to
        // BackupService.CreateBackup.
        var includeHistory = MessageBox.Show(
            "Voulez-vous inclure tous les historiques (impressions, automatisations, Outils PDF, Création ZIP, génération et comparaison de dossiers) dans la sauvegarde ?",
            "Sauvegarde",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;

        using var dialog = new SaveFileDialog
        {
            Title = "Sauvegarder BELTERA D. Utilities",
            Filter = "Sauvegarde BELTERA D. Utilities (*.trbackup)|*.trbackup",
            FileName = $"BELTERA_D_Utilities_Backup_{DateTime.Now:yyyy-MM-dd}.trbackup"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // Any exception from creating the backup is shown to the user instead of propagating.
            BackupService.CreateBackup(dialog.FileName, _config, includeHistory);

            MessageBox.Show(
                "La configuration a été sauvegardée avec succès.",
                "Sauvegarde terminée",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Impossible de créer la sauvegarde.\n\n{ex.Message}",
                "Erreur",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void RestoreConfiguration()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Restaurer BELTERA D. Utilities",
            Filter = "Sauvegarde BELTERA D. Utilities (*.trbackup)|*.trbackup"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // The options picked in this form are passed to RestoreBackup and decide which parts are
        // restored.
        using var selectionForm = new BackupRestoreSelectionForm();
        if (selectionForm.ShowDialog(this) != DialogResult.OK)
            return;

        var confirmation = MessageBox.Show(
            "Les éléments sélectionnés seront restaurés depuis la sauvegarde.\nLes éléments non sélectionnés conserveront leur configuration actuelle.\n\nContinuer ?",
            "Restaurer la configuration",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (confirmation != DialogResult.Yes)
            return;

        // Pending label edits are settled before anything is restored, so that they cannot veto
        // the exit that follows the restore.
        if (_labelsControl is not null && !_labelsControl.ConfirmPendingChanges())
            return;

        try
        {
            // The result of RestoreBackup is shown modally in the validation form before the
            // restart message. An exception thrown by the restore skips the restart and is
            // reported below.
            using (var validationForm = new MigrationValidationForm(
                BackupService.RestoreBackup(dialog.FileName, _store, _config, selectionForm.Options)))
            {
                validationForm.ShowDialog(this);
            }

            MessageBox.Show(
                "La configuration a été restaurée.\n\nBELTERA D. Utilities va maintenant redémarrer automatiquement.",
                "Restauration terminée",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // ProcessPath can be null. A new instance starts only when the path names an existing
            // file, and the app exits either way.
            var executable = Environment.ProcessPath;

            if (!string.IsNullOrWhiteSpace(executable) &&
                File.Exists(executable))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    UseShellExecute = true
                });
            }

            // RequestExit sets ExitRequested so OnFormClosing lets the close proceed instead of
            // hiding the form. Application.Exit then ends the message loop.
            RequestExit();
            Application.Exit();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Impossible de restaurer la sauvegarde.\n\n{ex.Message}",
                "Erreur",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Exports the print history to CSV. The file name suggestion carries the current date, and
    /// failures are reported instead of thrown.
    /// </summary>
    private void ExportHistory()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Exporter l'historique",
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = $"RenroRel_Historique_{DateTime.Now:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _history.ExportCsv(dialog.FileName);
            MessageBox.Show("L'historique a été exporté avec succès.", "Export terminé", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossible d'exporter l'historique.\n\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ClearHistory()
    {
        // Button2 makes No the default. Only the history is cleared here; _config is not changed.
        var answer = MessageBox.Show("Voulez-vous vraiment supprimer tout l'historique des impressions ?\n\nCette action est irréversible.\n\nLes PDF archivés et la configuration des imprimantes seront conservés.", "Supprimer l'historique", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        try
        {
            _history.Clear();
            RefreshAll();
            MessageBox.Show("L'historique a été supprimé.", "Historique", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossible de supprimer l'historique.\n\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns false and keeps the form open when the labels control does not confirm its pending
    /// changes. Otherwise it marks the exit as requested and closes the form.
    /// </summary>
    public bool RequestExit()
    {
        if (_labelsControl is not null && !_labelsControl.ConfirmPendingChanges())
        {
            return false;
        }

        ExitRequested = true;
        Close();
        return true;
    }

    /// <summary>
    /// A close without ExitRequested, such as the title-bar button, is cancelled and the form is
    /// only hidden, so the application keeps running.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!ExitRequested)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Pairs a display label with a stored value. ToString returns Label, so a list control showing
    /// this object without a DisplayMember displays the label.
    /// </summary>
    private sealed class ThemeChoice
    {
        public string Label { get; }
        public string Value { get; }

        public ThemeChoice(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public override string ToString() => Label;
    }
}
