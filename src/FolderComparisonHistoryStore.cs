/*
 * Keeps folder comparison results as one JSON record per line: Add appends a serialized item,
 * ReadAll parses the lines back newest first, and Clear deletes the file. All three lock the same
 * object, so calls on one store instance don't overlap file access.
 */
using System.Text.Json;

namespace PelsaTor;

public sealed class FolderComparisonHistoryItem
{
    public DateTime Date { get; set; }
    public string FolderA { get; set; } = "";
    public string FolderB { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Detail { get; set; } = "";
    public int TotalFiles { get; set; }
    public int IdenticalFiles { get; set; }
    public int DifferentFiles { get; set; }
    public int MovedFiles { get; set; }
}

public sealed class FolderComparisonHistoryStore
{
    private readonly string _path;
    private readonly object _sync = new();

    public FolderComparisonHistoryStore(string path)
    {
        _path = path;
    }

    public void Add(FolderComparisonHistoryItem item)
    {
        lock (_sync)
        {
            // Creates the parent folder before each append so the first write succeeds when it
            // doesn't exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, JsonSerializer.Serialize(item) + Environment.NewLine);
        }
    }

    public List<FolderComparisonHistoryItem> ReadAll()
    {
        lock (_sync)
        {
            if (!File.Exists(_path))
                return [];

            var items = new List<FolderComparisonHistoryItem>();

            foreach (var line in File.ReadLines(_path))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A line that fails to parse is skipped, so one damaged record doesn't hide the
                // others.
                try
                {
                    var item = JsonSerializer.Deserialize<FolderComparisonHistoryItem>(line);
                    if (item is not null)
                        items.Add(item);
                }
                catch
                {
                }
            }

            // Order comes from Date, not file position, so an item appended later with an earlier
            // Date sorts below newer ones.
            return items.OrderByDescending(x => x.Date).ToList();
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
    }
}
