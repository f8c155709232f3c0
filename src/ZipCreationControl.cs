/*
 * A WinForms control that collects files and empty folders into a list and writes them into a new
 * ZIP archive in a chosen folder, recording each attempt in a history store. The list box holds
 * ZipSourceItem objects, each pairing a source path with the entry path used when the tree is
 * kept. AddFiles and AddFolderPath fill the list from dialogs or drag-and-drop, with ContainsPath
 * keeping out duplicates. CreateArchive checks the inputs, writes entries with unique names from
 * MakeUniqueEntryName, saves the last destination to the config and appends a history record on
 * success or failure. The history view is built on first request and swapped with the main layout
 * by toggling visibility.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace PelsaTor;

public sealed class ZipCreationControl : UserControl
{
    /// <summary>
    /// Read by the constructor to prefill the destination; CreateArchive writes LastZipDestination
    /// back into it after a successful archive and persists it through _store.
    /// </summary>
    private readonly AppConfig _config;
    private readonly ConfigStore _store;
    /// <summary>
    /// One store per control at the AppPaths location; CreateArchive appends to it in both its
    /// success and error paths, and the history view reads and clears it.
    /// </summary>
    private readonly ZipCreationHistoryStore _history;
    /// <summary>
    /// Every item must be a ZipSourceItem: ContainsPath, CreateArchive and UpdateStatus all use
    /// Cast&lt;ZipSourceItem&gt;, which throws on any other item type.
    /// </summary>
    private readonly ListBox _items = new();
    private readonly TextBox _destination = new();
    private readonly TextBox _fileName = new();
    private readonly CheckBox _preserveTree = new();
    private readonly Label _status = new();
    /// <summary>
    /// Both views are docked Fill inside this control and only one is visible at a time;
    /// _historyView stays null until ShowHistory first runs.
    /// </summary>
    private Control? _mainView;
    private Control? _historyView;

    public ZipCreationControl(AppConfig config, ConfigStore store)
    {
        _config = config; _store = store;
        _history = new ZipCreationHistoryStore(AppPaths.ZipCreationHistoryPath);
        ModernUi.ModuleRoot(this);
        ForeColor = ModernUi.Text;
        Font = new Font("Segoe UI", 9.5f);
        BuildUi();
        // The saved destination is reused only if that folder still exists; otherwise the field
        // stays empty and CreateArchive rejects it until a folder is chosen.
        if (!string.IsNullOrWhiteSpace(_config.LastZipDestination) && Directory.Exists(_config.LastZipDestination)) _destination.Text = _config.LastZipDestination;
    }

    /// <summary>
    /// The layout has five rows: title, intro, a stretching file list, a fixed 180-pixel settings
    /// block with four 42-pixel rows, and the action bar.
    /// </summary>
    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = ModernUi.Background,
            Padding = new Padding(0)
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); // titre
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); // intro
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // liste des fichiers
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 180)); // paramètres fixes
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); // actions
        Controls.Add(root);
        // Kept so the history view can hide this layout and its back button can show it again.
        _mainView = root;

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ModernUi.Background };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
        var title = ModernUi.PageTitle("Création ZIP");
        title.Anchor = AnchorStyles.Left;
        header.Controls.Add(title, 0, 0);

        var historyButton = ModernUi.Action("Voir l'historique", false, 150);
        historyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        historyButton.Click += (_, _) => ShowHistory();
        header.Controls.Add(historyButton, 1, 0);
        root.Controls.Add(header, 0, 0);

        var intro = new Label
        {
            Text = "Ajoutez des fichiers ou importez un dossier complet, puis choisissez le nom et l'emplacement de l'archive ZIP.",
            Dock = DockStyle.Fill,
            ForeColor = ModernUi.Muted,
            Font = new Font("Segoe UI", 10f),
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(intro, 0, 1);

        // Tableau de bord des fichiers (liste plein espace)
        var filesDashboard = new Panel { Dock = DockStyle.Fill, BackColor = ModernUi.Background, Padding = new Padding(14) };
        root.Controls.Add(filesDashboard, 0, 2);

        var filesLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = ModernUi.Background
        };
        filesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        filesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195f));
        filesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        filesLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        filesDashboard.Controls.Add(filesLayout);

        var filesTitle = ModernUi.SectionTitle("Fichiers à ajouter à l'archive");
        filesLayout.Controls.Add(filesTitle, 0, 0);
        filesLayout.SetColumnSpan(filesTitle, 2);

        _items.Dock = DockStyle.Fill;
        _items.BackColor = ModernUi.SurfaceAlt;
        _items.ForeColor = ModernUi.Text;
        _items.BorderStyle = BorderStyle.FixedSingle;
        _items.Font = new Font("Segoe UI", 10f);
        _items.AllowDrop = true;
        // Only file drops are accepted; while Effect stays None, WinForms refuses the drop and
        // DragDrop never fires.
        _items.DragEnter += (_, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
                e.Effect = DragDropEffects.Copy;
        };
        _items.DragDrop += (_, e) =>
        {
            // A drop can mix files and folders, so each path is dispatched on its own; paths that
            // are neither an existing file nor a folder are ignored.
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] dropped)
                return;

            foreach (var path in dropped)
            {
                if (File.Exists(path))
                    AddFiles([path]);
                else if (Directory.Exists(path))
                    AddFolderPath(path);
            }
        };

        var toolTip = new ToolTip();
        // The list shows only display names, so the tooltip exposes the full source path of the
        // item under the pointer, and it is cleared over empty space.
        _items.MouseMove += (_, e) =>
        {
            var index = _items.IndexFromPoint(e.Location);
            if (index >= 0 && index < _items.Items.Count && _items.Items[index] is ZipSourceItem item)
                toolTip.SetToolTip(_items, item.FullPath);
            else
                toolTip.SetToolTip(_items, string.Empty);
        };
        filesLayout.Controls.Add(_items, 0, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10, 0, 8, 0), BackColor = ModernUi.Background };
        filesLayout.Controls.Add(buttons, 1, 1);

        var add = ModernUi.Action("Ajouter des fichiers", true, 170); add.Click += (_, _) => BrowseFiles();
        var importFolder = ModernUi.Action("Importer un dossier", true, 170); importFolder.Click += (_, _) => BrowseFolder();
        var remove = ModernUi.Action("Supprimer", false, 170);
        remove.Click += (_, _) =>
        {
            // Removes only the selected item; with no selection nothing is removed, but the status
            // is still refreshed.
            if (_items.SelectedIndex >= 0) _items.Items.RemoveAt(_items.SelectedIndex);
            UpdateStatus();
        };
        var clear = ModernUi.Action("Tout retirer", false, 170);
        clear.Click += (_, _) => { _items.Items.Clear(); UpdateStatus(); };
        foreach (var button in new[] { add, importFolder, remove, clear }) button.Margin = new Padding(0, 0, 0, 7);
        buttons.Controls.Add(add);
        buttons.Controls.Add(importFolder);
        buttons.Controls.Add(remove);
        buttons.Controls.Add(clear);

        // Tableau de bord des paramètres de l'archive (hauteur figée, ne s'étire pas)
        var settings = new Panel { Dock = DockStyle.Fill, BackColor = ModernUi.Background, Margin = new Padding(0, 10, 0, 0) };
        root.Controls.Add(settings, 0, 3);

        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 4,
            BackColor = ModernUi.Background
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195f));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        settings.Controls.Add(fields);

        fields.Controls.Add(LabelFor("Dossier d'enregistrement"), 0, 0);
        _destination.Dock = DockStyle.Fill;
        _destination.Margin = new Padding(0, 5, 8, 5);
        ModernUi.StyleInput(_destination);
        fields.Controls.Add(_destination, 1, 0);
        var browse = ModernUi.Action("Parcourir…", false, 108);
        browse.Dock = DockStyle.Fill;
        browse.Margin = new Padding(0, 5, 0, 5);
        browse.Click += (_, _) => BrowseDestination();
        fields.Controls.Add(browse, 2, 0);

        fields.Controls.Add(LabelFor("Nom de l'archive"), 0, 1);
        // Defaults to today's date; the .zip extension is added later by CreateArchive if it is
        // missing.
        _fileName.Text = $"Archive_{DateTime.Now:yyyy-MM-dd}";
        _fileName.Dock = DockStyle.Fill;
        _fileName.Margin = new Padding(0, 5, 8, 5);
        ModernUi.StyleInput(_fileName);
        fields.Controls.Add(_fileName, 1, 1);
        fields.SetColumnSpan(_fileName, 2);

        _preserveTree.Text = "Conserver l'arborescence des dossiers importés";
        // Checked by default; this flag decides both how file entries are named and whether
        // empty-folder items are written at all.
        _preserveTree.Checked = true;
        _preserveTree.Dock = DockStyle.Fill;
        _preserveTree.ForeColor = ModernUi.Text;
        fields.Controls.Add(_preserveTree, 1, 2);
        fields.SetColumnSpan(_preserveTree, 2);

        // Ligne de statut en bas du tableau de paramètres
        _status.Text = "Prêt.";
        _status.Dock = DockStyle.Fill;
        _status.ForeColor = ModernUi.Muted;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        // UpdateStatus, AddFolderPath and CreateArchive all write this same label, so whichever
        // runs last sets the visible text.
        fields.Controls.Add(_status, 0, 3);
        fields.SetColumnSpan(_status, 3);

        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0), BackColor = ModernUi.Background };
        root.Controls.Add(commands, 0, 4);
        var create = ModernUi.Action("Créer l'archive ZIP", true, 175); create.Click += (_, _) => CreateArchive();
        commands.Controls.Add(create);
    }

    private static Label LabelFor(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };

    private void BrowseFiles()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Tous les fichiers (*.*)|*.*",
            Multiselect = true,
            Title = "Sélectionner les fichiers à ajouter"
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            AddFiles(dlg.FileNames);
    }

    /// <summary>
    /// Keeps only paths that exist and are not already listed. A loose file's entry path is just
    /// its name, so it lands at the archive root even with the tree kept: C:\a\b.txt becomes
    /// "b.txt".
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(File.Exists))
        {
            if (!ContainsPath(path))
                _items.Items.Add(new ZipSourceItem(path, Path.GetFileName(path), Path.GetFileName(path)));
        }
        UpdateStatus();
    }

    private void BrowseFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choisissez le dossier à ajouter à l'archive",
            UseDescriptionForTitle = true
        };

        if (dlg.ShowDialog(this) == DialogResult.OK)
            AddFolderPath(dlg.SelectedPath);
    }

    /// <summary>
    /// Imports a folder recursively, prefixing each entry with the folder's own name: importing
    /// C:\Docs that holds Sub\x.txt gives entry "Docs\Sub\x.txt". If an exception is raised while
    /// empty folders are being checked, files added before it stay listed.
    /// </summary>
    private void AddFolderPath(string folder)
    {
        try
        {
            var rootFolderName = new DirectoryInfo(folder).Name;
            // Both listings are built up front, so an unreadable subfolder met during enumeration
            // fails the import before any item is added.
            var allFiles = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
            var allDirectories = Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories).ToList();
            var addedFiles = 0;
            var addedDirectories = 0;

            foreach (var file in allFiles)
            {
                if (ContainsPath(file))
                    continue;

                var relative = Path.GetRelativePath(folder, file);
                var entryPath = Path.Combine(rootFolderName, relative);
                _items.Items.Add(new ZipSourceItem(file, entryPath, entryPath));
                addedFiles++;
            }

            var emptyDirectories = new List<string>();
            // A folder with no files and no subfolders counts as an empty directory itself, so
            // importing it still yields one entry.
            if (allFiles.Count == 0 && allDirectories.Count == 0)
                emptyDirectories.Add(folder);

            foreach (var directory in allDirectories)
            {
                // A directory is empty only if it has neither files nor subfolders; a folder
                // holding only empty subfolders is not listed, but its leaves are, and their entry
                // paths recreate it in the archive.
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    emptyDirectories.Add(directory);
            }

            foreach (var directory in emptyDirectories)
            {
                if (ContainsPath(directory))
                    continue;

                // The root can only reach this loop when the imported folder was empty. Full paths
                // are compared without trailing separators to detect that case and yield an empty
                // relative path, giving the entry path rootFolderName instead of a "." segment.
                var relative = string.Equals(
                    Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : Path.GetRelativePath(folder, directory);

                var entryPath = string.IsNullOrWhiteSpace(relative)
                    ? rootFolderName
                    : Path.Combine(rootFolderName, relative);
                var displayName = "[Dossier vide] " + entryPath;
                // The trailing separator marks a directory entry; CreateArchive normalises it
                // again to a single '/'.
                _items.Items.Add(new ZipSourceItem(directory, entryPath + Path.DirectorySeparatorChar, displayName, isDirectory: true));
                addedDirectories++;
            }

            // The summary counts only what this import added, replacing the totals that
            // UpdateStatus would show.
            _status.Text = addedFiles == 0 && addedDirectories == 0
                ? "Aucun nouvel élément ajouté."
                : $"{addedFiles} fichier(s), {addedDirectories} dossier(s) vide(s) ajouté(s).";
            _status.ForeColor = ModernUi.Muted;
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Certains sous-dossiers ne sont pas accessibles. L'import a été interrompu.", "Création ZIP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex.ToString());
            MessageBox.Show(this, "Impossible d'importer ce dossier.\n\n" + ex.Message, "Création ZIP", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Compares normalised full paths case-insensitively, so one file reached through different
    /// spellings of its path is caught. File and folder items are checked against each other, and
    /// each call scans the whole list.
    /// </summary>
    private bool ContainsPath(string path) => _items.Items.Cast<ZipSourceItem>()
        .Any(x => string.Equals(Path.GetFullPath(x.FullPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    private void BrowseDestination()
    {
        // The dialog opens on the current destination only if that folder exists.
        using var dlg = new FolderBrowserDialog { Description = "Choisissez le dossier dans lequel enregistrer l'archive ZIP", UseDescriptionForTitle = true, SelectedPath = Directory.Exists(_destination.Text) ? _destination.Text : "" };
        if (dlg.ShowDialog(this) == DialogResult.OK) _destination.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Every failure, including the validation checks thrown as InvalidOperationException, goes to
    /// the catch block: it is logged, recorded in the history as "Erreur" and shown. Declining the
    /// overwrite prompt returns early and adds no history entry.
    /// </summary>
    private void CreateArchive()
    {
        var archivePath = "";
        var requestedArchiveName = _fileName.Text.Trim();
        // Counted before the try so the error record also has them; FileCount counts listed files,
        // including any later skipped because they no longer exist.
        var totalFileCount = _items.Items.Cast<ZipSourceItem>().Count(x => !x.IsDirectory);
        var totalDirectoryCount = _items.Items.Cast<ZipSourceItem>().Count(x => x.IsDirectory);
        try
        {
            // Un dossier vide est un élément valide uniquement lorsque la conservation
            // de l'arborescence est activée, sinon l'entrée serait aplatie en la racine du ZIP.
            if (totalFileCount == 0 && (!_preserveTree.Checked || totalDirectoryCount == 0))
                throw new InvalidOperationException("Ajoutez au moins un fichier ou un dossier vide avec conservation de l'arborescence.");

            // Only existing folders are accepted; the archive is never written into a folder this
            // method creates.
            var destination = _destination.Text.Trim();
            if (string.IsNullOrWhiteSpace(destination) || !Directory.Exists(destination))
                throw new InvalidOperationException("Choisissez un dossier d'enregistrement existant.");

            if (string.IsNullOrWhiteSpace(requestedArchiveName))
                throw new InvalidOperationException("Indiquez le nom de l'archive.");

            // The extension is added before the invalid-character check: "Rapport" becomes
            // "Rapport.zip", while "a.ZIP" is kept as is.
            if (!requestedArchiveName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                requestedArchiveName += ".zip";

            // Path separators are among the invalid file-name characters on Windows, so the name
            // cannot point into a subfolder of the destination.
            if (requestedArchiveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("Le nom de l'archive contient un caractère interdit.");

            archivePath = Path.Combine(destination, requestedArchiveName);
            // The existing file is deleted only after an explicit Yes, because ZipFile.Open in
            // Create mode fails when the target file already exists.
            if (File.Exists(archivePath))
            {
                var overwrite = MessageBox.Show(this, "Cette archive existe déjà. Voulez-vous la remplacer ?", "Création ZIP", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (overwrite != DialogResult.Yes) return;
                File.Delete(archivePath);
            }

            using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                // Shared by directory and file entries and compared case-insensitively, so names
                // that differ only in case are treated as the same entry.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var source in _items.Items.Cast<ZipSourceItem>())
                {
                    if (source.IsDirectory)
                    {
                        // Empty-folder items are skipped when the tree is not kept, since they
                        // would collapse to the archive root, and also when the folder has
                        // disappeared since import.
                        if (!_preserveTree.Checked || !Directory.Exists(source.FullPath))
                            continue;

                        // Separators become '/' with exactly one trailing slash, following the ZIP
                        // convention for directory entries: "Docs\Empty\" becomes "Docs/Empty/". A
                        // duplicate directory is written only once.
                        var directoryName = source.EntryPathWithTree.Replace('\\', '/').TrimEnd('/') + "/";
                        if (used.Add(directoryName))
                            archive.CreateEntry(directoryName);

                        continue;
                    }

                    // Files deleted after being listed are skipped silently, with no error.
                    if (!File.Exists(source.FullPath))
                        continue;

                    // Without the tree, two files with the same name from different folders
                    // request the same entry, and the second is renamed by MakeUniqueEntryName.
                    var requestedEntry = (_preserveTree.Checked ? source.EntryPathWithTree : Path.GetFileName(source.FullPath)).Replace('\\', '/');
                    var entryName = MakeUniqueEntryName(requestedEntry, used);
                    archive.CreateEntryFromFile(source.FullPath, entryName, CompressionLevel.Optimal);
                }
            }

            // Read after the using block has disposed the archive, so the size is that of the
            // finished file on disk.
            var archiveSize = new FileInfo(archivePath).Length;
            _config.LastZipDestination = destination;
            _store.Save(_config);
            // The history keeps the name with its .zip extension and the file count taken before
            // writing.
            _history.Add(new ZipCreationHistoryItem
            {
                Date = DateTime.Now,
                ArchiveName = requestedArchiveName,
                FileCount = totalFileCount,
                ArchiveSize = archiveSize,
                Result = "Réussie",
                OutputPath = archivePath,
                Message = ""
            });

            _status.Text = $"✓ Archive créée : {requestedArchiveName} — {FormatSize(archiveSize)}";
            _status.ForeColor = ModernUi.Success;
            AppLogger.Info($"Archive ZIP créée : {archivePath}");
            MessageBox.Show(this, "L'archive ZIP a été créée avec succès.\n\n" + archivePath, "Création ZIP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // archivePath is still empty here when validation failed before it was computed, so
            // the history record then has no location.
            AppLogger.Error($"Création ZIP : {ex}");
            _history.Add(new ZipCreationHistoryItem
            {
                Date = DateTime.Now,
                ArchiveName = requestedArchiveName,
                FileCount = totalFileCount,
                ArchiveSize = 0,
                Result = "Erreur",
                OutputPath = archivePath,
                Message = ex.Message
            });
            _status.Text = "✕ " + ex.Message;
            _status.ForeColor = ModernUi.Danger;
            MessageBox.Show(this, ex.Message, "Création ZIP", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The requested name is used if free; otherwise _2, _3 … are inserted before the extension in
    /// the same folder: if "Docs/a.txt" is taken, it tries "Docs/a_2.txt". After _9999 it throws an
    /// IOException, which CreateArchive records as an error.
    /// </summary>
    private static string MakeUniqueEntryName(string requested, HashSet<string> used)
    {
        if (used.Add(requested)) return requested;
        // GetDirectoryName can return backslashes on Windows, so separators are normalised again
        // to keep entry names consistent with the set.
        var directoryName = Path.GetDirectoryName(requested)?.Replace('\\', '/') ?? "";
        var name = Path.GetFileNameWithoutExtension(requested);
        var extension = Path.GetExtension(requested);
        for (var index = 2; index < 10000; index++)
        {
            var candidate = $"{name}_{index}{extension}";
            var entry = string.IsNullOrWhiteSpace(directoryName) ? candidate : directoryName.TrimEnd('/') + "/" + candidate;
            if (used.Add(entry)) return entry;
        }
        throw new IOException("Impossible de créer un nom unique dans l'archive pour " + requested + ".");
    }

    /// <summary>
    /// Totals are recomputed from the whole list on every call rather than tracked incrementally.
    /// </summary>
    private void UpdateStatus()
    {
        var fileCount = _items.Items.Cast<ZipSourceItem>().Count(x => !x.IsDirectory);
        var directoryCount = _items.Items.Cast<ZipSourceItem>().Count(x => x.IsDirectory);
        _status.Text = directoryCount > 0
            ? $"{fileCount} fichier(s), {directoryCount} dossier(s) vide(s) sélectionné(s)."
            : $"{fileCount} fichier(s) sélectionné(s).";
        _status.ForeColor = ModernUi.Muted;
    }

    /// <summary>
    /// An immutable list entry; ToString supplies the text the list box displays.
    /// </summary>
    private sealed class ZipSourceItem
    {
        public ZipSourceItem(string fullPath, string entryPathWithTree, string displayName, bool isDirectory = false)
        {
            FullPath = fullPath;
            EntryPathWithTree = entryPathWithTree;
            DisplayName = displayName;
            IsDirectory = isDirectory;
        }

        public string FullPath { get; }
        /// <summary>
        /// Used only when the tree is kept: it is the file name for loose files, or rootFolderName
        /// plus the relative path for imported folders.
        /// </summary>
        public string EntryPathWithTree { get; }
        public string DisplayName { get; }
        public bool IsDirectory { get; }

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Divides by 1024 at each step and shows up to two decimals in the current culture: 1 gives "1
    /// octet", 1536 gives "1.5 Ko", and Go is the largest unit.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} octet{(bytes > 1 ? "s" : "")}";
        double size = bytes / 1024d;
        if (size < 1024) return $"{size:0.##} Ko";
        size /= 1024d;
        if (size < 1024) return $"{size:0.##} Mo";
        size /= 1024d;
        return $"{size:0.##} Go";
    }

    /// <summary>
    /// The view is built once and reused; each call hides the main layout, brings the history to
    /// the front and reloads the grid.
    /// </summary>
    private void ShowHistory()
    {
        _historyView ??= BuildHistoryView();
        if (!Controls.Contains(_historyView))
            Controls.Add(_historyView);

        if (_mainView is not null)
            _mainView.Visible = false;

        _historyView.Visible = true;
        _historyView.BringToFront();
        RefreshHistoryView();
    }

    /// <summary>
    /// The back button hides this view without removing it from Controls, so ShowHistory can reuse
    /// it later.
    /// </summary>
    private Control BuildHistoryView()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            BackColor = ModernUi.Background
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        var header = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = ModernUi.Background };
        var back = ModernUi.Action("← Retour", false, 105);
        back.Click += (_, _) => { root.Visible = false; if (_mainView is not null) _mainView.Visible = true; };
        header.Controls.Add(back);
        header.Controls.Add(ModernUi.PageTitle("Historique des archives ZIP"));
        root.Controls.Add(header, 0, 0);

        // RefreshHistoryView finds the grid by this name; renaming it would make that refresh
        // quietly do nothing.
        var grid = new DataGridView
        {
            Name = "ZipHistoryGrid",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        ModernUi.Grid(grid);

        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", DataPropertyName = "Date" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Archive", DataPropertyName = "ArchiveName" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nombre de fichiers", DataPropertyName = "FileCount" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Taille", DataPropertyName = "ArchiveSize" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Résultat", DataPropertyName = "Result" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emplacement", DataPropertyName = "OutputPath" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Détail", DataPropertyName = "Message" });
        // Only the ArchiveSize column is reformatted, and only when its value is a long; every
        // other cell keeps the default formatting.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            var column = grid.Columns[e.ColumnIndex];
            if (column.DataPropertyName != nameof(ZipCreationHistoryItem.ArchiveSize))
                return;

            if (e.Value is long value)
            {
                e.Value = FormatSize(value);
                e.FormattingApplied = true;
            }
        };
        root.Controls.Add(grid, 0, 1);

        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
        var openArchive = ModernUi.Action("Ouvrir l'archive", true, 145);
        openArchive.Click += (_, _) =>
        {
            // Does nothing when no row is current or the archive file is no longer on disk.
            if (grid.CurrentRow?.DataBoundItem is not ZipCreationHistoryItem item || !File.Exists(item.OutputPath))
                return;

            Process.Start(new ProcessStartInfo(item.OutputPath) { UseShellExecute = true });
        };
        var openFolder = ModernUi.Action("Ouvrir le dossier", false, 155);
        openFolder.Click += (_, _) =>
        {
            if (grid.CurrentRow?.DataBoundItem is not ZipCreationHistoryItem item)
                return;

            var folder = Path.GetDirectoryName(item.OutputPath);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            // The folder path is wrapped in quotes so Explorer receives a path with spaces as a
            // single argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        };
        var clear = ModernUi.Action("Vider l'historique", false, 155);
        clear.Click += (_, _) =>
        {
            // Asks for confirmation before the store is cleared, then reloads the grid so it shows
            // the empty history.
            if (MessageBox.Show("Supprimer tout l'historique des archives ZIP ?", "Historique", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _history.Clear();
            RefreshHistoryView();
        };
        commands.Controls.Add(openArchive);
        commands.Controls.Add(openFolder);
        commands.Controls.Add(clear);
        root.Controls.Add(commands, 0, 2);

        return root;
    }

    private void RefreshHistoryView()
    {
        // Does nothing until the history view has been built by ShowHistory.
        if (_historyView is null)
            return;

        var grid = _historyView.Controls.Find("ZipHistoryGrid", true).FirstOrDefault() as DataGridView;
        if (grid is null)
            return;

        // Clearing DataSource first makes the grid rebind even if the store returns the same
        // collection instance.
        grid.DataSource = null;
        grid.DataSource = _history.ReadAll();
    }
}
