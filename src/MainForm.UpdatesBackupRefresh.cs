/*
 * Keeps the main window up to date and handles update installs and restarts. An update check goes
 * through several steps: find a newer release, ask the licence whether that release's publish date
 * may be installed, ask the user, then download and install it with a progress dialog. A restart
 * uses a temporary batch script that relaunches the executable shortly after this instance exits.
 * RefreshSafe moves a refresh onto the UI thread, and RefreshAll then refreshes the printer,
 * automation and history grids and recomputes the dashboard counters. The printer grid is
 * reconciled row by row through its Id, while the automation grid is reconciled by row position
 * behind two flags that merge repeated refresh requests.
 */
using System.Diagnostics;

namespace PelsaTor;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// When interactive is false (a background check), an up-to-date result says nothing and a
    /// licence block is only logged. The Yes/No install prompt is shown in both modes.
    /// </summary>
    private async Task CheckUpdatesAsync(bool interactive)
    {
        // Set only after the user answers Yes, so errors in a background check before that point
        // are swallowed silently.
        var consented = false;
        try
        {
            // A null result means no newer release was found.
            var update = await _updates.CheckAsync();
            if (update is null)
            {
                if (interactive) MessageBox.Show("BELTERA D. Utilities est à jour.", "Mises à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The version string feeds the user messages and also the lookup of the release's
            // publish date, which the licence check needs.
            var target = update.TargetFullRelease.Version.ToString();
            var published = await _updates.GetReleasePublishedAtAsync(target);
            // The licence decides from the publish date alone, and blockReason is passed to the
            // user or the log word for word.
            if (!_licenseService.CanInstallUpdate(published, out var blockReason))
            {
                if (interactive) MessageBox.Show(this, $"Une nouvelle version est disponible : {target}\n\n{blockReason}", "Mise à jour non incluse", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else AppLogger.Info($"Mise à jour {target} non autorisée par la licence : {blockReason}");
                return;
            }
            // Any answer other than Yes, including closing the box, ends the method without
            // downloading.
            if (MessageBox.Show($"Une nouvelle version est disponible : {target}\n\nVoulez-vous la télécharger et l'installer maintenant ?\n\nBELTERA D. Utilities redémarrera automatiquement.", "Mise à jour disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            consented = true;
            // ControlBox is false, so the user cannot close the dialog during the download. The
            // using declaration disposes it when the method leaves, whether the install returns or
            // throws.
            using var progressForm = new Form { Text = "Mise à jour", Width = 430, Height = 150, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false };
            var label = new Label { Text = $"Téléchargement de la version {target}…", Left = 20, Top = 20, Width = 370 };
            var bar = new ProgressBar { Left = 20, Top = 55, Width = 370, Height = 24, Minimum = 0, Maximum = 100 };
            progressForm.Controls.Add(label); progressForm.Controls.Add(bar);
            // The dialog is shown modeless, so the following await keeps the message loop running
            // and the bar can repaint.
            progressForm.Show(this);
            // Values are clamped because ProgressBar rejects values outside Minimum..Maximum, so
            // 130 becomes 100 and -5 becomes 0. Invoke is used when the callback runs off the UI
            // thread.
            Action<int> report = p =>
            {
                var value = Math.Max(0, Math.Min(100, p));
                if (bar.InvokeRequired) bar.Invoke(() => bar.Value = value);
                else bar.Value = value;
            };
            await _updates.DownloadAndInstallAsync(update, report);
        }
        catch (Exception ex)
        {
            // Once the user has agreed to install, a failed download or install is shown even for
            // a background check.
            if (interactive || consented) MessageBox.Show("Impossible de vérifier les mises à jour.\n\n" + ex.Message, "Mises à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Writes a throwaway batch script that waits two seconds, starts the current executable again
    /// and deletes itself, then shuts this instance down. The delay lets this process close before
    /// the new one starts.
    /// </summary>
    private void RestartApplication()
    {
        try
        {
            // Pending label edits are settled first, so that they cannot veto the exit once the
            // new instance is on its way.
            if (_labelsControl is not null && !_labelsControl.ConfirmPendingChanges()) return;
            // ProcessPath can be null. A missing or nonexistent path is thrown here so that the
            // catch below shows the manual-restart message.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) throw new InvalidOperationException("Le chemin de l'application est introuvable.");
            // A GUID in the file name gives each restart its own script in the temp folder.
            var batch = Path.Combine(Path.GetTempPath(), $"beltera_restart_{Guid.NewGuid():N}.cmd");
            // The path is wrapped in quotes with any embedded quote doubled, so C:\My App\b.exe
            // becomes "C:\My App\b.exe" and spaces survive cmd parsing.
            var executableWrapped = $"\"{executable.Replace("\"", "\"\"")}\"";
            // start takes its first quoted argument as a window title, so the empty "" keeps the
            // quoted path from being read as the title. %~f0 expands to the script's own full
            // path, which lets it delete itself.
            File.WriteAllText(batch, $"@echo off\r\ntimeout /t 2 /nobreak >nul\r\nstart \"\" {executableWrapped}\r\ndel \"%~f0\"\r\n");
            // UseShellExecute lets the .cmd file run through the shell, with its console window
            // hidden.
            Process.Start(new ProcessStartInfo { FileName = batch, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            RequestExit();
            Application.Exit();
        }
        catch (Exception ex)
        {
            // Any failure in the steps above lands here. The full exception is logged, the
            // application stays open, and the user is told to restart by hand.
            AppLogger.Error($"Redémarrage automatique impossible : {ex}");
            MessageBox.Show("Le thème a bien été enregistré, mais l'application n'a pas pu se relancer automatiquement.\n\nFermez puis relancez l'application.", "Redémarrage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The tab is cleared first so it can be rebuilt without duplicating controls. The outer grid
    /// has four rows: a 48 px title, a 54 px intro, 255 px for the two cards, and a last row that
    /// takes the remaining height for the advice note.
    /// </summary>
    private void BuildBackupTab(Control tab)
    {
        tab.Controls.Clear();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(18),
            BackColor = ModernUi.Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 255));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tab.Controls.Add(layout);

        var title = ModernUi.PageTitle("Sauvegarde / Migration");
        title.Anchor = AnchorStyles.Left;
        layout.Controls.Add(title, 0, 0);

        var intro = new Label
        {
            ForeColor = ModernUi.Text,
            Text = "Sauvegardez la configuration de BELTERA D. Utilities pour la restaurer ultérieurement ou migrer vers un nouveau PC.",
            Dock = DockStyle.Fill,
            AutoEllipsis = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(2, 0, 2, 0)
        };
        layout.Controls.Add(intro, 0, 1);

        // Two 50 % columns place the backup card on the left and the restore card on the right.
        // Their inner 10 px margins leave a 20 px gap between them.
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = ModernUi.Background,
            Padding = new Padding(0, 4, 0, 0)
        };
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.Controls.Add(cards, 0, 2);

        var backupBox = new GroupBox
        {
            Text = "Sauvegarder",
            ForeColor = ModernUi.Text,
            BackColor = ModernUi.Background,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 0),
            Padding = new Padding(16, 12, 16, 14)
        };
        cards.Controls.Add(backupBox, 0, 0);

        // Each card uses the same three rows: an 82 px description, a stretching spacer, and a 52
        // px button row at the bottom. This keeps the buttons of both cards level.
        var backupLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = ModernUi.Background,
            Padding = new Padding(0)
        };
        backupLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        backupLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        backupLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        backupBox.Controls.Add(backupLayout);

        backupLayout.Controls.Add(new Label
        {
            ForeColor = ModernUi.Text,
            Text = "Crée un fichier .trbackup contenant la configuration.\nVous pourrez choisir d'inclure également l'historique.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft
        }, 0, 0);

        var backupBtn = ModernUi.Action("Sauvegarder la configuration", false, 260);
        backupBtn.Anchor = AnchorStyles.Left;
        backupBtn.Height = 40;
        backupBtn.Click += (_, _) => BackupConfiguration();
        backupLayout.Controls.Add(backupBtn, 0, 2);

        var restoreBox = new GroupBox
        {
            Text = "Restaurer / changer de PC",
            ForeColor = ModernUi.Text,
            BackColor = ModernUi.Background,
            Dock = DockStyle.Fill,
            Margin = new Padding(10, 0, 0, 0),
            Padding = new Padding(16, 12, 16, 14)
        };
        cards.Controls.Add(restoreBox, 1, 0);

        var restoreLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = ModernUi.Background,
            Padding = new Padding(0)
        };
        restoreLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        restoreLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        restoreLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        restoreBox.Controls.Add(restoreLayout);

        restoreLayout.Controls.Add(new Label
        {
            ForeColor = ModernUi.Text,
            Text = "Restaure un fichier .trbackup.\nAprès restauration, l'application vérifie les imprimantes et les dossiers surveillés.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft
        }, 0, 0);

        // WrapContents is false, which keeps both restore buttons on one line even if the card
        // gets narrow.
        var restoreActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = ModernUi.Background,
            Padding = new Padding(0, 4, 0, 0),
            Margin = new Padding(0)
        };
        var restoreBtn = ModernUi.Action("Restaurer une configuration", false, 230);
        restoreBtn.Height = 40;
        restoreBtn.Click += (_, _) => RestoreConfiguration();
        var validateBtn = ModernUi.Action("Vérifier ce PC", false, 130);
        validateBtn.Height = 40;
        // The validation dialog receives the live configuration, runs modal over this window and
        // is disposed when it closes.
        validateBtn.Click += (_, _) => { using var dlg = new MigrationValidationForm(_config); dlg.ShowDialog(this); };
        restoreActions.Controls.Add(restoreBtn);
        restoreActions.Controls.Add(validateBtn);
        restoreLayout.Controls.Add(restoreActions, 0, 2);

        var note = new Label
        {
            ForeColor = ModernUi.Muted,
            Text = "Conseil : conservez le fichier de sauvegarde sur un support distinct du PC (clé USB, NAS ou autre stockage sécurisé).",
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(2, 18, 2, 0),
            TextAlign = ContentAlignment.TopLeft
        };
        layout.Controls.Add(note, 0, 3);
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread, the refresh is queued with BeginInvoke, so
    /// the caller returns without waiting for it.
    /// </summary>
    private void RefreshSafe()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshAll));
            return;
        }
        RefreshAll();
    }

    /// <summary>
    /// The grid refreshes run first, then the counters are recomputed from the history stores, the
    /// runtimes and the configuration, and written to the dashboard labels.
    /// </summary>
    private void RefreshAll()
    {
        RefreshPrinters();
        RefreshAutomations();
        RefreshHistory();
        RefreshAutomationHistory();
        // An entry counts as today's when its date, with the time dropped, equals the local date.
        // Only the 5000 most recent entries are examined.
        var todayItems = _history.ReadRecent(5000).Where(x => x.Date.Date == DateTime.Today).ToList();
        var todayTotal = todayItems.Count;
        // Success means the Result is exactly "OK", and every other value counts as an error, so
        // successes plus errors always equal the total.
        var todaySuccess = todayItems.Count(x => x.Result == "OK");
        var todayErrors = todayItems.Count(x => x.Result != "OK");
        // The pending figure adds up PendingCount across every printer runtime currently
        // registered.
        var pending = _manager.Runtimes.Values.Sum(x => x.PendingCount);
        var automationTodayItems = _automationHistory.ReadRecent(5000).Where(x => x.Date.Date == DateTime.Today).ToList();
        var automationTodayTotal = automationTodayItems.Count;
        var automationSuccess = automationTodayItems.Count(x => x.Result == "OK");
        var automationErrors = automationTodayItems.Count(x => x.Result != "OK");
        var automationPending = _automationManager.Runtimes.Values.Sum(x => x.PendingCount);
        // Disabled printers fall into neither count. With one active, one paused and one disabled
        // printer, the labels show 1 active and 1 paused.
        var printerActive = _config.Printers.Count(x => x.Enabled && !x.Paused);
        var printerPaused = _config.Printers.Count(x => x.Enabled && x.Paused);
        var rulesActive = _config.FileAutomations.Count(x => x.Enabled && !x.Paused);
        var rulesPaused = _config.FileAutomations.Count(x => x.Enabled && x.Paused);
        _printActive.Text = $"Imprimantes actives : {printerActive}";
        _printPaused.Text = $"Imprimantes en pause : {printerPaused}";
        _automationActive.Text = $"Règles actives : {rulesActive}";
        _automationPaused.Text = $"Règles en pause : {rulesPaused}";
        _printToday.Text = $"Aujourd'hui : {todayTotal}";
        _printSuccess.Text = $"✓ Réussies : {todaySuccess}";
        _printErrors.Text = $"✕ Erreurs : {todayErrors}";
        _printPending.Text = $"En attente : {pending}";
        _automationToday.Text = $"Aujourd'hui : {automationTodayTotal}";
        _automationSuccess.Text = $"✓ Réussies : {automationSuccess}";
        _automationErrors.Text = $"✕ Erreurs : {automationErrors}";
        _automationPending.Text = $"En attente : {automationPending}";
    }

    /// <summary>
    /// Thermal printers return a single label. Other printers get colour, an optional paper size
    /// and duplex mode, joined with bullets, for example color, A4 and duplexlong give "Couleur •
    /// A4 • R/V bord long".
    /// </summary>
    private static string BuildPrinterProfile(PrinterConfig printer)
    {
        if (string.Equals(printer.PrinterType, "thermal", StringComparison.OrdinalIgnoreCase)) return "Thermique";
        var parts = new List<string>();
        // The colour match is case-sensitive, unlike the paper and type checks, so "Color" falls
        // through to "Couleur Windows".
        parts.Add(printer.ColorMode switch { "color" => "Couleur", "monochrome" => "N&B", _ => "Couleur Windows" });
        // Paper sizes other than A4 and A3 add no part at all.
        if (string.Equals(printer.PaperSize, "A4", StringComparison.OrdinalIgnoreCase)) parts.Add("A4");
        else if (string.Equals(printer.PaperSize, "A3", StringComparison.OrdinalIgnoreCase)) parts.Add("A3");
        parts.Add(printer.DuplexMode switch
        {
            "simplex" => "Recto",
            "duplexlong" => "R/V bord long",
            "duplexshort" => "R/V bord court",
            _ => "R/V Windows"
        });
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Reconciles the grid with the configured printers without clearing it, which keeps the
    /// selected printer and the scroll position. New printers are appended at the end, and existing
    /// rows keep their place.
    /// </summary>
    private void RefreshPrinters()
    {
        if (IsDisposed || Disposing) return;
        // The selection and scroll position are captured before any rows change, because adding
        // and removing rows can move both.
        var selectedId = _printers.CurrentRow?.Cells["Id"].Value as string;
        var scrollingIndex = _printers.FirstDisplayedScrollingRowIndex;
        // The grid is filled by hand from here on. Any leftover DataSource binding is dropped
        // next, because rows cannot be added to or removed from a bound grid.
        if (_printers.DataSource is not null) _printers.DataSource = null;
        var rows = _config.Printers.Select(p =>
        {
            // A printer without a runtime gets a pending count of 0.
            _manager.Runtimes.TryGetValue(p.Id, out var runtime);
            return new PrinterGridRow
            {
                Id = p.Id,
                État = !p.Enabled ? "✕ Désactivée" : p.Paused ? "II En pause" : "✓ Actif",
                Nom = p.DisplayName,
                Type = string.Equals(p.PrinterType, "thermal", StringComparison.OrdinalIgnoreCase) ? "Thermique / Zebra" : "Standard",
                Windows = p.WindowsPrinterName,
                IP = p.Ip,
                Dossier = p.QueuePath(_config.DropboxRoot),
                Profil = BuildPrinterProfile(p),
                Après = string.Equals(p.AfterPrintAction, "delete", StringComparison.OrdinalIgnoreCase) ? "Supprimer" : string.Equals(p.AfterPrintAction, "move", StringComparison.OrdinalIgnoreCase) ? "Déplacer" : "Conserver dans Archive",
                Scan = $"{Math.Clamp(p.ScanIntervalSeconds, 1, 15)} s",
                Attente = runtime?.PendingCount ?? 0
            };
        }).ToList();

        // Mise à jour incrémentale : modifier les lignes existantes au lieu de vider/reconstruire
        var existingById = _printers.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && r.Cells["Id"].Value is string)
            .ToDictionary(r => (string)r.Cells["Id"].Value!, r => r, StringComparer.Ordinal);

        foreach (var row in rows)
        {
            if (!existingById.TryGetValue(row.Id, out var gridRow))
            {
                // If the grid refuses a new row, that printer is skipped this time. Because it is
                // still absent from the grid, the next refresh tries to add it again.
                try { gridRow = _printers.Rows[_printers.Rows.Add()]; } catch (InvalidOperationException) { continue; }
            }
            gridRow.Cells["Id"].Value = row.Id;
            gridRow.Cells["État"].Value = row.État;
            gridRow.Cells["Nom"].Value = row.Nom;
            gridRow.Cells["Type"].Value = row.Type;
            gridRow.Cells["Windows"].Value = row.Windows;
            gridRow.Cells["IP"].Value = row.IP;
            gridRow.Cells["Dossier"].Value = row.Dossier;
            gridRow.Cells["Profil"].Value = row.Profil;
            gridRow.Cells["Après"].Value = row.Après;
            gridRow.Cells["Scan"].Value = row.Scan;
            gridRow.Cells["Attente"].Value = row.Attente;
        }

        // Removal walks backwards so that deleting a row does not shift the indexes still to be
        // visited. Rows with no string Id are left in place.
        var expected = rows.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        for (var i = _printers.Rows.Count - 1; i >= 0; i--)
        {
            var r = _printers.Rows[i];
            if (r.IsNewRow) continue;
            var id = r.Cells["Id"].Value as string;
            if (id is not null && !expected.Contains(id)) { try { _printers.Rows.RemoveAt(i); } catch (InvalidOperationException) { } }
        }

        // The previous selection is found again by ordinal Id comparison and made current on its
        // Nom cell.
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            foreach (DataGridViewRow row in _printers.Rows)
            {
                if (string.Equals(row.Cells["Id"].Value as string, selectedId, StringComparison.Ordinal))
                {
                    row.Selected = true;
                    _printers.CurrentCell = row.Cells["Nom"];
                    break;
                }
            }
        }
        // The old scroll position is restored only if it still exists. Any exception from the
        // setter is ignored.
        if (scrollingIndex >= 0 && scrollingIndex < _printers.RowCount)
        {
            try { _printers.FirstDisplayedScrollingRowIndex = scrollingIndex; } catch { }
        }
    }

    /// <summary>
    /// Shows at most the 500 most recent print entries, with dates formatted day first, down to the
    /// second.
    /// </summary>
    private void RefreshHistory()
    {
        if (IsDisposed || Disposing || _historyGrid.IsDisposed) return;
        var items = _history.ReadRecent(500);
        SyncUnboundGridRows(_historyGrid, items.Select(x => new object[] { x.Date.ToString("dd/MM/yyyy HH:mm:ss"), x.PrinterName, x.FileName, x.Result, x.Message }));
    }

    /// <summary>
    /// Merges bursts of refresh requests. At most one refresh can be queued through BeginInvoke,
    /// and calls made while one is queued or running are dropped.
    /// </summary>
    private void RefreshAutomations()
    {
        if (IsDisposed || Disposing) return;
        // Before the window handle exists BeginInvoke cannot be used, so the refresh runs at once
        // on the calling thread.
        if (!IsHandleCreated)
        {
            RefreshAutomationsCore();
            return;
        }
        if (_automationRefreshPending || _automationRefreshRunning) return;

        _automationRefreshPending = true;
        try
        {
            BeginInvoke(new Action(() =>
            {
                _automationRefreshPending = false;
                if (IsDisposed || Disposing || _automationRefreshRunning) return;
                _automationRefreshRunning = true;
                try { RefreshAutomationsCore(); }
                finally { _automationRefreshRunning = false; }
            }));
        }
        catch (InvalidOperationException)
        {
            // BeginInvoke throws when the handle is gone. Clearing the flag here keeps later calls
            // from being blocked permanently.
            _automationRefreshPending = false;
        }
    }

    /// <summary>
    /// Rows are matched by position, not by Id, and a cell is written only when its value differs.
    /// Each object array must follow the grid's column order: Id, state, name, source, destination,
    /// filter, action, conflict.
    /// </summary>
    private void RefreshAutomationsCore()
    {
        if (IsDisposed || Disposing) return;
        var selectedId = _automationRules.CurrentRow?.Cells["Id"]?.Value?.ToString();
        var firstDisplayedRow = -1;
        try { firstDisplayedRow = _automationRules.FirstDisplayedScrollingRowIndex; } catch { }
        var rules = _config.FileAutomations.ToList();
        var rows = rules
            .Select(rule =>
            {
                _automationManager.Runtimes.TryGetValue(rule.Id, out var runtime);
                var state = !rule.Enabled ? "✕ Désactivée" : rule.Paused ? "II En pause" : "✓ Actif";
                // A null action is treated as "move", and any unrecognised action is also shown as
                // "Déplacer". The conflict mapping is case-sensitive, and every other value shows
                // as "Renommer".
                var actionLabel = (rule.Action ?? "move").ToLowerInvariant() switch { "copy" => "Copier", "rename" => "Renommer", "rename_move" => "Renommer + déplacer", _ => "Déplacer" };
                var conflictLabel = rule.ConflictAction switch { "replace" => "Remplacer", "skip" => "Ignorer", _ => "Renommer" };
                return new object[]
                {
                    rule.Id,
                    state,
                    rule.Name,
                    rule.SourceFolder,
                    rule.DestinationFolder,
                    rule.Filter,
                    actionLabel,
                    conflictLabel
                };
            })
            .ToList();

        // Layout is suspended during the bulk cell writes and resumed in the finally block, even
        // if an update throws.
        _automationRules.SuspendLayout();
        try
        {
            // Mise a jour in-place : on modifie les cellules existantes au lieu de recreer les lignes.
            var sharedRows = Math.Min(_automationRules.Rows.Count, rows.Count);
            for (var i = 0; i < sharedRows; i++)
            {
                var gridRow = _automationRules.Rows[i];
                var values = rows[i];
                for (var c = 0; c < values.Length && c < gridRow.Cells.Count; c++)
                {
                    var newVal = values[c];
                    if (!Equals(gridRow.Cells[c].Value, newVal)) gridRow.Cells[c].Value = newVal;
                }
            }
            // Ajustement du nombre de lignes uniquement quand c'est strictement necessaire
            try
            {
                while (_automationRules.Rows.Count > rows.Count) _automationRules.Rows.RemoveAt(_automationRules.Rows.Count - 1);
                // Missing rows are appended from the first index the grid lacks, so 3 grid rows
                // and 5 rules append rules[3] and rules[4].
                for (var i = _automationRules.Rows.Count; i < rows.Count; i++) _automationRules.Rows.Add(rows[i]);
            }
            catch (InvalidOperationException) { }
            // The selection is cleared and then restored by Id, because positional updates may
            // have moved the old selected rule to another row. The Id match here ignores case.
            _automationRules.ClearSelection();

            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                foreach (DataGridViewRow row in _automationRules.Rows)
                {
                    if (string.Equals(row.Cells["Id"].Value?.ToString(), selectedId, StringComparison.OrdinalIgnoreCase))
                    {
                        row.Selected = true;
                        // The first visible cell is chosen because a hidden cell cannot be made
                        // current.
                        _automationRules.CurrentCell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(cell => cell.Visible);
                        break;
                    }
                }
            }
            if (firstDisplayedRow >= 0 && firstDisplayedRow < _automationRules.Rows.Count)
            {
                try { _automationRules.FirstDisplayedScrollingRowIndex = firstDisplayedRow; }
                catch { }
            }
        }
        finally
        {
            _automationRules.ResumeLayout();
        }
    }

    /// <summary>
    /// Shows at most the 200 most recent automation entries. A blank DeletedFiles value is shown as
    /// an em dash so the column is never empty.
    /// </summary>
    private void RefreshAutomationHistory()
    {
        if (IsDisposed || Disposing || _automationHistoryGrid.IsDisposed) return;
        var items = _automationHistory.ReadRecent(200);
        SyncUnboundGridRows(_automationHistoryGrid, items.Select(x => new object[] {
            x.Date.ToString("dd/MM/yyyy HH:mm:ss"),
            x.RuleName,
            x.FileName,
            x.Action,
            x.Result,
            string.IsNullOrWhiteSpace(x.DeletedFiles) ? "—" : x.DeletedFiles,
            x.Message
        }));
    }
}
