using System.Text;

namespace Renrozo.ModManager;

public sealed partial class ProfileManager
{
    /// <summary>
    /// The deployed list's settings are the game's BepInEx/config; a stored list's are its own.
    /// </summary>
    private string ConfigDirectory(ModProfile profile) => profile.Id == State.ActiveProfileId
        ? Path.Combine(GameDirectory, "BepInEx", "config")
        : Path.Combine(ListDirectory(profile), "config");

    /// <summary>
    /// The .cfg files named after, or headed with the GUID of, one of the package's plugins.
    /// </summary>
    public IReadOnlyList<string> FindModConfigs(ModProfile profile, ModPackage package)
    {
        var guids = PluginScanner.Scan(SafeFiles.Files(PackageDirectory(profile, package))).Plugins.Select(p => p.Guid).ToHashSet();
        string directory = ConfigDirectory(profile);
        return SafeFiles.Files(directory)
            .Where(f => f.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase) &&
                        (guids.Contains(Path.GetFileNameWithoutExtension(f)) || guids.Contains(HeaderGuid(f))))
            .Select(f => Path.GetRelativePath(directory, f))
            .Order().ToList();
    }

    private static string HeaderGuid(string file) =>
        File.ReadLines(file).Take(5).FirstOrDefault(l => l.StartsWith("## Plugin GUID:"))?[15..].Trim() ?? "";

    public ModConfigDocument OpenModConfig(ModProfile profile, ModPackage package, string relative) =>
        ModConfigDocument.Parse(relative, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(ConfigDirectory(profile), relative))));

    /// <summary>
    /// Null when nothing changed. Else backs the file up under backups/config, rewrites only the
    /// changed values and returns the backup's path.
    /// </summary>
    public string? SaveModConfig(ModProfile profile, ModPackage package, ModConfigDocument document)
    {
        if (!document.IsDirty) return null;
        string file = Path.Combine(ConfigDirectory(profile), document.RelativePath);
        string backup = Path.Combine(DataDirectory, "backups", "config", DateTime.Now.ToString("yyyyMMdd-HHmmss"), document.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        if (!File.Exists(backup)) File.Copy(file, backup);
        File.WriteAllBytes(file, Encoding.UTF8.GetBytes(document.Render()));
        return backup;
    }
}
