namespace PelsaTor;

// Build skeleton; issue 5 writes it.
public sealed class FileAutomationRuntime(FileAutomationRule rule, FileAutomationHistoryStore history, AppConfig config) : IDisposable
{
    public event Action? Changed;
    public int PendingCount => 0;
    public void Dispose() { }
    // TEMPORARY local copy for the folders branch (issue 9); the automations helper writes the real one.
    public static bool MatchesFilter(string fileName, string filter) { var patterns = (filter ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); return patterns.Count == 0 || patterns.Any(p => System.Text.RegularExpressions.Regex.IsMatch(fileName, "^" + System.Text.RegularExpressions.Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)); }
}

public static class NameTemplateEngine
{
    public static string Render(string pattern, string dateFormat, string sourceFileName, string sourcePath) => pattern.Replace("{nom_fichier}", Path.GetFileNameWithoutExtension(sourceFileName)).Replace("{date}", DateTime.Now.ToString(dateFormat)) + Path.GetExtension(sourceFileName); // TEMPORARY local copy (folders branch)
}

public sealed class FileNameTemplateManagerForm : Form
{
    public FileNameTemplateManagerForm(AppConfig config, ConfigStore store) { Text = "Modèles de noms"; Icon = AppIcon.Load(); }
}
