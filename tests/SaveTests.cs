/*
 * Checks SaveManager's backup and verify, restore, switching between save sets, and ZIP export and
 * import. The temporary live folder holds two collection files (char1.sav, slots.idx) and two
 * other files (Player.log, steam_autocloud.vdf) that the tests expect to stay untouched.
 */
using System.IO.Compression;

namespace Renrozo.ModManager.Tests;

public class SaveTests
{
    /// <summary>
    /// The slot text goes into char1.sav so tests can tell snapshots apart by content. A separate
    /// data folder under saves keeps snapshots out of the live folder.
    /// </summary>
    private static SaveManager Saves(TempGame temp, string slot = "one")
    {
        temp.Write("live/char1.sav", slot);
        temp.Write("live/slots.idx", "index " + slot);
        temp.Write("live/Player.log", "log");
        temp.Write("live/steam_autocloud.vdf", "vdf");
        return new SaveManager(Path.Combine(temp.Root, "saves"), Path.Combine(temp.Root, "live"));
    }

    private static string Live(TempGame temp, string name) => File.ReadAllText(Path.Combine(temp.Root, "live", name));

    [Fact]
    public void BackupHoldsTheLiveCollectionAndADamagedFileFailsVerify()
    {
        using var temp = new TempGame();
        var saves = Saves(temp);
        var backup = saves.Backup("Manual", "Current list");
        Assert.Equal(["char1.sav", "slots.idx"], backup.Files.Select(f => f.Name).Order());
        Assert.Equal(backup.Id, Assert.Single(saves.Snapshots()).Id);
        saves.Verify(saves.ReadSnapshot(backup.Id));
        // 'two' has the same three-byte length as 'one', so only the SHA-256 comparison in Verify
        // catches the change.
        File.WriteAllText(Path.Combine(saves.DataDirectory, "snapshots", backup.Id, "char1.sav"), "two");
        Assert.Throws<InvalidDataException>(() => saves.Verify(backup));
    }

    [Fact]
    public void RestoreReplacesOnlyTheSavesAndBacksUpTheLiveOnesFirst()
    {
        using var temp = new TempGame();
        var saves = Saves(temp);
        var backup = saves.Backup("First", null);
        temp.Write("live/char1.sav", "two");
        temp.Write("live/char2.sav", "new");
        temp.Write("live/Player.log", "later log");
        saves.Restore(backup);
        Assert.Equal("one", Live(temp, "char1.sav"));
        Assert.False(File.Exists(Path.Combine(temp.Root, "live", "char2.sav")));
        Assert.Equal(("later log", "vdf"), (Live(temp, "Player.log"), Live(temp, "steam_autocloud.vdf")));
        // Snapshots orders newest first, so index 0 is the backup that Restore took of the live
        // files, including char2.sav, just before replacing them.
        var before = saves.Snapshots()[0];
        Assert.NotEqual(backup.Id, before.Id);
        Assert.Equal(["char1.sav", "char2.sav", "slots.idx"], before.Files.Select(f => f.Name).Order());
    }

    [Fact]
    public void SwitchingSetsKeepsEachSetsProgress()
    {
        using var temp = new TempGame();
        var saves = Saves(temp);
        var copied = saves.CreateSet("Copied");
        var empty = saves.CreateSet("Empty", captureLive: false);
        Assert.Equal("one", Live(temp, "char1.sav"));
        Assert.Null(saves.State.ActiveSetId);

        saves.Activate(copied);
        temp.Write("live/char1.sav", "progress");
        // Copied is active, so the live backup holding 'progress' becomes Copied's snapshot.
        // Empty's snapshot has no files, so char1.sav is deleted while the vdf file stays.
        saves.Activate(empty);
        Assert.False(File.Exists(Path.Combine(temp.Root, "live", "char1.sav")));
        Assert.Equal("vdf", Live(temp, "steam_autocloud.vdf"));
        saves.Activate(copied);
        Assert.Equal("progress", Live(temp, "char1.sav"));
        // A fresh SaveManager reads state.json, which shows that the active set was persisted.
        Assert.Equal(copied.Id, new SaveManager(saves.DataDirectory, saves.SaveDirectory).State.ActiveSetId);

        saves.RenameSet(empty, "Fresh");
        string snapshot = empty.SnapshotId;
        saves.ArchiveSet(empty);
        var reloaded = new SaveManager(saves.DataDirectory, saves.SaveDirectory);
        Assert.Equal("Copied", Assert.Single(reloaded.State.Sets).Name);
        // ArchiveSet drops the set from the state, but its snapshot folder still appears in
        // Snapshots.
        Assert.Contains(reloaded.Snapshots(), s => s.Id == snapshot);
    }

    [Fact]
    public void ExportedBackupImportsAndATamperedOneIsRefused()
    {
        using var temp = new TempGame();
        var saves = Saves(temp);
        var backup = saves.Backup("Trip", null);
        string zip = Path.Combine(temp.Root, "trip.zip");
        saves.Export(backup, zip);
        // Export opens the file with FileMode.CreateNew, so a second export to the same path
        // throws an IOException.
        Assert.Throws<IOException>(() => saves.Export(backup, zip));

        var imported = saves.Import(zip);
        Assert.NotEqual(backup.Id, imported.Id);
        saves.Verify(saves.ReadSnapshot(imported.Id));
        Assert.Equal(2, saves.Snapshots().Count);

        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry("char1.sav")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("char1.sav").Open());
            writer.Write("cheat");
        }
        // The manifest still records three bytes for char1.sav while 'cheat' is five, so Verify
        // throws. Import then deletes the half-built snapshot folder, which is why the count stays
        // at two.
        Assert.Throws<InvalidDataException>(() => saves.Import(zip));
        Assert.Equal(2, saves.Snapshots().Count);
    }
}
