using System.Drawing.Printing;

namespace PelsaTor;

/// <summary>
/// The new-PC check: for each printer, whether its Windows printer is installed here and its queue
/// folder can be read; for each automation folder, whether it can be read (no printer is needed).
/// </summary>
public static class MigrationValidator
{
    public static List<MigrationCheck> Check(AppConfig config)
    {
        var installed = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        static bool Accessible(string folder) { try { _ = Directory.EnumerateFileSystemEntries(folder).Any(); return true; } catch { return false; } }
        return config.Printers.Select(p =>
        {
            var folder = p.QueuePath(config.DropboxRoot);
            return new MigrationCheck { PrinterName = p.DisplayName, WindowsPrinter = p.WindowsPrinterName, PrinterFound = installed.Contains(p.WindowsPrinterName, StringComparer.OrdinalIgnoreCase), Folder = folder, FolderAccessible = Accessible(folder) };
        }).Concat(config.FileAutomations.SelectMany(r => new[] { r.SourceFolder, r.DestinationFolder }.Where(f => !string.IsNullOrWhiteSpace(f)).Select(folder =>
            new MigrationCheck { PrinterName = "Automatisation : " + r.Name, WindowsPrinter = "—", PrinterFound = true, Folder = folder, FolderAccessible = Accessible(folder) }))).ToList();
    }
}
