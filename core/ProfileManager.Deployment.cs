/*
 * Deploys a modlist into the game's BepInEx/plugins folder without overwriting changes made
 * outside the manager. State.Deployed holds a hash per relative path after each deployment or
 * import; ReviewDeployment compares the folder against it, and Apply or Import go ahead only when
 * the folder still matches that record or the snapshot a review captured. Files the manager did
 * not place are moved to a timestamped recovery folder, not deleted, and each successful run saves
 * the new state.
 */
namespace Renrozo.ModManager;

public sealed partial class ProfileManager
{
    private string PluginsDirectory => Path.Combine(GameDirectory, "BepInEx", "plugins");

    /// <summary>
    /// The files under BepInEx/plugins: relative path to SHA-256.
    /// </summary>
    private Dictionary<string, string> PluginFiles() => SafeFiles.Files(PluginsDirectory).ToDictionary(
        f => Path.GetRelativePath(PluginsDirectory, f).Replace('\\', '/'),
        SafeFiles.Sha256);

    /// <summary>
    /// Equal counts plus every key of a matching with the same hash in b make the two maps
    /// identical.
    /// </summary>
    private static bool Same(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b) =>
        a.Count == b.Count && a.All(f => b.TryGetValue(f.Key, out var hash) && hash == f.Value);

    private string NewRecoveryDirectory() =>
        Directory.CreateDirectory(Path.Combine(DataDirectory, "recovery", DateTime.Now.ToString("yyyyMMdd-HHmmss"))).FullName;

    public DeploymentReview ReviewDeployment(ModProfile profile)
    {
        var game = PluginFiles();
        // Lists, in this order, paths only the game has, paths whose hash differs, and recorded
        // paths now absent, all with '/' separators.
        var differences = game.Where(f => !State.Deployed.ContainsKey(f.Key)).Select(f => "Added in the game: " + f.Key)
            .Concat(game.Where(f => State.Deployed.TryGetValue(f.Key, out var hash) && hash != f.Value).Select(f => "Changed in the game: " + f.Key))
            .Concat(State.Deployed.Keys.Where(f => !game.ContainsKey(f)).Select(f => "Removed from the game: " + f))
            .ToList();
        return new DeploymentReview(GameDirectory, ListDirectory(profile), differences, game);
    }

    /// <summary>
    /// Makes BepInEx/plugins hold exactly the enabled packages. Refuses when the game's plugin
    /// files differ from the last deployment, unless they are what the intended review showed.
    /// Files the manager never deployed are moved to recovery.
    /// </summary>
    public void Apply(ModProfile profile, DeploymentReview? intended)
    {
        var game = PluginFiles();
        // Goes ahead when the folder matches the last deployment, or the exact files the user
        // reviewed; any change after that review throws again.
        if (!Same(game, State.Deployed) && (intended == null || !Same(game, intended.GameFiles)))
            throw new InvalidOperationException("The game's plugin files changed since the last deployment. Play again to review them.");
        // Foreign means not recorded with this hash, so added and edited files alike are moved out
        // before the folder is wiped.
        var foreign = game.Where(f => !(State.Deployed.TryGetValue(f.Key, out var hash) && hash == f.Value)).ToList();
        if (foreign.Count > 0)
        {
            string recovery = Path.Combine(NewRecoveryDirectory(), "plugins");
            foreach (var file in foreign)
            {
                string target = Path.Combine(recovery, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Path.Combine(PluginsDirectory, file.Key), target, true);
            }
        }
        // Deleting and recreating leaves only the enabled packages, each in a subfolder named by
        // its Id.
        if (Directory.Exists(PluginsDirectory)) Directory.Delete(PluginsDirectory, true);
        Directory.CreateDirectory(PluginsDirectory);
        foreach (var package in profile.Mods.Where(m => m.Enabled))
            CopyDirectory(PackageDirectory(profile, package), Path.Combine(PluginsDirectory, package.Id));
        // Switching lists copies the new list's stored settings over the game's config, replacing
        // same-named files; redeploying the active list leaves config alone.
        if (State.ActiveProfileId != profile.Id)
            CopyDirectory(Path.Combine(ListDirectory(profile), "config"), Path.Combine(GameDirectory, "BepInEx", "config"));
        // Recorded from disk after copying, so the next review compares against what actually
        // landed.
        State.Deployed = PluginFiles();
        State.ActiveProfileId = profile.Id;
        Save();
    }

    /// <summary>
    /// Recurses through SafeFiles, so links are skipped; a missing source copies nothing and
    /// creates no target folder.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in SafeFiles.Files(source))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, true);
        }
    }

    public ModProfile ImportInstalledToCurrentList() => Import(null);

    /// <summary>
    /// Refuses when the game's plugin files are no longer what the review saw.
    /// </summary>
    public ModProfile ImportInstalledToCurrentList(DeploymentReview review) => Import(review);

    /// <summary>
    /// Each folder and each loose .dll under BepInEx/plugins becomes an enabled package of a new
    /// current, deployed list. The old list and its files move to recovery; no game file changes.
    /// </summary>
    private ModProfile Import(DeploymentReview? review)
    {
        var game = PluginFiles();
        if (review != null && !Same(game, review.GameFiles))
            throw new InvalidOperationException("The game's plugin files changed after the review. Play again to review them.");
        var old = GetCurrentList();
        var list = new ModProfile { Name = old.Name, SaveSetId = old.SaveSetId };
        var sources = Directory.Exists(PluginsDirectory)
            ? Directory.GetDirectories(PluginsDirectory).Concat(Directory.GetFiles(PluginsDirectory, "*.dll"))
            : [];
        foreach (var source in sources)
        {
            // A folder and a loose .dll both become a package named by the name without extension.
            var package = new ModPackage { Id = Path.GetFileNameWithoutExtension(source), Name = Path.GetFileNameWithoutExtension(source) };
            string directory = PackageDirectory(list, package);
            if (File.Exists(source))
                File.Copy(source, Path.Combine(Directory.CreateDirectory(directory).FullName, Path.GetFileName(source)), true);
            else
                CopyDirectory(source, directory);
            list.Mods.Add(package);
        }
        // The replaced list's JSON and its stored packages and config go to recovery, so importing
        // discards no stored data.
        string recovery = NewRecoveryDirectory();
        Json.Write(Path.Combine(recovery, "modlist.json"), old);
        if (Directory.Exists(ListDirectory(old))) Directory.Move(ListDirectory(old), Path.Combine(recovery, old.Id));
        State.CurrentList = list;
        State.ActiveProfileId = list.Id;
        // The untouched game files become the deployed record exactly as found.
        State.Deployed = game;
        Save();
        return list;
    }
}
