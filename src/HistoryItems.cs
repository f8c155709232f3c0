/*
 * Defines the entries that module histories record, and a generic store that keeps one history as
 * a file of JSON lines. A store is tied to one path: Add appends an item, ReadAll parses the file
 * back newest first, and Clear deletes the file so that the next Add starts a fresh one. All three
 * take the same per-instance lock, so calls on one store never interleave their file access.
 */
using System.Text.Json;

namespace PelsaTor;

public sealed class PrintHistoryItem
{
    public DateTime Date { get; set; }
    public string PrinterId { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class FileAutomationHistoryItem
{
    public DateTime Date { get; set; }
    public string RuleName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Result { get; set; } = "";
    public string? DeletedFiles { get; set; }
    public string Message { get; set; } = "";
}

public sealed class HistoryCleanupResult
{
    public string Module { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>One history entry of the PDF tools; Operation is Fusion, Séparation, Modification or Compression.</summary>
public sealed class PdfMergeHistoryItem
{
    public DateTime Date { get; set; }
    public string Operation { get; set; } = "";
    public string FileName { get; set; } = "";
    public int PdfCount { get; set; }
    public string Pages { get; set; } = "";
    public string Result { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string Message { get; set; } = "";
    public bool OriginalPreserved { get; set; }
}

public sealed class ZipCreationHistoryItem
{
    public DateTime Date { get; set; }
    public string ArchiveName { get; set; } = "";
    public int FileCount { get; set; }
    public long ArchiveSize { get; set; }
    public string Result { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class RenamingHistoryItem
{
    public DateTime Date { get; set; }
    public string Folder { get; set; } = "";
    public int RenamedFiles { get; set; }
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class FolderGenerationHistoryItem
{
    public DateTime Date { get; set; }
    public string Folder { get; set; } = "";
    public int CreatedFolders { get; set; }
    public int ExistingFolders { get; set; }
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// A module history kept as one JSON object per line, appended in order, so ReadAll reverses the
/// file to give the newest first. A damaged line costs only that entry.
/// </summary>
public abstract class JsonLinesHistoryStore<T>(string path) where T : class
{
    /// <summary>
    /// Fixed for the store's lifetime; the file need not exist until the first Add.
    /// </summary>
    private readonly string _path = path;
    /// <summary>
    /// Guards only this instance; it orders Add, ReadAll and Clear on the same store object.
    /// </summary>
    private readonly object _sync = new();

    public void Add(T item)
    {
        lock (_sync)
        {
            // Recreates the parent folder on every call, so a first run or an Add after Clear
            // still has a folder to write into.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Default serializer options write no indentation and escape line breaks inside
            // strings, so each item becomes exactly one line.
            File.AppendAllText(_path, JsonSerializer.Serialize(item) + Environment.NewLine);
        }
    }

    public List<T> ReadAll()
    {
        lock (_sync)
        {
            // A file that was never written or was just cleared reads as an empty list, not an
            // error.
            if (!File.Exists(_path)) return [];
            // Reverse buffers every line before yielding, so the whole file is read under the
            // lock. Blank lines, unparsable lines and lines that deserialize to null all turn into
            // null and are filtered out. For example, the lines A, garbage, B come back as B, A.
            return File.ReadLines(_path).Reverse()
                .Select(line => { try { return string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<T>(line); } catch { return null; } })
                .Where(x => x is not null).Cast<T>().ToList();
        }
    }

    public void Clear()
    {
        // Runs under the same lock, so an Add on this store cannot write between the existence
        // check and the delete.
        lock (_sync) { if (File.Exists(_path)) File.Delete(_path); }
    }
}

/// <summary>
/// Each concrete store only fixes the item type; whoever constructs it chooses the file path.
/// </summary>
public sealed class PdfMergeHistoryStore(string path) : JsonLinesHistoryStore<PdfMergeHistoryItem>(path);
public sealed class ZipCreationHistoryStore(string path) : JsonLinesHistoryStore<ZipCreationHistoryItem>(path);
public sealed class RenamingHistoryStore(string path) : JsonLinesHistoryStore<RenamingHistoryItem>(path);
public sealed class FolderGenerationHistoryStore(string path) : JsonLinesHistoryStore<FolderGenerationHistoryItem>(path);
