/*
 * Serializes data-folder objects to indented JSON files and reads them back; a missing file reads
 * as null, and each write first creates the file's folder.
 */
using System.Text.Json;

namespace Renrozo.ModManager;

/// <summary>
/// Reads and writes the data folder's JSON files.
/// </summary>
internal static class Json
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    internal static T? Read<T>(string file) where T : class =>
        File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options) : null;

    internal static void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(value, Options));
    }
}
