namespace Renrozo.ModManager;

/// <summary>
/// The data folder beside the program, and the settings kept in its settings.json.
/// </summary>
public sealed class PortableStorage(string executableDirectory)
{
    public string ExecutableDirectory { get; } = Path.GetFullPath(executableDirectory);
    public string RootDirectory => Path.Combine(ExecutableDirectory, "ModManagerData");
    private string SettingsFile => Path.Combine(RootDirectory, "settings.json");

    internal AppSettings Settings() => Json.Read<AppSettings>(SettingsFile) ?? new AppSettings();

    /// <summary>
    /// Null when no folder, or only a blank one, is remembered.
    /// </summary>
    public string? LastGameDirectory() => Settings().GameDirectory is { } path && !string.IsNullOrWhiteSpace(path) ? path : null;

    public void RememberGameDirectory(string path)
    {
        var settings = Settings();
        settings.GameDirectory = path;
        Json.Write(SettingsFile, settings);
    }
}

internal sealed class AppSettings
{
    public string? GameDirectory { get; set; }
    /// <summary>
    /// Where Install BepInEx 5 downloads the loader from; the official release when unset.
    /// </summary>
    public string? BepInExDownloadUrl { get; set; }
}
