namespace PelsaTor;

public sealed partial class MainForm
{
    /// <summary>
    /// Every page made by Page() is recorded here. The list is emptied at the start of each build,
    /// so it only ever holds the current set of pages.
    /// </summary>
    private readonly List<Control> pages = [];
    private Panel navPanel = null!, utilityPanel = null!;
    private Panel activationTab = null!, impressionsTab = null!, impressionHistoryTab = null!, automationTab = null!, automationHistoryTab = null!, pdfMergeTab = null!, labelsTab = null!, ticketsTab = null!, renamingTab = null!, zipCreationTab = null!, folderGenerationTab = null!, folderComparisonTab = null!, settingsTab = null!, backupTab = null!, aboutTab = null!;
    private Button navActivation = null!, navPrints = null!, navAutomation = null!, navPdfMerge = null!, navLabels = null!, navTickets = null!, navRenaming = null!, navZipCreation = null!, navFolderGeneration = null!, navFolderComparison = null!, navSettings = null!, navBackup = null!, navUpdates = null!, navAbout = null!;
    private Button pausePrinter = null!, pauseAutomation = null!;
    // Set by BuildSettingsTab and BuildAboutTab; validateLicense exists only with a licence.
    private Panel settingsScroll = null!, licenseCard = null!;
    private ComboBox themeChoice = null!;
    private Label licenseStatus = null!, serverStatus = null!, aboutTitle = null!, aboutVersion = null!, aboutCopyright = null!;
    private Button validateLicense = null!, testServer = null!, checkUpdates = null!, releaseNotes = null!, contactSupport = null!, myRequests = null!, thirdPartyLicenses = null!;
    private PictureBox logo = new();

