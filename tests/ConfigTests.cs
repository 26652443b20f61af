/*
 * Checks BepInEx .cfg handling: first parsing a sample file into settings grouped by section, then
 * editing one value of a deployed config and saving it. Both tests share the Cfg text, so changing
 * it shifts the expected settings, their indexes and the saved-file comparison together.
 */
using BepInEx;

namespace Renrozo.ModManager.Tests;

public class ConfigTests
{
    /// <summary>
    /// The sample holds a described setting, a ranged one, a single-choice and a multi-choice enum,
    /// a key with no Setting type line, and a key written twice in one section.
    /// </summary>
    private const string Cfg = """
        ## Settings file was created by plugin Demo v1.0
        ## Plugin GUID: com.example.demo

        [General]

        ## Turns it on.
        ## Second line.
        # Setting type: Boolean
        # Default value: true
        Enabled = true

        # Setting type: Int32
        # Default value: 5
        # Acceptable value range: From 1 to 10
        Count = 7

        [Look]

        # Setting type: Mode
        # Default value: Fast
        # Acceptable values: Fast, Slow
        Mode = Slow

        # Setting type: Flags
        # Default value: None
        # Acceptable values: None, Red, Blue
        # Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)
        Colors = Red, Blue

        Untyped = x

        # Setting type: String
        Twice = a
        # Setting type: String
        Twice = b
        """;

    [Fact]
    public void ParsesEachKindOfSettingBySection()
    {
        var settings = ModConfigDocument.Parse("demo.cfg", Cfg).Settings;
        // Both Twice entries are expected in file order, so a repeated key is listed twice rather
        // than merged.
        Assert.Equal(["General/Enabled", "General/Count", "Look/Mode", "Look/Colors", "Look/Untyped", "Look/Twice", "Look/Twice"],
            settings.Select(s => s.Section + "/" + s.Key));
        // Consecutive '##' lines join with a newline into the description, while the header's '##'
        // lines above the first section are not included.
        Assert.Equal(("Boolean", "true", "true", "Turns it on.\nSecond line.", true), (settings[0].Type, settings[0].Value, settings[0].DefaultValue, settings[0].Description, settings[0].Editable));
        Assert.Equal(("Int32", "From 1 to 10", "7"), (settings[1].Type, settings[1].Range, settings[1].Value));
        Assert.Equal(["Fast", "Slow"], settings[2].Choices);
        Assert.Equal(["None", "Red", "Blue"], settings[3].Choices);
        // Colors counts as multiple-choice because its comments include the 'Multiple values can
        // be set' line; Mode does not.
        Assert.Equal([false, true], [settings[2].MultipleChoices, settings[3].MultipleChoices]);
        // Untyped, which has no Setting type line, and both copies of Twice are expected to be
        // read-only.
        Assert.Equal([true, true, true, true, false, false, false], settings.Select(s => s.Editable));
        Assert.Null(settings[4].DefaultValue);
    }

    [Fact]
    public void SavingRewritesOnlyTheChangedValueAndKeepsABackup()
    {
        using var temp = new TempGame();
        using var manager = temp.Connect();
        var list = manager.GetCurrentList();
        manager.Install(list, Plugins.Write(Path.Combine(temp.Root, "in", "Demo.dll"), "com.example.demo", "1.0"));
        manager.Install(list, Plugins.Write(Path.Combine(temp.Root, "in", "Other.dll"), "com.example.other", "1.0"));
        // With CRLF endings, the exact text comparisons below also check that saving keeps the
        // file's line endings.
        string text = Cfg.ReplaceLineEndings("\r\n");
        string stored = temp.Write($"program/ModManagerData/lists/{list.Id}/config/stored.cfg", text);
        // The name stored.cfg matches neither plugin, so the Plugin GUID header is its only link
        // to Demo; Other gets nothing.
        Assert.Equal(["stored.cfg"], manager.FindModConfigs(list, list.Mods[0]));
        Assert.Empty(manager.FindModConfigs(list, list.Mods[1]));

        manager.Apply(list, null);
        string file = Path.Combine(temp.Game, "BepInEx", "config", "stored.cfg");
        Assert.Equal(["stored.cfg"], manager.FindModConfigs(list, list.Mods[0]));
        // After Apply the config sits in the game's BepInEx/config folder. Renaming it there and
        // deleting the stored copy shows that the game folder is searched as well.
        File.Move(file, Path.Combine(temp.Game, "BepInEx", "config", "com.example.demo.cfg"));
        File.Delete(stored);
        Assert.Equal(["com.example.demo.cfg"], manager.FindModConfigs(list, list.Mods[0]));

        var document = manager.OpenModConfig(list, list.Mods[0], "com.example.demo.cfg");
        document.Settings[1].Value = "10";
        Assert.True(document.IsDirty);
        // The returned backup path holds the file as it was before the save, and only the Count
        // line changes in the game's copy. An unmodified document saves nothing and returns null.
        string backup = manager.SaveModConfig(list, list.Mods[0], document)!;
        Assert.Equal(text, File.ReadAllText(backup));
        Assert.Equal(text.Replace("Count = 7", "Count = 10"), File.ReadAllText(Path.Combine(temp.Game, "BepInEx", "config", "com.example.demo.cfg")));
        Assert.Null(manager.SaveModConfig(list, list.Mods[0], manager.OpenModConfig(list, list.Mods[0], "com.example.demo.cfg")));
    }
}
