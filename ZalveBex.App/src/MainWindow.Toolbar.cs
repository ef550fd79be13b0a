/*
 * Connects the main window's title bar, toolbar buttons, session list, tab strip and host-key
 * prompts to a MainViewModel. The constructor creates the view model, subscribes to its host-key
 * challenges and property changes, loads the XAML and styles the title bar before start-up begins.
 * Most handlers hand their work to async view model methods. Quick connect turns "user@host:port"
 * text into an SshSessionConfig once the host passes validation. A host-key challenge is shown as
 * a dialog, and its result either answers the session or disconnects the tab.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Models;
using ZalveBex.Core.Validation;
using Microsoft.UI;

namespace ZalveBex.App;

/// <summary>
/// Main application workspace window implementing a custom, premium Fluent Design title bar.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    public MainWindow()
    {
        // ViewModel is assigned before InitializeComponent, so it is already set when the XAML
        // markup is loaded.
        ViewModel = new MainViewModel();
        ViewModel.HostKeyChallengeRequested += OnHostKeyChallengeRequested;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        InitializeComponent();
        ConfigureFluentTitleBar();

        // Start-up runs without being awaited, so the window can show before sessions and settings
        // finish loading; the saved theme and the update check follow it.
        _ = InitializeAndCheckUpdatesAsync();
    }

    /// <summary>
    /// Draws window content under the system title bar and makes AppTitleBar the drag region. It
    /// then recolours the caption buttons and sets the icon.
    /// </summary>
    private void ConfigureFluentTitleBar()
    {
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        // Any exception from styling or the icon is swallowed, so the window still opens with the
        // default caption buttons.
        try
        {
            var titleBar = AppWindow.TitleBar;
            // Button backgrounds are transparent so the custom bar shows through; only hover and
            // pressed states get opaque ARGB fills.
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            titleBar.ButtonForegroundColor = ColorHelper.FromArgb(255, 228, 228, 231);
            titleBar.ButtonHoverForegroundColor = Colors.White;
            titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(255, 45, 45, 52);
            titleBar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(255, 63, 63, 70);
            titleBar.ButtonInactiveForegroundColor = ColorHelper.FromArgb(255, 113, 113, 122);
            
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // The icon is set only when AppIcon.ico sits under Assets next to the executable;
            // otherwise the window keeps its default icon.
            if (File.Exists(iconPath))
            {
                AppWindow.SetIcon(iconPath);
            }
        }
        catch
        {
        }
    }

    // ==========================================
    // INTERACTION & WIRING HANDLERS
    // ==========================================

    private async void OnHostKeyChallengeRequested(object? sender, (TerminalTabViewModel Tab, Core.Events.HostKeyChallengeEventArgs Challenge) e)
    {
        // Builds a warning panel that depends on whether the host's key differs from a stored one
        // or is simply unknown. In both cases the SHA-256 fingerprint is shown in a monospace
        // font.
        var challenge = e.Challenge;
        var tab = e.Tab;

        var contentPanel = new StackPanel { Width = 400, Spacing = 8 };
        
        if (challenge.IsKeyMismatch)
        {
            contentPanel.Children.Add(new TextBlock
            {
                Text = "WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!",
                Foreground = new SolidColorBrush(Colors.Red),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            contentPanel.Children.Add(new TextBlock
            {
                Text = "Someone could be eavesdropping on you right now (man-in-the-middle attack), or the host key may have been rotated.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            contentPanel.Children.Add(new TextBlock
            {
                Text = $"The authenticity of host '{challenge.Host}:{challenge.Port}' can't be established.",
                TextWrapping = TextWrapping.Wrap
            });
        }

        contentPanel.Children.Add(new TextBlock
        {
            Text = $"Fingerprint: {challenge.FingerprintSha256}",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        // Primary is the default button, so pressing Enter picks "Disconnect" on a mismatch and
        // "Trust & Connect" otherwise.
        var dialog = new ContentDialog
        {
            Title = challenge.IsKeyMismatch ? "Host Key Mismatch Warning" : "Verify SSH Host Key",
            Content = contentPanel,
            PrimaryButtonText = challenge.IsKeyMismatch ? "Disconnect (Recommended)" : "Trust & Connect",
            CloseButtonText = challenge.IsKeyMismatch ? "Close" : "Reject & Disconnect",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // On a mismatch the tab is disconnected whichever button closed the dialog, so the result
        // is ignored there.
        if (challenge.IsKeyMismatch)
        {
            await tab.DisconnectAsync();
            return;
        }

        if (result == ContentDialogResult.Primary)
        {
            // The answer is typed into the session as "yes" or "no" plus a newline. A rejection
            // also disconnects the tab.
            await tab.Session.SendInputAsync("yes\n");
        }
        else
        {
            await tab.Session.SendInputAsync("no\n");
            await tab.DisconnectAsync();
        }
    }

    private async void OnSessionDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Acts on the list's selected item, not on the element under the pointer. Nothing happens
        // when nothing is selected or the item is not a SessionItemViewModel.
        if (sender is ListView lv && lv.SelectedItem is SessionItemViewModel session)
        {
            await ViewModel.ConnectSessionAsync(session.Config);
        }
    }

    private async void OnTabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        // Only TerminalTabViewModel items are closed through the view model; other items are left
        // to the TabView.
        if (args.Item is TerminalTabViewModel tabVm)
        {
            await ViewModel.CloseTabAsync(tabVm);
        }
    }

    private async void OnQuickConnectClicked(object sender, RoutedEventArgs e)
    {
        await ExecuteQuickConnectAsync();
    }

    /// <summary>
    /// Only Enter triggers a connect; other keys pass through to the text box unchanged.
    /// </summary>
    private async void OnQuickConnectKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            await ExecuteQuickConnectAsync();
        }
    }

    private async Task ExecuteQuickConnectAsync()
    {
        var text = QuickConnectBox.Text.Trim();
        // Surrounding spaces are trimmed, and blank input does nothing.
        if (string.IsNullOrEmpty(text)) return;

        string user = string.Empty;
        string host = text;
        int port = 22;

        // Splits at the first '@' only, so "alice@h@x" gives user "alice" and host "h@x". Without
        // '@' the user stays empty.
        if (host.Contains('@'))
        {
            var split = host.Split('@', 2);
            user = split[0];
            host = split[1];
        }

        // A single ':' splits host from port, while a plain IPv6 address, with several, is kept
        // whole. A port that does not parse or lies outside 1 to 65535, as in "host:abc", leaves
        // the port at 22.
        if (host.Contains(':') && host.IndexOf(':') == host.LastIndexOf(':'))
        {
            var split = host.Split(':', 2);
            host = split[0];
            if (int.TryParse(split[1], out int parsedPort) && HostValidator.IsValidPort(parsedPort)) port = parsedPort;
        }

        // An invalid host shows a dialog and returns without connecting, leaving the typed text in
        // the box.
        if (!HostValidator.IsValidHost(host))
        {
            var validationDialog = new ContentDialog
            {
                Title = "Invalid Hostname",
                Content = $"'{host}' is not a valid hostname or IP address.",
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await validationDialog.ShowAsync();
            return;
        }

        // The session name combines host and port, for example "example.com:22".
        var config = new SshSessionConfig
        {
            Name = $"{host}:{port}",
            Host = host,
            Port = port,
            Username = user
        };

        // The box is cleared only after validation passes, just before the connect is awaited.
        QuickConnectBox.Text = string.Empty;
        await ViewModel.ConnectSessionAsync(config);
    }

    private async void OnNewSessionClicked(object sender, RoutedEventArgs e)
    {
        await ShowSessionDialogAsync();
    }

    /// <summary>
    /// Searches the user's ~/.ssh folder for private key files (id_rsa, id_ed25519, *.pem, etc.).
    /// </summary>
    private static List<string> DiscoverLocalSshKeys()
    {
        // Returns full paths of every file in the profile's .ssh folder except .pub files and the
        // listed names, matched case-insensitively. The result is empty if the folder is missing.
        var found = new List<string>();
        try
        {
            var sshDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            if (!Directory.Exists(sshDir)) return found;

            // Well-known files in ~/.ssh that are not private keys
            var skipFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "config", "known_hosts", "known_hosts.old", "authorized_keys", "environment",
            };

            // Files are not opened, so anything left in the folder, keys or not, is listed.
            foreach (var file in Directory.GetFiles(sshDir))
            {
                var fileName = Path.GetFileName(file);

                // Skip .pub files and known non-key files
                if (fileName.EndsWith(".pub", StringComparison.OrdinalIgnoreCase)) continue;
                if (skipFiles.Contains(fileName)) continue;

                // Include everything else — could be id_rsa, id_ed25519, server.pem, key.ppk, etc.
                found.Add(file);
            }
        }
        catch
        {
            // Silently ignore permission errors or locked folders
        }
        // If an exception stops the scan partway, the paths found before it are still returned.
        return found;
    }

    private void OnBroadcastClicked(object sender, RoutedEventArgs e)
    {
        // The view model fills the targets first; the dialog that lists them is then shown without
        // being awaited.
        ViewModel.OpenBroadcastDialog();
        BroadcastButton_Click(sender, e);
    }

    private void OnCloseSftpClicked(object sender, RoutedEventArgs e)
    {
        ViewModel.IsSftpPaneOpen = false;
        // The pane is hidden first. The current SFTP view model is then disposed if one exists and
        // the reference is cleared so it is not reused.
        ViewModel.CurrentSftp?.Dispose();
        ViewModel.CurrentSftp = null;
    }

    private async void OnReconnectClicked(object sender, RoutedEventArgs e)
    {
        // Reconnect and disconnect act on whichever tab the view model treats as active.
        await ViewModel.ReconnectActiveTabAsync();
    }

    private async void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        await ViewModel.DisconnectActiveTabAsync();
    }
}
