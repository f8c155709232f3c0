/*
 * Gathers the helpers shared across the application: fixed paths under one per-user data folder, a
 * daily log writer that swallows its own failures, a cached window icon handed out as clones, a
 * build-date string, the per-user Run registry value that starts the program with the session, and
 * a shell request to reload icons. AppLogger creates its log folder on each write, so it works
 * even before AppPaths.Ensure runs. The registry helpers report failures through AppLogger instead
 * of throwing.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PelsaTor;

/// <summary>
/// Every file of the application lives in one data folder under the user's local application data.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Computed once, when the type is first used; every path below is rebuilt on each read but
    /// always sits directly in this folder.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELTERA D. Utilities");
    public static string LogsFolder => Path.Combine(DataRoot, "Logs");
    public static string ConfigPath => Path.Combine(DataRoot, "config.json");
    public static string LicensePath => Path.Combine(DataRoot, "license.dat");
    public static string HistoryPath => Path.Combine(DataRoot, "history.jsonl");
    public static string AutomationHistoryPath => Path.Combine(DataRoot, "automation_history.jsonl");
    public static string PdfMergeHistoryPath => Path.Combine(DataRoot, "pdf_tools_history.jsonl");
    public static string RenamingHistoryPath => Path.Combine(DataRoot, "renaming_history.jsonl");
    public static string ZipCreationHistoryPath => Path.Combine(DataRoot, "zip_creation_history.jsonl");
    public static string FolderGenerationHistoryPath => Path.Combine(DataRoot, "folder_generation_history.jsonl");
    public static string FolderComparisonHistoryPath => Path.Combine(DataRoot, "folder_comparison_history.jsonl");
    public static string LabelFormatsPath => Path.Combine(DataRoot, "label_formats.json");
    public static string LabelHistoryPath => Path.Combine(DataRoot, "label_history.jsonl");
    public static string LabelsPath => Path.Combine(DataRoot, "labels.json");
    public static string TicketsPath => Path.Combine(DataRoot, "tickets.json");
    public static string TicketHistoryPath => Path.Combine(DataRoot, "ticket_history.jsonl");
    public static string SupportTicketsPath => Path.Combine(DataRoot, "support_tickets.dat");

    /// <summary>
    /// Creates only the root and the log folder; each file is created by its own writer.
    /// CreateDirectory does nothing for an existing folder, so repeated calls are harmless.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogsFolder);
    }
}

/// <summary>One log file a day, app_yyyy-MM-dd.log in AppPaths.LogsFolder; safe from any thread.</summary>
public static class AppLogger
{
    private static readonly object Sync = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message) => Write("ERREUR", message);

    private static void Write(string level, string message)
    {
        try
        {
            // One static lock serializes appends from every thread in the process, so lines from
            // concurrent callers never interleave within a file.
            lock (Sync)
            {
                Directory.CreateDirectory(AppPaths.LogsFolder);
                // The file name follows the local date, so the first write after midnight starts a
                // new file.
                File.AppendAllText(Path.Combine(AppPaths.LogsFolder, $"app_{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log line must never break the caller.
        }
    }
}

public static class AppIcon
{
    /// <summary>
    /// Loaded once and kept for the process; callers only ever get clones, so a form disposing its
    /// icon never disposes this one.
    /// </summary>
    private static Icon? _icon;

    /// <summary>The window icon embedded in the executable; every form gets its own copy.</summary>
    public static Icon Load()
    {
        if (_icon is null)
        {
            // The resource is found by the suffix app.ico alone, case ignored; with no such
            // resource the stream stays null and the stock application icon is used.
            using var stream = typeof(AppIcon).Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase)) is { } name
                ? typeof(AppIcon).Assembly.GetManifestResourceStream(name)
                : null;
            _icon = stream is null ? SystemIcons.Application : new Icon(stream);
        }
        return (Icon)_icon.Clone();
    }
}

public static class AppVersionInfo
{
    /// <summary>The build date of the executable, shown as the release date.</summary>
    public static string ReleaseDateDisplay => File.GetLastWriteTime(typeof(AppVersionInfo).Assembly.Location).ToString("dd/MM/yyyy");
}

/// <summary>Starts the application with the user's session through the per-user Run key.</summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BELTERA D. Utilities";

    /// <summary>
    /// Rewrites the value on every call, so a moved executable is registered again at the next
    /// call. The quotes keep a path with spaces intact, and --background is passed at logon.
    /// </summary>
    public static void EnsureAutoStart()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --background");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Démarrage automatique impossible : " + ex.Message);
        }
    }

    public static void Disable()
    {
        try
        {
            // Opened writable; a missing Run key leaves key null and nothing happens, and
            // DeleteValue with false does not throw when the value is absent.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            key?.DeleteValue(ValueName, false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Désactivation du démarrage automatique impossible : " + ex.Message);
        }
    }
}

/// <summary>Asks the Windows shell to reload its icons, so the application's icon is current.</summary>
public static class WindowsShellRefresh
{
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    public static void RefreshIcons()
    {
        // Keeps the shell32 call from being reached outside Windows.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            AppLogger.Info("Actualisation des icônes Windows ignorée : système non Windows.");
            return;
        }
        // SHCNE_ASSOCCHANGED with SHCNF_IDLIST.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }
}
