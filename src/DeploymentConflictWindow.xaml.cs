/*
 * Shows the differences between the game directory and the manager's stored list, and each button
 * records the user's choice in Resolution and then closes the window, so callers read Resolution
 * once the dialog has closed.
 */
using System.Windows;

namespace Renrozo.ModManager.Desktop;

public partial class DeploymentConflictWindow : Window
{
    /// <summary>
    /// Closing the window without pressing a button leaves this at the enum's default value.
    /// </summary>
    public DeploymentResolution Resolution { get; private set; }

    public DeploymentConflictWindow(DeploymentReview review)
    {
        InitializeComponent();
        GameLocation.Text = "Game directory: " + review.GameDirectory;
        ManagerLocation.Text = "Current manager list storage: " + review.ManagerDirectory;
        Differences.ItemsSource = review.Differences;
    }

    private void UseGame_Click(object sender, RoutedEventArgs e)
    {
        Resolution = DeploymentResolution.UseGameFiles;
        Close();
    }

    private void UseManager_Click(object sender, RoutedEventArgs e)
    {
        Resolution = DeploymentResolution.UseManagerList;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Resolution = DeploymentResolution.Cancel;
        Close();
    }
}
