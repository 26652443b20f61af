/*
 * Finds Renrozo installs by gathering Steam library roots from the registry, the default Program
 * Files (x86) Steam folder and each root's libraryfolders.vdf. It then keeps only the game folders
 * that contain Renrozo.exe.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

namespace Renrozo.ModManager.Desktop;

internal static class GameDiscovery
{
    internal static IEnumerable<string> Find()
    {
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steamPath)
            libraries.Add(steamPath);
        libraries.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        // ToArray takes a snapshot because the loop adds to the same set, and adding while
        // enumerating it would throw. Libraries found only in a vdf are not scanned for further
        // vdf files.
        foreach (var root in libraries.ToArray())
        {
            var file = Path.Combine(root, "steamapps/libraryfolders.vdf");
            if (!File.Exists(file)) continue;
            // Paths in the vdf store each backslash doubled, so each pair is collapsed back to
            // one.
            foreach (Match m in Regex.Matches(File.ReadAllText(file), "\"path\"\\s*\"([^\"]+)\""))
                libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        }
        // Filtering is deferred, so the existence checks run only when the caller enumerates the
        // result.
        return libraries.Select(l => Path.Combine(l, "steamapps/common/Renrozo - Curse of Faces"))
            .Where(p => File.Exists(Path.Combine(p, "Renrozo.exe")));
    }
}
