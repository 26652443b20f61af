/*
 * Checks package handling: installing DLLs and ZIPs into a list and finding their readme,
 * SafeFiles not following symbolic links, uninstalling packages and cleaning up orphaned package
 * folders, reading BepInEx attributes from plugin assemblies, and Diagnose's dependency findings.
 * Plugin DLLs come from Plugins.Write, which emits real assemblies carrying the attributes.
 */
using System.IO.Compression;
using BepInEx;

namespace Renrozo.ModManager.Tests;

public class PackageTests
{
    [Fact]
    public void InstalledZipAndDllStayInTheListAndTheZipReadmeIsFound()
    {
        using var temp = new TempGame();
        string dll = Plugins.Write(Path.Combine(temp.Root, "in", "Solo.dll"), "solo", "1.0");
        temp.Write("zip/Pack/Pack.dll");
        temp.Write("zip/Pack/ReadMe.TXT", "read me");
        string zip = Path.Combine(temp.Root, "in", "Pack.zip");
        // The ZIP's root holds a Pack folder, so the package keeps that folder level inside its
        // directory.
        ZipFile.CreateFromDirectory(Path.Combine(temp.Root, "zip"), zip);
        using (var manager = temp.Connect())
        {
            var list = manager.GetCurrentList();
            manager.Install(list, dll);
            manager.Install(list, zip);
            Assert.Throws<NotSupportedException>(() => manager.Install(list, temp.Write("in/notes.txt")));
        }
        using var again = temp.Connect();
        var profile = again.GetCurrentList();
        // Ids come from file names (Solo, not the plugin GUID 'solo'), and install order survives
        // a new connection.
        Assert.Equal(["Solo", "Pack"], profile.Mods.Select(m => m.Id));
        Assert.True(File.Exists(Path.Combine(again.PackageDirectory(profile, profile.Mods[0]), "Solo.dll")));
        // The readme is found one folder down even though its extension is upper case.
        Assert.Equal(Path.Combine(again.PackageDirectory(profile, profile.Mods[1]), "Pack", "ReadMe.TXT"), again.FindReadme(profile, profile.Mods[1]));
        Assert.Null(again.FindReadme(profile, profile.Mods[0]));

        File.Delete(zip);
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(temp.Write("zip2/Other.dll"))!, zip);
        // Reinstalling under the same file name, Pack.zip, replaces the existing package: the
        // count stays at two and the old Pack folder is gone.
        again.Install(profile, zip);
        Assert.Equal(2, profile.Mods.Count);
        Assert.False(Directory.Exists(Path.Combine(again.PackageDirectory(profile, profile.Mods[1]), "Pack")));
    }

    [Fact]
    public void PackageFilesFollowNoLink()
    {
        using var temp = new TempGame();
        temp.Write("package/own.dll");
        temp.Write("elsewhere/secret.dll");
        string link = Path.Combine(temp.Root, "package", "link");
        Directory.CreateSymbolicLink(link, Path.Combine(temp.Root, "elsewhere"));
        // The linked folder's secret.dll is left out of the listing, and listing through the link
        // itself yields nothing.
        Assert.Equal([Path.Combine(temp.Root, "package", "own.dll")], SafeFiles.Files(Path.Combine(temp.Root, "package")));
        Assert.Empty(SafeFiles.Files(link));
        Assert.Throws<IOException>(() => SafeFiles.NoLinks(link));
        SafeFiles.NoLinks(Path.Combine(temp.Root, "package", "own.dll"));
    }

    [Fact]
    public void UninstallDeletesThePackageAndRefreshCleansUpUnnamedFolders()
    {
        using var temp = new TempGame();
        using (var manager = temp.Connect())
        {
            var list = manager.GetCurrentList();
            manager.Install(list, temp.Write("in/A.dll"));
            manager.Install(list, temp.Write("in/B.dll"));
            string a = manager.PackageDirectory(list, list.Mods[0]);
            manager.Uninstall(list, list.Mods[0]);
            Assert.False(Directory.Exists(a));
            // PackageDirectory gives a path even for an id the list does not hold, which creates a
            // folder that no package owns.
            string orphan = manager.PackageDirectory(list, new ModPackage { Id = "Orphan" });
            Directory.CreateDirectory(orphan);
            manager.CleanupUninstalledPackages();
            Assert.False(Directory.Exists(orphan));
            Assert.True(Directory.Exists(manager.PackageDirectory(list, list.Mods[0])));
        }
        using var again = temp.Connect();
        // The new connection sees B alone although Save was never called, so Uninstall is expected
        // to persist the list itself.
        Assert.Equal("B", Assert.Single(again.GetCurrentList().Mods).Id);
    }

    [Fact]
    public void ScanReadsThePluginAttributesAndSkipsOtherFiles()
    {
        using var temp = new TempGame();
        string dll = Plugins.Write(Path.Combine(temp.Root, "p.dll"), "com.example.p", "1.2.3",
            ["com.example.hard", DependencyFlags.HardDependency], ["com.example.soft", DependencyFlags.SoftDependency],
            ["com.example.min", "2.0"], ["com.example.bad"]);
        // native.dll and notes.txt are not plugin assemblies, so they are expected to yield no
        // plugin.
        var plugin = Assert.Single(PluginScanner.Scan([dll, temp.Write("native.dll"), temp.Write("notes.txt")]).Plugins);
        Assert.Equal(("com.example.p", "1.2.3", dll), (plugin.Guid, plugin.Version, plugin.File));
        // A dependency given with a minimum version is expected to count as hard.
        Assert.Equal([new("com.example.hard", true, null), new("com.example.soft", false, null), new PluginDependency("com.example.min", true, "2.0")],
            plugin.Dependencies);
        Assert.Equal(["com.example.bad"], plugin.Incompatibilities);
    }

    [Fact]
    public void DiagnoseFindsBrokenDependenciesAndDisablingShowsThem()
    {
        using var temp = new TempGame();
        using var manager = temp.Connect();
        var list = manager.GetCurrentList();
        string dir = Path.Combine(temp.Root, "in");
        manager.Install(list, Plugins.Write(Path.Combine(dir, "Lib.dll"), "lib", "1.0"));
        manager.Install(list, Plugins.Write(Path.Combine(dir, "User.dll"), "user", "1.0", ["lib", DependencyFlags.HardDependency]));
        Assert.Empty(manager.Diagnose(list));

        manager.Install(list, Plugins.Write(Path.Combine(dir, "Needy.dll"), "needy", "1.0",
            ["missing", DependencyFlags.HardDependency], ["optional", DependencyFlags.SoftDependency], ["lib", "1.5"], ["user"]));
        manager.Install(list, temp.Write("in/Empty.dll"));
        var found = manager.Diagnose(list);
        // Needy's four attributes yield, in order: a missing hard dependency (error), a missing
        // soft one (warning), lib 1.0 below the required 1.5 (error), and an incompatibility with
        // the installed user (error). Empty.dll adds a fifth entry that is not an error.
        Assert.Equal([true, false, true, true, false], found.Select(d => d.Error));
        Assert.Contains("missing", found[0].ToString());
        Assert.Contains("1.5", found[2].ToString());
        Assert.Contains("incompatible", found[3].ToString());

        list.Mods.RemoveAll(m => m.Id is "Needy" or "Empty");
        list.Mods[0].Enabled = false;
        manager.Save();
        // With Needy and Empty removed and Lib disabled, the one remaining finding is User's hard
        // dependency on a mod that is installed but turned off.
        Assert.Contains("disabled mod Lib", Assert.Single(manager.Diagnose(list)).Message);
    }
}
