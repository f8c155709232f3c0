/*
 * Creates a folder tree under a chosen parent from a name and a list of sub-folder lines, and
 * records each attempt in its own history. The page's Générer command calls Generate directly on
 * the UI thread with the current inputs and reports the returned history item. Generate checks
 * every name and builds the full target list before creating anything. It then creates the missing
 * folders in order and counts the ones already there.
 */
using System.Collections;

namespace PelsaTor;

/// <summary>Creates a folder and its sub-folders (one per line, nested with \ or /) under a parent folder.</summary>
public sealed class FolderGenerationControl : HistoryPageControl
{
    private readonly FolderGenerationHistoryStore _history = new(AppPaths.FolderGenerationHistoryPath);
    private readonly TextBox _parent = new();
    private readonly TextBox _name = new();
    /// <summary>
    /// Each line of this box is one nested path under the new folder.
    /// </summary>
    private readonly TextBox _subFolders = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Font = new Font("Consolas", 10f) };

    public FolderGenerationControl()
        : base("Génération dossiers", "Choisissez le dossier parent, le nom du nouveau dossier et ses sous-dossiers : un par ligne, imbriqués avec \\ ou /.", "Historique des générations de dossiers",
            ("Date", nameof(FolderGenerationHistoryItem.Date)), ("Dossier", nameof(FolderGenerationHistoryItem.Folder)), ("Créés", nameof(FolderGenerationHistoryItem.CreatedFolders)),
            ("Déjà présents", nameof(FolderGenerationHistoryItem.ExistingFolders)), ("Résultat", nameof(FolderGenerationHistoryItem.Result)), ("Détail", nameof(FolderGenerationHistoryItem.Message)))
    {
        var body = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, BackColor = ModernUi.Background };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var fields = Fields(2);
        AddFolderField(fields, 0, "Dossier parent", _parent, "Choisissez le dossier dans lequel créer le nouveau dossier");
        AddField(fields, 1, "Nom du nouveau dossier", _name);
        body.Controls.Add(fields, 0, 0);
        body.Controls.Add(ModernUi.SectionTitle("Sous-dossiers (un par ligne, ex. Factures\\2026)"), 0, 1);
        ModernUi.StyleInput(_subFolders);
        _subFolders.Dock = DockStyle.Fill;
        body.Controls.Add(_subFolders, 0, 2);
        SetBody(body);
        AddCommand("Générer", true, 140, () =>
        {
            // Runs synchronously; the name and sub-folder text are passed unchanged and trimmed
            // inside Generate.
            var item = Generate(_parent.Text.Trim(), _name.Text, _subFolders.Text, _history);
            // The page tells success from failure only by this Result string, which Generate sets.
            if (item.Result == "Réussie") SetStatus($"✓ {item.CreatedFolders} dossier(s) créé(s), {item.ExistingFolders} déjà présent(s) : {item.Folder}", ModernUi.Success);
            else { SetStatus("✕ " + item.Message, ModernUi.Danger); MessageBox.Show(this, item.Message, "Génération dossiers", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        });
    }

    protected override IList ReadHistory() => _history.ReadAll();
    protected override void ClearHistory() => _history.Clear();

    /// <summary>
    /// Every folder of the tree (the new folder, then each level of each line) is created when it is
    /// missing and counted as present otherwise. All names are checked before anything is created.
    /// One history entry per run, failed or not.
    /// </summary>
    public static FolderGenerationHistoryItem Generate(string parent, string name, string subFolders, FolderGenerationHistoryStore history)
    {
        // Folder starts as the parent, so a run that fails before the name is checked is recorded
        // against the parent.
        var item = new FolderGenerationHistoryItem { Date = DateTime.Now, Folder = parent, Result = "Réussie" };
        try
        {
            if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) throw new InvalidOperationException("Choisissez un dossier parent existant.");
            if (!IsFolderName(name)) throw new InvalidOperationException("Indiquez un nom de dossier valide.");
            // From here on, the history records the full path of the new folder.
            var root = item.Folder = Path.Combine(parent, name.Trim());
            var targets = new List<string> { root };
            // Splitting on '\n' leaves a trailing '\r' on Windows line ends; trimming each part
            // removes it, and a blank line adds nothing.
            foreach (var line in subFolders.Split('\n'))
            {
                var path = root;
                // Example: the line "Factures\2026" adds root\Factures and then
                // root\Factures\2026; a later "factures/2026" matches both case-insensitively and
                // adds nothing.
                foreach (var part in line.Split('\\', '/').Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    if (!IsFolderName(part)) throw new InvalidOperationException("Nom de sous-dossier invalide : " + part);
                    path = Path.Combine(path, part);
                    if (!targets.Contains(path, StringComparer.OrdinalIgnoreCase)) targets.Add(path);
                }
            }
            // Parents come before their children in the list, and an existing folder is counted
            // rather than created again.
            foreach (var target in targets)
            {
                if (Directory.Exists(target)) { item.ExistingFolders++; continue; }
                Directory.CreateDirectory(target);
                item.CreatedFolders++;
            }
            AppLogger.Info($"Génération dossiers : {item.CreatedFolders} créé(s), {item.ExistingFolders} déjà présent(s) dans {root}");
        }
        catch (Exception ex)
        {
            // Counts already made stay in the item, so a failure partway through creation still
            // records how many folders were made.
            item.Result = "Erreur"; item.Message = ex.Message;
            AppLogger.Error($"Génération dossiers : {ex}");
        }
        // Written for every run, whether it succeeded or failed.
        history.Add(item);
        return item;
    }

    /// <summary>
    /// Rejects blank names, "." and "..", and any character invalid in a file name, which on
    /// Windows includes both slashes; spaces around the name are ignored for the dot check.
    /// </summary>
    private static bool IsFolderName(string? name) => !string.IsNullOrWhiteSpace(name) && name!.Trim() is not ("." or "..") && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
