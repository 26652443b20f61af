namespace Renrozo.ModManager;

/// <summary>
/// The game's plugin files as ReviewDeployment saw them, and how they differ from the manager's
/// last deployment. ManagerDirectory is the list's storage folder.
/// </summary>
public sealed class DeploymentReview(string gameDirectory, string managerDirectory,
    IReadOnlyList<string> differences, IReadOnlyDictionary<string, string> gameFiles)
{
    public string GameDirectory { get; } = gameDirectory;
    public string ManagerDirectory { get; } = managerDirectory;
    public IReadOnlyList<string> Differences { get; } = differences;
    public bool HasConflict => Differences.Count > 0;
    internal IReadOnlyDictionary<string, string> GameFiles { get; } = gameFiles;
}
