/*
 * Edits the settings of one mod's BepInEx .cfg files within a profile. The file list comes from
 * FindModConfigs, and selecting a file opens it as a ModConfigDocument. RenderFields then builds
 * one editor per setting and registers a capture action that copies the control's value back into
 * the setting. Capture must run before IsDirty is read or the document is saved. Saving writes
 * through SaveModConfig, then reloads and re-renders the file. Switching files or closing the
 * window asks for confirmation when there are unsaved edits.
 */
using System.Windows;
using System.Windows.Controls;

namespace Renrozo.ModManager.Desktop;

public partial class ModSettingsWindow : Window
{
    private readonly ProfileManager manager;
    private readonly ModProfile profile;
    private readonly ModPackage mod;
    /// <summary>
    /// Null when no file is selected or opening failed; Save stays disabled while it is null.
    /// </summary>
    private ModConfigDocument? document;
    /// <summary>
    /// Guards against re-entry while Files_SelectionChanged reverts the selection.
    /// </summary>
    private bool selecting;
    /// <summary>
    /// Becomes true once any save produces a backup and is never reset.
    /// </summary>
    public bool Saved { get; private set; }
    /// <summary>
    /// Holds one action per rendered editor and is rebuilt on every render.
    /// </summary>
    private readonly List<Action> capture = [];

