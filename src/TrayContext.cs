using System.IO.Pipes;

namespace PelsaTor;

/// <summary>
/// Hosts the application in the notification area: creates the main window, shows it unless Windows
/// started the application, answers the "SHOW" line of a second launch, and quits through
/// MainForm.RequestExit.
/// </summary>
public sealed class TrayContext : ApplicationContext
{
    private readonly MainForm _form;
    private readonly NotifyIcon _tray;
    private readonly PrintManager _printManager;
    private readonly FileAutomationManager _automationManager;
    private readonly string _pipeName;
    private volatile bool _closing;

    public TrayContext(AppConfig config, ConfigStore store, HistoryStore printHistory, FileAutomationHistoryStore automationHistory, PrintManager printManager, FileAutomationManager automationManager, UpdateService updateService, LicenseService licenseService, string pipeName, bool launchedByWindowsStartup)
    {
        _printManager = printManager; _automationManager = automationManager; _pipeName = pipeName;
        _form = new MainForm(config, store, printHistory, automationHistory, printManager, automationManager, updateService, licenseService);
        // The handle lets the pipe and the timers post to the window while it is still hidden.
        _ = _form.Handle;
        _form.FormClosed += (_, _) => ExitThread();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir BELTERA D. Utilities", null, (_, _) => ShowWindow());
        menu.Items.Add("Quitter", null, (_, _) => Quit());
        _tray = new NotifyIcon { Icon = AppIcon.Load(), Text = "BELTERA D. Utilities", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowWindow();
        new Thread(ListenForShow) { IsBackground = true, Name = "ShowWindowPipe" }.Start();
        if (!launchedByWindowsStartup) ShowWindow();
        else AppLogger.Info("Démarrage en arrière-plan : fenêtre masquée.");
    }

    /// <summary>The tray's "Quitter": ends the application unless the window vetoes it (unsaved labels).</summary>
    public void Quit()
    {
        if (_form.RequestExit()) ExitThread();
    }

    private void ShowWindow()
    {
        _form.Show();
        if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
        _form.BringToFront();
        _form.Activate();
    }

    /// <summary>One connection at a time; a "SHOW" line brings the window forward.</summary>
    private void ListenForShow()
    {
        while (!_closing)
        {
            try
            {
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                if (string.Equals(reader.ReadLine()?.Trim(), "SHOW", StringComparison.OrdinalIgnoreCase) && !_closing)
                    _form.BeginInvoke(new Action(ShowWindow));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Canal d'affichage : " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    protected override void ExitThreadCore()
    {
        _closing = true;
        _tray.Visible = false;
        _printManager.Dispose();
        _automationManager.Dispose();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _tray.Dispose(); _form.Dispose(); }
        base.Dispose(disposing);
    }
}
