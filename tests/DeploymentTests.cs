/*
 * Checks how Apply, ReviewDeployment and ImportInstalledToCurrentList keep the game's
 * BepInEx/plugins folder in step with a list, and that anything they displace lands in the data
 * folder's recovery tree.
 */
namespace Renrozo.ModManager.Tests;

public class DeploymentTests
{
    /// <summary>
    /// Installs each named file into the current list and returns the manager undisposed, so
    /// callers dispose it with 'using var _'.
    /// </summary>
    private static (ProfileManager Manager, ModProfile List) ListOf(TempGame temp, params string[] dlls)
    {
        var manager = temp.Connect();
        var list = manager.GetCurrentList();
        foreach (var dll in dlls) manager.Install(list, temp.Write("in/" + dll, dll));
        return (manager, list);
    }

    [Fact]
    public void ApplyDeploysExactlyTheEnabledPackages()
    {
        using var temp = new TempGame();
        var (manager, list) = ListOf(temp, "A.dll", "B.dll", "C.dll");
        using var _ = manager;
        manager.Apply(list, null);
        list.Mods[1].Enabled = false;
        manager.Uninstall(list, list.Mods[2]);
        manager.Apply(list, null);
        // B is disabled and C is uninstalled, so only A remains, deployed inside a folder named
        // after its package id.
        Assert.Equal(["A/A.dll"], Directory.GetFiles(temp.Plugins, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(temp.Plugins, f).Replace('\\', '/')));
        Assert.Equal(list.Id, manager.State.ActiveProfileId);
        Assert.False(manager.ReviewDeployment(list).HasConflict);
    }

    [Fact]
    public void AHandMadePluginIsAConflictThatOnlyTheReviewedApplyMovesToRecovery()
    {
        using var temp = new TempGame();
        var (manager, list) = ListOf(temp, "A.dll");
        using var _ = manager;
        manager.Apply(list, null);
        temp.Write("game/BepInEx/plugins/Hand.dll");
        var review = manager.ReviewDeployment(list);
        Assert.Equal(["Added in the game: Hand.dll"], review.Differences);
        // Without the review that saw Hand.dll, Apply refuses and leaves the file in place.
        // Passing that review lets Apply move the file to recovery.
        Assert.Throws<InvalidOperationException>(() => manager.Apply(list, null));
        Assert.True(File.Exists(Path.Combine(temp.Plugins, "Hand.dll")));

        manager.Apply(list, review);
        Assert.False(File.Exists(Path.Combine(temp.Plugins, "Hand.dll")));
        Assert.True(File.Exists(Path.Combine(temp.Plugins, "A", "A.dll")));
        Assert.Single(Directory.GetFiles(Path.Combine(manager.DataDirectory, "recovery"), "Hand.dll", SearchOption.AllDirectories));
        Assert.False(manager.ReviewDeployment(list).HasConflict);
    }

    [Fact]
    public void ImportMakesTheGamesPluginsTheDeployedListAndTheOldListGoesToRecovery()
    {
        using var temp = new TempGame();
        var (manager, old) = ListOf(temp, "Old.dll");
        using var _ = manager;
        temp.Write("game/BepInEx/plugins/Folder/Folder.dll");
        temp.Write("game/BepInEx/plugins/Loose.dll");
        var review = manager.ReviewDeployment(old);
        temp.Write("game/BepInEx/plugins/Late.dll");
        // Late.dll appeared after the review was taken, so the review no longer matches the folder
        // and the import is refused.
        Assert.Throws<InvalidOperationException>(() => manager.ImportInstalledToCurrentList(review));
        File.Delete(Path.Combine(temp.Plugins, "Late.dll"));

        var list = manager.ImportInstalledToCurrentList(review);
        // The ids come from the subfolder's name and from the loose file's name without its
        // extension.
        Assert.Equal(["Folder", "Loose"], list.Mods.Select(m => m.Id).Order());
        Assert.True(File.Exists(Path.Combine(manager.PackageDirectory(list, list.Mods.Single(m => m.Id == "Loose")), "Loose.dll")));
        Assert.Same(list, manager.GetCurrentList());
        Assert.Equal(list.Id, manager.State.ActiveProfileId);
        Assert.Equal(2, Directory.GetFiles(temp.Plugins, "*", SearchOption.AllDirectories).Length);
        // The previous list's package is expected in recovery even though it was never deployed.
        Assert.Single(Directory.GetFiles(Path.Combine(manager.DataDirectory, "recovery"), "Old.dll", SearchOption.AllDirectories));
        Assert.False(manager.ReviewDeployment(list).HasConflict);
    }
}
