/*
 * Runs FileAutomationManager against throwaway folders: each test builds rules with new source and
 * destination directories, starts a manager with a history file of its own, drops files into the
 * sources and polls that history until the expected number of entries appears. The assertions then
 * compare the history entries and the exact file names left in each folder, so these tests wait on
 * the manager's background scanning. The wildcard theory calls the filter matcher directly and
 * touches no folder.
 */
namespace PelsaTor.Tests;

public class AutomationTests
{
    /// <summary>
    /// A GUID name under the temp folder gives each call its own empty directory, so no two rules
    /// or runs see each other's files.
    /// </summary>
    private static string NewDir() { var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    /// <summary>
    /// Each rule gets its own pair of folders and a Name built from action and conflict (for
    /// example "move/skip"), which the tests use to pick that rule's entry out of the shared
    /// history.
    /// </summary>
    private static FileAutomationRule Rule(string action, string conflict = "rename") => new() { Name = action + "/" + conflict, SourceFolder = NewDir(), DestinationFolder = NewDir(), Action = action, ConflictAction = conflict, RenamePattern = "Doc_{nom_fichier}_{date}", RenameDateFormat = "yyyyMMdd" };

    /// <summary>As Program.cs creates it, with the automations right.</summary>
    private static (FileAutomationManager Manager, FileAutomationHistoryStore History) Start(params FileAutomationRule[] rules)
    {
        var config = new AppConfig(); config.FileAutomations.AddRange(rules);
        // The history file sits in a new folder of its own, so ReadRecent counts only what this
        // test's rules logged.
        var history = new FileAutomationHistoryStore(Path.Combine(NewDir(), "automation_history.jsonl"));
        return (new FileAutomationManager(config, history, true), history);
    }

    /// <summary>
    /// The default text "new" lets the conflict test tell an incoming file from the "old" one
    /// already waiting in the destination.
    /// </summary>
    private static void Drop(string folder, string name, string text = "new") => File.WriteAllText(Path.Combine(folder, name), text);

    private static List<FileAutomationHistoryItem> WaitHistory(FileAutomationHistoryStore history, int count)
    {
        // Polls every 200 ms for at most 45 s; on timeout it returns whatever was logged, so a
        // count assertion fails rather than the test hanging.
        var end = DateTime.UtcNow.AddSeconds(45);
        while (history.ReadRecent(100).Count < count && DateTime.UtcNow < end) Thread.Sleep(200);
        return history.ReadRecent(100);
    }

    /// <summary>
    /// Ordinal order keeps the expected arrays independent of culture and of the listing order:
    /// "IMG_1234_…" sorts before "a_…" because 'I' comes before 'a'.
    /// </summary>
    private static string[] Names(string folder) => Directory.GetFiles(folder).Select(x => Path.GetFileName(x)!).OrderBy(x => x, StringComparer.Ordinal).ToArray();

    private static string Read(string folder, string name) => File.ReadAllText(Path.Combine(folder, name));

    [Fact]
    public void EachActionPutsTheFileWhereTheRuleSaysOnce()
    {
        // The *.pdf filter on move means note.txt must stay put, and the paused rule must leave
        // its a.pdf untouched.
        var move = Rule("move"); move.Filter = "*.pdf"; var copy = Rule("copy"); var rename = Rule("rename"); var renameMove = Rule("rename_move"); var paused = Rule("move"); paused.Paused = true;
        // A name that ends in "_" and digits is renamed unless the digits have the date format's own shape.
        var plain = Rule("rename"); plain.RenamePattern = "{nom_fichier}_{date}"; var output = $"a_{DateTime.Now:yyyyMMdd}.txt";
        var (manager, history) = Start(move, copy, rename, renameMove, paused, plain);
        using (manager)
        {
            foreach (var rule in new[] { move, copy, rename, renameMove, paused }) Drop(rule.SourceFolder, "a.pdf");
            Drop(move.SourceFolder, "note.txt"); Drop(plain.SourceFolder, "IMG_1234.txt"); Drop(plain.SourceFolder, output);
            // Five entries are expected: move, copy, rename, rename_move and plain's IMG_1234.txt;
            // the paused rule, the filtered note.txt and the name that already has the pattern's
            // shape log nothing.
            var items = WaitHistory(history, 5);
            Assert.Equal(5, items.Count);
            Assert.All(items, x => Assert.Equal("OK", x.Result));
            // Rename and plain both log as "Renommer", hence the label twice.
            Assert.Equal(["Copier", "Déplacer", "Renommer", "Renommer", "Renommer + déplacer"], items.Select(x => x.Action).OrderBy(x => x, StringComparer.Ordinal));

            // A restart forgets what was handled: a new rule Id gives the runtimes a fresh memory. The copy and the
            // renamed file, still in their source folders, must not be taken again.
            foreach (var rule in new[] { move, copy, rename, renameMove, paused, plain }) rule.Id = Guid.NewGuid().ToString("N");
            manager.Reload();
            // Waiting lets the reloaded runtimes scan; the count still at 5 shows that the copied
            // a.pdf, the Doc_ file and plain's files were not handled again.
            Thread.Sleep(7000);
            Assert.Equal(5, history.ReadRecent(100).Count);

            // a.pdf through Doc_{nom_fichier}_{date} gives "Doc_a_" plus today's date as yyyyMMdd
            // plus ".pdf".
            var renamed = $"Doc_a_{DateTime.Now:yyyyMMdd}.pdf";
            Assert.Equal(["note.txt"], Names(move.SourceFolder));
            Assert.Equal(["a.pdf"], Names(move.DestinationFolder));
            Assert.Equal(["a.pdf"], Names(copy.SourceFolder));
            Assert.Equal(["a.pdf"], Names(copy.DestinationFolder));
            Assert.Equal([renamed], Names(rename.SourceFolder));
            Assert.Empty(Names(renameMove.SourceFolder));
            Assert.Equal([renamed], Names(renameMove.DestinationFolder));
            Assert.Equal(["a.pdf"], Names(paused.SourceFolder));
            Assert.Empty(Names(paused.DestinationFolder));
            // Runtimes are looked up by the new rule Id; the paused rule still holds its one file
            // as pending after the reload.
            Assert.Equal(1, manager.Runtimes[paused.Id].PendingCount);
            Assert.Equal([$"IMG_1234_{DateTime.Now:yyyyMMdd}.txt", output], Names(plain.SourceFolder));
            Assert.Equal(0, manager.Runtimes[copy.Id].PendingCount + manager.Runtimes[rename.Id].PendingCount + manager.Runtimes[plain.Id].PendingCount);
        }
    }

    [Fact]
    public void ConflictsAndTheDeleteFilterFollowTheRule()
    {
        var rename = Rule("move", "rename"); var replace = Rule("copy", "replace"); var skip = Rule("move", "skip");
        // cleanup must delete only the destination files that match "Test - *.pdf" other than the
        // one it replaces, and leave Autre.pdf alone.
        var cleanup = Rule("move", "replace"); cleanup.DeleteDestinationMatches = true; cleanup.DestinationDeleteFilter = "Test - *.pdf";
        // Destinations are seeded before Start so each conflict already exists when the manager
        // first meets the incoming file.
        foreach (var rule in new[] { rename, replace, skip }) Drop(rule.DestinationFolder, "a.pdf", "old");
        foreach (var name in new[] { "Test - 1.pdf", "Test - 2.pdf", "Test - 3.pdf", "Autre.pdf" }) Drop(cleanup.DestinationFolder, name, "old");
        var (manager, history) = Start(rename, replace, skip, cleanup);
        using (manager)
        {
            foreach (var rule in new[] { rename, replace, skip }) Drop(rule.SourceFolder, "a.pdf");
            Drop(cleanup.SourceFolder, "Test - 3.pdf");
            WaitHistory(history, 4);
            Thread.Sleep(4000); // a skipped file stays in the source and must not be logged on every scan
            var items = history.ReadRecent(100);
            // The skipped file still counts as one OK entry, recognised below by its message
            // starting with "Ignoré".
            Assert.Equal(4, items.Count);
            Assert.All(items, x => Assert.Equal("OK", x.Result));

            Assert.Empty(Names(rename.SourceFolder));
            // With "rename", the incoming a.pdf lands as "a (1).pdf" and the old a.pdf keeps its
            // content.
            Assert.Equal(["a (1).pdf", "a.pdf"], Names(rename.DestinationFolder));
            Assert.Equal("old", Read(rename.DestinationFolder, "a.pdf"));
            Assert.Equal("new", Read(rename.DestinationFolder, "a (1).pdf"));

            Assert.Equal(["a.pdf"], Names(replace.SourceFolder));
            Assert.Equal("new", Read(replace.DestinationFolder, "a.pdf"));

            Assert.Equal(["a.pdf"], Names(skip.SourceFolder));
            Assert.Equal("old", Read(skip.DestinationFolder, "a.pdf"));
            Assert.StartsWith("Ignoré", items.Single(x => x.RuleName == skip.Name).Message);

            Assert.Equal(["Autre.pdf", "Test - 3.pdf"], Names(cleanup.DestinationFolder));
            Assert.Equal("new", Read(cleanup.DestinationFolder, "Test - 3.pdf"));
            // DeletedFiles is read as a ", "-joined list: Test - 1 and Test - 2 were deleted,
            // while Test - 3 was replaced, not listed.
            Assert.Equal(["Test - 1.pdf", "Test - 2.pdf"], items.Single(x => x.RuleName == cleanup.Name).DeletedFiles!.Split([", "], StringSplitOptions.None).OrderBy(x => x, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Cases show the filter rules: case is ignored, "; " separates patterns, the whole name must
    /// match (data.xml.bak fails *.xml), ? stands for exactly one character, + and parentheses are
    /// literal, and *.* also matches a name with no dot.
    /// </summary>
    [Theory]
    [InlineData("test_a_2026.pdf", "test*_*2026*.pdf ; *.xml", true)]
    [InlineData("TEST_x_2026-01.PDF", "test*_*2026*.pdf ; *.xml", true)]
    [InlineData("test2026.pdf", "test*_*2026*.pdf ; *.xml", false)]
    [InlineData("data.xml", "test*_*2026*.pdf ; *.xml", true)]
    [InlineData("data.xml.bak", "test*_*2026*.pdf ; *.xml", false)]
    [InlineData("rapport1.txt", "rapport?.txt", true)]
    [InlineData("rapport12.txt", "rapport?.txt", false)]
    [InlineData("a+b (1).pdf", "a+b (?).pdf", true)]
    [InlineData("LISEZMOI", "*.*", true)]
    public void FilterWildcards(string fileName, string filter, bool matches) => Assert.Equal(matches, FileAutomationRuntime.MatchesFilter(fileName, filter));
}
