using System.Text.Json;

namespace PelsaTor;

/// <summary>The settings kept in config.json. Lists may arrive null from an older file; Program.cs re-defaults them.</summary>
public sealed class AppConfig
{
    public string? Theme { get; set; } = "system";
    public string DropboxRoot { get; set; } = "";
    public string SumatraPath { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public bool UseLocalUpdateFallback { get; set; }
    public string? LastReleaseNotesVersion { get; set; }
    public string? LastPdfMergeDestination { get; set; }
    public bool OpenPdfAfterMerge { get; set; }
    public string? LastZipDestination { get; set; }
    public int ConfigVersion { get; set; }
    public List<PrinterConfig> Printers { get; set; } = [];
    public List<FileAutomationRule> FileAutomations { get; set; } = [];
    public List<FileNameTemplate> FileNameTemplates { get; set; } = [];
    public List<PdfMergeTemplate> PdfMergeTemplates { get; set; } = [];
}

public sealed class PrinterConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "";
    public string WindowsPrinterName { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public string WatchFolder { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Paused { get; set; }
    public string AfterPrintAction { get; set; } = "archive";
    public string? AfterPrintFolder { get; set; }
    public string ColorMode { get; set; } = "default";
    public string PaperSize { get; set; } = "default";
    public string DuplexMode { get; set; } = "default";
    public string PrinterType { get; set; } = "standard";
    public int ScanIntervalSeconds { get; set; } = 3;

    /// <summary>The watched folder: the one chosen in the edit form, else a folder for this printer under dropboxRoot.</summary>
    public string QueuePath(string dropboxRoot) => !string.IsNullOrWhiteSpace(WatchFolder) ? WatchFolder : Path.Combine(dropboxRoot, Id);
}

public sealed class FileAutomationRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public string DestinationFolder { get; set; } = "";
    public string Filter { get; set; } = "*.*";
    public string? Action { get; set; } = "move";
    public string RenameTemplateId { get; set; } = "";
    public string RenamePattern { get; set; } = "";
    public string RenameDateFormat { get; set; } = "";
    public string ConflictAction { get; set; } = "rename";
    public bool DeleteDestinationMatches { get; set; }
    public string? DestinationDeleteFilter { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Paused { get; set; }
}

/// <summary>A named file-name pattern, shared by the automations, the renaming and the PDF merge (which also reads its decorations).</summary>
public sealed class FileNameTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "{nom_fichier}";
    public string DateFormat { get; set; } = NameTemplateEngine.DefaultDateFormat;
    public bool PdfHeaderEnabled { get; set; }
    public string? PdfHeaderText { get; set; }
    public bool PdfFooterEnabled { get; set; }
    public string? PdfFooterText { get; set; }
    public bool PdfWatermarkEnabled { get; set; }
    public string? PdfWatermarkText { get; set; }
    public int PdfWatermarkOpacity { get; set; }
    public int PdfWatermarkColorArgb { get; set; }
}

public sealed class ConfigStore(string path)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _path = path;

    /// <summary>Null when there is no configuration file yet (first run).</summary>
    public AppConfig? TryLoad() => File.Exists(_path) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path), Options) : null;

    /// <summary>Writes a temporary file first, so a failed write never leaves half a configuration.</summary>
    public void Save(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(config, Options));
        if (File.Exists(_path)) File.Delete(_path);
        File.Move(temp, _path);
    }
}

public static class FirstRunConfigurator
{
    /// <summary>Empty lists, the system theme, and the printers' queue folders under the data folder.</summary>
    public static AppConfig CreateDefault() => new() { DropboxRoot = Path.Combine(AppPaths.DataRoot, "Files d'impression"), ConfigVersion = ConfigMigrationService.CurrentVersion };
}

public static class ConfigMigrationService
{
    public const int CurrentVersion = 1;

    /// <summary>Brings an older configuration to the current version; the caller saves it.</summary>
    public static void MigrateIfNeeded(AppConfig config, string configPath)
    {
        if (config.ConfigVersion >= CurrentVersion) return;
        // Before version 1 there was no DropboxRoot, so queues had no parent folder.
        if (string.IsNullOrWhiteSpace(config.DropboxRoot)) config.DropboxRoot = Path.Combine(Path.GetDirectoryName(configPath) ?? AppPaths.DataRoot, "Files d'impression");
        config.ConfigVersion = CurrentVersion;
        AppLogger.Info($"Configuration migrée vers la version {CurrentVersion}.");
    }
}
