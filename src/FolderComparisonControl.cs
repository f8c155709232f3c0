/*
 * Compares two folder trees file by file and shows the result as a grid with one entry per
 * relative path or moved pair. The page reads both paths on the UI thread and runs the hashing and
 * matching in a worker task. It then binds the returned list and writes a count for each status.
 * The static comparison also appends a summary to the history store, which the inherited history
 * view reads back.
 */
using System.Collections;
using System.Security.Cryptography;

namespace PelsaTor;

/// <summary>One line of a comparison: a relative path in A and/or in B and what was found.</summary>
public sealed class FolderComparisonEntry
{
    /// <summary>
    /// These display strings are also the Status values counted for the status line and the history
    /// entry, so they must stay distinct from one another.
    /// </summary>
    public const string Identical = "Identique", Different = "Différent", OnlyInA = "Uniquement dans A", OnlyInB = "Uniquement dans B", Moved = "Déplacé";
    public string Status { get; set; } = "";
    public string PathA { get; set; } = "";
    public string PathB { get; set; } = "";
}

/// <summary>Compares two folder trees by relative path and by content.</summary>
public sealed class FolderComparisonControl : HistoryPageControl
{
    private readonly FolderComparisonHistoryStore _history = new(AppPaths.FolderComparisonHistoryPath);
    private readonly TextBox _folderA = new();
    private readonly TextBox _folderB = new();
    /// <summary>
    /// Each column binds to a FolderComparisonEntry property by name.
    /// </summary>
    private readonly DataGridView _result = ReadOnlyGrid(("État", nameof(FolderComparisonEntry.Status)), ("Chemin dans A", nameof(FolderComparisonEntry.PathA)), ("Chemin dans B", nameof(FolderComparisonEntry.PathB)));

