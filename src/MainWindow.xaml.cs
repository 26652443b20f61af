/*
 * Runs the main WPF window of a mod manager. It connects a game folder to a ProfileManager and a
 * SaveManager, shows the current modlist's packages as rows, and sends button, drop and tab events
 * to those managers. Most handlers go through Run, which drops the action while the busy flag is
 * set and turns any exception into a status line and a warning box. After most changes Refresh
 * rebuilds the rows and health text from the current list. Play resolves deployment conflicts, may
 * switch the linked save set, deploys, backs up saves and starts the game.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Renrozo.ModManager.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null manager means no game is connected. ConnectGame replaces it, and the Closed handler
    /// disposes it.
    /// </summary>
    private ProfileManager? manager;
    private SaveManager? saves;
    private SaveManagerView? saveView;
    private readonly PortableStorage portable;
    /// <summary>
    /// refreshing is true only inside Refresh, so checkbox events raised by rebinding rows are not
    /// saved. busy is true only during the awaited loader install, and blocks Run and
    /// Enabled_Changed.
    /// </summary>
    private bool refreshing, busy;
    /// <summary>
    /// Re-read on every access, so it is null whenever manager is null.
    /// </summary>
    private ModProfile? Current => manager?.State.CurrentList;

    public MainWindow() : this(AppContext.BaseDirectory) { }

    public MainWindow(string executableDirectory)
    {
        InitializeComponent();
        portable = new PortableStorage(executableDirectory);
        DataPath.Text = portable.RootDirectory;
        ReleaseLabel.Text = typeof(MainWindow).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        try
        {
            // A remembered path wins, then the first discovered install, then an empty string,
            // which StartupConnect treats as no installation. A failure here only reports its
            // message and leaves startup going.
            GamePath.Text = portable.LastGameDirectory()
                            ?? GameDiscovery.Find().FirstOrDefault() ?? "";
        }
        catch (Exception ex) { LoaderText.Text = "Could not read startup settings: " + ex.Message; }
        // Connecting waits until the window has rendered, so status text written during the
        // attempt is visible.
        ContentRendered += StartupConnect;
        // Whatever GamePath holds is remembered, even if it was never connected. A failure only
        // warns and does not cancel the close.
        Closing += (_, _) =>
        {
            try { portable.RememberGameDirectory(GamePath.Text); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not remember the game path: " + ex.Message,
                    "Portable settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        Closed += (_, _) => manager?.Dispose();
    }

    private void StartupConnect(object? sender, EventArgs e)
    {
        // Unsubscribes so the automatic connect runs at most once.
        ContentRendered -= StartupConnect;
        if (manager != null) return;
        if (string.IsNullOrWhiteSpace(GamePath.Text))
        {
            Status.Text = "No Renrozo installation found. Browse to the game folder, then Connect.";
            return;
        }
        // This path does not use Run, so a startup failure goes to the status and loader text
        // instead of a message box.
        try { ConnectGame(); }
        catch (Exception ex)
        {
            Status.Text = "Automatic connection failed. Browse to the game folder or click Connect to retry.";
            LoaderText.Text = ex.Message;
        }
    }

    /// <summary>
    /// While busy, the action is skipped with no message.
    /// </summary>
    private void Run(Action action)
    {
        if (busy) return;
        try { action(); }
        catch (Exception ex)
        {
            Status.Text = "Action could not complete.";
            MessageBox.Show(this, ex.Message, "Renrozo Mod Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private ProfileManager RequireManager() => manager
        ?? throw new InvalidOperationException("Connect a Renrozo installation in App settings first.");

    private ModProfile RequireCurrentList() => RequireManager().GetCurrentList();

    private void Browse_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var dialog = new OpenFolderDialog { Title = "Select the Renrozo game folder" };
        // A null dialog result counts as cancel. The chosen path is remembered at once but is not
        // connected until Connect.
        if (dialog.ShowDialog(this).GetValueOrDefault())
        {
            GamePath.Text = dialog.FolderName;
            portable.RememberGameDirectory(GamePath.Text);
        }
    });

    private void Connect_Click(object sender, RoutedEventArgs e) => Run(ConnectGame);

    /// <summary>
    /// The path is remembered before validation, so an invalid path is still stored. Validation
    /// runs before the old manager is disposed, so a failed validation keeps the existing
    /// connection. On a later failure the catch resets the UI to disconnected and rethrows for the
    /// caller to report.
    /// </summary>
    private void ConnectGame()
    {
        string chosen = GamePath.Text.Trim();
        portable.RememberGameDirectory(chosen);
        ProfileManager.ValidateGame(chosen);
        manager?.Dispose();
        manager = null;
        saves = null;
        saveView = null;
        SavesHost.Content = null;
        SaveConnectionHint.Visibility = Visibility.Visible;
        try
        {
            manager = new ProfileManager(chosen, portable.ExecutableDirectory);
            // Loads the list inside the try, so a broken list rolls the whole connection back
            // instead of leaving a half-connected manager.
            manager.GetCurrentList();
            saves = new SaveManager(Path.Combine(manager.DataDirectory, "saves"));
            Refresh();
            Status.Text = "Connected. Modlist changes save automatically. Play deploys enabled mods.";
        }
        catch
        {
            manager?.Dispose();
            manager = null;
            saves = null;
            Refresh();
            throw;
        }
    }

    private void Refresh()
    {
        refreshing = true;
        try
        {
            LoaderText.Text = manager?.LoaderStatus() ?? "Choose your Renrozo installation.";
            GlobalPlay.IsEnabled = manager != null;
            // The save view reloads its data only when the Saves tab is showing. Otherwise it just
            // follows the current profile.
            RefreshSaveTab(Views.SelectedItem == SavesTab);
            if (Current == null || manager == null)
            {
                Mods.ItemsSource = null;
                Health.Text = "Connect your game in App settings.";
                HealthSummary.Text = "Connect your game in App settings.";
                HealthSummary.ToolTip = Health.Text;
                return;
            }
            var selectedMods = Mods.SelectedItems.Cast<ModRow>().Select(r => r.Package.Id).ToHashSet();
            var rows = Current.Mods.Select(m =>
            {
                // Every refresh rescans each package's files from disk.
                var scan = PluginScanner.Scan(SafeFiles.Files(manager.PackageDirectory(Current, m)));
                // If all plugins sit in one directory, the row's folder button opens that
                // directory. With zero or several plugin directories it falls back to the package
                // directory. For example, two DLLs in one subfolder give that subfolder, and
                // plugins in two subfolders give the package root.
                string[] pluginFolders = scan.Plugins.Select(p => Path.GetDirectoryName(p.File)!)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                return new ModRow
                {
                    Package = m,
                    Details = string.Join(" · ", scan.Plugins.Select(p => p.Version + "  /  " + p.Guid)),
                    Folder = pluginFolders.Length == 1 ? pluginFolders[0] : manager.PackageDirectory(Current, m),
                    Readme = manager.FindReadme(Current, m)
                };
            }).ToList();
            Mods.ItemsSource = rows;
            foreach (var row in rows.Where(r => selectedMods.Contains(r.Package.Id))) Mods.SelectedItems.Add(row);
            UpdateHealth();
        }
        finally { refreshing = false; }
    }

    private void UpdateHealth()
    {
        if (manager == null || Current == null) return;
        var diagnostics = manager.Diagnose(Current);
        // All diagnostics go into the full text, and the summary only counts them. For example,
        // three diagnostics with one Error give "Current list: 1 error · 2 notices".
        Health.Text = diagnostics.Count == 0
            ? "All declared dependencies are satisfied. Undeclared dependencies and runtime conflicts require in-game testing."
            : string.Join("\n\n", diagnostics);
        int errors = diagnostics.Count(d => d.Error);
        int notices = diagnostics.Count - errors;
        HealthSummary.Text = diagnostics.Count == 0
            ? "Ready to play · dependencies satisfied"
            : $"Current list: {errors} {(errors == 1 ? "error" : "errors")} · {notices} {(notices == 1 ? "notice" : "notices")}";
        // Uses the warm color when there is at least one error, otherwise the neutral one.
        HealthSummary.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(errors > 0 ? "#F3B79A" : "#A6B3C5"));
        HealthSummary.ToolTip = string.Join("\n\n", diagnostics);
    }

    private void Import_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var profiles = RequireManager();
        // Any answer other than Yes returns before the list changes.
        if (MessageBox.Show(this,
            "Replace the modlist with the plugins and settings currently installed in the game folder? Disabled mods and other pending changes will leave the list. The previous list and its files are retained in recovery data. The game files will not change.",
            "Import installed mods", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        profiles.ImportInstalledToCurrentList();
        // Clears the selection, because the import replaces the list's packages.
        Mods.SelectedItems.Clear();
        Refresh();
        Status.Text = "Installed mods and settings imported. Modlist changes save automatically.";
    });

    private void InstallFiles(IEnumerable<string> files)
    {
        var profiles = RequireManager();
        var profile = RequireCurrentList();
        // Files are installed one at a time. If one throws, the earlier ones stay installed,
        // Refresh is skipped and Run reports the error.
        foreach (var file in files) profiles.Install(profile, file);
        Refresh();
        Status.Text = "Package added. Changes saved automatically; Play deploys enabled mods.";
    }

    private void Install_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Fails before the picker opens when no game is connected.
        RequireCurrentList();
        var dialog = new OpenFileDialog
        {
            Title = "Install mod packages",
            Filter = "Mod archives and plugins|*.zip;*.dll",
            Multiselect = true
        };
        if (dialog.ShowDialog(this).GetValueOrDefault()) InstallFiles(dialog.FileNames);
    });

    private void Window_Drop(object sender, DragEventArgs e) => Run(() =>
    {
        // Drops onto other tabs only produce a hint and install nothing.
        if (Views.SelectedItem != ModlistTab)
        {
            Status.Text = Views.SelectedItem == SavesTab
                ? "Use Import ZIP on the Saves tab to import a save backup."
                : "Drop mod packages onto the Modlist tab to install them.";
            return;
        }
        // Drop data that is not a file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) InstallFiles(files);
    });

    private void Uninstall_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (sender is not Button { Tag: ModRow row }) return;
        // The finally keeps the rows in step with disk even when the uninstall throws. The success
        // status is set only if no exception occurred.
        try { RequireManager().Uninstall(RequireCurrentList(), row.Package); }
        finally { Refresh(); }
        Status.Text = "Mod package and README deleted. Play removes deployed files. Settings are kept; reinstall to use it again.";
    });

    private void UninstallSelected_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var rows = Mods.SelectedItems.Cast<ModRow>().ToArray();
        // With nothing selected this does nothing, not even a refresh.
        if (rows.Length == 0) return;
        var profile = RequireCurrentList();
        try { RequireManager().UninstallPackages(profile, rows.Select(row => row.Package)); }
        finally { Refresh(); }
        Status.Text = $"Deleted {rows.Length} stored mod packages and READMEs. Play removes deployed files; settings are kept.";
    });

    private void SetSelectedEnabled(bool enabled) => Run(() =>
    {
        // Sets the flag directly on the packages and saves once for the whole batch. Refresh then
        // rebinds the checkboxes.
        foreach (var row in Mods.SelectedItems.Cast<ModRow>()) row.Package.Enabled = enabled;
        RequireManager().Save();
        Refresh();
        Status.Text = "Selected mods updated in the current list.";
    });

    private void EnableSelected_Click(object sender, RoutedEventArgs e) => SetSelectedEnabled(true);

    private void DisableSelected_Click(object sender, RoutedEventArgs e) => SetSelectedEnabled(false);

    private void Enabled_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores toggles raised while rows are rebound or while the loader installs. The
        // ModRow.Enabled setter has already changed the package, so a save and a health update are
        // enough and the rows are not rebuilt.
        if (refreshing || busy) return;
        Run(() =>
        {
            RequireManager().Save();
            UpdateHealth();
            Status.Text = "Modlist saved. Play deploys enabled mods; unticked mods remain available to enable again.";
        });
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Cleanup runs only when connected, but the rows refresh either way.
        try { manager?.CleanupUninstalledPackages(); }
        finally { Refresh(); }
    });

    private void ModSettings_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (sender is not Button { Tag: ModRow row }) return;
        var window = new ModSettingsWindow(RequireManager(), RequireCurrentList(), row.Package) { Owner = this };
        window.ShowDialog();
        // The status changes only when the dialog reports that it saved.
        if (window.Saved) Status.Text = "Mod settings saved. Changes take effect on the next game launch.";
    });

    private void ModFolder_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (sender is not Button { Tag: ModRow row }) return;
        // The link check runs before the existence check and the shell open.
        SafeFiles.NoLinks(row.Folder);
        if (!Directory.Exists(row.Folder)) throw new IOException("This mod folder is missing. Refresh or reinstall the package.");
        // Shell execution opens the folder in the system file browser. The returned Process may be
        // null and is disposed only if present.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.Folder) { UseShellExecute = true })?.Dispose();
    });

    private void ModReadme_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Rows without a README do nothing.
        if (sender is not Button { Tag: ModRow row } || row.Readme == null) return;
        SafeFiles.NoLinks(row.Readme);
        if (!File.Exists(row.Readme)) throw new IOException("The README is missing. Refresh the mod list.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.Readme)
        {
            UseShellExecute = true,
            Verb = "open"
        })?.Dispose();
    });

    private void Views_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The Source check ignores SelectionChanged events that bubble up from inner selectors
        // such as the mod list. The save data reloads only when the user switches to the Saves
        // tab.
        if (!IsInitialized || e.Source != Views || Views.SelectedItem != SavesTab) return;
        Run(() => RefreshSaveTab(true));
    }

    /// <summary>
    /// The save view is created lazily the first time the Saves tab is shown. After that it follows
    /// the current profile on every Refresh, and its Changed event triggers a full Refresh.
    /// </summary>
    private void RefreshSaveTab(bool refresh = false)
    {
        // Disconnected: the existing view is dropped and the connection hint is shown again.
        if (manager is null || saves is null)
        {
            saveView = null;
            SavesHost.Content = null;
            SaveConnectionHint.Visibility = Visibility.Visible;
            return;
        }
        if (saveView is null && Views.SelectedItem == SavesTab)
        {
            saveView = new SaveManagerView(manager, saves, Current);
            saveView.Changed += (_, _) => Refresh();
            SavesHost.Content = saveView;
        }
        if (saveView is not null)
        {
            SaveConnectionHint.Visibility = Visibility.Collapsed;
            saveView.SetProfile(Current);
            if (refresh) saveView.RefreshData();
        }
    }

    /// <summary>
    /// This handler is async void and bypasses Run, so it catches its own exceptions. busy is set
    /// only after RequireManager succeeds, and the finally always clears it and re-enables the
    /// workspace.
    /// </summary>
    private async void Loader_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            var profiles = RequireManager();
            busy = true;
            Workspace.IsEnabled = false;
            // Progress created on the UI thread posts its reports back there, so each message goes
            // straight to Status.
            await profiles.InstallBepInEx(new Progress<string>(s => Status.Text = s));
            Refresh();
            Status.Text = "BepInEx 5 ready. Play Renrozo will deploy the current list.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "BepInEx installation", MessageBoxButton.OK, MessageBoxImage.Warning);
            Status.Text = "Loader setup did not complete.";
        }
        finally { busy = false; Workspace.IsEnabled = true; }
    }

    /// <summary>
    /// Returns null when the user cancels. Otherwise it returns the profile to deploy and the
    /// review to pass to Apply. choose is called only when the review reports a conflict.
    /// UseGameFiles replaces the profile with the imported one and leaves intended null, while any
    /// other resolution keeps the list and passes the review on.
    /// </summary>
    private (ModProfile Profile, DeploymentReview? Intended)? ResolveDeployment(
        Func<DeploymentReview, DeploymentResolution> choose)
    {
        var profiles = RequireManager();
        var profile = RequireCurrentList();
        // Checked before the review so the game files are compared while the game is not running.
        ProfileManager.EnsureStopped();
        DeploymentReview? intended = null;
        var review = profiles.ReviewDeployment(profile);
        if (review.HasConflict)
        {
            var resolution = choose(review);
            if (resolution == DeploymentResolution.Cancel)
            {
                Status.Text = "Launch cancelled. Game files and current modlist were not changed.";
                return null;
            }
            if (resolution == DeploymentResolution.UseGameFiles)
            {
                profile = profiles.ImportInstalledToCurrentList(review);
                Refresh();
            }
            else intended = review;
        }
        return (profile, intended);
    }

    private void Play_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        var resolved = ResolveDeployment(review =>
        {
            var dialog = new DeploymentConflictWindow(review) { Owner = this };
            dialog.ShowDialog();
            return dialog.Resolution;
        });
        if (resolved is null) return;
        var (profile, intended) = resolved.Value;
        var profiles = RequireManager();
        SavedGameSet? linked = null;
        // A missing save manager or save set throws before any file changes. The linked snapshot
        // is also verified before deployment.
        if (profile.SaveSetId != null)
        {
            if (saves is null)
                throw new IOException("Save manager is unavailable. Reconnect before launching the game.");
            linked = saves.State.Sets.FirstOrDefault(s => s.Id == profile.SaveSetId)
                ?? throw new IOException("The linked save set is missing. Relink or unlink it in Save manager.");
            saves.Verify(saves.ReadSnapshot(linked.SnapshotId));
            // The switch question is asked only when a different set is active. Any answer but Yes
            // aborts before mods are deployed.
            if (saves.State.ActiveSetId != linked.Id && MessageBox.Show(this,
                $"Switch all live saves to '{linked.Name}' before launching '{profile.Name}'? Current saves will be backed up first.",
                "Switch linked save set", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }
        // Mods are deployed first, then saves are switched and backed up, then the game starts. If
        // Apply throws, the saves are untouched.
        profiles.Apply(profile, intended);
        if (linked != null && saves!.State.ActiveSetId != linked.Id) saves.Activate(linked);
        // A backup is taken before every launch when a save manager exists, even if no set is
        // linked.
        saves?.Backup("Before launch — " + profile.Name, profile.Name);
        // UseShellExecute must be false for the Environment entries below to reach the child
        // process.
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(profiles.GameDirectory, "Renrozo.exe"))
        {
            WorkingDirectory = profiles.GameDirectory,
            UseShellExecute = false
        };
        psi.Environment["SteamAppId"] = "YOUR_STEAM_APP_ID";
        System.Diagnostics.Process.Start(psi)?.Dispose();
        Refresh();
        Status.Text = "Launched Renrozo with " + profile.Name + ". Close the game before changing mods.";
    });

    /// <summary>
    /// One row per package in the current list. Enabled passes straight through to the package, so
    /// ticking a checkbox changes the profile before Enabled_Changed saves it.
    /// </summary>
    private sealed class ModRow
    {
        public ModPackage Package { get; init; } = null!;
        public string Name => Package.Name;
        public string? Readme { get; init; }
        public bool HasReadme => Readme != null;
        /// <summary>
        /// Text for the README button's tooltip. It shows the path when one was found and a
        /// fallback message otherwise.
        /// </summary>
        public string ReadmeHint => Readme ?? "No text README was found in this package.";
        public bool Enabled
        {
            get => Package.Enabled;
            set => Package.Enabled = value;
        }
        public string Details { get; init; } = "";
        public string Folder { get; init; } = "";
    }
}
