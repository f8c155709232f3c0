/*
 * Switches the main window between its pages and routes clicks and selection changes from each
 * page to the methods that do the work. A page is shown by hiding every member of pages and
 * showing one. The three-argument ShowPage also restyles the sidebar buttons and records
 * _currentNavigationKey; the one-argument form, used by the history views and their back handlers,
 * leaves both alone. Settings, license, update and maintenance handlers wrap their calls with
 * confirmations, status text and error display. The About page is positioned in code whenever it
 * resizes, and two small types back a modal check of a restored configuration.
 */
using System.Linq;

namespace PelsaTor;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Hides each control in pages, then shows the target and raises it in z-order above any
    /// overlapping sibling. Sidebar styling and the navigation key are not touched here.
    /// </summary>
    private void ShowPage(Control page)
    {
        foreach (var p in pages) p.Visible = false;
        page.Visible = true;
        page.BringToFront();
    }

    /// <summary>
    /// Only Buttons that sit directly inside navPanel or utilityPanel are reset; nested controls
    /// and other control types are skipped. Each new Font is built from the button's current one,
    /// so family and size carry over and only the bold style is dropped.
    /// </summary>
    private void ResetNavigationStyles()
    {
        foreach (Control control in navPanel.Controls)
        {
            if (control is Button button)
            {
                button.BackColor = ModernUi.Sidebar;
                button.ForeColor = ModernUi.Text;
                button.Font = new Font(button.Font, FontStyle.Regular);
                button.Invalidate();
            }
        }
        foreach (Control control in utilityPanel.Controls)
        {
            if (control is Button button)
            {
                button.BackColor = ModernUi.Sidebar;
                button.ForeColor = ModernUi.Text;
                button.Font = new Font(button.Font, FontStyle.Regular);
                button.Invalidate();
            }
        }
    }

    /// <summary>
    /// Resetting must come before highlighting activeButton, or the reset would wipe the highlight
    /// just applied. Most navigationKey values equal the module keys that ClearAllHistories passes
    /// to HasModule.
    /// </summary>
    private void ShowPage(Control page, Button activeButton, string navigationKey)
    {
        ShowPage(page);
        ResetNavigationStyles();
        activeButton.BackColor = ModernUi.SurfaceAlt;
        activeButton.ForeColor = ModernUi.Accent;
        activeButton.Font = new Font(activeButton.Font, FontStyle.Bold);
        activeButton.Invalidate();
        _currentNavigationKey = navigationKey;
    }

    /// <summary>
    /// Each sidebar handler pairs one page with its own button and key. A new page also has to be
    /// in pages, or it stays visible when another page is shown.
    /// </summary>
    private void NavActivationClick(object? sender, EventArgs e)
    {
        ShowPage(activationTab, navActivation, "activation");
    }

    private void NavPrintsClick(object? sender, EventArgs e)
    {
        ShowPage(impressionsTab, navPrints, "printing");
    }

    private void NavAutomationClick(object? sender, EventArgs e)
    {
        ShowPage(automationTab, navAutomation, "automations");
    }

    private void NavPdfMergeClick(object? sender, EventArgs e)
    {
        ShowPage(pdfMergeTab, navPdfMerge, "pdf_merge");
    }

    private void NavLabelsClick(object? sender, EventArgs e)
    {
        ShowPage(labelsTab, navLabels, "labels");
    }

    private void NavTicketsClick(object? sender, EventArgs e)
    {
        ShowPage(ticketsTab, navTickets, "tickets");
    }

    private void NavRenamingClick(object? sender, EventArgs e)
    {
        ShowPage(renamingTab, navRenaming, "renaming");
    }

    private void NavZipCreationClick(object? sender, EventArgs e)
    {
        ShowPage(zipCreationTab, navZipCreation, "zip_creation");
    }

    private void NavFolderGenerationClick(object? sender, EventArgs e)
    {
        ShowPage(folderGenerationTab, navFolderGeneration, "folder_generation");
    }

    private void NavFolderComparisonClick(object? sender, EventArgs e)
    {
        ShowPage(folderComparisonTab, navFolderComparison, "folder_comparison");
    }

    private void NavSettingsClick(object? sender, EventArgs e)
    {
        ShowPage(settingsTab, navSettings, "settings");
    }

    private void NavAboutClick(object? sender, EventArgs e)
    {
        ShowPage(aboutTab, navAbout, "about");
    }

    /// <summary>
    /// Opened as a sub-page, so whichever sidebar button was active stays highlighted and
    /// _currentNavigationKey keeps its value. The list is reloaded on every visit.
    /// </summary>
    private void ShowImpressionHistory(object? sender, EventArgs e)
    {
        ShowPage(impressionHistoryTab);
        RefreshHistory();
    }

    private void AddPrinterClick(object? sender, EventArgs e)
    {
        AddPrinter();
    }

    private void EditPrinterClick(object? sender, EventArgs e)
    {
        EditPrinter();
    }

    private void DeletePrinterClick(object? sender, EventArgs e)
    {
        DeletePrinter();
    }

    /// <summary>
    /// Paused true gives the resume label; false, or no selected printer (null), gives the pause
    /// label.
    /// </summary>
    private void UpdatePausePrinterText()
    {
        var printer = SelectedPrinter();
        pausePrinter.Text = printer?.Paused == true ? "Reprendre" : "Mettre en pause";
    }

    /// <summary>
    /// The label is recomputed after the toggle, so it shows the state TogglePause leaves behind,
    /// not the state before the click.
    /// </summary>
    private void TogglePauseClick(object? sender, EventArgs e)
    {
        TogglePause();
        UpdatePausePrinterText();
    }

    private void PrinterSelectionChanged(object? sender, EventArgs e)
    {
        UpdatePausePrinterText();
    }

    private async void TestPrinterClick(object? sender, EventArgs e)
    {
        await TestPrinterAsync();
    }

    /// <summary>
    /// Goes back from the print history to the printer page without restyling the sidebar.
    /// </summary>
    private void ShowImpressionsTab(object? sender, EventArgs e)
    {
        ShowPage(impressionsTab);
    }

    private void RefreshHistoryClick(object? sender, EventArgs e)
    {
        RefreshHistory();
    }

    private void ExportHistoryClick(object? sender, EventArgs e)
    {
        ExportHistory();
    }

    private void ClearHistoryClick(object? sender, EventArgs e)
    {
        ClearHistory();
    }

    private void ShowAutomationHistory(object? sender, EventArgs e)
    {
        ShowPage(automationHistoryTab);
        RefreshAutomationHistory();
    }

    private void AddAutomationClick(object? sender, EventArgs e)
    {
        AddAutomation();
    }

    private void EditAutomationClick(object? sender, EventArgs e)
    {
        EditAutomation();
    }

    private void DuplicateAutomationClick(object? sender, EventArgs e)
    {
        DuplicateAutomation();
    }

    private void DeleteAutomationClick(object? sender, EventArgs e)
    {
        DeleteAutomation();
    }

    /// <summary>
    /// Same rule as the printer label: only a selected automation with Paused true shows the resume
    /// text.
    /// </summary>
    private void UpdatePauseAutomationText()
    {
        var automation = SelectedAutomation();
        pauseAutomation.Text = automation?.Paused == true ? "Reprendre" : "Mettre en pause";
    }

    private void ToggleAutomationPauseClick(object? sender, EventArgs e)
    {
        ToggleAutomationPause();
        UpdatePauseAutomationText();
    }

    private void AutomationSelectionChanged(object? sender, EventArgs e)
    {
        UpdatePauseAutomationText();
    }

    private void ShowAutomationTab(object? sender, EventArgs e)
    {
        ShowPage(automationTab);
    }

    private void ExportAutomationHistoryClick(object? sender, EventArgs e)
    {
        ExportAutomationHistory();
    }

    private void ClearAutomationHistoryClick(object? sender, EventArgs e)
    {
        ClearAutomationHistory();
    }

    private async void ChangeLicense(object? sender, EventArgs e)
    {
        await ChangeLicenseAsync();
    }

    /// <summary>
    /// Does nothing once either control has been disposed.
    /// </summary>
    private void OpenLicenseSection()
    {
        if (!settingsScroll.IsDisposed && !licenseCard.IsDisposed)
        {
            settingsScroll.ScrollControlIntoView(licenseCard);
        }
    }

    private async Task TestUpdateServerAsync()
    {
        // The button stays disabled for the whole round trip, so a second click cannot start an
        // overlapping test. The finally block re-enables it after a success, a reported failure or
        // an exception.
        testServer.Enabled = false;
        serverStatus.Text = "Test de connexion en cours…";
        serverStatus.ForeColor = ModernUi.Muted;
        try
        {
            var result = await _updates.TestConnectionAsync();
            // A reported failure and a thrown exception both end in the danger colour with the
            // cross mark; only the message differs.
            serverStatus.Text = (result.Success ? "✓ " : "✕ ") + result.Message;
            serverStatus.ForeColor = result.Success ? ModernUi.Success : ModernUi.Danger;
        }
        catch (Exception ex)
        {
            serverStatus.Text = "✕ " + ex.Message;
            serverStatus.ForeColor = ModernUi.Danger;
        }
        finally
        {
            testServer.Enabled = true;
        }
    }

    private async void TestUpdateServer(object? sender, EventArgs e)
    {
        await TestUpdateServerAsync();
    }

    private void HandleBackup(object? sender, EventArgs e)
    {
        BackupConfiguration();
    }

    private void HandleRestore(object? sender, EventArgs e)
    {
        RestoreConfiguration();
    }

    private void HandleMigrationCheck(object? sender, EventArgs e)
    {
        // A form shown with ShowDialog is not disposed when it closes, so the using declaration
        // releases it once ShowDialog returns.
        using var form = new MigrationValidationForm(_config);
        form.ShowDialog(this);
    }

    private void ClearAllHistories(object? sender, EventArgs e)
    {
        var confirmation = MessageBox.Show(this,
            "Supprimer définitivement tous les historiques de l'application ?\n\nCela concerne tous les modules disposant d'un historique.\nLes configurations, licences, modèles et réglages ne seront pas supprimés.",
            "Supprimer tous les historiques",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        // Any answer other than Yes returns before anything is deleted.
        if (confirmation != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var cleanups = HistoryMaintenanceService.ClearAll(_history, _automationHistory);
            // Both history views are reloaded right after clearing, so their grids stop showing
            // deleted rows.
            RefreshHistory();
            RefreshAutomationHistory();

            // Only licensed modules are reported, in this fixed order. The strings added are
            // display names that also serve as lookup keys into the cleanup results. A module is
            // listed only when some cleanup's Module matches its name, ignoring case. Example:
            // with the tickets license and a cleanup whose Module is "Tickets" and Count is 3, the
            // report line is "Tickets : 3 entrée(s)".
            var licensedModules = new List<string>();
            if (_licenseService.HasModule("pdf_merge")) licensedModules.Add("Outils PDF");
            if (_licenseService.HasModule("labels")) licensedModules.Add("Étiquettes");
            if (_licenseService.HasModule("tickets")) licensedModules.Add("Tickets");
            if (_licenseService.HasModule("renaming")) licensedModules.Add("Renommage");
            if (_licenseService.HasModule("zip_creation")) licensedModules.Add("Création ZIP");
            if (_licenseService.HasModule("folder_generation")) licensedModules.Add("Génération dossiers");
            if (_licenseService.HasModule("folder_comparison")) licensedModules.Add("Comparaison dossiers");
            if (_licenseService.HasModule("printing")) licensedModules.Add("Impressions");
            if (_licenseService.HasModule("automations")) licensedModules.Add("Automatisations");

            // Two cleanup entries whose Module values match when case is ignored make ToDictionary
            // throw ArgumentException. The catch below reports that exception.
            var resultByModule = cleanups.ToDictionary(x => x.Module, StringComparer.OrdinalIgnoreCase);
            // If no licensed module matches a cleanup, report is empty and the dialog shows only
            // the heading.
            var report = string.Join("\n", licensedModules
                .Where(resultByModule.ContainsKey)
                .Select(module =>
                {
                    var result = resultByModule[module];
                    return $"{result.Module} : {result.Count} entrée(s)";
                }));
            MessageBox.Show(this,
                "Tous les historiques ont été supprimés.\n\n" + report,
                "Maintenance terminée",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, including the stack trace, while the user sees
            // only its message.
            AppLogger.Error($"Suppression globale des historiques : {ex}");
            MessageBox.Show(this,
                "Impossible de supprimer tous les historiques.\n\n" + ex.Message,
                "Maintenance",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void SaveApplicationParameters(object? sender, EventArgs e)
    {
        // A blank stored theme counts as "system", the same default used when no ThemeChoice is
        // selected. An unset config with nothing selected is therefore not a change.
        var previousTheme = string.IsNullOrWhiteSpace(_config.Theme)
            ? "system"
            : _config.Theme;
        var selectedTheme = themeChoice.SelectedItem is ThemeChoice choice
            ? choice.Value
            : "system";
        // The comparison ignores case, so "Dark" against "dark" does not trigger a restart.
        var themeChanged = !string.Equals(
            previousTheme,
            selectedTheme,
            StringComparison.OrdinalIgnoreCase);
        // The update address and the local-fallback flag are overwritten on every save, whatever
        // was stored before.
        _config.UpdateUrl = "https://updates.beltera.example/renrorel-automatisation/releases";
        _config.UseLocalUpdateFallback = false;
        _config.Theme = selectedTheme;
        // Auto-start is re-applied and the config saved before any restart, so the new theme is
        // already persisted when RestartApplication runs.
        StartupManager.EnsureAutoStart();
        _store.Save(_config);

        if (themeChanged)
        {
            MessageBox.Show(
                "Les paramètres ont été enregistrés.\n\nBELTERA D. Utilities va redémarrer pour appliquer le nouveau thème.",
                "Paramètres",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            RestartApplication();
            // Returning here keeps the plain confirmation below from also appearing after a theme
            // change.
            return;
        }

        MessageBox.Show("Les paramètres ont été enregistrés.", "Paramètres", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async void ValidateLicense(object? sender, EventArgs e)
    {
        // Disabled for the duration of the online check so it cannot run twice at once; finally
        // re-enables it on every path.
        validateLicense.Enabled = false;
        try
        {
            var updated = await _licenseService.ValidateOnlineAsync();
            // The licensed UI refreshes only after a successful check. A failure leaves it
            // unchanged and writes the error into licenseStatus instead of showing a dialog.
            RefreshLicensedUi(true);
            MessageBox.Show(this,
                updated ? "La licence et ses droits ont été mis à jour." : "La licence a été vérifiée et ses informations ont été actualisées.",
                "Licence vérifiée",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            licenseStatus.Text = "✕ " + ex.Message;
            licenseStatus.ForeColor = ModernUi.Danger;
        }
        finally
        {
            validateLicense.Enabled = true;
        }
    }

    private async void CheckUpdatesClick(object? sender, EventArgs e)
    {
        await CheckUpdatesAsync(true);
    }

    private void ReleaseNotesClick(object? sender, EventArgs e)
    {
        ShowReleaseNotes(true);
    }

    private void ThirdPartyLicensesClick(object? sender, EventArgs e)
    {
        using var form = new ThirdPartyLicensesForm();
        form.ShowDialog(this);
    }

    private void ContactSupportClick(object? sender, EventArgs e)
    {
        // Each dialog builds fresh service and store instances; both stores use
        // AppPaths.SupportTicketsPath.
        using var form = new SupportContactForm(_licenseService, new SupportService(_licenseService), new SupportTicketStore(AppPaths.SupportTicketsPath));
        form.ShowDialog(this);
    }

    private void MyRequestsClick(object? sender, EventArgs e)
    {
        using var form = new SupportTicketsForm(new SupportTicketStore(AppPaths.SupportTicketsPath), new SupportService(_licenseService));
        form.ShowDialog(this);
    }

    private void LayoutAboutPage()
    {
        // The text rows span the client width minus a 35-pixel margin on each side, never less
        // than 100 pixels. At a client width of 800 they are 730 wide.
        var width = Math.Max(100, aboutTab.ClientSize.Width - 70);
        aboutTitle.Left = 35;
        aboutTitle.Width = width;
        aboutVersion.Left = 35;
        aboutVersion.Width = width;
        aboutCopyright.Left = 35;
        aboutCopyright.Width = width;

        // Each button row is centred as a unit with a 12-pixel gap, and its left edge is never
        // less than 35. Example: width 800 with two 150-pixel buttons gives a row width of 312, a
        // left edge of 244 and the second button at 406. At width 300, (300-312)/2 is -6, so the
        // row is pinned at 35.
        var updateRowWidth = checkUpdates.Width + releaseNotes.Width + 12;
        var updateRowLeft = Math.Max(35, (aboutTab.ClientSize.Width - updateRowWidth) / 2);
        checkUpdates.Left = updateRowLeft;
        releaseNotes.Left = updateRowLeft + checkUpdates.Width + 12;

        var supportRowWidth = contactSupport.Width + myRequests.Width + 12;
        var supportRowLeft = Math.Max(35, (aboutTab.ClientSize.Width - supportRowWidth) / 2);
        contactSupport.Left = supportRowLeft;
        myRequests.Left = supportRowLeft + contactSupport.Width + 12;

        thirdPartyLicenses.Left = Math.Max(35, (aboutTab.ClientSize.Width - thirdPartyLicenses.Width) / 2);
    }

    private void AboutTabResized(object? sender, EventArgs e)
    {
        LayoutAboutPage();
    }

    private void CenterAboutLogo()
    {
        // Clamped at 0, so a logo wider than the page starts at the left edge instead of a
        // negative offset.
        logo.Left = Math.Max(0, (aboutTab.ClientSize.Width - logo.Width) / 2);
    }

    private void AboutLogoResized(object? sender, EventArgs e)
    {
        CenterAboutLogo();
    }

    /// <summary>
    /// The explicit values fix each member's number even if the list is reordered.
    /// </summary>
    private enum NavIconKind
    {
        Printer = 0,
        Automation = 1,
        PdfMerge = 2,
        ZipCreation = 3,
        FolderGeneration = 4,
        FolderComparison = 5,
        Settings = 6,
        Backup = 7,
        Update = 8,
        About = 9
    }
}


/// <summary>
/// A fixed-size modal report with one read-only grid row per result of MigrationValidator.Check,
/// closed by a single button.
/// </summary>
public sealed class MigrationValidationForm : Form
{
    public MigrationValidationForm(AppConfig config)
    {
        Text = "Contrôle de la configuration restaurée";
        Icon = AppIcon.Load();
        Width = 900;
        Height = 500;
        StartPosition = FormStartPosition.CenterParent;

        var title = new Label { Text = "Vérification du nouveau PC", Font = new Font(Font.FontFamily, 16, FontStyle.Bold), Left = 20, Top = 18, AutoSize = true };
        Controls.Add(title);
        var help = new Label { Text = "Vérifiez que les imprimantes Windows et les dossiers surveillés sont disponibles sur ce PC.", Left = 22, Top = 58, Width = 820, Height = 35 };
        Controls.Add(help);
        var grid = new DataGridView
        {
            Left = 20,
            Top = 100,
            Width = 840,
            Height = 300,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        // The anonymous projection sets the grid's columns and their headers from its property
        // names. ToList is needed because a DataGridView binds to an IList, not a bare
        // IEnumerable.
        grid.DataSource = MigrationValidator.Check(config).Select(x => new { Imprimante = x.PrinterName, WindowsPrinter = x.WindowsPrinter, Printer = x.PrinterStatus, Dossier = x.Folder, Folder = x.FolderStatus }).ToList();
        Controls.Add(grid);
        // DialogResult OK makes a click close the modal dialog, and AcceptButton lets the Enter
        // key do the same.
        var close = new Button { Text = "Fermer", Left = 750, Top = 415, Width = 110, Height = 34, DialogResult = DialogResult.OK };
        Controls.Add(close);
        AcceptButton = close;
    }
}

/// <summary>
/// The two status properties are recomputed from the booleans on every read, so setting
/// PrinterFound or FolderAccessible is all it takes to change the displayed text.
/// </summary>
public sealed class MigrationCheck
{
    public string PrinterName { get; set; } = "";
    public string WindowsPrinter { get; set; } = "";
    public bool PrinterFound { get; set; }
    public string Folder { get; set; } = "";
    public bool FolderAccessible { get; set; }
    public string PrinterStatus => PrinterFound ? "✓ Trouvée" : "⚠ Introuvable";
    public string FolderStatus => FolderAccessible ? "✓ Accessible" : "⚠ À reconfigurer";
}
