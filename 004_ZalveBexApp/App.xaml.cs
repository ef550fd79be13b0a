using Microsoft.UI.Xaml;

namespace ZalveBex.App;

/// <summary>
/// Start of the app: MainWindow creates its MainViewModel, which joins the repository, the SSH and
/// SFTP services and the settings.
/// </summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
