/*
 * A window that only hosts one SaveManagerView built from the given profile manager, save manager
 * and profile.
 */
using System.Windows;

namespace Renrozo.ModManager.Desktop;

public partial class SaveManagerWindow : Window
{
    public SaveManagerWindow(ProfileManager profiles, SaveManager saves, ModProfile? profile)
    {
        InitializeComponent();
        SaveHost.Content = new SaveManagerView(profiles, saves, profile);
    }
}
