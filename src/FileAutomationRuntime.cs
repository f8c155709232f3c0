namespace PelsaTor;

// Build skeleton; issue 5 writes it.
public sealed class FileAutomationRuntime(FileAutomationRule rule, FileAutomationHistoryStore history, AppConfig config) : IDisposable
{
    public event Action? Changed;
    public int PendingCount => 0;
    public void Dispose() { }
}

public static class NameTemplateEngine
{
    public static string Render(string pattern, string dateFormat, string sourceFileName, string sourcePath) => Path.GetFileName(sourceFileName);
}

public sealed class FileNameTemplateManagerForm : Form
{
    public FileNameTemplateManagerForm(AppConfig config, ConfigStore store) { Text = "Modèles de noms"; Icon = AppIcon.Load(); }
}
