/*
 * Entry point: runs Velopack's start-up hook, allows one instance per session with a named mutex,
 * then loads or creates the configuration, normalises it and starts the tray application with the
 * print and automation managers gated by licence modules. A second instance exits silently when
 * launched by Windows start-up; otherwise it asks the running instance to show its window by
 * writing "SHOW" to the named pipe whose name is also passed to TrayContext.
 */
using System.IO.Pipes;
using PdfSharp.Fonts;
using Velopack;

namespace PelsaTor;

internal static class Program
{
    private const string MutexName = @"Local\RenroRel_Print_Manager";
    private const string PipeName = "RenroRel_Print_Manager_ShowWindow";

    [STAThread]
    private static void Main(string[] args)
    {
        // Runs before anything else so Velopack can handle its own install and update launches;
        // its fast uninstall callback turns off auto-start.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => StartupManager.Disable()).Run();
        ApplicationConfiguration.Initialize();
        // Lets PdfSharp use the fonts installed in Windows.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;

        // Either flag marks the launch as coming from Windows start-up.
        var launchedByWindowsStartup = args.Any(a =>
            string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));

        AppPaths.Ensure();
        WindowsShellRefresh.RefreshIcons();
        AppLogger.Info(
            $"Application démarrée. Arguments: {string.Join(" ", args.Select(a => $"[{a}]"))}; " +
            $"backgroundLaunch={launchedByWindowsStartup}; pid={Environment.ProcessId}");

        // The "Local\" prefix scopes the mutex to the current session; the first process keeps
        // holding it until Main returns.
        using var mutex = new Mutex(true, MutexName, out var firstInstance);
        if (!firstInstance)
        {
            // Le démarrage automatique Windows est déjà lancé.
            // On ne contacte surtout pas l'instance existante uniquement pour lancer un
            // démarrage automatique, sinon elle affiche la fenêtre. Le pipe SHOW reste
            // réservé aux lancements manuels via les raccourcis Windows.
            if (launchedByWindowsStartup)
            {
                AppLogger.Info("Seconde instance de démarrage Windows ignorée (aucun SHOW envoyé).");
                return;
            }

            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // Waits up to 1500 ms; if no instance is listening the failure lands in the catch
                // and a message box is shown instead.
                pipe.Connect(1500);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine("SHOW");
            }
            catch
            {
                MessageBox.Show(
                    "BELTERA D. Utilities est déjà lancé.",
                    "BELTERA D. Utilities",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return;
        }

        try
        {
            var store = new ConfigStore(AppPaths.ConfigPath);
            var config = store.TryLoad();
            // No readable configuration: defaults are created and saved at once.
            if (config is null)
            {
                config = FirstRunConfigurator.CreateDefault();
                store.Save(config);
            }

            ConfigMigrationService.MigrateIfNeeded(config, AppPaths.ConfigPath);
            // Null lists are replaced so later code can enumerate them without null checks.
            config.Printers ??= new List<PrinterConfig>();
            config.FileAutomations ??= new List<FileAutomationRule>();
            config.FileNameTemplates ??= new List<FileNameTemplate>();
            config.PdfMergeTemplates ??= new List<PdfMergeTemplate>();
            // The SumatraPDF path and update settings are overwritten on every launch, so values
            // stored in the file are ignored.
            config.SumatraPath = Path.Combine(AppContext.BaseDirectory, "SumatraPDF.exe");
            config.UpdateUrl = "https://updates.example/renrorel-automatisation/releases";
            config.UseLocalUpdateFallback = false;
            // Saves the migrated and normalised configuration back to disk.
            store.Save(config);
            StartupManager.EnsureAutoStart();

            var licenseService = new LicenseService(AppPaths.LicensePath);
            try
            {
                // A licence start-up failure is only logged; start-up continues and HasModule
                // decides what is enabled.
                licenseService.InitializeAsync().GetAwaiter().GetResult();
            }
            catch (Exception licenceEx)
            {
                AppLogger.Error("Initialisation licence impossible : " + licenceEx.Message);
            }
            var printHistory = new HistoryStore(AppPaths.HistoryPath);
            var automationHistory = new FileAutomationHistoryStore(AppPaths.AutomationHistoryPath);
            // Module flags are read once here, at start-up.
            var printManager = new PrintManager(config, printHistory, licenseService.HasModule("printing"));
            var automationManager = new FileAutomationManager(config, automationHistory, licenseService.HasModule("automations"));
            // The delegate lets the update service read the current config object each time it
            // needs it.
            var updateService = new UpdateService(() => config);
            using var tray = new TrayContext(config, store, printHistory, automationHistory, printManager, automationManager, updateService, licenseService, PipeName, launchedByWindowsStartup);
            // Blocks until the tray context exits, after which the using disposes it.
            Application.Run(tray);
        }
        catch (Exception ex)
        {
            // Any start-up failure is logged in full, shown to the user, and ends the process.
            AppLogger.Error(ex.ToString());
            MessageBox.Show(ex.Message, "BELTERA D. Utilities", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
