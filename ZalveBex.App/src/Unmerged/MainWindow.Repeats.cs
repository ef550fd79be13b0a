/*
 * Not built (see the csproj and the README): handlers and helpers of MainWindow that repeat a
 * fuller member the window uses. OnQuickConnect and OnTerminalHostKeyChallenge repeat
 * ExecuteQuickConnectAsync and OnHostKeyChallengeRequested; OnSftpClicked, OnSnippetsClicked,
 * OnImportClicked and OnSettingsClicked are subsets of BtnSftp_Click, SnippetsButton_Click,
 * OnImportExportClick and BtnSettings_Click, which MainWindow.xaml now names; ShowBroadcastDialog
 * is a subset of BroadcastButton_Click; ShowSimpleMessageAsync repeats ShowInfoDialogAsync.
 */
namespace ZalveBex.App;

public sealed partial class MainWindow
{
        /// <summary>
        /// Parses the input in two splits: the first '@' separates the user, then the first ':' in
        /// the rest separates the port. For example "root@db1:2200" gives user "root", host "db1"
        /// and port 2200, while "db1" alone gives an empty user and port 22.
        /// </summary>
        private async Task OnQuickConnect(object sender, RoutedEventArgs e)
        {
            string input = QuickConnectBox.Text.Trim();
            // Whitespace-only input trims to empty, so nothing happens and the box keeps its text.
            if (string.IsNullOrEmpty(input))
                return;

            string parsedUser = string.Empty;
            string address = input;
            int parsedPort = 22;

            if (address.Contains('@'))
            {
                // A split limit of 2 keeps any later '@' in the host part, so only the first '@'
                // ends the username.
                var userParts = address.Split('@', 2);
                parsedUser = userParts[0];
                address = userParts[1];
            }

            if (address.Contains(':'))
            {
                var portParts = address.Split(':', 2);
                address = portParts[0];
                // A port that does not parse as an integer, such as in "db1:ssh", is ignored and
                // the default 22 stays, but the host is still cut at the colon.
                if (int.TryParse(portParts[1], out int p))
                {
                    parsedPort = p;
                }
            }

            // Validation runs only on the host part, after user and port are removed; on failure
            // the box is not cleared, so the text can be corrected.
            if (!HostValidator.IsValidHost(address))
            {
                var dlg = new ContentDialog
                {
                    Title = "Invalid Hostname",
                    Content = $"'{address}' is not a valid hostname or IP address.",
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot
                };
                await dlg.ShowAsync();
                return;
            }

            // The name combines the host and the final port, so "db1" and "db1:22" both give the
            // name "db1:22".
            var config = new SshSessionConfig
            {
                Name = $"{address}:{parsedPort}",
                Host = address,
                Port = parsedPort,
                Username = parsedUser
            };

            // The box is cleared before the connection is awaited, so it is already empty while
            // the session connects.
            QuickConnectBox.Text = string.Empty;
            await ViewModel.ConnectSessionAsync(config);
        }

        /// <summary>
        /// Shows a trust dialog for a host key challenge raised by a terminal tab, then replies
        /// through that tab. A key mismatch disconnects whichever button is pressed; for an unknown
        /// key the primary button writes "yes" and a newline to the session input, and any other
        /// result writes "no" and disconnects.
        /// </summary>
        private async void OnTerminalHostKeyChallenge(object? sender, (TerminalTabViewModel Tab, HostKeyChallengeEventArgs Args) e)
        {
            var contentPanel = new StackPanel { Width = 400, Spacing = 8 };
            if (e.Args.IsKeyMismatch)
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = "WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!",
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red),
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
                    Text = $"The authenticity of host '{e.Args.Host}:{e.Args.Port}' can't be established.",
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // The SHA-256 fingerprint uses a monospace font so it can be compared character by
            // character.
            contentPanel.Children.Add(new TextBlock
            {
                Text = $"Fingerprint: {e.Args.FingerprintSha256}",
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });

            // Primary is the default button in both cases, so Enter picks Disconnect on a mismatch
            // and Trust & Connect for an unknown key.
            var dlg = new ContentDialog
            {
                Title = e.Args.IsKeyMismatch ? "Host Key Mismatch Warning" : "Verify SSH Host Key",
                Content = contentPanel,
                PrimaryButtonText = e.Args.IsKeyMismatch ? "Disconnect (Recommended)" : "Trust & Connect",
                CloseButtonText = e.Args.IsKeyMismatch ? "Close" : "Reject & Disconnect",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            // Closing the dialog any way other than the primary button, Escape included, yields a
            // non-primary result and so counts as a rejection for an unknown key.
            var result = await dlg.ShowAsync();

            if (e.Args.IsKeyMismatch)
            {
                await e.Tab.DisconnectAsync();
            }
            else if (result == ContentDialogResult.Primary)
            {
                await e.Tab.Session.SendInputAsync("yes\n");
            }
            else
            {
                await e.Tab.Session.SendInputAsync("no\n");
                await e.Tab.DisconnectAsync();
            }
        }

