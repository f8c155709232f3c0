/*
 * Keeps the automation history as a text file with one JSON object per line. Add appends under a
 * lock, and ReadRecent reads the lines backwards so the newest come first, skipping lines that
 * fail to parse. ExportCsv writes every entry as semicolon-separated CSV sorted by date.
 */
using System.Text;
using System.Text.Json;
namespace PelsaTor;
public sealed class FileAutomationHistoryStore(string path)
{
    private readonly string _path = path;
    private readonly object _sync = new();
    public void Add(FileAutomationHistoryItem item)
    { lock (_sync) { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.AppendAllText(_path, JsonSerializer.Serialize(item) + Environment.NewLine, new UTF8Encoding(false)); } }
    /// <summary>
    /// Take(max) counts lines before unreadable ones are dropped, so the result can hold fewer than
    /// max items.
    /// </summary>
    public List<FileAutomationHistoryItem> ReadRecent(int max)
    { lock (_sync) { if (!File.Exists(_path)) return []; return File.ReadLines(_path).Reverse().Take(max).Select(line => { try { return JsonSerializer.Deserialize<FileAutomationHistoryItem>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch { return null; } }).Where(x => x != null).Cast<FileAutomationHistoryItem>().ToList(); } }
    public void Clear() { lock (_sync) { if (File.Exists(_path)) File.Delete(_path); } }
    public void ExportCsv(string destinationPath)
    {
        var items = ReadRecent(int.MaxValue).OrderBy(x => x.Date).ToList();
        using var writer = new StreamWriter(destinationPath, false, new UTF8Encoding(true));
        writer.WriteLine("Date;Regle;Fichier;Action;Resultat;AncienFichierSupprime;Detail");
        foreach (var item in items) writer.WriteLine(string.Join(";", Csv(item.Date.ToString("dd/MM/yyyy HH:mm:ss")), Csv(item.RuleName), Csv(item.FileName), Csv(item.Action), Csv(item.Result), Csv(item.DeletedFiles), Csv(item.Message)));
    }
    /// <summary>
    /// Every field is quoted and inner quotes are doubled: a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string? value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
}
