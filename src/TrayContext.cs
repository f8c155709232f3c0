namespace PelsaTor;

public sealed class TrayContext : ApplicationContext
{
    public TrayContext(AppConfig config, ConfigStore store, HistoryStore printHistory, FileAutomationHistoryStore automationHistory, PrintManager printManager, FileAutomationManager automationManager, UpdateService updateService, LicenseService licenseService, string pipeName, bool launchedByWindowsStartup)
    {
        MainForm = new MainForm(config, store, printHistory, automationHistory, printManager, automationManager, updateService, licenseService);
    }
}
