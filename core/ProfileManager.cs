/*
 * Opens a game folder for management: it validates the folder, creates the data folder beside the
 * executable, takes an exclusive lock file there and loads modlist.json into State. The other
 * partials reach folders through GameDirectory, DataDirectory, ListDirectory and PackageDirectory,
 * and persist changes through Save.
 */
using System.Diagnostics;

namespace Renrozo.ModManager;

/// <summary>
/// The manager of one game folder and its data folder. It holds the data folder's .lock until it
/// is disposed, so one manager works on the folder at a time.
/// </summary>
public sealed partial class ProfileManager : IDisposable
{
    private readonly FileStream lockFile;
    private readonly PortableStorage storage;

    public string GameDirectory { get; }
    public string DataDirectory { get; }
    public ManagerState State { get; }
    private string StateFile => Path.Combine(DataDirectory, "modlist.json");

    public ProfileManager(string gameDirectory, string executableDirectory)
    {
        ValidateGame(gameDirectory);
        GameDirectory = Path.GetFullPath(gameDirectory);
        storage = new PortableStorage(executableDirectory);
        DataDirectory = storage.RootDirectory;
        Directory.CreateDirectory(DataDirectory);
        // FileShare.None makes a second manager on the same data folder fail here with an
        // IOException until this one is disposed.
        lockFile = new FileStream(Path.Combine(DataDirectory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // If the state file cannot be read or parsed, the lock is released before rethrowing,
        // because no instance is returned that could be disposed.
        try { State = Json.Read<ManagerState>(StateFile) ?? new ManagerState(); }
        catch { lockFile.Dispose(); throw; }
    }

    public static void ValidateGame(string gameDirectory)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory))
            throw new ArgumentException("Choose the Renrozo game folder first.");
        if (!Directory.Exists(gameDirectory))
            throw new DirectoryNotFoundException("The game folder does not exist: " + gameDirectory);
        if (!File.Exists(Path.Combine(gameDirectory, "Renrozo.exe")))
            throw new FileNotFoundException("Renrozo.exe is not in this folder. Choose the folder that holds the game: " + gameDirectory);
    }

    public static void EnsureStopped()
    {
        // Matches processes by name only; every handle is disposed before any throw.
        var running = Process.GetProcessesByName("Renrozo");
        foreach (var process in running) process.Dispose();
        if (running.Length > 0) throw new InvalidOperationException("Renrozo is running. Close the game first.");
    }

    public ModProfile GetCurrentList()
    {
        // The first call creates and saves an empty list, so later calls return that same stored
        // object.
        if (State.CurrentList == null)
        {
            State.CurrentList = new ModProfile();
            Save();
        }
        return State.CurrentList;
    }

    public void Save() => Json.Write(StateFile, State);

    private string ListDirectory(ModProfile profile) => Path.Combine(DataDirectory, "lists", profile.Id);

    public string PackageDirectory(ModProfile profile, ModPackage package) =>
        Path.Combine(ListDirectory(profile), "packages", package.Id);

    public void Dispose() => lockFile.Dispose();
}