    public ModSettingsWindow(ProfileManager manager, ModProfile profile, ModPackage mod)
    {
        InitializeComponent();
        this.manager = manager; this.profile = profile; this.mod = mod;
        ProfileManager.EnsureStopped();
        Heading.Text = $"{mod.Name} settings";
        Context.Text = profile.Name + (profile.Id == manager.State.ActiveProfileId
            ? " · Deployed list. Saves update the game's configuration; a backup is kept beside the manager."
            : " · Stored list. Changes take effect when this list is launched.")
            + "\nClose Renrozo before editing. Use Save changes to keep your settings.";
        Files.ItemsSource = manager.FindModConfigs(profile, mod);
        // Setting the index raises SelectionChanged synchronously, so the first file is already
        // open when the next line checks document.
        Files.SelectedIndex = Files.Items.Count > 0 ? 0 : -1;
        SaveButton.IsEnabled = document != null;
        if (Files.Items.Count == 0)
            Status.Text = "No matching BepInEx .cfg file exists in this list. Use Play Renrozo to launch the game once so the mod can generate its settings, then close the game and reopen Settings. Custom formats need the mod's own tools.";
        Closing += (_, e) => { if (!CanDiscard()) e.Cancel = true; };
    }
    private void Capture() { foreach (var c in capture) c(); }
    /// <summary>
    /// Captures first so that values still sitting in controls count toward IsDirty. It returns
    /// true without prompting when there is no document or it is clean.
    /// </summary>
    private bool CanDiscard()
    {
        Capture();
        return document?.IsDirty != true ||
            MessageBox.Show(this, "Discard unsaved settings?", "Mod settings", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
    private void Files_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (selecting) return;
        // Sets selecting so that the nested SelectionChanged raised by restoring the previous
        // file's path returns at once.
        if (!CanDiscard()) { selecting = true; Files.SelectedItem = document?.RelativePath; selecting = false; return; }
        try
        {
            document = Files.SelectedItem is string relative ? manager.OpenModConfig(profile, mod, relative) : null;
            RenderFields();
            // A null document makes the comparison false, so the status is cleared.
            Status.Text = document?.Settings.Count == 0 ? "No settings with recognizable entries were found. The file is preserved." : "";
        }
        catch (Exception ex)
        {
            document = null; RenderFields(); Status.Text = ex.Message;
        }
        SaveButton.IsEnabled = document != null;
    }
    private static TextBlock Label(string text, string color = "#EDF1F5") => new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)! };
    private void RenderFields()
    {
        capture.Clear(); Fields.Children.Clear();
        if (document is null) return;
        // A heading is added whenever the section differs from the previous setting's section, so
        // a section that reappears later gets a second heading. An empty section is shown as
        // "General".
        string? current = null;
        foreach (var setting in document.Settings)
        {
            Action<string>? setValue = null;
            if (current != setting.Section)
            {
                current = setting.Section;
                var heading = Label(string.IsNullOrEmpty(current) ? "General" : current, "#80D9C5");
                heading.FontSize = 18; heading.Margin = new Thickness(0, 12, 0, 8);
                Fields.Children.Add(heading);
            }
            var panel = new StackPanel();
            var keyLabel = Label(setting.Key, "#EDF1F5"); keyLabel.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(keyLabel);
            if (setting.Description.Length > 0)
                { var description = Label(setting.Description, "#A6B3C5"); description.Margin = new Thickness(0, 6, 0, 8); panel.Children.Add(description); }
            FrameworkElement editor;
            if (setting.Editable && setting.Type == "Boolean" && setting.Choices.Length == 0)
            {
                // An unparseable value puts the box in the indeterminate (null) state.
                var checkbox = new CheckBox { Content = "Enabled", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 8, 0, 8), IsThreeState = !bool.TryParse(setting.Value, out _) };
                setValue = value => checkbox.IsChecked = bool.TryParse(value, out var b) ? b : null;
                setValue(setting.Value);
                editor = checkbox;
                var originalValue = setting.Value;
                // An unchanged box keeps the original text. For example, "True" left checked stays
                // "True", but unchecking it writes "false". The indeterminate state also keeps the
                // original.
                capture.Add(() => setting.Value = bool.TryParse(originalValue, out var original) &&
                    checkbox.IsChecked == original
                    ? originalValue
                    : checkbox.IsChecked?.ToString().ToLowerInvariant() ?? originalValue);
            }
            else if (setting.Editable && setting.Choices.Length > 0 && !setting.MultipleChoices)
            {
                var choices = setting.Choices.ToList();
                var comparer = setting.Type == "String" ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
                // A current value that is not among the choices is put first so the combo can
                // display it. String settings compare case-sensitively; other types ignore case.
                if (!choices.Contains(setting.Value, comparer)) choices.Insert(0, setting.Value);
                var combo = new ComboBox { ItemsSource = choices, Foreground = System.Windows.Media.Brushes.Black, Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 8) };
                setValue = value =>
                {
                    if (!choices.Contains(value, comparer)) choices.Add(value);
                    // The plain List raises no change notifications, so the source is reset to
                    // refresh the items. First cannot fail because a missing value was just added.
                    combo.ItemsSource = null;
                    combo.ItemsSource = choices;
                    combo.SelectedItem = choices.First(c => comparer.Equals(c, value));
                };
                setValue(setting.Value);
                editor = combo;
                var originalValue = setting.Value;
                // A value equal to the original under the comparer keeps the original spelling. If
                // nothing is selected, the setting is left unchanged.
                capture.Add(() => setting.Value = combo.SelectedItem is string value
                    ? (comparer.Equals(value, originalValue) ? originalValue : value)
                    : setting.Value);
            }
            else
            {
                // This is the fallback for every other setting, including multiple-choice ones,
                // which are edited as comma-separated text.
                var text = new TextBox { Text = setting.Value, IsReadOnly = !setting.Editable, Margin = new Thickness(0, 8, 0, 8) };
                setValue = value => text.Text = value;
                editor = text; capture.Add(() => setting.Value = text.Text);
            }
            editor.Tag = setting; panel.Children.Add(editor);
            // For example, a setting of type Int32 with a Range shows "Int32 · " followed by the
            // range.
            string constraint = setting.Type + (setting.Range == null ? "" : " · " + setting.Range);
            if (setting.MultipleChoices)
                constraint += " · Separate choices with commas: " + string.Join(", ", setting.Choices);
            if (setting.Type == "String")
                constraint += " · BepInEx serialized text (escapes such as \\n are preserved).";
            if (!setting.Editable) constraint += " · Read only: unsupported type/metadata or duplicate key.";
            panel.Children.Add(Label(constraint, "#A6B3C5"));
            if (setting.DefaultValue is { } defaultValue)
            {
                var reset = new Button { Content = "Reset to default: " + defaultValue, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(10, 6, 10, 6), IsEnabled = setting.Editable, MaxWidth = 700, ToolTip = defaultValue };
                // Reset only changes the control. The setting takes the default at the next
                // Capture.
                reset.Click += (_, _) => setValue!(defaultValue); panel.Children.Add(reset);
            }
            Fields.Children.Add(new Border { Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#242F40")!,
                CornerRadius = new CornerRadius(6), Padding = new Thickness(16), Margin = new Thickness(0, 0, 8, 10), Child = panel });
        }
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Capture();
            if (document is null) return;
            // A null result means there were no changes to write.
            var backup = manager.SaveModConfig(profile, mod, document);
            // Reloads from disk so the form shows the file as it was saved.
            document = manager.OpenModConfig(profile, mod, document.RelativePath);
            RenderFields();
            Saved |= backup != null;
            Status.Text = backup == null ? "No changes to save." : "Settings saved. Original backed up beside the manager.";
            Status.ToolTip = backup;
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    /// <summary>
    /// Closing raises the Closing handler, so unsaved edits still prompt.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
