using System.Security.Cryptography;

namespace Renrozo.ModManager;

public static class SafeFiles
{
    private static readonly EnumerationOptions NoLinkRecursion = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// The files below the directory, skipping links and all that lies behind them; none when the
    /// directory is missing.
    /// </summary>
    public static IEnumerable<string> Files(string directory) =>
        Directory.Exists(directory) && new DirectoryInfo(directory).LinkTarget == null
            ? Directory.EnumerateFiles(directory, "*", NoLinkRecursion)
            : [];

    /// <summary>
    /// Throws when the file or folder at the path is a symbolic link or a junction.
    /// </summary>
    public static void NoLinks(string path)
    {
        if (new FileInfo(path).LinkTarget != null)
            throw new IOException("This path is a link, which the manager does not follow: " + path);
    }

    internal static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
