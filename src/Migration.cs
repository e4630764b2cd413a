/*
 * Copies Xaero map data, JEI bookmark files and Quick Skin files from one Minecraft game folder
 * into another, and supplies a panel for picking those folders. Transfer resolves and validates
 * both folders, then holds a lock file in the target while TransferLocked works. TransferLocked
 * stages SHA-256-verified copies, checks that the target has not changed since it was hashed,
 * moves existing target data into stamped backup folders and moves the staged data into place. If
 * a step fails, installed data is removed and backups are moved back in reverse order before the
 * exception is rethrown. DropArea accepts a folder by drop or dialog, resolves it with
 * ResolveGameDirectory and raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace ObdaZo
{
/// <summary>
/// Summary returned by Transfer; each backup directory field is null when no item of that kind had
/// existing target data to move aside.
/// </summary>
public sealed class TransferResult
{
    public string GameDirectory;
    public string BackupDirectory;
    /// <summary>
    /// Number of source files hashed during the precheck across all items, so bookmark and skin
    /// files are included along with the map files.
    /// </summary>
    public int FileCount;
    public string RecipeBackupDirectory;
    public int RecipeFileCount;
    public string SkinBackupDirectory;
    public int SkinFileCount;
}

public static class Migration
{
    /// <summary>
    /// Produces an absolute path with trailing separators removed, so "C:\Games\Pack\" becomes
    /// "C:\Games\Pack"; Within and the Substring calls in BookmarkPaths and SkinPaths depend on
    /// this form.
    /// </summary>
    static string Normalize(string path)
    {
        return Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Accepts either the game folder itself or an instance folder that contains one; a "minecraft"
    /// child is preferred over ".minecraft", so selecting "D:\Inst\Pack" containing "minecraft"
    /// returns "D:\Inst\Pack\minecraft".
    /// </summary>
    public static string ResolveGameDirectory(string selected)
    {
        if (String.IsNullOrWhiteSpace(selected) || !Directory.Exists(selected))
        {
            throw new IOException("Выберите существующую папку с игрой.");
        }

        string root = Normalize(selected);
        string[] children = { "minecraft", ".minecraft" };
        foreach (string child in children)
        {
            if (Directory.Exists(Path.Combine(root, child))) return Normalize(Path.Combine(root, child));
        }

        // With no such child, the folder itself counts as a game folder only if it holds an xaero
        // or mods folder or an options.txt file.
        if (Directory.Exists(Path.Combine(root, "xaero")) ||
            Directory.Exists(Path.Combine(root, "mods")) ||
            File.Exists(Path.Combine(root, "options.txt"))) return root;

        throw new IOException("Не найдена папка Minecraft. Выберите папку instance Prism или её папку minecraft.");
    }

    /// <summary>
    /// Case-insensitive containment test on normalized paths; appending the separator keeps "C:\A"
    /// from matching "C:\AB" while still matching "C:\A\B".
    /// </summary>
    static bool Within(string path, string parent)
    {
        return path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects identical or nested folders, symbolic-link ancestors, a source with nothing to move,
    /// an xaero folder with neither known subfolder, and a target whose xaero is a file.
    /// BookmarkPaths and SkinPaths also throw on links or wrong entry types inside the source.
    /// </summary>
    public static void ValidatePair(string source, string target)
    {
        source = Normalize(source);
        target = Normalize(target);
        if (Within(source, target) || Within(target, source))
        {
            throw new IOException("Старая и новая папки должны быть разными и не находиться друг внутри друга.");
        }
        CheckDirectoryChain(source);
        CheckDirectoryChain(target);

        string xaero = Path.Combine(source, "xaero");
        if (!Directory.Exists(xaero) && BookmarkPaths(source).Count == 0 && SkinPaths(source).Count == 0) throw new IOException("В старой сборке нет карты Xaero, закладок JEI или данных Quick Skin.");
        if (Directory.Exists(xaero) && !Directory.Exists(Path.Combine(xaero, "world-map")) &&
            !Directory.Exists(Path.Combine(xaero, "minimap")))
        {
            throw new IOException("В папке xaero не найдены world-map или minimap.");
        }
        if (File.Exists(Path.Combine(target, "xaero")))
        {
            throw new IOException("В новой сборке xaero является файлом, а не папкой.");
        }
    }

    /// <summary>
    /// Walks from the path up to the drive root and throws on the first existing ancestor that is a
    /// reparse point; ancestors that do not exist yet are skipped, so an uncreated destination
    /// parent passes.
    /// </summary>
    static void CheckDirectoryChain(string path)
    {
        for (DirectoryInfo item = new DirectoryInfo(path); item != null; item = item.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Папки по символическим ссылкам не поддерживаются. Выберите обычную папку игры.");
            }
        }
    }

    /// <summary>
    /// Rejects a single file or directory that is a reparse point; File.GetAttributes reads
    /// attributes for both kinds of entry.
    /// </summary>
    static void CheckEntry(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("В переносимых данных обнаружена ссылка: " + path);
        }
    }

    /// <summary>
    /// Collects full paths of all files in the tree depth-first, sorted case-insensitively, and
    /// throws on any reparse point. Directories are not listed, so a tree containing only empty
    /// folders yields a count of zero.
    /// </summary>
    static List<string> Scan(string root)
    {
        List<string> files = new List<string>();
        ScanDirectory(root, files);
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    static void ScanDirectory(string root, List<string> files)
    {
        CheckEntry(root);
        foreach (string file in Directory.GetFiles(root))
        {
            CheckEntry(file);
            files.Add(file);
        }

        foreach (string directory in Directory.GetDirectories(root))
        {
            ScanDirectory(directory, files);
        }
    }

    /// <summary>
    /// Opens the file with FileShare.None, so the hash is taken while no other handle can share the
    /// file, and opening fails if another handle already has it open.
    /// </summary>
    static byte[] Hash(string path)
    {
        using (FileStream input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.None))
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(input);
        }
    }

    /// <summary>
    /// Byte-by-byte digest comparison; the length check first keeps the loop from indexing past the
    /// shorter array.
    /// </summary>
    static bool Equal(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Recursively copies a tree. FileMode.CreateNew makes the copy fail instead of overwriting a
    /// file that already exists at the destination. Each source file is hashed through the same
    /// exclusive handle that was copied and then compared with a fresh hash of the written file.
    /// Progress is reported once per file.
    /// </summary>
    static void CopyDirectory(string source, string target, Action<string> progress)
    {
        CheckEntry(source);
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            CheckEntry(file);
            string destination = Path.Combine(target, Path.GetFileName(file));
            byte[] first;
            using (FileStream input = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.None))
            using (FileStream output = new FileStream(
                destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                // CopyTo leaves the stream at its end; without rewinding, the hash would cover
                // zero bytes and would never match the copy.
                input.Position = 0;
                using (SHA256 sha = SHA256.Create())
                {
                    first = sha.ComputeHash(input);
                }
            }
            if (!Equal(first, Hash(destination)))
            {
                throw new IOException("Не удалось проверить копию: " + file);
            }
            if (progress != null) progress("Копирование карты и меток…");
        }

        foreach (string directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)), progress);
        }
    }

    /// <summary>
    /// Runs in this order: resolve, validate, lock, transfer. The lock is opened without sharing,
    /// so a second concurrent Transfer into the same target fails to open it. DeleteOnClose removes
    /// the lock file when the using block exits, including when TransferLocked throws.
    /// </summary>
    public static TransferResult Transfer(string source, string target, Action<string> progress)
    {
        source = ResolveGameDirectory(source);
        target = ResolveGameDirectory(target);
        ValidatePair(source, target);

        using (FileStream gameLock = new FileStream(
            Path.Combine(target, ".xaero-transfer.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
        {
            return TransferLocked(source, target, progress);
        }
    }

    /// <summary>
    /// One unit to move: the whole xaero directory, or a single bookmark or skin file. HadData and
    /// Before record the target's state at precheck time. MovedBackup and Installed record how far
    /// installation got, so rollback undoes exactly those steps.
    /// </summary>
    sealed class Item
    {
        public string Source, Destination, Stage, Backup;
        public bool Directory, HadData, MovedBackup, Installed;
        public Dictionary<string, byte[]> Before = new Dictionary<string, byte[]>(
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds bookmarks.json or bookmarks.ini at any depth under config/jei and returns paths
    /// relative to the game folder.
    /// </summary>
    static List<string> BookmarkPaths(string game)
    {
        string directory = Path.Combine(game, "config", "jei");
        List<string> paths = new List<string>();
        if (!Directory.Exists(directory)) return paths;
        CheckDirectoryChain(directory);
        foreach (string file in Scan(directory))
        {
            if (Path.GetFileName(file).Equals("bookmarks.json", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(file).Equals("bookmarks.ini", StringComparison.OrdinalIgnoreCase))
            {
                // Relies on game having no trailing separator; the extra character skips the
                // separator, so "C:\G\config\jei\bookmarks.ini" with game "C:\G" becomes
                // "config\jei\bookmarks.ini".
                paths.Add(file.Substring(game.Length + 1));
            }
        }
        return paths;
    }

    /// <summary>
    /// Returns relative paths for every file under the two skin folders plus three named config
    /// files. It throws when an expected folder is a file or a config name is a folder, instead of
    /// silently skipping them.
    /// </summary>
    static List<string> SkinPaths(string game)
    {
        List<string> paths = new List<string>();
        string[] directories = { "quickskin/uploads", "quickskin_cache" };
        foreach (string directory in directories)
        {
            string root = Path.Combine(game, directory);
            if (File.Exists(root)) throw new IOException("Каталог Quick Skin является файлом: " + root);
            if (!Directory.Exists(root)) continue;
            CheckDirectoryChain(root);
            foreach (string file in Scan(root)) paths.Add(file.Substring(game.Length + 1));
        }
        string[] names = { "quickskin-client.json", "quickskin_preferences.json", "skin-preferences.json" };
        foreach (string name in names)
        {
            string file = Path.Combine(game, "config", name);
            if (Directory.Exists(file)) throw new IOException("Файл настроек Quick Skin является папкой: " + file);
            if (File.Exists(file))
            {
                CheckDirectoryChain(Path.GetDirectoryName(file));
                CheckEntry(file);
                paths.Add(file.Substring(game.Length + 1));
            }
        }
        return paths;
    }

    /// <summary>
    /// Gives the files an item covers: the recursive sorted list for a directory item, or the
    /// single path after a reparse check for a file item.
    /// </summary>
    static List<string> ItemFiles(string path, bool directory)
    {
        if (directory) return Scan(path);
        CheckEntry(path);
        List<string> files = new List<string>();
        files.Add(path);
        return files;
    }

    /// <summary>
    /// Creates missing parent folders, refuses to overwrite an existing target, and verifies the
    /// copy by reopening and hashing both files separately.
    /// </summary>
    static void CopyFile(string source, string target)
    {
        CheckEntry(source);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None))
        using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            input.CopyTo(output);
        }
        if (!Equal(Hash(source), Hash(target))) throw new IOException("Не удалось проверить копию: " + source);
    }

    static TransferResult TransferLocked(string source, string target, Action<string> progress)
    {
        // Local time to the second plus eight hex digits of a new GUID, so two runs within the
        // same second still get distinct stage and backup names.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
            Guid.NewGuid().ToString("N").Substring(0, 8);
        string stage = Path.Combine(target, ".xaero-transfer-" + stamp);
        string backup = Path.Combine(target, "xaero-backup-" + stamp);
        string recipeBackup = Path.Combine(target, "jei-bookmarks-backup-" + stamp);
        string skinBackup = Path.Combine(target, "quickskin-backup-" + stamp);
        List<Item> items = new List<Item>();
        string sourceMaps = Path.Combine(source, "xaero");
        // xaero becomes an item only if its tree holds at least one file, so an xaero folder with
        // only empty subfolders is skipped.
        if (Directory.Exists(sourceMaps) && Scan(sourceMaps).Count > 0)
        {
            // Backup is the xaero-backup folder itself, so an existing target xaero folder is
            // renamed to it as a whole.
            items.Add(new Item { Source = sourceMaps, Destination = Path.Combine(target, "xaero"),
                Stage = Path.Combine(stage, "xaero"), Backup = backup, Directory = true });
        }
        List<string> recipePaths = BookmarkPaths(source);
        foreach (string relative in recipePaths)
        {
            // Each file item is mirrored by its relative path under the stage folder and under its
            // kind's backup folder, keeping the folder structure.
            items.Add(new Item { Source = Path.Combine(source, relative),
                Destination = Path.Combine(target, relative),
                Stage = Path.Combine(stage, relative), Backup = Path.Combine(recipeBackup, relative), Directory = false });
        }
        List<string> skinPaths = SkinPaths(source);
        foreach (string relative in skinPaths)
        {
            items.Add(new Item { Source = Path.Combine(source, relative),
                Destination = Path.Combine(target, relative),
                Stage = Path.Combine(stage, relative), Backup = Path.Combine(skinBackup, relative), Directory = false });
        }
        // Reachable even after ValidatePair passed, when the source xaero folder exists but
        // contains no files and there are no bookmark or skin files.
        if (items.Count == 0) throw new IOException("В старой сборке нет сохранённых данных Xaero, закладок JEI или Quick Skin.");

        int fileCount = 0;
        foreach (Item item in items)
        {
            // Precheck, before anything is written: reject type conflicts at the destination,
            // record whether target data exists, and snapshot hashes of existing target files.
            CheckDirectoryChain(Path.GetDirectoryName(item.Destination));
            if ((item.Directory && File.Exists(item.Destination)) || (!item.Directory && Directory.Exists(item.Destination))) throw new IOException("Несовместимый путь назначения: " + item.Destination);
            item.HadData = item.Directory ? Directory.Exists(item.Destination) : File.Exists(item.Destination);
            foreach (string path in ItemFiles(item.Source, item.Directory))
            {
                // The hash is discarded; it confirms that every source file can be opened
                // exclusively and read, and it counts the file for the result.
                Hash(path); fileCount++;
            }
            if (item.HadData)
            {
                foreach (string path in ItemFiles(item.Destination, item.Directory)) item.Before.Add(path, Hash(path));
            }
        }

        try
        {
            // Staging phase: only the stage folder is written, so a failure here leaves the
            // target's data untouched, and the finally block removes the stage.
            foreach (Item item in items)
            {
                if (item.Directory) CopyDirectory(item.Source, item.Stage, progress);
                else
                {
                    CopyFile(item.Source, item.Stage);
                    if (progress != null) progress("Копирование закладок JEI и скинов…");
                }
            }
            if (progress != null) progress("Проверка и сохранение резервных копий…");
            // Recheck phase: aborts if a destination appeared, vanished, changed type, or gained,
            // lost or altered files since the precheck. For example, HadData false but a
            // bookmarks.json created meanwhile makes exists true and throws.
            foreach (Item item in items)
            {
                CheckDirectoryChain(Path.GetDirectoryName(item.Destination));
                bool exists = item.Directory ? Directory.Exists(item.Destination) : File.Exists(item.Destination);
                if (exists != item.HadData || (item.Directory ? File.Exists(item.Destination) : Directory.Exists(item.Destination)))
                {
                    throw new IOException("Данные новой сборки изменились во время переноса.");
                }
                if (exists)
                {
                    List<string> current = ItemFiles(item.Destination, item.Directory);
                    if (current.Count != item.Before.Count) throw new IOException("Данные новой сборки изменились во время переноса.");
                    foreach (string path in current)
                    {
                        if (!item.Before.ContainsKey(path) || !Equal(item.Before[path], Hash(path))) throw new IOException("Данные новой сборки изменились во время переноса.");
                    }
                }
            }

            // Install phase: for each item, the existing data is moved to its backup and then the
            // staged data is moved in. Each flag is set immediately after its move so rollback
            // knows what actually happened.
            foreach (Item item in items)
            {
                if (item.HadData)
                {
                    // Needed because recipe and skin backups mirror nested relative folders that
                    // do not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Backup));
                    if (item.Directory) Directory.Move(item.Destination, item.Backup);
                    else File.Move(item.Destination, item.Backup);
                    item.MovedBackup = true;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination));
                if (item.Directory) Directory.Move(item.Stage, item.Destination);
                else File.Move(item.Stage, item.Destination);
                item.Installed = true;
                if (progress != null) progress("Установка перенесённых данных…");
            }

            // A backup directory exists only if at least one item of that kind had data moved into
            // it, so the other fields come back null.
            return new TransferResult {
                GameDirectory = target,
                BackupDirectory = Directory.Exists(backup) ? backup : null,
                RecipeBackupDirectory = Directory.Exists(recipeBackup) ? recipeBackup : null,
                SkinBackupDirectory = Directory.Exists(skinBackup) ? skinBackup : null,
                FileCount = fileCount,
                RecipeFileCount = recipePaths.Count,
                SkinFileCount = skinPaths.Count,
            };
        }
        catch
        {
            // Rolls back in reverse order: removes installed data, then returns the backup. An
            // item whose backup was moved but whose stage was not installed only gets its backup
            // moved back. The bare throw rethrows the original exception.
            for (int index = items.Count - 1; index >= 0; index--)
            {
                Item item = items[index];
                if (item.Installed)
                {
                    if (item.Directory) Directory.Delete(item.Destination, true);
                    else File.Delete(item.Destination);
                }
                if (item.MovedBackup)
                {
                    if (item.Directory) Directory.Move(item.Backup, item.Destination);
                    else File.Move(item.Backup, item.Destination);
                }
            }
            throw;
        }
        finally
        {
            // Runs after both success and failure; deletion errors are swallowed so they cannot
            // replace the result or the original exception.
            if (Directory.Exists(stage))
            {
                try { Directory.Delete(stage, true); } catch { }
            }
        }
    }
}

/// <summary>
/// Panel that accepts one folder by drag-and-drop or a folder dialog, shows the resolved path, and
/// draws a dashed grey border that turns solid blue on an acceptable drag or after a selection.
/// </summary>
public sealed class DropArea : System.Windows.Forms.Panel
{
    readonly System.Windows.Forms.Label title;
    readonly System.Windows.Forms.Label hint;
    readonly System.Windows.Forms.Label pathLabel;
    /// <summary>
    /// True while an acceptable drag is over any surface; OnPaint reads it to choose the border
    /// style.
    /// </summary>
    bool hover;

    /// <summary>
    /// Null until a folder resolves; holds the ResolveGameDirectory result, which can be a
    /// minecraft subfolder of what the user picked.
    /// </summary>
    public string SelectedPath;
    public event EventHandler SelectionChanged;

    public DropArea(string heading, string description)
    {
        AllowDrop = true;
        Cursor = System.Windows.Forms.Cursors.Hand;
        BackColor = System.Drawing.Color.White;
        Padding = new System.Windows.Forms.Padding(3);

        title = new System.Windows.Forms.Label();
        title.Text = heading;
        title.Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold);
        title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        title.Dock = System.Windows.Forms.DockStyle.Top;
        title.Height = 90;
        title.Padding = new System.Windows.Forms.Padding(18, 18, 18, 0);

        hint = new System.Windows.Forms.Label();
        hint.Text = description + "\n\nПеретащите папку сюда\nили нажмите, чтобы выбрать";
        hint.Font = new System.Drawing.Font("Segoe UI", 10);
        hint.ForeColor = System.Drawing.Color.FromArgb(85, 99, 120);
        hint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        hint.Dock = System.Windows.Forms.DockStyle.Fill;

        pathLabel = new System.Windows.Forms.Label();
        pathLabel.Text = "Папка не выбрана";
        pathLabel.Font = new System.Drawing.Font("Segoe UI", 9);
        pathLabel.ForeColor = System.Drawing.Color.FromArgb(85, 99, 120);
        pathLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        pathLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
        pathLabel.Height = 76;
        pathLabel.Padding = new System.Windows.Forms.Padding(18);
        pathLabel.AutoEllipsis = true;

        // The Fill label is added first so docking lays out the Top and Bottom labels before it,
        // and it takes only the space left between them.
        Controls.Add(hint);
        Controls.Add(pathLabel);
        Controls.Add(title);

        // Handlers go on every label as well as the panel, because the docked labels cover the
        // panel and would otherwise receive the clicks and drops themselves.
        System.Windows.Forms.Control[] surfaces = { this, title, hint, pathLabel };
        foreach (System.Windows.Forms.Control surface in surfaces)
        {
            surface.AllowDrop = true;
            surface.Click += Choose;
            surface.DragEnter += EnterDrop;
            surface.DragLeave += delegate { hover = false; Invalidate(); };
            surface.DragDrop += Drop;
        }
    }

    void Choose(object sender, EventArgs e)
    {
        using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.Description = "Выберите папку instance Prism или папку minecraft";
            dialog.ShowNewFolderButton = false;
            if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) SelectPath(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Allows a drop only for exactly one existing directory; several items or a file get no effect
    /// and no hover highlight.
    /// </summary>
    void EnterDrop(object sender, System.Windows.Forms.DragEventArgs e)
    {
        string[] paths = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];
        e.Effect = paths != null && paths.Length == 1 && Directory.Exists(paths[0])
            ? System.Windows.Forms.DragDropEffects.Copy
            : System.Windows.Forms.DragDropEffects.None;
        hover = e.Effect != System.Windows.Forms.DragDropEffects.None;
        Invalidate();
    }

    void Drop(object sender, System.Windows.Forms.DragEventArgs e)
    {
        hover = false;
        Invalidate();
        string[] paths = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];
        // Repeats the drag-enter check, so only a single existing directory reaches SelectPath.
        if (paths != null && paths.Length == 1 && Directory.Exists(paths[0])) SelectPath(paths[0]);
    }

    /// <summary>
    /// On failure, the message box shows the resolution error, and the previous selection, labels
    /// and border stay unchanged; SelectionChanged fires only after a successful resolve.
    /// </summary>
    void SelectPath(string selected)
    {
        try
        {
            SelectedPath = Migration.ResolveGameDirectory(selected);
            pathLabel.Text = SelectedPath;
            hint.Text = "Папка выбрана\n\nНажмите или перетащите другую папку,\nчтобы изменить выбор";
            Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(this, ex.Message,
                "Не удалось выбрать папку", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        using (System.Drawing.Pen pen = new System.Drawing.Pen(hover || SelectedPath != null
            ? System.Drawing.Color.FromArgb(37, 99, 235) : System.Drawing.Color.FromArgb(185, 197, 216), 2))
        {
            pen.DashStyle = hover || SelectedPath != null ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dash;
            // A 2-pixel pen on a rectangle inset by 1 and sized Width-3 by Height-3 keeps the
            // whole border inside the client area.
            e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
        }
    }
}
}
