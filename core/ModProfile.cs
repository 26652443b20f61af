namespace Renrozo.ModManager;

/// <summary>
/// A modlist: its packages are stored in the data folder and deployed by Play.
/// </summary>
public sealed class ModProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Current list";
    public List<ModPackage> Mods { get; set; } = [];
    public string? SaveSetId { get; set; }
}

public sealed class ModPackage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// What modlist.json holds: the current list, the deployed list's id and the plugin files that
/// the last deployment left in the game (relative path under BepInEx/plugins to SHA-256).
/// </summary>
public sealed class ManagerState
{
    public ModProfile? CurrentList { get; set; }
    public string? ActiveProfileId { get; set; }
    public Dictionary<string, string> Deployed { get; set; } = [];
}
