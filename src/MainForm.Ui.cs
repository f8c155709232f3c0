namespace PelsaTor;

public sealed partial class MainForm
{
    private readonly List<Control> pages = [];
    private Panel navPanel = null!, utilityPanel = null!;
    private Panel activationTab = null!, impressionsTab = null!, impressionHistoryTab = null!, automationTab = null!, automationHistoryTab = null!, pdfMergeTab = null!, labelsTab = null!, ticketsTab = null!, renamingTab = null!, zipCreationTab = null!, folderGenerationTab = null!, folderComparisonTab = null!, settingsTab = null!, backupTab = null!, aboutTab = null!;
    private Button navActivation = null!, navPrints = null!, navAutomation = null!, navPdfMerge = null!, navLabels = null!, navTickets = null!, navRenaming = null!, navZipCreation = null!, navFolders = null!, navFolderComparison = null!, navSettings = null!, navBackup = null!, navUpdates = null!, navAbout = null!;
    private Button pausePrinter = null!, pauseAutomation = null!;
    // Set by BuildSettingsTab and BuildAboutTab; validateLicense exists only with a licence.
    private Panel settingsScroll = null!, licenseCard = null!;
    private ComboBox themeChoice = null!;
    private Label licenseStatus = null!, serverStatus = null!, aboutTitle = null!, aboutVersion = null!, aboutCopyright = null!;
    private Button validateLicense = null!, testServer = null!, checkUpdates = null!, releaseNotes = null!, contactSupport = null!, myRequests = null!, thirdPartyLicenses = null!;
    private PictureBox logo = new();

    private void BuildUi()
    {
    }

    /// <summary>Brings the licence status line of the Paramètres page in line with the service.</summary>
    private void ApplyLicenseStateToControls()
    {
        licenseStatus.Text = _licenseService.StatusText;
        licenseStatus.ForeColor = _licenseService.IsLicensed ? ModernUi.Success : ModernUi.Danger;
    }
}
