/*
 * Main window that ties the printing and file-automation managers, their history stores, and the
 * update and license services into one form, and keeps its grids and counters current. The
 * constructor applies the configured theme, builds the UI and fills it once. It then keeps the
 * data fresh through a 5-second timer, the managers' Changed events and handlers that run when the
 * form is first shown. Update checks run once about 15 seconds after startup and then on a
 * six-hour timer. RefreshLicensedUi applies license changes to both managers and rebuilds the UI
 * on the page the user was on.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelsaTor;

public sealed partial class MainForm : Form
{
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    private readonly HistoryStore _history;
    private readonly FileAutomationHistoryStore _automationHistory;
    private readonly PrintManager _manager;
    private readonly FileAutomationManager _automationManager;
    private readonly UpdateService _updates;
    private readonly LicenseService _licenseService;
    private readonly DataGridView _printers = new();
    private readonly DataGridView _historyGrid = new();
    /// <summary>
    /// Unlike the other grids this field is not readonly, so it can be replaced after construction.
    /// </summary>
    private DataGridView _automationRules = new();
    private readonly DataGridView _automationHistoryGrid = new();
    private readonly Label _printToday = new();
    private readonly Label _printPending = new();
    private readonly Label _automationToday = new();
    private readonly Label _automationSuccess = new();
    private readonly Label _automationErrors = new();
    private readonly Label _automationPending = new();
    private readonly Label _automationActive = new();
    private readonly Label _automationPaused = new();
    private readonly Label _printSuccess = new();
    private readonly Label _printActive = new();
    private readonly Label _printPaused = new();
    private readonly Label _printErrors = new();
    private readonly System.Windows.Forms.Timer _refresh = new();
    private readonly System.Windows.Forms.Timer _updateTimer = new();
    private LabelsControl _labelsControl;
    private TicketsControl _ticketsControl;
    /// <summary>
    /// These three navigation fields are set by RefreshLicensedUi just before BuildUi runs,
    /// carrying the page to reopen across a rebuild.
    /// </summary>
    private bool _focusLicenseSettingsAfterBuild;
    private string _currentNavigationKey = "";
    private string? _navigationKeyAfterBuild;
    private bool _automationRefreshPending;
    private bool _automationRefreshRunning;
    public bool ExitRequested { get; private set; }

    public MainForm(AppConfig config, ConfigStore store, HistoryStore history, FileAutomationHistoryStore automationHistory, PrintManager manager, FileAutomationManager automationManager, UpdateService updates, LicenseService licenseService)
    {
        _config = config; _store = store; _history = history; _automationHistory = automationHistory; _manager = manager; _automationManager = automationManager; _updates = updates; _licenseService = licenseService;
        ModernUi.ApplyTheme(_config.Theme);
        Text = "BELTERA D. Utilities"; Icon = AppIcon.Load(); Width = 1240; Height = 780;
        MinimumSize = new Size(1200, 750); StartPosition = FormStartPosition.CenterScreen;
        BackColor = ModernUi.Background; ForeColor = ModernUi.Text; Font = new Font("Segoe UI", 9.5f);
        // BuildUi runs before RefreshAll so the controls being filled already exist.
        BuildUi();
        RefreshAll();
        Shown += (_, _) => RefreshAutomations();
        Shown += (_, _) => ShowReleaseNotesIfNeeded();
        _manager.Changed += RefreshSafe;
        _automationManager.Changed += RefreshSafe;
        _refresh.Interval = 5000; _refresh.Tick += (_, _) => RefreshAll(); _refresh.Start();
        // 6 h × 60 min × 60 s × 1000 ms gives 21,600,000 ms between periodic update checks.
        _updateTimer.Interval = 6 * 60 * 60 * 1000;
        _updateTimer.Tick += async (_, _) => await CheckUpdatesAsync(false);
        _updateTimer.Start();
        // The startup check waits on a pool thread, then posts back to the form's thread with
        // BeginInvoke; the IsDisposed test skips it if the window has already closed.
        _ = Task.Run(async () =>
        {
            await Task.Delay(15_000);
            if (!IsDisposed) BeginInvoke(async () => await CheckUpdatesAsync(false));
        });
    }
    public void RefreshLicensedUi(bool focusLicenseSettings = false)
    {
        // Can be called from any thread, because it re-posts itself to the UI thread first.
        if (InvokeRequired) { BeginInvoke(() => RefreshLicensedUi(focusLicenseSettings)); return; }
        // The rebuild returns to the current page unless focusLicenseSettings forces the settings
        // page.
        _navigationKeyAfterBuild = focusLicenseSettings ? "settings" : _currentNavigationKey;
        if (focusLicenseSettings) _focusLicenseSettingsAfterBuild = true;
        // Both managers get their license state before the UI is rebuilt and refreshed.
        _manager.SetLicenseAllowed(_licenseService.HasModule("printing"));
        _automationManager.SetLicenseAllowed(_licenseService.HasModule("automations"));
        BuildUi();
        RefreshAll();
    }
}