    public FolderComparisonControl()
        : base("Comparaison dossiers", "Choisissez deux dossiers : leurs fichiers sont comparés, sous-dossiers compris, par chemin relatif et par contenu.", "Historique des comparaisons",
            ("Date", nameof(FolderComparisonHistoryItem.Date)), ("Dossier A", nameof(FolderComparisonHistoryItem.FolderA)), ("Dossier B", nameof(FolderComparisonHistoryItem.FolderB)),
            ("Opération", nameof(FolderComparisonHistoryItem.Operation)), ("Fichiers", nameof(FolderComparisonHistoryItem.TotalFiles)), ("Identiques", nameof(FolderComparisonHistoryItem.IdenticalFiles)),
            ("Différents", nameof(FolderComparisonHistoryItem.DifferentFiles)), ("Déplacés", nameof(FolderComparisonHistoryItem.MovedFiles)), ("Détail", nameof(FolderComparisonHistoryItem.Detail)))
    {
        var body = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, BackColor = ModernUi.Background };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var fields = Fields(2);
        AddFolderField(fields, 0, "Dossier A", _folderA, "Choisissez le dossier A");
        AddFolderField(fields, 1, "Dossier B", _folderB, "Choisissez le dossier B");
        body.Controls.Add(fields, 0, 0);
        body.Controls.Add(ModernUi.SectionTitle("Résultat"), 0, 1);
        body.Controls.Add(_result, 0, 2);
        SetBody(body);
        // Declared before the assignment so the handler can refer to the button that AddCommand
        // returns.
        Button? compare = null;
        compare = AddCommand("Comparer", true, 140, async () =>
        {
            compare!.Enabled = false;
            SetStatus("Comparaison en cours…", ModernUi.Muted);
            try
            {
                // The text boxes are read here on the UI thread; only plain strings go to the
                // worker task.
                string a = _folderA.Text.Trim(), b = _folderB.Text.Trim();
                var rows = await Task.Run(() => Compare(a, b, _history));
                _result.DataSource = rows;
                // One count for each status in this fixed order, for example "Identique : 3,
                // Différent : 1, Déplacé : 0, Uniquement dans A : 2, Uniquement dans B : 0".
                SetStatus(string.Join(", ", new[] { FolderComparisonEntry.Identical, FolderComparisonEntry.Different, FolderComparisonEntry.Moved, FolderComparisonEntry.OnlyInA, FolderComparisonEntry.OnlyInB }
                    .Select(status => $"{status} : {rows.Count(x => x.Status == status)}")), ModernUi.Success);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Comparaison dossiers : {ex}");
                SetStatus("✕ " + ex.Message, ModernUi.Danger);
                MessageBox.Show(this, ex.Message, "Comparaison dossiers", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { compare.Enabled = true; }
        });
    }

    protected override IList ReadHistory() => _history.ReadAll();
    protected override void ClearHistory() => _history.Clear();

    /// <summary>
    /// Same relative path: identical or different by content hash. Among the files left over on
    /// both sides, one of A and one of B with the same content pair up as moved; the rest are only
    /// in A or only in B. Adds one "Comparaison" history entry.
    /// </summary>
    public static List<FolderComparisonEntry> Compare(string folderA, string folderB, FolderComparisonHistoryStore history)
    {
        // This exception reaches the page's catch and is shown to the user; no history entry is
        // written.
        if (!Directory.Exists(folderA) || !Directory.Exists(folderB)) throw new InvalidOperationException("Choisissez deux dossiers existants.");
        var a = Hashes(folderA);
        var b = Hashes(folderB);
        // Paths present on both sides; their hash strings are compared exactly.
        var rows = a.Keys.Where(b.ContainsKey).Select(path => new FolderComparisonEntry { Status = a[path] == b[path] ? FolderComparisonEntry.Identical : FolderComparisonEntry.Different, PathA = path, PathB = path }).ToList();
        var onlyB = b.Keys.Where(path => !a.ContainsKey(path)).ToList();
        // Each A-only file takes the first B-only file with the same hash, and that match leaves
        // onlyB so a B file pairs at most once. Example: A has old\r.txt and B has new\r.txt with
        // the same content, giving one Moved row with both paths; two identical A-only copies with
        // one match give one Moved and one OnlyInA.
        foreach (var path in a.Keys.Where(path => !b.ContainsKey(path)))
        {
            var moved = onlyB.FirstOrDefault(other => b[other] == a[path]);
            if (moved is not null) onlyB.Remove(moved);
            rows.Add(new FolderComparisonEntry { Status = moved is null ? FolderComparisonEntry.OnlyInA : FolderComparisonEntry.Moved, PathA = path, PathB = moved ?? "" });
        }
        rows.AddRange(onlyB.Select(path => new FolderComparisonEntry { Status = FolderComparisonEntry.OnlyInB, PathB = path }));
        // OnlyInB rows have an empty PathA, so they sort by their PathB among the others.
        rows = rows.OrderBy(x => x.PathA.Length > 0 ? x.PathA : x.PathB, StringComparer.OrdinalIgnoreCase).ToList();
        int Count(string status) => rows.Count(x => x.Status == status);
        history.Add(new FolderComparisonHistoryItem
        {
            Date = DateTime.Now, FolderA = folderA, FolderB = folderB, Operation = "Comparaison",
            Detail = $"Uniquement dans A : {Count(FolderComparisonEntry.OnlyInA)}, uniquement dans B : {Count(FolderComparisonEntry.OnlyInB)}",
            TotalFiles = rows.Count, IdenticalFiles = Count(FolderComparisonEntry.Identical), DifferentFiles = Count(FolderComparisonEntry.Different), MovedFiles = Count(FolderComparisonEntry.Moved)
        });
        AppLogger.Info($"Comparaison dossiers : {folderA} / {folderB}, {rows.Count} fichier(s)");
        return rows;
    }

    /// <summary>Relative path (case-insensitive, as on Windows) → SHA-256 of the content, for every file of the tree, in path order so moves pair up the same way every time.</summary>
    private static Dictionary<string, string> Hashes(string root)
    {
        // One hasher is reused, one file after another, for the whole tree.
        using var sha = SHA256.Create();
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToDictionary(file => Path.GetRelativePath(root, file), file =>
        {
            // A file that cannot be opened throws, ending the whole comparison before any history
            // entry is written.
            using var stream = File.OpenRead(file);
            return Convert.ToBase64String(sha.ComputeHash(stream));
        }, StringComparer.OrdinalIgnoreCase);
    }
}
