using System.Windows;

namespace Renrozo.ModManager.Desktop;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application;
