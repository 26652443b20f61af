/*
 * A WPF control that shows the save sets and snapshots held by a SaveManager and turns button
 * clicks into calls on it. Every click handler goes through Run, which performs the action,
 * reloads both lists and raises Changed; on an exception it shows the message in a warning box and
 * reloads without raising Changed. Refresh keeps the previous selection by Id across reloads, or
 * selects one set when given its Id. The current profile, from the constructor or SetProfile,
 * supplies default names and the link text, and is the profile Link and Unlink edit and persist
 * through ProfileManager.Save.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Renrozo.ModManager.Desktop;

public partial class SaveManagerView : UserControl
{
    readonly ProfileManager profiles;
    readonly SaveManager saves;
    /// <summary>
    /// Replaced by SetProfile; a null value disables linking and changes the link text.
    /// </summary>
    ModProfile? profile;

    /// <summary>
    /// Raised only after an action in Run completes without throwing, including actions that
    /// changed nothing.
    /// </summary>
    public event EventHandler? Changed;
    public void SetProfile(ModProfile? selected)
    {
        // Only the same instance skips the reload; a different object with equal data still
        // refreshes.
        if (ReferenceEquals(profile, selected)) return;
        profile = selected;
        Refresh();
    }
    public void RefreshData() => Refresh();

    public SaveManagerView(ProfileManager profiles, SaveManager saves, ModProfile? profile)
    {
        // Must run first, since Refresh reads the Sets and Backups controls it creates.
        InitializeComponent();
        this.profiles = profiles; this.saves = saves; this.profile = profile;
        SavePath.Text = saves.SaveDirectory;
        Refresh();
    }

    void Run(Action action)
    {
        // The reload runs before Changed, so listeners see the view already showing the new state.
        try { action(); Refresh(); Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Save manager",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Reloads after a failure so the lists match whatever the save manager holds now.
            Refresh();
        }
    }

    void Refresh(string? selectSet = null)
    {
        // Selected set Ids are captured before the source is replaced; for example, with sets A
        // and B selected, both are reselected after the reload if they still exist.
        var selected = selectSet is null
            ? Sets.SelectedItems.Cast<SavedGameSet>().Select(s => s.Id).ToHashSet()
            : new HashSet<string> { selectSet };
        // Clearing first forces a rebuild, because assigning the same collection again would not
        // update the list.
        Sets.ItemsSource = null; Sets.ItemsSource = saves.State.Sets;
        foreach (var set in saves.State.Sets.Where(s => selected.Contains(s.Id))) Sets.SelectedItems.Add(set);
        // When no earlier selection survives, such as after archiving, the first set is selected,
        // or nothing if there are no sets.
        if (Sets.SelectedItems.Count == 0) Sets.SelectedItem = saves.State.Sets.FirstOrDefault();
        var backupIds = Backups.SelectedItems.Cast<SaveSnapshot>().Select(s => s.Id).ToHashSet();
        var snapshots = saves.Snapshots();
        Backups.ItemsSource = snapshots;
        foreach (var backup in snapshots.Where(b => backupIds.Contains(b.Id))) Backups.SelectedItems.Add(backup);
        if (Backups.SelectedItems.Count == 0) Backups.SelectedItem = snapshots.FirstOrDefault();
        LiveInfo.Text = saves.DescribeLive();
        var link = saves.State.Sets.FirstOrDefault(s => s.Id == profile?.SaveSetId);
        // Three cases: no profile, a profile with no set Id, or an Id that matches no listed set.
        LinkInfo.Text = profile is null ? "Connect the current modlist to link a save set."
            : $"{profile.Name}: {link?.Name ?? (profile.SaveSetId is null ? "no linked save set" : "linked set is missing")}";
    }

    /// <summary>
    /// Returns the entered text untrimmed, or null when the dialog is closed without saving.
    /// </summary>
    string? Ask(string title, string initial)
    {
        var dialog = new Window { Owner = Window.GetWindow(this), Title = title, Width = 440, Height = 190, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new(20) };
        var input = new TextBox { Text = initial, Margin = new(0, 0, 0, 14) };
        // Blank or whitespace text leaves the dialog open instead of accepting it.
        var ok = new Button { Content = "Save", IsDefault = true }; ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        panel.Children.Add(input); panel.Children.Add(ok); dialog.Content = panel;
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return dialog.ShowDialog() == true ? input.Text : null;
    }

    /// <summary>
    /// Throws unless exactly one item is selected; Run catches this and shows the message.
    /// </summary>
    SavedGameSet SelectedSet() => Sets.SelectedItems.Count == 1 && Sets.SelectedItem is SavedGameSet set
        ? set : throw new InvalidOperationException("Select exactly one save set for this action.");
    SaveSnapshot SelectedBackup() => Backups.SelectedItems.Count == 1 && Backups.SelectedItem is SaveSnapshot backup
        ? backup : throw new InvalidOperationException("Select exactly one backup for this action.");

    /// <summary>
    /// Returns true only when the user answers Yes.
    /// </summary>
    bool ConfirmRestore(string name) => MessageBox.Show(Window.GetWindow(this),
        $"Replace all live character saves and slot indexes with '{name}'?\n\nThe current saves will be backed up first. Logs, Steam metadata and other files are kept. Close Renrozo and wait for Steam Cloud sync before continuing.",
        "Restore save collection", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// An empty action still reloads both lists and raises Changed.
    /// </summary>
    void Refresh_Click(object sender, RoutedEventArgs e) => Run(() => { });
    void CopySet_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var name = Ask("Copy current saves into a set", profile?.Name ?? "My playthrough");
        // Refresh(set.Id) selects the new set, and Run's following reload keeps it because it
        // reselects by Id.
        if (name is not null) { var set = saves.CreateSet(name); Refresh(set.Id); SaveStatus.Text = "Current save collection copied. Use or link the set when ready."; }
    });
    void EmptySet_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var name = Ask("New empty save set", "Fresh playthrough");
        if (name is not null) { var set = saves.CreateSet(name, captureLive: false); Refresh(set.Id); SaveStatus.Text = "Empty set created. Your live saves are unchanged."; }
    });
    void Activate_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var set = SelectedSet();
        // Activating the already active set does nothing and skips the confirmation.
        if (saves.State.ActiveSetId == set.Id) return;
        if (ConfirmRestore(set.Name)) { saves.Activate(set); SaveStatus.Text = "Save set activated. The previous live collection is backed up."; }
    });
    void Rename_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var set = SelectedSet(); var name = Ask("Rename save set", set.Name);
        if (name is not null) saves.RenameSet(set, name);
    });
    void Archive_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var set = SelectedSet();
        // Checks the profile manager's current list, not this view's profile field.
        if (profiles.State.CurrentList?.SaveSetId == set.Id)
            throw new InvalidOperationException("Unlink this set from the current list before archiving it.");
        saves.ArchiveSet(set); SaveStatus.Text = "Set archived. Its snapshots are retained in Backups.";
    });
    void Link_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (profile is null) throw new InvalidOperationException("Connect the current modlist first.");
        // SelectedSet is evaluated before the assignment, so a bad selection leaves the profile
        // unchanged.
        profile.SaveSetId = SelectedSet().Id; profiles.Save();
        SaveStatus.Text = "Save set linked. Play will offer to switch to this set when needed.";
    });
    void Unlink_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Without a profile this returns silently, and Run still raises Changed.
        if (profile is null) return; profile.SaveSetId = null; profiles.Save();
        SaveStatus.Text = "Save set unlinked. Play will use the current live saves.";
    });
    void Backup_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var name = Ask("Back up live saves", "Manual backup");
        // The profile name may be null when no profile is set.
        if (name is not null) { saves.Backup(name, profile?.Name); SaveStatus.Text = "Save backup created and verified."; }
    });
    void Restore_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var backup = SelectedBackup();
        if (ConfirmRestore(backup.Name)) { saves.Restore(backup); SaveStatus.Text = "Backup restored. The previous live saves are retained in Backups."; }
    });
    void Export_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var backup = SelectedBackup();
        // The exports folder is created so the dialog can open there.
        var folder = Path.Combine(saves.DataDirectory, "exports"); Directory.CreateDirectory(folder);
        var dialog = new SaveFileDialog
        {
            Title = "Export save backup", Filter = "Save backup ZIP|*.zip", InitialDirectory = folder,
            FileName = $"Renrozo-save-{backup.CreatedUtc:yyyyMMdd-HHmmss}.zip", OverwritePrompt = true
        };
        // Cancelling the dialog exports nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            saves.Export(backup, dialog.FileName); SaveStatus.Text = "Backup exported. Existing export files are never overwritten; choose a new filename.";
        }
    });
    void Import_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var dialog = new OpenFileDialog { Title = "Import Renrozo Mod Manager save backup", Filter = "Save backup ZIP|*.zip" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            saves.Import(dialog.FileName);
            SaveStatus.Text = "Backup imported and verified. Select it and Restore to use it.";
        }
    });
}
