/*
 * Parses a BepInEx .cfg text line by line into settings. The comment lines above a key
 * (description, type, default, range, choices) fill a pending setting, and the key line completes
 * it. Each setting records where its value starts in the whole text, so Render can splice edited
 * values back and leave every other character as it was.
 */
namespace Renrozo.ModManager;

/// <summary>
/// A BepInEx 5 .cfg file: its settings, and its text, of which a save rewrites only the values
/// that changed.
/// </summary>
public sealed class ModConfigDocument
{
    public string RelativePath { get; }
    public IReadOnlyList<ModConfigSetting> Settings { get; }
    internal string Text { get; }
    /// <summary>
    /// Becomes dirty as soon as any value differs from the parsed one, and clean again if the value
    /// is set back.
    /// </summary>
    public bool IsDirty => Settings.Any(s => s.Value != s.OriginalValue);

    private ModConfigDocument(string relativePath, string text, IReadOnlyList<ModConfigSetting> settings)
    {
        RelativePath = relativePath; Text = text; Settings = settings;
    }

    public static ModConfigDocument Parse(string relativePath, string text)
    {
        var settings = new List<ModConfigSetting>();
        string section = "";
        // A section header discards this pending setting, so comments written before a header
        // never attach to the next section's first key.
        var pending = new ModConfigSetting();
        int start = 0;
        while (start < text.Length)
        {
            int end = text.IndexOf('\n', start);
            if (end < 0) end = text.Length;
            // Lines are split on '\n' only; a CRLF line's '\r' is trimmed from the line, but start
            // still counts it, so offsets stay exact.
            string line = text[start..end].TrimEnd('\r');
            string trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                section = trimmed[1..^1];
                pending = new ModConfigSetting();
            }
            else if (trimmed.StartsWith("## "))
                pending.Description += (pending.Description.Length > 0 ? "\n" : "") + trimmed[3..];
            else if (trimmed.StartsWith("# Setting type:")) pending.Type = trimmed[15..].Trim();
            else if (trimmed.StartsWith("# Default value:")) pending.DefaultValue = trimmed[16..].Trim();
            else if (trimmed.StartsWith("# Acceptable value range:")) pending.Range = trimmed[25..].Trim();
            else if (trimmed.StartsWith("# Acceptable values:"))
                pending.Choices = trimmed[20..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            else if (trimmed.StartsWith("# Multiple values can be set at the same time")) pending.MultipleChoices = true;
            else if (!trimmed.StartsWith('#') && line.IndexOf('=') is var equals and > 0)
            {
                // A key line needs an '=' after at least one character; the value is everything
                // after the first '=', so later '=' signs stay in the value.
                string value = line[(equals + 1)..];
                pending.Section = section;
                pending.Key = line[..equals].Trim();
                pending.Value = pending.OriginalValue = value.Trim();
                // The offset of the value's first non-blank character in the whole text: for a
                // line starting at 100, 'Speed = 3' has equals at 6 and value ' 3' with one
                // leading space, so ValueStart is 100+6+1+1 = 108.
                pending.ValueStart = start + equals + 1 + (value.Length - value.TrimStart().Length);
                settings.Add(pending);
                pending = new ModConfigSetting();
            }
            start = end + 1;
        }
        foreach (var setting in settings)
            setting.Editable = setting.Type != "" &&
                settings.Count(s => s.Section == setting.Section && s.Key == setting.Key) == 1;
        return new ModConfigDocument(relativePath, text, settings);
    }

    /// <summary>
    /// The text with each changed value written in place of the original.
    /// </summary>
    internal string Render()
    {
        string text = Text;
        // Splicing from the highest offset down keeps the stored offsets of earlier values valid,
        // because each replacement only shifts text after it.
        foreach (var setting in Settings.Where(s => s.Value != s.OriginalValue).OrderByDescending(s => s.ValueStart))
            text = text.Remove(setting.ValueStart, setting.OriginalValue.Length).Insert(setting.ValueStart, setting.Value);
        return text;
    }
}

/// <summary>
/// One entry of a .cfg file. An entry without a setting type, or whose key repeats in its
/// section, is read-only.
/// </summary>
public sealed class ModConfigSetting
{
    public string Section { get; internal set; } = "";
    public string Key { get; internal set; } = "";
    public string Value { get; set; } = "";
    public string Description { get; internal set; } = "";
    public string Type { get; internal set; } = "";
    public string? DefaultValue { get; internal set; }
    public string? Range { get; internal set; }
    public string[] Choices { get; internal set; } = [];
    public bool MultipleChoices { get; internal set; }
    public bool Editable { get; internal set; }
    internal string OriginalValue { get; set; } = "";
    internal int ValueStart { get; set; }
}
