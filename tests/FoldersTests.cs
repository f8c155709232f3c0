/*
 * Exercises the folder tools: ZIP creation through its WinForms control, and the static Rename,
 * Preview, Generate and Compare entry points of the renaming, folder generation and comparison
 * controls. Each test builds its own GUID-named temp tree with Write, runs one operation and then
 * checks the resulting names, the returned item and the history entry. Every test except the ZIP
 * one hands over a history store in its temp folder; the ZIP test drives private members of its
 * control by reflection and, since it logs to the program's own ZIP history, saves and puts back
 * that file around the run.
 */
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace PelsaTor.Tests;

public class FoldersTests
{
    /// <summary>
    /// FullName gives an absolute path, which the history assertions compare against.
    /// </summary>
    private static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Creates any missing parent folders, so a relative path such as "docs/moved.txt" can be
    /// written in one call; returns the full path.
    /// </summary>
    private static string Write(string root, string relative, string content)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Ordinal sorting keeps the expected arrays fixed: "Scan_e.txt" sorts before "notes.log"
    /// because uppercase letters come first.
    /// </summary>
    private static string[] Names(string folder) => Directory.GetFiles(folder).Select(x => Path.GetFileName(x)).OrderBy(x => x, StringComparer.Ordinal).ToArray();

    [Fact]
    public void ZipPageArchivesTwoFilesAndAFolderAndLogsIt()
    {
        var dir = Temp();
        var output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        var files = new[] { Write(dir, "a.txt", "a"), Write(dir, "b.txt", "b") };
        Write(dir, Path.Combine("Photos", "2026", "x.jpg"), "x");
        // An empty folder, so the archive must keep it as a "Photos/Vide/" directory entry.
        Directory.CreateDirectory(Path.Combine(dir, "Photos", "Vide"));
        // The page writes to the program's own ZIP history: keep what was there and put it back.
        var historyPath = AppPaths.ZipCreationHistoryPath;
        // null means no history file existed before, so the finally block deletes the one the run
        // creates.
        var saved = File.Exists(historyPath) ? File.ReadAllBytes(historyPath) : null;
        try
        {
            using var form = new Form();
            var zip = new ZipCreationControl(new AppConfig(), new ConfigStore(Path.Combine(dir, "config.json")));
            form.Controls.Add(zip);
            form.Show();
            // Private fields and methods are reached by name, so renaming them in
            // ZipCreationControl makes these calls fail with a null reference at run time.
            T Field<T>(string name) => (T)typeof(ZipCreationControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(zip)!;
            void Call(string name, params object[] args) => typeof(ZipCreationControl).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(zip, args);
            Field<TextBox>("_destination").Text = output;
            Field<TextBox>("_fileName").Text = "Lot";
            Call("AddFiles", (IEnumerable<string>)files);
            Call("AddFolderPath", Path.Combine(dir, "Photos"));
            // The success message box is modal: close it from a timer that ticks inside its loop.
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            // Every open form except the host is closed, which ends the modal box and lets
            // CreateArchive return.
            closer.Tick += (_, _) => { foreach (var open in Application.OpenForms.Cast<Form>().Where(x => x != form).ToList()) open.Close(); };
            closer.Start();
            Call("CreateArchive");
            using (var archive = ZipFile.OpenRead(Path.Combine(output, "Lot.zip")))
                Assert.Equal(new[] { "Photos/2026/x.jpg", "Photos/Vide/", "a.txt", "b.txt" }, archive.Entries.Select(x => x.FullName).OrderBy(x => x, StringComparer.Ordinal));
            var item = new ZipCreationHistoryStore(historyPath).ReadAll().First();
            // FileCount is 3: a.txt, b.txt and x.jpg; the empty folder is not counted.
            Assert.Equal(("Lot.zip", 3, "Réussie", Path.Combine(output, "Lot.zip")), (item.ArchiveName, item.FileCount, item.Result, item.OutputPath));
            // ArchiveSize must equal the size of the ZIP on disk.
            Assert.Equal(new FileInfo(item.OutputPath).Length, item.ArchiveSize);
        }
        finally
        {
            if (saved is null) File.Delete(historyPath); else File.WriteAllBytes(historyPath, saved);
        }
    }

    [Fact]
    public void RenameRunRenamesTheFilteredFilesByTemplateAndLogsTheRun()
    {
        var dir = Temp();
        foreach (var name in new[] { "a", "b", "c", "d", "e" }) Write(dir, name + ".txt", name);
        // notes.log does not match *.txt, so it must keep its name and stay out of the count.
        Write(dir, "notes.log", "");
        var history = new RenamingHistoryStore(Path.Combine(dir, "h", "renaming.jsonl"));
        // The pattern replaces only the name part; the extension is kept, so a.txt becomes
        // Scan_a.txt.
        var item = RenamingControl.Rename(dir, "*.txt", new FileNameTemplate { Pattern = "Scan_{nom_fichier}" }, history);
        Assert.Equal((5, "Réussie"), (item.RenamedFiles, item.Result));
        Assert.Equal(new[] { "Scan_a.txt", "Scan_b.txt", "Scan_c.txt", "Scan_d.txt", "Scan_e.txt", "notes.log" }, Names(dir));
        Assert.Equal((dir, 5), history.ReadAll().Select(x => (x.Folder, x.RenamedFiles)).Single());
    }

    [Fact]
    public void RenameGivesATakenNameAFreeOneAndLeavesAnUnchangedNameAlone()
    {
        var dir = Temp();
        Write(dir, "Lot.txt", "1"); Write(dir, "x.txt", "2"); Write(dir, "y.txt", "3");
        var template = new FileNameTemplate { Pattern = "Lot" };
        // Lot.txt already has the target name and stays as it is; x and y find Lot taken and get
        // the next free suffixes, _2 then _3.
        Assert.Equal(new[] { "Lot.txt>Lot.txt", "x.txt>Lot_2.txt", "y.txt>Lot_3.txt" }, RenamingControl.Preview(dir, "*.txt", template).Select(x => x.OldName + ">" + x.NewName));
        var item = RenamingControl.Rename(dir, "*.txt", template, new RenamingHistoryStore(Path.Combine(dir, "h", "r.jsonl")));
        // Only the two changed names count; Lot.txt keeps its name and its content "1".
        Assert.Equal(2, item.RenamedFiles);
        Assert.Equal("2", File.ReadAllText(Path.Combine(dir, "Lot_2.txt")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(dir, "Lot.txt")));
    }

    [Fact]
    public void AFailedRenameRunIsLoggedAsAnError()
    {
        var dir = Temp();
        var history = new RenamingHistoryStore(Path.Combine(dir, "r.jsonl"));
        // A missing folder and a null template must each end as an "Erreur" entry instead of
        // throwing.
        RenamingControl.Rename(Path.Combine(dir, "missing"), "*.*", new FileNameTemplate(), history);
        RenamingControl.Rename(dir, "*.*", null, history);
        Assert.Equal(new[] { "Erreur", "Erreur" }, history.ReadAll().Select(x => x.Result));
    }

    [Fact]
    public void GenerationCreatesTheTreeAndASecondRunFindsItPresent()
    {
        var dir = Temp();
        var history = new FolderGenerationHistoryStore(Path.Combine(dir, "g.jsonl"));
        // The tree mixes / and \, uses CRLF, has a blank line and padded spaces; six folders
        // result: Projet, Clients, Factures, 2026, Devis, Archives.
        const string tree = "Clients/Factures\\2026\r\nClients/Devis\r\n\r\n Archives ";
        var first = FolderGenerationControl.Generate(dir, "Projet", tree, history);
        Assert.Equal((6, 0, "Réussie", Path.Combine(dir, "Projet")), (first.CreatedFolders, first.ExistingFolders, first.Result, first.Folder));
        Assert.True(Directory.Exists(Path.Combine(dir, "Projet", "Clients", "Factures", "2026")));
        Assert.True(Directory.Exists(Path.Combine(dir, "Projet", "Archives")));
        var second = FolderGenerationControl.Generate(dir, "Projet", tree, history);
        // The second run must find all six folders already there and create none.
        Assert.Equal((0, 6), (second.CreatedFolders, second.ExistingFolders));
        Assert.Equal(2, history.ReadAll().Count);
    }

    [Theory]
    [InlineData("Projet", "A\n../Dehors")]
    [InlineData("..", "A")]
    [InlineData(" ", "A")]
    public void GenerationRefusesABadNameBeforeCreatingAnything(string name, string subFolders)
    {
        var dir = Temp();
        var history = new FolderGenerationHistoryStore(Path.Combine(dir, "g.jsonl"));
        var item = FolderGenerationControl.Generate(Directory.CreateDirectory(Path.Combine(dir, "parent")).FullName, name, subFolders, history);
        Assert.Equal("Erreur", item.Result);
        // The parent must still be empty, so the check has to run before any folder is created.
        Assert.Empty(Directory.GetDirectories(Path.Combine(dir, "parent")));
        Assert.Equal("Erreur", history.ReadAll().Single().Result);
    }

    [Fact]
    public void ComparisonCountsIdenticalChangedMovedAndExtraFiles()
    {
        string a = Temp(), b = Temp();
        Write(a, "same.txt", "1"); Write(b, "same.txt", "1");
        Write(a, "changed.txt", "old"); Write(b, "changed.txt", "new");
        // The same name and content at another path must count as moved, not as one file only in A
        // and another only in B.
        Write(a, Path.Combine("docs", "moved.txt"), "m"); Write(b, Path.Combine("archive", "2026", "moved.txt"), "m");
        Write(b, Path.Combine("docs", "extra.txt"), "x");
        var history = new FolderComparisonHistoryStore(Path.Combine(Temp(), "c.jsonl"));
        var rows = FolderComparisonControl.Compare(a, b, history);
        Assert.Equal(new[] { "Différent|changed.txt|changed.txt", $"Déplacé|{Path.Combine("docs", "moved.txt")}|{Path.Combine("archive", "2026", "moved.txt")}", "Identique|same.txt|same.txt", $"Uniquement dans B||{Path.Combine("docs", "extra.txt")}" },
            rows.Select(x => $"{x.Status}|{x.PathA}|{x.PathB}").OrderBy(x => x, StringComparer.Ordinal));
        var item = history.ReadAll().Single();
        // TotalFiles is 4, one per row: identical, different, moved and B-only.
        Assert.Equal(("Comparaison", 4, 1, 1, 1), (item.Operation, item.TotalFiles, item.IdenticalFiles, item.DifferentFiles, item.MovedFiles));
        Assert.Equal("Uniquement dans A : 0, uniquement dans B : 1", item.Detail);
    }

    [Fact]
    public void ComparisonPairsMovedFilesOneToOneAndOnlyAmongUnmatchedFiles()
    {
        string a = Temp(), b = Temp();
        // Both A files have the same content, but only one.txt, which shares its name, pairs with
        // sub/one.txt; two.txt stays only in A.
        Write(a, "one.txt", "d"); Write(a, "two.txt", "d"); Write(b, Path.Combine("sub", "one.txt"), "d");
        // A file identical at its own path is not "moved" to a copy elsewhere in B.
        Write(a, "keep.txt", "k"); Write(b, "keep.txt", "k"); Write(b, Path.Combine("copy", "keep.txt"), "k");
        var rows = FolderComparisonControl.Compare(a, b, new FolderComparisonHistoryStore(Path.Combine(Temp(), "c.jsonl")));
        Assert.Equal(new[] { $"Déplacé|one.txt|{Path.Combine("sub", "one.txt")}", "Identique|keep.txt|keep.txt", $"Uniquement dans A|two.txt|", $"Uniquement dans B||{Path.Combine("copy", "keep.txt")}" },
            rows.Select(x => $"{x.Status}|{x.PathA}|{x.PathB}").OrderBy(x => x, StringComparer.Ordinal));
    }
}
