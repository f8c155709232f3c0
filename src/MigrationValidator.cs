using System.Drawing.Printing;

namespace PelsaTor;

/// <summary>The new-PC check: for each printer, whether its Windows printer is installed here and its queue folder can be read.</summary>
public static class MigrationValidator
{
    public static List<MigrationCheck> Check(AppConfig config)
    {
        var installed = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        return config.Printers.Select(p =>
        {
            var folder = p.QueuePath(config.DropboxRoot);
            bool accessible;
            try { _ = Directory.EnumerateFileSystemEntries(folder).Any(); accessible = true; } catch { accessible = false; }
            return new MigrationCheck { PrinterName = p.DisplayName, WindowsPrinter = p.WindowsPrinterName, PrinterFound = installed.Contains(p.WindowsPrinterName, StringComparer.OrdinalIgnoreCase), Folder = folder, FolderAccessible = accessible };
        }).ToList();
    }
}
