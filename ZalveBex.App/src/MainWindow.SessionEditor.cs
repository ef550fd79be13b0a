/*
 * Builds a modal dialog in code for creating or editing a saved SSH session, fills each field from
 * the given config or from defaults, and on confirmation writes the values back and saves them
 * through the view model. The form controls are locals captured by event lambdas. Port-forward
 * rules live in a local list that the add and remove handlers change and that the local
 * RefreshForwardsList redraws into a panel, so that panel must exist before the first redraw.
 * After the dialog closes, the host is checked first, and a failed check drops all input without
 * saving. When editing, the passed-in config is changed in place, and only a new session confirmed
 * with the primary button is connected after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalveBex.Core.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ZalveBex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null existing means a new session; the title, the button texts, the color label and the
    /// connect-after-save step all branch on it.
    /// </summary>
    public async Task ShowSessionDialogAsync(SshSessionConfig? existing = null)
    {
        var nameBox = new TextBox { Header = "Session Name", Text = existing?.Name ?? "New Server", Margin = new Thickness(0, 0, 0, 8) };
        var hostBox = new TextBox { Header = "Hostname or IP", Text = existing?.Host ?? string.Empty, PlaceholderText = "e.g. 192.168.1.100", Margin = new Thickness(0, 0, 0, 8) };
        // New sessions start from the settings' default port, not a fixed number.
        var portBox = new TextBox { Header = "Port", Text = (existing?.Port ?? ViewModel.Settings.DefaultPort).ToString(), Margin = new Thickness(0, 0, 0, 8) };
        var userBox = new TextBox { Header = "Username", Text = existing?.Username ?? string.Empty, PlaceholderText = "e.g. root", Margin = new Thickness(0, 0, 0, 8) };
        var folderCombo = new ComboBox
        {
            Header = "Folder",
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // predefined + existing folders discovered from sessions
        foreach (var f in new[] { "Production", "Development", "Network Infrastructure", "General" }
                                            .Concat(ViewModel.Sessions.Select(s => s.FolderId))
                                            .Where(x => !string.IsNullOrWhiteSpace(x))
                                            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Distinct keeps the first spelling it meets, so a session folder "production" folds
            // into the predefined "Production".
            folderCombo.Items.Add(f);
        }
        // The combo is editable, so setting Text shows a folder name even when it matches no item.
        folderCombo.Text = string.IsNullOrWhiteSpace(existing?.FolderId) ? "General" : existing.FolderId;
        var authCombo = new ComboBox { Header = "Authentication Method", Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        authCombo.Items.Add("SSH Agent / Default");
        authCombo.Items.Add("Public Key File");
        authCombo.Items.Add("Password");
        // The indices must match the order of the three items above and the reverse switch applied
        // after the dialog closes; a null existing or any other method picks index 0.
        authCombo.SelectedIndex = existing?.AuthenticationMethod switch
        {
            AuthMethod.PublicKey    => 1,
            AuthMethod.UsernamePassword => 2,
            _ => 0,
        };

        var credCombo = new ComboBox { Header = "Saved Credential (Windows Credential Manager)", Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        credCombo.Items.Add("None / Prompt on connect");
        int selectedCredIndex = 0;
        for (int i = 0; i < ViewModel.Settings.SavedCredentials.Count; i++)
        {
            var cred = ViewModel.Settings.SavedCredentials[i];
            credCombo.Items.Add($"{cred.Label} ({cred.Username})");
            if (existing?.CredentialId == cred.Id)
            {
                // Slot 0 holds "None", so credential i sits at index i + 1; for example, the third
                // credential (i = 2) is index 3. With no matching id the selection stays 0, and if
                // several match, the last one wins.
                selectedCredIndex = i + 1;
            }
        }
        credCombo.SelectedIndex = selectedCredIndex;

        // autodiscover local SSH keys
        var discoveredKeys = DiscoverLocalSshKeys();
        var keyBox = new ComboBox
        {
            Header = "Private Key (optional — search ~/.ssh or browse)",
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Select or browse a private key..."
        };
        foreach (var key in discoveredKeys)
            keyBox.Items.Add(key);
        // Because the combo is editable, a stored key path is shown even when discovery did not
        // list it.
        if (!string.IsNullOrWhiteSpace(existing?.PrivateKeyPath))
            keyBox.Text = existing.PrivateKeyPath;

        var keyBrowseBtn = new Button { Content = "Browse...", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        keyBrowseBtn.Click += async (s, e) =>
        {
            var picker = new FileOpenPicker();
            // A FileOpenPicker in a desktop WinUI 3 app must be tied to the window handle before
            // it is shown.
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            // The "*" filter allows any file, since key files often have no extension.
            picker.FileTypeFilter.Add("*");
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;
            keyBox.Text = file.Path;
            // Picking a key moves the default Agent choice to Public Key File and leaves an
            // explicit choice alone.
            if (authCombo.SelectedIndex == 0) authCombo.SelectedIndex = 1;
        };

        var keyRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(keyBox, 0);
        Grid.SetColumn(keyBrowseBtn, 1);
        keyRow.Children.Add(keyBox);
        keyRow.Children.Add(keyBrowseBtn);

        var proxyBox = new TextBox { Header = "ProxyJump (-J, optional)", Text = existing?.ProxyJump ?? string.Empty, PlaceholderText = "e.g. jump@bastion.example.com:22", Margin = new Thickness(0, 0, 0, 8) };
        var workingDirectoryBox = new TextBox { Header = "Default Working Directory (optional)", Text = existing?.DefaultWorkingDirectory ?? string.Empty, PlaceholderText = "e.g. /var/www/app", Margin = new Thickness(0, 0, 0, 8) };

        // ---- Port forwarding rules section ----
        var forwards = new List<PortForwardRule>(existing?.PortForwards ?? new List<PortForwardRule>());
        var forwardsListPanel = new StackPanel { Spacing = 4 };
        // The list is a copy of the existing rules, so adding or removing rules and then
        // cancelling leaves the existing config's list unchanged.
        RefreshForwardsList();

        var fwdTypeCombo = new ComboBox { Width = 110 };
        fwdTypeCombo.Items.Add("Local (-L)");
        fwdTypeCombo.Items.Add("Remote (-R)");
        fwdTypeCombo.Items.Add("SOCKS5 (-D)");
        fwdTypeCombo.SelectedIndex = 0;

        var fwdSrcBox      = new TextBox { PlaceholderText = "Src Port", Width = 75 };
        var fwdDestHostBox = new TextBox { PlaceholderText = "Dest Host", Width = 100, Text = "127.0.0.1" };
        var fwdDestPortBox = new TextBox { PlaceholderText = "Port", Width = 65 };

        var addFwdBtn = new Button { Content = "+" };
        addFwdBtn.Click += (_, _) =>
        {
            // A missing or non-numeric source port, or one outside 1 to 65535, makes the click do
            // nothing.
            if (!int.TryParse(fwdSrcBox.Text.Trim(), out int src) || src is < 1 or > 65535) return;
            // A blank or non-numeric destination port reuses the source port, so source 8080 with
            // an empty port field gives 8080 → 8080.
            int destPort = int.TryParse(fwdDestPortBox.Text.Trim(), out int dp) ? dp : src;
            // The rule type is cast from the combo index, so the Local, Remote and SOCKS5 item
            // order must match the enum's values.
            forwards.Add(new PortForwardRule
            {
                Type            = (PortForwardType)fwdTypeCombo.SelectedIndex,
                SourcePort      = src,
                DestinationHost = fwdDestHostBox.Text.Trim(),
                DestinationPort = destPort,
            });
            // The inputs are reset for the next rule, and the destination host goes back to its
            // loopback default.
            fwdSrcBox.Text = string.Empty;
            fwdDestHostBox.Text = "127.0.0.1";
            fwdDestPortBox.Text = string.Empty;
            RefreshForwardsList();
        };

        var addFwdRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        addFwdRow.Children.Add(fwdTypeCombo);
        addFwdRow.Children.Add(fwdSrcBox);
        addFwdRow.Children.Add(fwdDestHostBox);
        addFwdRow.Children.Add(fwdDestPortBox);
        addFwdRow.Children.Add(addFwdBtn);

        var panel = new StackPanel { Width = 410 };
        panel.Children.Add(nameBox);
        panel.Children.Add(hostBox);
        panel.Children.Add(portBox);
        panel.Children.Add(userBox);
        panel.Children.Add(folderCombo);
        panel.Children.Add(authCombo);
        panel.Children.Add(credCombo);
        panel.Children.Add(keyRow);
        panel.Children.Add(proxyBox);
        panel.Children.Add(workingDirectoryBox);
        panel.Children.Add(new TextBlock { Text = "Port Forwarding Rules", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
        panel.Children.Add(forwardsListPanel);
        panel.Children.Add(addFwdRow);

        // An empty SecondaryButtonText hides that button, so editing offers only Save Changes and
        // Cancel; XamlRoot must be set for a ContentDialog to show in this window.
        var dialog = new ContentDialog
        {
            Title = existing == null ? "New SSH Session" : "Edit SSH Session",
            Content = new ScrollViewer { MaxHeight = 500, Content = panel },
            PrimaryButtonText = existing == null ? "Connect & Save" : "Save Changes",
            SecondaryButtonText = existing == null ? "Save Only" : string.Empty,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary || result == ContentDialogResult.Secondary)
        {
            var host = hostBox.Text.Trim();
            // A host that fails validation ends the method with no save and no message, and
            // everything entered in the dialog is lost.
            if (!ZalveBex.Core.Validation.HostValidator.IsValidHost(host)) return;
            // TryParse leaves 0 on failure, so "abc" becomes 0 and then 22; here the fallback is
            // 22, not the settings' default port.
            int.TryParse(portBox.Text.Trim(), out int port);
            if (port <= 0) port = 22;

            var authMethod = authCombo.SelectedIndex switch
            {
                1 => AuthMethod.PublicKey,
                2 => AuthMethod.UsernamePassword,
                _ => AuthMethod.Agent,
            };

            // This reverses the offset by one; the bounds check yields null whenever the index
            // falls outside the saved credentials list.
            string? chosenCredId = (credCombo.SelectedIndex > 0 && (credCombo.SelectedIndex - 1) < ViewModel.Settings.SavedCredentials.Count)
                ? ViewModel.Settings.SavedCredentials[credCombo.SelectedIndex - 1].Id
                : null;

            string? chosenKeyPath = string.IsNullOrWhiteSpace(keyBox.Text) ? null : keyBox.Text.Trim();

            // Only new sessions get this fixed color label; edited sessions keep their own.
            var config = existing ?? new SshSessionConfig
            {
                ColorLabel = "#0078D4"
            };
            // A blank name falls back to the validated host.
            config.Name = string.IsNullOrWhiteSpace(nameBox.Text) ? host : nameBox.Text.Trim();
            config.Host = host;
            config.Port = port;
            config.Username = userBox.Text.Trim();
            config.FolderId = string.IsNullOrWhiteSpace(folderCombo.Text) ? "General" : folderCombo.Text.Trim();
            config.AuthenticationMethod = authMethod;
            config.CredentialId = chosenCredId;
            config.PrivateKeyPath = chosenKeyPath;
            config.ProxyJump = string.IsNullOrWhiteSpace(proxyBox.Text) ? null : proxyBox.Text.Trim();
            config.DefaultWorkingDirectory = string.IsNullOrWhiteSpace(workingDirectoryBox.Text) ? null : workingDirectoryBox.Text.Trim();
            // The config takes the dialog's list itself, not a copy.
            config.PortForwards = forwards;
            config.UpdatedUtc = DateTime.UtcNow;

            // Both new and edited configs go through SaveNewSessionAsync.
            await ViewModel.SaveNewSessionAsync(config);

            // Editing never connects, and Save Only on a new session saves without connecting.
            if (existing == null && result == ContentDialogResult.Primary)
            {
                await ViewModel.ConnectSessionAsync(config);
            }
        }

        // ---- Port forward list helper ----
        void RefreshForwardsList()
        {
            // Each call rebuilds every row from the list, so the panel always mirrors the list's
            // current contents and order.
            forwardsListPanel.Children.Clear();
            foreach (var f in forwards)
            {
                // Invariant formatting keeps the port numbers free of culture-specific digit
                // grouping in the label.
                string label = FormattableString.Invariant($"{(PortForwardType)f.Type}  :{f.SourcePort} → {f.DestinationHost}:{f.DestinationPort}");
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
                var removeBtn = new Button { Content = "✕", Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
                var capturedRule = f;
                // Each remove button captures its own rule; Remove takes out the first rule equal
                // to it, and the list is then redrawn.
                removeBtn.Click += (_, _) => { forwards.Remove(capturedRule); RefreshForwardsList(); };
                row.Children.Add(removeBtn);
                forwardsListPanel.Children.Add(row);
            }
        }
    }
}