    /// <summary>
    /// Builds the sidebar and every page. It runs again after a licence change: only the modules the
    /// licence holds get a navigation entry, and with none the window opens on Activation.
    /// </summary>
    private void BuildUi()
    {
        // Layout is suspended across the whole rebuild and resumed once at the end, so the many
        // adds below do not each trigger a layout pass.
        SuspendLayout();
        // This removes the previous sidebar and page host. Every page panel and navigation button
        // below is created anew on each build.
        Controls.Clear();
        pages.Clear();
        var host = new Panel { Dock = DockStyle.Fill, BackColor = ModernUi.Background };
        var sidebar = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = ModernUi.Sidebar, Padding = new Padding(8) };
        navPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = ModernUi.Sidebar };
        // Room for the four utility buttons. Each is 40 high with a 4-pixel bottom margin, so 4 ×
        // 44 + 8 = 184 pixels.
        utilityPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 4 * 44 + 8, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = ModernUi.Sidebar };
        // Docked siblings are laid out from the last added to the first. The Fill panel therefore
        // goes in first, and the Bottom panel and then the Top logo claim their edges before it
        // takes what is left.
        sidebar.Controls.Add(navPanel);
        sidebar.Controls.Add(utilityPanel);
        var sidebarLogo = LoadSidebarLogo();
        if (sidebarLogo != null) sidebar.Controls.Add(new PictureBox { Image = sidebarLogo, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 70 });
        // Same rule here: the host fills whatever the Left sidebar, added after it, leaves.
        Controls.Add(host);
        Controls.Add(sidebar);

        // Pages start hidden and all fill the same host, so a page is seen only once it is made
        // visible.
        Panel Page() { var page = new Panel { Dock = DockStyle.Fill, BackColor = ModernUi.Background, Padding = new Padding(16), Visible = false }; host.Controls.Add(page); pages.Add(page); return page; }
        Button Nav(Control parent, string text, NavIconKind? kind, EventHandler click)
        {
            // A width of 212 fits inside the sidebar's 236 less its 8-pixel padding on each side,
            // which leaves 220.
            var button = new Button { Text = text, Width = 212, Height = 40, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(34, 0, 0, 0), BackColor = ModernUi.Sidebar, ForeColor = ModernUi.Text, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 4) };
            button.FlatAppearance.BorderSize = 0;
            if (kind is { } icon) AddNavIcon(button, icon);
            button.Click += click;
            parent.Controls.Add(button);
            return button;
        }
        T Host<T>(Control page, T module) where T : Control { module.Dock = DockStyle.Fill; page.Controls.Add(module); return module; }

        activationTab = Page(); impressionsTab = Page(); impressionHistoryTab = Page(); automationTab = Page(); automationHistoryTab = Page();
        pdfMergeTab = Page(); labelsTab = Page(); ticketsTab = Page(); renamingTab = Page(); zipCreationTab = Page(); folderGenerationTab = Page(); folderComparisonTab = Page();
        settingsTab = Page(); backupTab = Page(); aboutTab = Page();
        // Maps a navigation key to the handler that opens its page, and decides which page is
        // shown once the build ends. "settings" is always added, so the map is never empty when
        // the first key is taken.
        var navigation = new Dictionary<string, EventHandler>();
        void Module(string key, string text, NavIconKind? kind, EventHandler click, Action<Button> assign, Action build)
        {
            // An unlicensed module gets no button and no entry in the map, and its build step is
            // skipped, so its page stays empty and hidden.
            if (!_licenseService.HasModule(key)) return;
            assign(Nav(navPanel, text, kind, click));
            navigation[key] = click;
            build();
        }
        // This key list must stay in step with the keys passed to Module below. Activation gets an
        // entry only when none of them is licensed.
        if (!new[] { "printing", "automations", "pdf_merge", "labels", "tickets", "renaming", "zip_creation", "folder_generation", "folder_comparison" }.Any(_licenseService.HasModule))
        {
            navActivation = Nav(navPanel, "Activation", null, NavActivationClick);
            navigation["activation"] = NavActivationClick;
        }
        // The Activation page is built even when it has no sidebar entry.
        BuildActivationTab(activationTab);
        Module("printing", "Impressions", NavIconKind.Printer, NavPrintsClick, b => navPrints = b, BuildPrintersPages);
        Module("automations", "Automatisations", NavIconKind.Automation, NavAutomationClick, b => navAutomation = b, BuildAutomationPages);
        Module("pdf_merge", "Outils PDF", NavIconKind.PdfMerge, NavPdfMergeClick, b => navPdfMerge = b, () => Host(pdfMergeTab, new PdfToolsControl(_config, _store)));
        // An existing LabelsControl is reused across rebuilds rather than recreated, so its state
        // outlives a licence change.
        Module("labels", "Étiquettes", null, NavLabelsClick, b => navLabels = b, () => _labelsControl = Host(labelsTab, _labelsControl ?? new LabelsControl()));
        Module("tickets", "Tickets", null, NavTicketsClick, b => navTickets = b, () => _ticketsControl = Host(ticketsTab, _ticketsControl ?? new TicketsControl()));
        Module("renaming", "Renommage", null, NavRenamingClick, b => navRenaming = b, () => Host(renamingTab, new RenamingControl(_config, _store)));
        Module("zip_creation", "Création ZIP", NavIconKind.ZipCreation, NavZipCreationClick, b => navZipCreation = b, () => Host(zipCreationTab, new ZipCreationControl(_config, _store)));
        Module("folder_generation", "Génération dossiers", NavIconKind.FolderGeneration, NavFolderGenerationClick, b => navFolderGeneration = b, () => Host(folderGenerationTab, new FolderGenerationControl()));
        Module("folder_comparison", "Comparaison dossiers", NavIconKind.FolderComparison, NavFolderComparisonClick, b => navFolderComparison = b, () => Host(folderComparisonTab, new FolderComparisonControl()));

        navSettings = Nav(utilityPanel, "Paramètres", NavIconKind.Settings, NavSettingsClick);
        navigation["settings"] = NavSettingsClick;
        EventHandler showBackup = (_, _) => ShowPage(backupTab, navBackup, "backup");
        navBackup = Nav(utilityPanel, "Sauvegarde", NavIconKind.Backup, showBackup);
        navigation["backup"] = showBackup;
        // Updates runs a check instead of opening a page, so it has no navigation entry and can
        // never be the landing page.
        navUpdates = Nav(utilityPanel, "Mises à jour", NavIconKind.Update, CheckUpdatesClick);
        navAbout = Nav(utilityPanel, "À propos", NavIconKind.About, NavAboutClick);
        navigation["about"] = NavAboutClick;
        BuildSettingsTab(settingsTab);
        BuildBackupTab(backupTab);
        BuildAboutTab(aboutTab);
        // Layout is resumed before a page is opened, so the chosen page appears already laid out.
        ResumeLayout(true);

        // The page asked for by RefreshLicensedUi when it still exists, else the first entry.
        var key = _navigationKeyAfterBuild is { } wanted && navigation.ContainsKey(wanted) ? wanted : navigation.Keys.First();
        // The request is cleared once used, so a later rebuild without a request falls back to the
        // first entry.
        _navigationKeyAfterBuild = null;
        navigation[key](this, EventArgs.Empty);
    }

    private static FlowLayoutPanel Toolbar(params Control[] controls)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, BackColor = ModernUi.Background };
        bar.Controls.AddRange(controls);
        return bar;
    }

    private static FlowLayoutPanel Counters(params Label[] labels)
    {
        foreach (var label in labels) { label.AutoSize = true; label.ForeColor = ModernUi.Text; label.Margin = new Padding(0, 6, 24, 0); }
        return Toolbar(labels);
    }

    private static void AddPageContent(Control page, string title, DataGridView grid, params Control[] bars)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.MultiSelect = false;
        ModernUi.Grid(grid);
        page.Controls.Add(grid);
        // The bars are added in reverse and the title last. Docked from last added to first, the
        // title sits at the top and the bars follow below it in the order given, above the Fill
        // grid.
        foreach (var bar in bars.Reverse()) page.Controls.Add(bar);
        var heading = ModernUi.PageTitle(title);
        heading.Dock = DockStyle.Top;
        page.Controls.Add(heading);
    }

    private static void HistoryColumns(DataGridView grid, params string[] names)
    {
        // Clearing first keeps a rebuild from adding a second set of columns.
        grid.Columns.Clear();
        // Fichier and Message get twice the weight. For the printer history, weights of 100, 100,
        // 200, 100 and 200 give each of those two columns 2/7 of the width.
        foreach (var name in names) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = name, ReadOnly = true, FillWeight = name is "Message" or "Fichier" ? 200 : 100 });
    }

    private void BuildPrintersPages()
    {
        // The grids outlive a rebuild, so their events are wired with their first columns.
        var firstBuild = _printers.Columns.Count == 0;
        BuildPrinterGridColumns();
        // The toolbar buttons are new on each build, so unlike the grids they are wired every
        // time.
        pausePrinter = ModernUi.Action("Mettre en pause", false, 150);
        pausePrinter.Click += TogglePauseClick;
        var add = ModernUi.Action("Ajouter", true, 110); add.Click += AddPrinterClick;
        var edit = ModernUi.Action("Modifier", false, 110); edit.Click += EditPrinterClick;
        var delete = ModernUi.Action("Supprimer", false, 110); delete.Click += DeletePrinterClick;
        var test = ModernUi.Action("Tester", false, 100); test.Click += TestPrinterClick;
        var history = ModernUi.Action("Voir l'historique", false, 150); history.Click += ShowImpressionHistory;
        AddPageContent(impressionsTab, "Impressions", _printers, Counters(_printActive, _printPaused, _printToday, _printSuccess, _printErrors, _printPending), Toolbar(add, edit, delete, pausePrinter, test, history));

        HistoryColumns(_historyGrid, "Date", "Imprimante", "Fichier", "Résultat", "Message");
        var back = ModernUi.Action("← Retour", false, 105); back.Click += ShowImpressionsTab;
        var refresh = ModernUi.Action("Actualiser", false, 110); refresh.Click += RefreshHistoryClick;
        var export = ModernUi.Action("Exporter en CSV", false, 150); export.Click += ExportHistoryClick;
        var clear = ModernUi.Action("Vider l'historique", false, 155); clear.Click += ClearHistoryClick;
        AddPageContent(impressionHistoryTab, "Historique des impressions", _historyGrid, Toolbar(back, refresh, export, clear));
        // Without this guard, every rebuild would attach the grid handlers once more and each
        // event would run them several times.
        if (!firstBuild) return;
        _printers.CellFormatting += Printers_CellFormatting;
        _printers.CellContentClick += Printers_CellContentClick;
        _printers.SelectionChanged += PrinterSelectionChanged;
        _historyGrid.CellFormatting += HistoryGrid_CellFormatting;
    }

    private void BuildAutomationPages()
    {
        // Same rule as the printer pages: grid events are wired only on the first build.
        var firstBuild = _automationRules.Columns.Count == 0;
        BuildAutomationGridColumns();
        pauseAutomation = ModernUi.Action("Mettre en pause", false, 150);
        pauseAutomation.Click += ToggleAutomationPauseClick;
        var add = ModernUi.Action("Ajouter", true, 110); add.Click += AddAutomationClick;
        var edit = ModernUi.Action("Modifier", false, 110); edit.Click += EditAutomationClick;
        var duplicate = ModernUi.Action("Dupliquer", false, 110); duplicate.Click += DuplicateAutomationClick;
        var delete = ModernUi.Action("Supprimer", false, 110); delete.Click += DeleteAutomationClick;
        var history = ModernUi.Action("Voir l'historique", false, 150); history.Click += ShowAutomationHistory;
        AddPageContent(automationTab, "Automatisations", _automationRules, Counters(_automationActive, _automationPaused, _automationToday, _automationSuccess, _automationErrors, _automationPending), Toolbar(add, edit, duplicate, delete, pauseAutomation, history));

        HistoryColumns(_automationHistoryGrid, "Date", "Règle", "Fichier", "Action", "Résultat", "Supprimés", "Message");
        var back = ModernUi.Action("← Retour", false, 105); back.Click += ShowAutomationTab;
        var export = ModernUi.Action("Exporter en CSV", false, 150); export.Click += ExportAutomationHistoryClick;
        var clear = ModernUi.Action("Vider l'historique", false, 155); clear.Click += ClearAutomationHistoryClick;
        AddPageContent(automationHistoryTab, "Historique des automatisations", _automationHistoryGrid, Toolbar(back, export, clear));
        if (!firstBuild) return;
        _automationRules.CellFormatting += AutomationState_CellFormatting;
        _automationRules.CellContentClick += Automations_CellContentClick;
        _automationRules.SelectionChanged += AutomationSelectionChanged;
        _automationHistoryGrid.CellFormatting += HistoryGrid_CellFormatting;
    }

    /// <summary>Brings the licence status line of the Paramètres page in line with the service.</summary>
    private void ApplyLicenseStateToControls()
    {
        licenseStatus.Text = _licenseService.StatusText;
        licenseStatus.ForeColor = _licenseService.IsLicensed ? ModernUi.Success : ModernUi.Danger;
    }
}
