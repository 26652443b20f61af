/*
 * Gives each test its own temp tree, connects a ProfileManager to it, and deletes the tree on
 * disposal.
 */
namespace Renrozo.ModManager.Tests;

/// <summary>
/// A temporary game folder (an empty Renrozo.exe) and a program folder beside it.
/// </summary>
internal sealed class TempGame : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("renrozo-").FullName;
    public string Game => Path.Combine(Root, "game");
    public string Program => Path.Combine(Root, "program");
    /// <summary>
    /// Derived only; the constructor does not create this folder, so Write into it first if needed.
    /// </summary>
    public string Plugins => Path.Combine(Game, "BepInEx", "plugins");

    public TempGame()
    {
        Directory.CreateDirectory(Game);
        Directory.CreateDirectory(Program);
        File.WriteAllBytes(Path.Combine(Game, "Renrozo.exe"), []);
    }

    public ProfileManager Connect() => new(Game, Program);

    /// <summary>
    /// Paths are relative to Root, not Game; missing parent folders are created.
    /// </summary>
    public string Write(string relative, string text = "x")
    {
        string file = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
