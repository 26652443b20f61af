/*
 * Manages a modlist's packages in the data folder and checks them before deployment. Each package
 * is a folder under the list's packages directory named by its Id; Install fills it,
 * UninstallPackages and CleanupUninstalledPackages remove it, and FindReadme searches it. Diagnose
 * scans each package's .dll files with PluginScanner and checks dependencies, minimum versions,
 * incompatibilities and GUIDs found in several enabled packages.
 */
using System.IO.Compression;

namespace Renrozo.ModManager;

public sealed partial class ProfileManager
{
    /// <summary>
    /// Copies a .dll or extracts a .zip into the package named after the file, replacing that
    /// package's files when it is installed again.
    /// </summary>
    public void Install(ModProfile profile, string file)
    {
        string extension = Path.GetExtension(file).ToLowerInvariant();
        if (extension is not (".zip" or ".dll"))
            throw new NotSupportedException("Only .zip archives and .dll plugins can be installed: " + Path.GetFileName(file));
        // The id is matched case-insensitively, so 'Foo.zip' after 'foo.dll' reuses package foo
        // and replaces its files.
        string id = Path.GetFileNameWithoutExtension(file);
        var package = profile.Mods.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
        if (package == null) profile.Mods.Add(package = new ModPackage { Id = id, Name = id });
        string directory = PackageDirectory(profile, package);
        // Emptying the folder first keeps files dropped from the new version from remaining.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.CreateDirectory(directory);
        if (extension == ".zip") ZipFile.ExtractToDirectory(file, directory);
        else File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        Save();
    }

    public void Uninstall(ModProfile profile, ModPackage package) => UninstallPackages(profile, [package]);

    /// <summary>
    /// The list is saved without the packages before their folders are deleted; settings stay.
    /// </summary>
    public void UninstallPackages(ModProfile profile, IEnumerable<ModPackage> packages)
    {
        var removed = packages.ToList();
        // Matching is by Id, so passed packages are removed even when they are different objects
        // from the list's entries.
        profile.Mods.RemoveAll(m => removed.Any(r => r.Id == m.Id));
        // Saved first so the list never names a package whose folder is gone; folders left after a
        // failed delete are what CleanupUninstalledPackages removes.
        Save();
        foreach (var package in removed)
        {
            string directory = PackageDirectory(profile, package);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Deletes the package folders of the current list that no mod of it names.
    /// </summary>
    public void CleanupUninstalledPackages()
    {
        var profile = GetCurrentList();
        string packages = Path.Combine(ListDirectory(profile), "packages");
        if (!Directory.Exists(packages)) return;
        // Folder names are compared ordinally and case-sensitively, unlike Install's id lookup.
        foreach (var directory in Directory.GetDirectories(packages))
            if (!profile.Mods.Any(m => m.Id == Path.GetFileName(directory))) Directory.Delete(directory, true);
    }

    /// <summary>
    /// The text README nearest the package's top: README, README.md or README.txt, in any case.
    /// </summary>
    public string? FindReadme(ModProfile profile, ModPackage package) =>
        SafeFiles.Files(PackageDirectory(profile, package))
            .Where(f => Path.GetFileNameWithoutExtension(f).Equals("README", StringComparison.OrdinalIgnoreCase)
                        && Path.GetExtension(f).ToLowerInvariant() is "" or ".md" or ".txt")
            .OrderBy(f => f.Count(c => c == Path.DirectorySeparatorChar))
            .FirstOrDefault();

    /// <summary>
    /// A package with several plugin .dlls yields one pair per plugin.
    /// </summary>
    private IEnumerable<(ModPackage Package, PluginInfo Plugin)> Plugins(ModProfile profile, bool enabled) =>
        profile.Mods.Where(m => m.Enabled == enabled)
            .SelectMany(m => PluginScanner.Scan(SafeFiles.Files(PackageDirectory(profile, m))).Plugins.Select(p => (m, p)));

    /// <summary>
    /// Checks the declared dependencies and incompatibilities of the enabled packages' plugins.
    /// </summary>
    public IReadOnlyList<Diagnostic> Diagnose(ModProfile profile)
    {
        var enabled = Plugins(profile, true).ToList();
        var disabled = Plugins(profile, false).ToList();
        var diagnostics = new List<Diagnostic>();
        foreach (var (package, plugin) in enabled)
        {
            foreach (var dependency in plugin.Dependencies)
            {
                // A default tuple has a null Plugin, which marks that no enabled plugin has the
                // GUID.
                var provider = enabled.FirstOrDefault(e => e.Plugin.Guid == dependency.Guid);
                // With a provider, the minimum version is compared only when both strings parse as
                // Version, numerically per part: minimum 1.2 against 1.10 passes.
                if (provider.Plugin == null)
                {
                    var off = disabled.FirstOrDefault(d => d.Plugin.Guid == dependency.Guid);
                    string where = off.Plugin == null ? "no enabled mod provides it." : $"it is in the disabled mod {off.Package.Name}.";
                    // A missing hard dependency is an error and a soft one a notice; both say
                    // whether a disabled mod holds it.
                    diagnostics.Add(dependency.Hard
                        ? new Diagnostic(true, $"Error: {plugin.Name} ({package.Name}) needs {dependency.Guid}, but {where}")
                        : new Diagnostic(false, $"Notice: {plugin.Name} ({package.Name}) can use {dependency.Guid}, but {where}"));
                }
                else if (dependency.MinimumVersion != null && Version.TryParse(dependency.MinimumVersion, out var minimum)
                         && Version.TryParse(provider.Plugin.Version, out var version) && version < minimum)
                    diagnostics.Add(new Diagnostic(true,
                        $"Error: {plugin.Name} ({package.Name}) needs {dependency.Guid} {minimum} or newer, but {provider.Package.Name} has {version}."));
            }
            // Each enabled plugin with the named GUID adds one error, so two plugins declaring
            // each other yield two.
            foreach (var guid in plugin.Incompatibilities)
                foreach (var other in enabled.Where(e => e.Plugin.Guid == guid))
                    diagnostics.Add(new Diagnostic(true, $"Error: {plugin.Name} ({package.Name}) is incompatible with {other.Plugin.Name} ({other.Package.Name}); disable one of them."));
        }
        // A GUID counts as duplicated only across different packages; the same GUID twice within
        // one package is not reported.
        foreach (var group in enabled.GroupBy(e => e.Plugin.Guid).Where(g => g.Select(e => e.Package.Id).Distinct().Count() > 1))
            diagnostics.Add(new Diagnostic(true, $"Error: the plugin {group.Key} is in several enabled mods: {string.Join(", ", group.Select(e => e.Package.Name).Distinct())}."));
        // Compares by reference, which holds because both sides come from profile.Mods.
        foreach (var package in profile.Mods.Where(m => m.Enabled && !enabled.Any(e => e.Package == m)))
            diagnostics.Add(new Diagnostic(false, $"Notice: {package.Name} holds no BepInEx plugin."));
        return diagnostics;
    }
}

/// <summary>
/// One finding of Diagnose: an error, or else a notice.
/// </summary>
public sealed record Diagnostic(bool Error, string Message)
{
    public override string ToString() => Message;
}
