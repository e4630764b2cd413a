/*
 * Exercises Migration's game-directory lookup, instance-pair checks and Transfer against throwaway
 * instance trees under a unique temp root that Dispose deletes. Tests build files with Write, call
 * Migration, then compare contents with Read. The Transfer tests use the progress callback to
 * interfere mid-run, either by occupying a backup path so an install fails or by adding a file to
 * the new instance, and then check that everything was put back.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ObdaZo
{
public sealed class MigrationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test gets its own GUID-named root and
    /// no files are shared.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "xaero-transfer-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    void Write(string relative, string text)
    {
        string path = Path.Combine(root, relative);
        // CreateDirectory makes any missing parent folders and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    string Read(string relative)
    {
        return File.ReadAllText(Path.Combine(root, relative));
    }

    // An old Prism instance with all three kinds of data, and a new one with its own map and JEI bookmarks.
    void MakeInstances()
    {
        Write("old/minecraft/xaero/world-map/region.zip", "old map");
        Write("old/minecraft/xaero/minimap/waypoints.txt", "old waypoints");
        Write("old/minecraft/config/jei/bookmarks.json", "old json");
        Write("old/minecraft/config/jei/world/server/bookmarks.ini", "old ini");
        Write("old/minecraft/quickskin/uploads/skin.png", "old skin");
        Write("old/minecraft/quickskin_cache/cache.bin", "old cache");
        Write("old/minecraft/config/quickskin-client.json", "old client");
        // The new instance has a map and JEI bookmarks but no minimap or skin data, so only those
        // two kinds should get backups.
        Write("new/minecraft/xaero/world-map/region.zip", "new map");
        Write("new/minecraft/config/jei/bookmarks.json", "new json");
    }

    [Fact]
    public void ResolveGameDirectoryFindsTheMinecraftFolder()
    {
        // The launcher layout keeps options.txt inside .minecraft, while the plain layout has it
        // at the top level; both should resolve to the folder holding options.txt.
        Write("prism/.minecraft/options.txt", "");
        Write("plain/options.txt", "");
        Directory.CreateDirectory(Path.Combine(root, "empty"));

        Assert.Equal(Path.Combine(root, "prism", ".minecraft"), Migration.ResolveGameDirectory(Path.Combine(root, "prism")));
        // The trailing slash must not appear in the result, or the equality check fails.
        Assert.Equal(Path.Combine(root, "plain"), Migration.ResolveGameDirectory(Path.Combine(root, "plain") + "/"));
        Assert.Throws<IOException>(() => Migration.ResolveGameDirectory(Path.Combine(root, "empty")));
        Assert.Throws<IOException>(() => Migration.ResolveGameDirectory(Path.Combine(root, "missing")));
    }

    [Fact]
    public void ValidatePairRefusesOverlapMissingDataAndLinks()
    {
        MakeInstances();
        string old = Path.Combine(root, "old", "minecraft");
        string fresh = Path.Combine(root, "new", "minecraft");
        // A valid pair must pass without throwing.
        Migration.ValidatePair(old, fresh);

        // Pairing a folder with itself, or with a folder nested inside it, is refused.
        Assert.Throws<IOException>(() => Migration.ValidatePair(old, old));
        Assert.Throws<IOException>(() => Migration.ValidatePair(Path.Combine(root, "old"), old));

        Write("bare/options.txt", "");
        // A folder with options.txt but no Xaero data is not accepted as a source.
        Assert.Throws<IOException>(() => Migration.ValidatePair(Path.Combine(root, "bare"), fresh));

        Directory.CreateDirectory(Path.Combine(root, "odd", "xaero", "other"));
        // A xaero folder that holds only an unknown subfolder still counts as missing data.
        Assert.Throws<IOException>(() => Migration.ValidatePair(Path.Combine(root, "odd"), fresh));

        Process.Start("ln", "-s \"" + old + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();
        Assert.True(Directory.Exists(Path.Combine(root, "link", "xaero")));
        Assert.Throws<IOException>(() => Migration.ValidatePair(Path.Combine(root, "link"), fresh));
    }

    [Fact]
    public void TransferMovesDataAndKeepsBackups()
    {
        MakeInstances();
        string fresh = Path.Combine(root, "new", "minecraft");

        // Instance roots are passed instead of game folders, and a null callback must be allowed.
        TransferResult result = Migration.Transfer(Path.Combine(root, "old"), Path.Combine(root, "new"), null);

        Assert.Equal(fresh, result.GameDirectory);
        // Seven is every old file: two Xaero, two JEI (RecipeFileCount) and three skin files
        // (SkinFileCount).
        Assert.Equal(7, result.FileCount);
        Assert.Equal(2, result.RecipeFileCount);
        Assert.Equal(3, result.SkinFileCount);
        Assert.Equal("old map", Read("new/minecraft/xaero/world-map/region.zip"));
        Assert.Equal("old waypoints", Read("new/minecraft/xaero/minimap/waypoints.txt"));
        Assert.Equal("old json", Read("new/minecraft/config/jei/bookmarks.json"));
        Assert.Equal("old ini", Read("new/minecraft/config/jei/world/server/bookmarks.ini"));
        Assert.Equal("old skin", Read("new/minecraft/quickskin/uploads/skin.png"));
        Assert.Equal("old cache", Read("new/minecraft/quickskin_cache/cache.bin"));
        Assert.Equal("old client", Read("new/minecraft/config/quickskin-client.json"));
        Assert.Equal("new map", File.ReadAllText(Path.Combine(result.BackupDirectory, "world-map", "region.zip")));
        Assert.Equal("new json", File.ReadAllText(Path.Combine(result.RecipeBackupDirectory, "config", "jei", "bookmarks.json")));
        // No backup directory is expected because the new instance had no skin data to replace.
        Assert.Null(result.SkinBackupDirectory);
        Assert.Empty(Directory.GetDirectories(fresh, ".xaero-transfer-*"));
        Assert.False(File.Exists(Path.Combine(fresh, ".xaero-transfer.lock")));
        // The source is copied, not moved.
        Assert.Equal("old map", Read("old/minecraft/xaero/world-map/region.zip"));
    }

    [Fact]
    public void TransferRollsBackWhenAnInstallFails()
    {
        MakeInstances();
        string fresh = Path.Combine(root, "new", "minecraft");
        bool blocked = false;

        Assert.ThrowsAny<IOException>(() => Migration.Transfer(Path.Combine(root, "old"), fresh, message =>
        {
            // The blocked flag makes the interference happen only on the first matching message.
            if (blocked || message != "Установка перенесённых данных…") return;
            blocked = true;
            // The map is installed; the JEI bookmarks come next: take their backup place first.
            string stamp = Path.GetFileName(Directory.GetDirectories(fresh, "xaero-backup-*")[0]).Substring("xaero-backup-".Length);
            Write(Path.Combine(fresh, "jei-bookmarks-backup-" + stamp, "config", "jei", "bookmarks.json"), "in the way");
        }));

        Assert.True(blocked);
        // Rollback restores the new map, removes the installed minimap, drops the backup folder,
        // keeps the new JEI file and never installs skin data.
        Assert.Equal("new map", Read("new/minecraft/xaero/world-map/region.zip"));
        Assert.False(Directory.Exists(Path.Combine(fresh, "xaero", "minimap")));
        Assert.Empty(Directory.GetDirectories(fresh, "xaero-backup-*"));
        Assert.Equal("new json", Read("new/minecraft/config/jei/bookmarks.json"));
        Assert.False(File.Exists(Path.Combine(fresh, "quickskin_cache", "cache.bin")));
    }

    [Fact]
    public void TransferStopsWhenTheNewInstanceChanges()
    {
        MakeInstances();
        string fresh = Path.Combine(root, "new", "minecraft");

        IOException error = Assert.Throws<IOException>(() => Migration.Transfer(Path.Combine(root, "old"), fresh, message =>
        {
            // The file added during copying must trigger the instance-changed error before
            // anything is installed.
            if (message == "Копирование карты и меток…") Write("new/minecraft/xaero/minimap/added.txt", "game wrote this");
        }));

        Assert.Equal("Данные новой сборки изменились во время переноса.", error.Message);
        Assert.Equal("new map", Read("new/minecraft/xaero/world-map/region.zip"));
        Assert.Equal("new json", Read("new/minecraft/config/jei/bookmarks.json"));
        Assert.False(File.Exists(Path.Combine(fresh, "config", "quickskin-client.json")));
        Assert.Empty(Directory.GetDirectories(fresh, "xaero-backup-*"));
    }
}
}
