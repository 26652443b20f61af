using System.IO.Compression;
using System.Text.Json;

namespace Renrozo.ModManager;

/// <summary>
/// Save sets, snapshots, restores, exports and imports of the live collection: the character
/// saves (*.sav) and slot indexes (*.idx) at the top of the save folder. No other file there is
/// touched.
/// </summary>
public sealed class SaveManager
{
    public string DataDirectory { get; }
    public string SaveDirectory { get; }
    public SaveState State { get; }
    private string StateFile => Path.Combine(DataDirectory, "state.json");
    private string SnapshotDirectory(string id) => Path.Combine(DataDirectory, "snapshots", id);

    public SaveManager(string dataDirectory, string? saveDirectory = null)
    {
        DataDirectory = dataDirectory;
        SaveDirectory = saveDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "Renrozo");
        State = Json.Read<SaveState>(StateFile) ?? new SaveState();
    }

    private IEnumerable<string> LiveFiles() => Directory.Exists(SaveDirectory)
        ? Directory.GetFiles(SaveDirectory).Where(f => Path.GetExtension(f).ToLowerInvariant() is ".sav" or ".idx")
        : [];

    private void SaveState() => Json.Write(StateFile, State);

    /// <summary>
    /// Copies the live collection into a new, verified snapshot.
    /// </summary>
    public SaveSnapshot Backup(string name, string? profileName) => Store(name, profileName, LiveFiles());

    private SaveSnapshot Store(string name, string? profileName, IEnumerable<string> files)
    {
        var snapshot = new SaveSnapshot { Id = Guid.NewGuid().ToString("N"), Name = name, Profile = profileName, CreatedUtc = DateTime.UtcNow };
        string directory = Directory.CreateDirectory(SnapshotDirectory(snapshot.Id)).FullName;
        foreach (var file in files)
        {
            snapshot.Files.Add(new SnapshotFile(Path.GetFileName(file), new FileInfo(file).Length, SafeFiles.Sha256(file)));
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        }
        Json.Write(Path.Combine(directory, "manifest.json"), snapshot);
        Verify(snapshot);
        return snapshot;
    }

    /// <summary>
    /// All snapshots, newest first.
    /// </summary>
    public IReadOnlyList<SaveSnapshot> Snapshots()
    {
        string root = Path.Combine(DataDirectory, "snapshots");
        return Directory.Exists(root)
            ? Directory.GetDirectories(root).Select(d => ReadSnapshot(Path.GetFileName(d))).OrderByDescending(s => s.CreatedUtc).ToList()
            : [];
    }

    public SaveSnapshot ReadSnapshot(string id)
    {
        var snapshot = Json.Read<SaveSnapshot>(Path.Combine(SnapshotDirectory(id), "manifest.json"))
            ?? throw new FileNotFoundException("The save backup is missing: " + id);
        snapshot.Id = id;
        return snapshot;
    }

    /// <summary>
    /// Throws when a file of the snapshot is missing or its size or hash differs from the manifest.
    /// </summary>
    public void Verify(SaveSnapshot snapshot)
    {
        foreach (var file in snapshot.Files)
        {
            string path = Path.Combine(SnapshotDirectory(snapshot.Id), file.Name);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || SafeFiles.Sha256(path) != file.Sha256)
                throw new InvalidDataException($"The save backup '{snapshot.Name}' is damaged: {file.Name} is missing or changed.");
        }
    }

    public void Restore(SaveSnapshot snapshot) => Replace(snapshot, "Before restoring " + snapshot.Name);

    /// <summary>
    /// With the game stopped and the snapshot verified, backs up the live collection and replaces
    /// it with the snapshot's files. Returns the backup.
    /// </summary>
    private SaveSnapshot Replace(SaveSnapshot snapshot, string backupName)
    {
        ProfileManager.EnsureStopped();
        Verify(snapshot);
        var previous = Backup(backupName, null);
        foreach (var file in LiveFiles()) File.Delete(file);
        Directory.CreateDirectory(SaveDirectory);
        foreach (var file in snapshot.Files)
            File.Copy(Path.Combine(SnapshotDirectory(snapshot.Id), file.Name), Path.Combine(SaveDirectory, file.Name));
        return previous;
    }

    /// <summary>
    /// A set holding a snapshot of the live collection, or an empty one. It is not made active.
    /// </summary>
    public SavedGameSet CreateSet(string name, bool captureLive = true)
    {
        var snapshot = Store(name, null, captureLive ? LiveFiles() : []);
        var set = new SavedGameSet { Id = Guid.NewGuid().ToString("N"), Name = name, SnapshotId = snapshot.Id };
        State.Sets.Add(set);
        SaveState();
        return set;
    }

    /// <summary>
    /// Restores the set's snapshot; the live collection's backup becomes the snapshot of the set
    /// that was active, so its progress is kept.
    /// </summary>
    public void Activate(SavedGameSet set)
    {
        var previous = Replace(ReadSnapshot(set.SnapshotId), "Before switching to " + set.Name);
        var active = State.Sets.FirstOrDefault(s => s.Id == State.ActiveSetId);
        if (active != null) active.SnapshotId = previous.Id;
        State.ActiveSetId = set.Id;
        SaveState();
    }

    public void RenameSet(SavedGameSet set, string name)
    {
        set.Name = name;
        SaveState();
    }

    /// <summary>
    /// The set leaves Sets; its snapshots stay.
    /// </summary>
    public void ArchiveSet(SavedGameSet set)
    {
        State.Sets.RemoveAll(s => s.Id == set.Id);
        SaveState();
    }

    /// <summary>
    /// Writes the verified snapshot and its manifest to a new ZIP; an existing file is never
    /// overwritten.
    /// </summary>
    public void Export(SaveSnapshot snapshot, string file)
    {
        Verify(snapshot);
        using var zip = new ZipArchive(new FileStream(file, FileMode.CreateNew), ZipArchiveMode.Create);
        string directory = SnapshotDirectory(snapshot.Id);
        zip.CreateEntryFromFile(Path.Combine(directory, "manifest.json"), "manifest.json");
        foreach (var saved in snapshot.Files) zip.CreateEntryFromFile(Path.Combine(directory, saved.Name), saved.Name);
    }

    /// <summary>
    /// Stores an exported ZIP as a new snapshot once every file matches its manifest.
    /// </summary>
    public SaveSnapshot Import(string file)
    {
        using var zip = ZipFile.OpenRead(file);
        SaveSnapshot snapshot;
        using (var manifest = (zip.GetEntry("manifest.json") ?? throw new InvalidDataException("This ZIP is not a save backup: it has no manifest.json.")).Open())
            snapshot = JsonSerializer.Deserialize<SaveSnapshot>(manifest) ?? throw new InvalidDataException("The save backup's manifest is empty.");
        snapshot.Id = Guid.NewGuid().ToString("N");
        string directory = Directory.CreateDirectory(SnapshotDirectory(snapshot.Id)).FullName;
        try
        {
            foreach (var saved in snapshot.Files)
            {
                if (saved.Name != Path.GetFileName(saved.Name)) throw new InvalidDataException("The save backup names a file outside it: " + saved.Name);
                (zip.GetEntry(saved.Name) ?? throw new InvalidDataException("The save backup is missing " + saved.Name)).ExtractToFile(Path.Combine(directory, saved.Name));
            }
            Verify(snapshot);
            Json.Write(Path.Combine(directory, "manifest.json"), snapshot);
        }
        catch
        {
            Directory.Delete(directory, true);
            throw;
        }
        return snapshot;
    }

    public string DescribeLive()
    {
        var files = LiveFiles().ToList();
        if (files.Count == 0) return "The live save folder holds no character saves or slot indexes.";
        int saves = files.Count(f => f.EndsWith(".sav", StringComparison.OrdinalIgnoreCase));
        return $"Live saves: {saves} character saves, {files.Count - saves} slot indexes; last changed {files.Max(File.GetLastWriteTime):g}.";
    }
}

public sealed class SaveState
{
    public List<SavedGameSet> Sets { get; set; } = [];
    public string? ActiveSetId { get; set; }
}

public sealed class SavedGameSet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string SnapshotId { get; set; } = "";
}

/// <summary>
/// A snapshot's manifest: its files with their sizes and SHA-256.
/// </summary>
public sealed class SaveSnapshot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Profile { get; set; }
    public DateTime CreatedUtc { get; set; }
    public List<SnapshotFile> Files { get; set; } = [];
}

public sealed record SnapshotFile(string Name, long Size, string Sha256);
