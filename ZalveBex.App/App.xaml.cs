using Microsoft.UI.Xaml;

namespace ZalveBex.App;

/// <summary>
/// Start of the app: MainWindow creates its MainViewModel, which joins the repository, the SSH and
/// SFTP services and the settings.
/// </summary>
public partial class App : Application
{
    /// <summary>The main window, whose handle the SFTP pickers are bound to.</summary>
    public static Window? MainWindowInstance { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindowInstance = new MainWindow();
        MainWindowInstance.Activate();
    }
}