    private async void ShowBroadcastDialog()
    {
        var inputBox = new TextBox
        {
            Header = "Command to broadcast to all selected sessions:",
            PlaceholderText = "e.g. uptime",
            AcceptsReturn = false
        };

        var panel = new StackPanel { Width = 380, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "⚠️ WARNING: This command will be sent simultaneously to all active selected SSH sessions.",
            Foreground = new SolidColorBrush(Colors.Orange),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(inputBox);

        var dialog = new ContentDialog
        {
            Title = "Broadcast Command Execution",
            Content = panel,
            PrimaryButtonText = "Confirm & Execute",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // A blank or whitespace-only command is dropped even after confirming.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(inputBox.Text))
        {
            await ViewModel.ExecuteBroadcastCommandAsync(inputBox.Text.Trim());
        }
    }

    private async void OnSftpClicked(object sender, RoutedEventArgs e)
    {
        // SFTP opens over the selected tab, so it needs one.
        if (ViewModel.SelectedTab == null)
        {
            var dialog = new ContentDialog
            {
                Title = "No Active Session",
                Content = "Please connect to an SSH session first before opening the SFTP client.",
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await dialog.ShowAsync();
            return;
        }

        await ViewModel.OpenSftpForActiveSessionAsync();
    }

    private async void OnSnippetsClicked(object sender, RoutedEventArgs e)
    {
        // Filtering works on this copy, so the dialog list does not change if the view model's
        // snippets change while it is open.
        var allSnippets = ViewModel.Snippets.ToList();

        var categoryCombo = new ComboBox { Header = "Category", HorizontalAlignment = HorizontalAlignment.Stretch };
        // "All Categories" sits at index 0 and stands for no category filter.
        categoryCombo.Items.Add("All Categories");
        foreach (var cat in allSnippets.Select(s => s.Category).Distinct().OrderBy(c => c))
        {
            categoryCombo.Items.Add(cat);
        }
        categoryCombo.SelectedIndex = 0;

        var searchBox = new TextBox { PlaceholderText = "Filter snippets..." };

        var filteredSnippets = new System.Collections.ObjectModel.ObservableCollection<CommandSnippet>(allSnippets);

        void ApplyFilter()
        {
            var selectedCat = categoryCombo.SelectedItem as string ?? "All Categories";
            // Lowercasing both sides makes the search case-insensitive across title, command and
            // description.
            var query = searchBox.Text.Trim().ToLowerInvariant();

            // The same collection is cleared and refilled, so the ListView stays bound to it.
            filteredSnippets.Clear();
            foreach (var s in allSnippets)
            {
                var matchesCat = selectedCat == "All Categories" || s.Category == selectedCat;
                var matchesQuery = string.IsNullOrEmpty(query) ||
                                   s.Title.ToLowerInvariant().Contains(query) ||
                                   s.CommandText.ToLowerInvariant().Contains(query) ||
                                   (s.Description ?? string.Empty).ToLowerInvariant().Contains(query);

                if (matchesCat && matchesQuery)
                {
                    filteredSnippets.Add(s);
                }
            }
        }

        categoryCombo.SelectionChanged += (s, args) => ApplyFilter();
        searchBox.TextChanged += (s, args) => ApplyFilter();

        var list = new ListView
        {
            ItemsSource = filteredSnippets,
            MaxHeight = 320
        };

        // Enhanced premium template with Category tags
        list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
                <Grid Margin=""0,4"">
                    <StackPanel Spacing=""2"">
                        <StackPanel Orientation=""Horizontal"" Spacing=""8"">
                            <TextBlock Text=""{Binding Title}"" FontWeight=""Bold""/>
                            <Border Background=""#16335B"" CornerRadius=""3"" Padding=""5,1"">
                                <TextBlock Text=""{Binding Category}"" FontSize=""10"" Foreground=""#00D4FF""/>
                            </Border>
                        </StackPanel>
                        <TextBlock Text=""{Binding CommandText}"" FontFamily=""Cascadia Mono, Consolas"" Foreground=""#00D4FF"" FontSize=""12"" TextWrapping=""Wrap""/>
                        <TextBlock Text=""{Binding Description}"" Foreground=""#8FA8C8"" FontSize=""11""/>
                    </StackPanel>
                </Grid>
            </DataTemplate>");

        var panel = new StackPanel { Width = 440, Spacing = 8 };
        panel.Children.Add(categoryCombo);
        panel.Children.Add(searchBox);
        panel.Children.Add(list);

        var dialog = new ContentDialog
        {
            Title = "Command Snippets Library",
            Content = panel,
            PrimaryButtonText = "Execute Selected",
            CloseButtonText = "Close",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && list.SelectedItem is CommandSnippet selected)
        {
            // Snippets flagged for confirmation need a second Run click; its default button is
            // Cancel.
            if (selected.RequiresConfirmation)
            {
                var confirmDialog = new ContentDialog
                {
                    Title = "Confirm Snippet Execution",
                    Content = $"Run '{selected.Title}'?\n\n{selected.CommandText}",
                    PrimaryButtonText = "Run",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot
                };
                if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;
            }
            await ViewModel.ExecuteSnippetAsync(selected);
        }
    }

    private async void OnImportClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Import SSH Sessions",
            Content = "Choose a source to import saved SSH sessions from:",
            PrimaryButtonText = "Import PuTTY (Registry)",
            SecondaryButtonText = "Import OpenSSH (~/.ssh/config)",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        int count = 0;
        if (result == ContentDialogResult.Primary)
        {
            count = await ViewModel.ImportFromPuttyAsync();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            count = await ViewModel.ImportFromOpenSshConfigAsync();
        }
        else
        {
            return;
        }

        var completeDialog = new ContentDialog
        {
            Title = "Import Complete",
            Content = $"Imported {count} session(s).",
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await completeDialog.ShowAsync();
    }

    private async void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        var binaryPathBox = new TextBox
        {
            Header = "OpenSSH Executable Path",
            Text = ViewModel.Settings.OpenSshBinaryPath
        };
        var portBox = new TextBox
        {
            Header = "Default SSH Port",
            Text = ViewModel.Settings.DefaultPort.ToString()
        };
        var timeoutBox = new TextBox
        {
            Header = "Connection Timeout (Seconds)",
            Text = ViewModel.Settings.DefaultTimeoutSeconds.ToString()
        };
        var keepaliveBox = new TextBox
        {
            Header = "Keepalive Interval (Seconds)",
            Text = ViewModel.Settings.DefaultKeepaliveIntervalSeconds.ToString()
        };
        var autoReconnectBox = new CheckBox
        {
            Content = "Auto-reconnect on connection drop",
            IsChecked = ViewModel.Settings.AutoReconnect
        };
        var redactLogsBox = new CheckBox
        {
            Content = "Redact secrets in terminal logs",
            IsChecked = ViewModel.Settings.RedactSecretsInLogs
        };

        var panel = new StackPanel { Width = 360, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "ZalveBex Settings", FontWeight = Microsoft.UI.Text.FontWeights.Bold });
        panel.Children.Add(binaryPathBox);
        panel.Children.Add(portBox);
        panel.Children.Add(timeoutBox);
        panel.Children.Add(keepaliveBox);
        panel.Children.Add(autoReconnectBox);
        panel.Children.Add(redactLogsBox);

        var dialog = new ContentDialog
        {
            Title = "Application Settings",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Each field is written only when valid; blank or out-of-range input keeps the
            // previous value without a message.
            if (!string.IsNullOrWhiteSpace(binaryPathBox.Text))
            {
                ViewModel.Settings.OpenSshBinaryPath = binaryPathBox.Text.Trim();
            }
            // The port must be in 1–65535 and the timeout at least 1 second. A keepalive of 0 is
            // accepted.
            if (int.TryParse(portBox.Text.Trim(), out int port) && port >= 1 && port <= 65535)
            {
                ViewModel.Settings.DefaultPort = port;
            }
            if (int.TryParse(timeoutBox.Text.Trim(), out int timeout) && timeout >= 1)
            {
                ViewModel.Settings.DefaultTimeoutSeconds = timeout;
            }
            if (int.TryParse(keepaliveBox.Text.Trim(), out int keepalive) && keepalive >= 0)
            {
                ViewModel.Settings.DefaultKeepaliveIntervalSeconds = keepalive;
            }
            // An indeterminate checkbox counts as unchecked.
            ViewModel.Settings.AutoReconnect = autoReconnectBox.IsChecked ?? false;
            ViewModel.Settings.RedactSecretsInLogs = redactLogsBox.IsChecked ?? false;

            await ViewModel.SaveSettingsAsync();
        }
    }

    /// <summary>
    /// Shows one OK button and completes when the dialog closes.
    /// </summary>
    private async System.Threading.Tasks.Task ShowSimpleMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
