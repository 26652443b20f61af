/*
 * Reports and installs the BepInEx loader in the game folder. LoaderStatus checks three loader
 * files and reads the core assembly's version; InstallBepInEx downloads the zip into memory,
 * extracts it over the game folder and then checks that the core assembly exists.
 */
using System.IO.Compression;
using System.Reflection;

namespace Renrozo.ModManager;

public sealed partial class ProfileManager
{
    private const string OfficialBepInEx =
        "https://github.com/BepInEx/BepInEx/releases/download/v5.4.23.2/BepInEx_win_x64_5.4.23.2.zip";

    private static readonly string[] LoaderFiles = ["BepInEx/core/BepInEx.dll", "winhttp.dll", "doorstop_config.ini"];

    public string LoaderStatus()
    {
        var missing = LoaderFiles.Where(f => !File.Exists(Path.Combine(GameDirectory, f))).ToList();
        // All three missing means not installed; some missing lists them, for example 'missing:
        // winhttp.dll.'
        if (missing.Count == LoaderFiles.Length) return "BepInEx 5 is not installed.";
        if (missing.Count > 0) return "BepInEx 5 is incomplete; missing: " + string.Join(", ", missing) + ".";
        Version? version;
        // Reads the version from the assembly header without loading it; an unreadable image still
        // counts as installed, without a version.
        try { version = AssemblyName.GetAssemblyName(Path.Combine(GameDirectory, LoaderFiles[0])).Version; }
        catch (BadImageFormatException) { version = null; }
        return version == null ? "BepInEx 5 is installed." : $"BepInEx {version} is installed.";
    }

    /// <summary>
    /// Downloads the BepInEx 5 win x64 zip (from settings.json's BepInExDownloadUrl when set) and
    /// extracts it over the game folder.
    /// </summary>
    public async Task InstallBepInEx(IProgress<string> progress)
    {
        // Throws before any download while a game process is running.
        EnsureStopped();
        string url = storage.Settings().BepInExDownloadUrl ?? OfficialBepInEx;
        progress.Report("Downloading BepInEx 5 from " + url + " …");
        byte[] zip;
        using (var http = new HttpClient())
        {
            try { zip = await http.GetByteArrayAsync(url); }
            catch (HttpRequestException ex) { throw new IOException($"BepInEx 5 could not be downloaded from {url}: {ex.Message}", ex); }
        }
        progress.Report("Extracting BepInEx 5 into the game folder …");
        // Extraction runs on a thread-pool thread, overwriting existing files.
        await Task.Run(() => ZipFile.ExtractToDirectory(new MemoryStream(zip), GameDirectory, overwriteFiles: true));
        progress.Report("Checking the BepInEx 5 installation …");
        if (!File.Exists(Path.Combine(GameDirectory, LoaderFiles[0])))
            throw new InvalidDataException("The download holds no BepInEx/core/BepInEx.dll, so BepInEx 5 is not installed.");
        progress.Report(LoaderStatus());
    }
}
