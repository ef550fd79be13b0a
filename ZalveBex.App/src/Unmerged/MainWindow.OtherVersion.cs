/*
 * Not built (see the csproj and the README): members of another version of MainWindow, built on
 * types this program does not have (SshService, SftpService, StoredCredential, EnvironmentParser,
 * PasswordGenerator, SnippetItemViewModel, SshCommandSnippet, config.Password/Group). The last
 * member is the plainer new-session dialog of MainWindow.Toolbar.cs, which the session editor in
 * MainWindow.SessionEditor.cs (new and edit) replaces. The window's built members stand in
 * MainWindow.xaml.cs and the other MainWindow.*.cs files beside it.
 */
namespace ZalveBex.App
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Assigned once in the constructor and never replaced, so the event subscriptions made
        /// there stay attached to the same instance for the window's life.
        /// </summary>
        public MainViewModel ViewModel { get; }

        /// <summary>
        /// The view-model events are wired before InitializeComponent, so no challenge or
        /// SelectedTab change raised during XAML loading is missed. The initialization task is
        /// discarded, so the constructor returns before settings load, and the window first shows
        /// with the default theme.
        /// </summary>
        public MainWindow()
        {
            ViewModel = new MainViewModel(null);
            ViewModel.HostKeyChallengeRequested += OnHostKeyChallengeRequested;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Must run before ConfigureFluentTitleBar, because that method uses AppTitleBar, an
            // element that exists only after the XAML is loaded.
            InitializeComponent();
            ConfigureFluentTitleBar();
            
            // Not awaited because a constructor cannot await; any exception from InitializeAsync
            // stays inside the discarded task and is not observed here.
            _ = InitializeAndCheckUpdatesAsync();
        }


        /// <summary>
        /// Extending content into the title bar and calling SetTitleBar makes AppTitleBar the drag
        /// region. The caption buttons get transparent backgrounds so the app's own background
        /// shows behind them. Any failure while styling or setting the icon is swallowed, which
        /// leaves the default caption buttons.
        /// </summary>
        private void ConfigureFluentTitleBar()
        {
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);

            try
            {
                var presenter = AppWindow.TitleBar;
                presenter.ButtonBackgroundColor = Colors.Transparent;
                presenter.ButtonInactiveBackgroundColor = Colors.Transparent;
                presenter.ButtonForegroundColor = ColorHelper.FromArgb(255, 228, 228, 231); // Zinc-200
                presenter.ButtonHoverForegroundColor = Colors.White;
                presenter.ButtonHoverBackgroundColor = ColorHelper.FromArgb(255, 45, 45, 52); // Zinc-700
                presenter.ButtonPressedBackgroundColor = ColorHelper.FromArgb(255, 63, 63, 70); // Zinc-600
                presenter.ButtonInactiveForegroundColor = ColorHelper.FromArgb(255, 113, 113, 122); // Zinc-500
                
                // Set window icon from compiled Assets
                var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
                // The icon is set only when the .ico exists under the app's base directory, so a
                // missing asset is skipped instead of being passed to SetIcon.
                if (System.IO.File.Exists(iconPath))
                {
                    AppWindow.SetIcon(iconPath);
                }
            }
            catch
            {
                // Ignore title bar customization errors on unpackaged hosts/unsupported builds
            }
        }

        /// <summary>
        /// Shows a modal confirmation for an unknown or changed host key. IsChanged chooses the
        /// title, the warning text, the critical brush and the primary button label. After the
        /// dialog closes, the answer is passed to Respond; on acceptance the tab's connection is
        /// started again if it has an SSH session.
        /// </summary>
        private async void OnHostKeyChallengeRequested(object? sender, (TerminalTabViewModel Tab, Core.Events.HostKeyChallengeEventArgs Event) e)
        {
            var challenge = e.Event;
            string title = challenge.IsChanged ? "WARNING: Host Key Changed!" : "Unknown Host Key";
            
            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(new TextBlock
            {
                Text = challenge.IsChanged
                    ? $"The RSA/ECDSA fingerprint of host '{challenge.HostName}' has changed! This could indicate an active Man-in-the-Middle (MitM) attack or the server has been reinstalled.\n\nIf you trust this change, update the fingerprint below."
                    : $"The authenticity of host '{challenge.HostName}' cannot be established. Verify if the fingerprint below matches the server's identification:",
                TextWrapping = TextWrapping.Wrap,
                Foreground = challenge.IsChanged ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"] : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });

            var fpPanel = new StackPanel { Spacing = 4, Padding = new Thickness(12), Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
            // The header shows a fingerprint computed from NewKeyData through
            // SshService.ComputeFingerprint, or a fixed placeholder when no key data came with the
            // challenge. The line below shows HostKeyFingerprint exactly as the challenge supplied
            // it.
            fpPanel.Children.Add(new TextBlock { Text = "FINGERPRINT (" + (challenge.NewKeyData != null ? SshService.ComputeFingerprint(challenge.NewKeyData) : "SHA256:unknown") + ")", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
            fpPanel.Children.Add(new TextBlock { Text = challenge.HostKeyFingerprint, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas"), FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorPrimaryBrush"] });
            content.Children.Add(fpPanel);

            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = challenge.IsChanged ? "Update Host Key" : "Trust and Connect",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Cancel and Escape both produce a non-Primary result, so dismissing the dialog counts
            // as a refusal.
            bool accepted = result == ContentDialogResult.Primary;
            // Respond is called on both paths, so the waiting connection always gets an answer
            // once the dialog closes.
            e.Event.Respond(accepted);

            // The connection is restarted only after acceptance and only when the tab holds a
            // session. ConnectAsync is not awaited, so the handler returns while the connection is
            // still being made.
            if (accepted && e.Tab.SshSession != null)
            {
                _ = e.Tab.ConnectAsync();
            }
        }

        /// <summary>
        /// Acts on the list's SelectedItem rather than on the tapped element, so it depends on the
        /// first tap having selected the row.
        /// </summary>
        private async void OnSessionDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is ListView lv && lv.SelectedItem is SessionItemViewModel item)
            {
                await ViewModel.ConnectSessionAsync(item.Config);
            }
        }

        /// <summary>
        /// The TabView item is the bound TerminalTabViewModel itself, so any other item type is
        /// ignored.
        /// </summary>
        private async void OnTabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
        {
            if (args.Item is TerminalTabViewModel tab)
            {
                await ViewModel.CloseTabAsync(tab);
            }
        }

        private async void OnQuickConnectClicked(object sender, RoutedEventArgs e)
        {
            await ExecuteQuickConnectAsync();
        }

        /// <summary>
        /// Only Enter starts a connection; e.Handled is not set, so the key still routes further.
        /// </summary>
        private async void OnQuickConnectKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                await ExecuteQuickConnectAsync();
            }
        }

        private async System.Threading.Tasks.Task ExecuteQuickConnectAsync()
        {
            var text = QuickConnectBox.Text;
            if (string.IsNullOrWhiteSpace(text)) return;

            string host;
            string user = ViewModel.Settings.DefaultUsername;
            int port = ViewModel.Settings.DefaultPort;

            // Parse string: "user@host:port" or just "host"
            if (text.Contains('@'))
            {
                // Only the first two pieces are used, so with "a@b@c" the user is "a" and the host
                // is "b"; an input of "@host" gives an empty user.
                var parts = text.Split('@');
                user = parts[0].Trim();
                host = parts[1].Trim();
            }
            else
            {
                host = text.Trim();
            }

            if (host.Contains(':'))
            {
                var hostPort = host.Split(':');
                host = hostPort[0].Trim();
                // A port that fails to parse keeps the default; for example "db.local:abc" or
                // "db.local:" connects on Settings.DefaultPort.
                if (int.TryParse(hostPort[1].Trim(), out int p))
                {
                    port = p;
                }
            }

            var tempConfig = new SshSessionConfig
            {
                Name = $"{user}@{host}",
                Host = host,
                Port = port,
                Username = user,
                AuthenticationMethod = ViewModel.Settings.DefaultAuthentication,
                Password = string.Empty
            };

            // Add custom ephemeral session and establish connection
            var tab = ViewModel.AddTab(tempConfig);
            // The connection is started without being awaited, so the method returns right after
            // the tab is added; connection errors are not seen here.
            _ = tab.ConnectAsync();
        }

        private async void OnNewSessionClicked(object sender, RoutedEventArgs e)
        {
            await ShowSessionEditorDialogAsync();
        }


        private async void OnSessionDeleteClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SessionItemViewModel session)
            {
                // DefaultButton is Close, so pressing Enter cancels, and deletion needs an
                // explicit click on Delete.
                var dialog = new ContentDialog
                {
                    Title = "Delete Session?",
                    Content = $"Are you sure you want to permanently delete saved host configuration '{session.Name}'?",
                    PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
                    XamlRoot = RootGrid.XamlRoot
                };

                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    await ViewModel.DeleteSessionAsync(session);
                }
            }
        }

        /// <summary>
        /// With existing null the editor opens in create mode with defaults: group "Default", port
        /// 22, Password authentication, 15-second timeout, 30-second keep-alive and strict checking
        /// on. All controls are local and are wired to each other before the dialog is shown. Once
        /// the dialog closes, a blank name, host or username discards the input without saving.
        /// Otherwise a config is built that keeps the Id and CreatedAt of the existing session, and
        /// it is dispatched according to the button pressed.
        /// </summary>
        private async System.Threading.Tasks.Task ShowSessionEditorDialogAsync(SshSessionConfig? existing = null)
        {
            var accentBrush = (Brush)Application.Current.Resources["SystemAccentColorBrush"];
            var nameBox = new TextBox { Header = "Session Name", Text = existing?.Name ?? "", PlaceholderText = "e.g. Production Core Router", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var groupBox = new TextBox { Header = "Workspace Group", Text = existing?.Group ?? "Default", PlaceholderText = "e.g. US East Infrastructure", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var hostBox = new TextBox { Header = "Hostname / IP Address", Text = existing?.Host ?? "", PlaceholderText = "e.g. 10.0.0.15", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            // NumberBox holds a double limited to 1 to 65535; the value is later cast to int for
            // SshSessionConfig.Port.
            var portBox = new NumberBox { Header = "Port", Value = existing?.Port ?? 22, Minimum = 1, Maximum = 65535, SmallChange = 1, Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var passwordBox = new PasswordBox { Header = "Password (optional if using Key Auth)", Password = existing?.Password ?? "", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            
            var methodBox = new ComboBox 
            { 
                Header = "Authentication Method", 
                ItemsSource = new[] { SshAuthenticationMethod.Password, SshAuthenticationMethod.PublicKey, SshAuthenticationMethod.KeyboardInteractive },
                SelectedItem = existing?.AuthenticationMethod ?? SshAuthenticationMethod.Password,
                Foreground = accentBrush,
                CornerRadius = new CornerRadius(8),
                FontSize = 14
            };
            
            var keyBoxPanel = new StackPanel { Spacing = 8 };
            keyBoxPanel.Children.Add(new TextBlock { Text = "SSH Private Key File", Foreground = accentBrush, FontSize = 12, FontWeight = FontWeights.SemiBold });
            
            // The text "No key file attached" is the marker for no key. refreshKeyState, the
            // open-folder handler, the clear button and the config builder all compare against
            // this exact string, so changing it means changing every copy.
            var keyPathText = new TextBlock 
            { 
                Text = string.IsNullOrWhiteSpace(existing?.KeyFilePath) ? "No key file attached" : existing.KeyFilePath, 
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 11, 
                TextWrapping = TextWrapping.Wrap 
            };
            
            var keyPathBorder = new Microsoft.UI.Xaml.Controls.Border
            {
                Padding = new Thickness(10),
                Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = keyPathText
            };
            keyBoxPanel.Children.Add(keyPathBorder);

            var keyButtonsRow = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, ColumnSpacing = 8 };
            var browseKeyBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Browse Key File", HorizontalAlignment = HorizontalAlignment.Stretch, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["DefaultButtonStyle"] };
            // The flyout is attached rather than set through Button.Flyout, so the Click handler
            // on the next line has to open it explicitly.
            Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase.SetAttachedFlyout(browseKeyBtn, new Microsoft.UI.Xaml.Controls.MenuFlyout());
            browseKeyBtn.Click += (s, args) => Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(browseKeyBtn);
            var keyMenu = Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase.GetAttachedFlyout(browseKeyBtn) as Microsoft.UI.Xaml.Controls.MenuFlyout;
            // The key list is read once, when the dialog is built; keys added to the folder while
            // the dialog is open do not appear until it is opened again.
            var localKeys = DiscoverLocalSshKeys();
            if (keyMenu is not null)
            {
                keyMenu.Items.Clear();
                
                if (localKeys.Count > 0)
                {
                    // A disabled sub-item serves as a heading that cannot be clicked above the
                    // discovered keys.
                    keyMenu.Items.Add(new MenuFlyoutSubItem { Text = "Local SSH Directory Keys", IsEnabled = false });
                    foreach (var localKey in localKeys)
                    {
                        // Text shows only the file name, while Tag carries the full path that is
                        // copied into keyPathText.
                        var localKeyItem = new MenuFlyoutItem { Text = System.IO.Path.GetFileName(localKey), Tag = localKey };
                        localKeyItem.Click += (s, args) =>
                        {
                            if (s is MenuFlyoutItem item && item.Tag is string path) { keyPathText.Text = path; }
                        };
                        keyMenu.Items.Add(localKeyItem);
                    }
                    keyMenu.Items.Add(new MenuFlyoutSeparator());
                }

                // A desktop WinUI app has to associate FileOpenPicker with a window handle before
                // showing it, which is why the handle is fetched and passed to
                // InitializeWithWindow. The "*" filter allows any file. A cancelled pick returns
                // null and leaves the path unchanged.
                var keyItem = new MenuFlyoutItem { Text = "Browse other path...", Icon = new SymbolIcon(Symbol.OpenFile) };
                keyItem.Click += async (s, args) =>
                {
                    try
                    {
                        var picker = new Windows.Storage.Pickers.FileOpenPicker
                        {
                            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop,
                            ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
                            CommitButtonText = "Select"
                        };
                        picker.FileTypeFilter.Add("*");
                        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                        var pickedFile = await picker.PickSingleFileAsync();
                        if (pickedFile is not null)
                        {
                            keyPathText.Text = pickedFile.Path;
                        }
                    }
                    catch (Exception ex)
                    {
                        var errDialog = new ContentDialog
                        {
                            Title = "SSH Key Picker Error",
                            Content = $"Windows.Storage.Pickers could not launch a dialog in this environment: {ex.Message}",
                            CloseButtonText = "OK",
                            XamlRoot = RootGrid.XamlRoot
                        };
                        await errDialog.ShowAsync();
                    }
                };
                keyMenu.Items.Add(keyItem);
            }
            
            var openKeyFolderBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Open Key Folder", HorizontalAlignment = HorizontalAlignment.Stretch, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["DefaultButtonStyle"] };
            // Opens the parent folder of the selected key when the path is an existing file.
            // Otherwise it falls back to the user's .ssh folder, if that exists. Every error is
            // swallowed, so the button simply does nothing on failure.
            openKeyFolderBtn.Click += async (s, args) =>
            {
                try
                {
                    var path = keyPathText.Text;
                    if (!string.IsNullOrWhiteSpace(path) && path != "No key file attached" && System.IO.File.Exists(path))
                    {
                        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                        if (file is not null)
                        {
                            await Windows.System.Launcher.LaunchFolderAsync(await file.GetParentAsync());
                            return;
                        }
                    }
                    
                    var sshFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
                    if (System.IO.Directory.Exists(sshFolder))
                    {
                        var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(sshFolder);
                        await Windows.System.Launcher.LaunchFolderAsync(folder);
                    }
                }
                catch { }
            };
            
            keyButtonsRow.Children.Add(browseKeyBtn); Microsoft.UI.Xaml.Controls.Grid.SetColumn(browseKeyBtn, 0);
            keyButtonsRow.Children.Add(openKeyFolderBtn); Microsoft.UI.Xaml.Controls.Grid.SetColumn(openKeyFolderBtn, 1);
            keyBoxPanel.Children.Add(keyButtonsRow);

            var clearKeyBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Clear Key Selection", HorizontalAlignment = HorizontalAlignment.Stretch, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["DefaultButtonStyle"] };
            // Resets the path to the no-key marker, which the save step turns into a null
            // KeyFilePath.
            clearKeyBtn.Click += (s, args) => { keyPathText.Text = "No key file attached"; };
            keyBoxPanel.Children.Add(clearKeyBtn);

            var usernameBox = new TextBox { Header = "Username (optional for agent)", Text = existing?.Username ?? "", PlaceholderText = "", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var identityBox = new TextBox { Header = "Identity Label (optional)", Text = existing?.IdentityLabel ?? "", PlaceholderText = "", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var agentForwardingToggle = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Agent Forwarding", IsOn = existing?.AgentForwarding ?? false };
            var jumpHostBox = new TextBox { Header = "Jump Host (Bastion)", Text = existing?.JumpHost ?? "", PlaceholderText = "e.g. jumper@bastion:22", Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var connectionTimeoutBox = new NumberBox { Header = "Connection Timeout (seconds)", Value = existing?.ConnectionTimeoutSeconds ?? 15, Minimum = 1, Maximum = 120, SmallChange = 1, Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var keepAliveBox = new NumberBox { Header = "Keep Alive Interval (seconds)", Value = existing?.IdleTimeoutSeconds ?? 30, Minimum = 5, Maximum = 3600, SmallChange = 5, Foreground = accentBrush, CornerRadius = new CornerRadius(8), FontSize = 14 };
            var strictHostToggle = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Strict Host Key Checking", IsOn = existing?.StrictHostKeyChecking ?? true };
            
            var customPortForwardBoxPanel = new StackPanel { Spacing = 8 };
            customPortForwardBoxPanel.Children.Add(new TextBlock { Text = "Port Forwarding Rules", Foreground = accentBrush, FontSize = 12, FontWeight = FontWeights.SemiBold });
            
            var forwardTextView = new TextBox
            {
                Text = existing?.PortForwardText ?? "",
                IsEnabled = true,
                AcceptsReturn = true,
                PlaceholderText = "e.g. L 8080:localhost:80\nR 9090:localhost:90\nD 1080",
                Height = 80,
                FontFamily = new FontFamily("Cascadia Mono, Consolas")
            };
            var forwardTextBorder = new Microsoft.UI.Xaml.Controls.Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                Child = forwardTextView
            };
            customPortForwardBoxPanel.Children.Add(forwardTextBorder);
            // Stays empty unless no local keys were found; in that case it holds the quick
            // key-picker button on the Advanced tab.
            var customPortForwardBox = new StackPanel { Spacing = 8 };

            var favoriteToggle = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Mark as Favorite", IsOn = existing?.IsFavorite ?? false };

            // Disables the password box whenever a key path is shown, that is, whenever the text
            // differs from the no-key marker.
            Action refreshKeyState = () =>
            {
                bool hasKey = keyPathText.Text != "No key file attached";
                passwordBox.IsEnabled = !hasKey;
            };

            // keyMenu was attached just above, so the null-forgiving access finds it. This second
            // pass adds a handler to every MenuFlyoutItem. Items whose Tag is a path also run
            // refreshKeyState. The "Browse other path..." item has no string Tag, so the added
            // handler does nothing for it.
            foreach (var mi in keyMenu!.Items)
            {
                if (mi is MenuFlyoutItem item) { item.Click += (s, args) => { if (s is MenuFlyoutItem i && i.Tag is string p) { keyPathText.Text = p; refreshKeyState(); } }; }
            }
            
            // The quick picker appears only when the .ssh scan found no keys. It swallows picker
            // errors without a message and calls refreshKeyState after a successful pick.
            if (localKeys.Count == 0)
            {
                var quickKeyBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Select Key File...", HorizontalAlignment = HorizontalAlignment.Stretch, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"], CornerRadius = new CornerRadius(6) };
                quickKeyBtn.Click += async (s, args) => { try { var p = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop, ViewMode = Windows.Storage.Pickers.PickerViewMode.List, CommitButtonText = "Select" }; p.FileTypeFilter.Add("*"); WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(this)); var pickedFile = await p.PickSingleFileAsync(); if (pickedFile is not null) { keyPathText.Text = pickedFile.Path; refreshKeyState(); } } catch { } };
                customPortForwardBox.Children.Add(quickKeyBtn);
            }

            var connectionBorder = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], Padding = new Thickness(16), Child = new StackPanel { Spacing = 12, Children = { nameBox, groupBox, usernameBox, identityBox, agentForwardingToggle, jumpHostBox } } };
            var authBorder = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], Padding = new Thickness(16), Child = new StackPanel { Spacing = 12, Children = { methodBox, passwordBox, keyBoxPanel } } };
            var securityBorder = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], Padding = new Thickness(16), Child = new StackPanel { Spacing = 12, Children = { strictHostToggle, connectionTimeoutBox, keepAliveBox } } };

            // followWindowsCbox wraps the given elements in one card each, so host, port and the
            // forwarding rules sit on the Advanced tab rather than the Connection tab.
            var terminalBorder = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], Padding = new Thickness(16), Child = new StackPanel { Spacing = 12, Children = { followWindowsCbox(accentBrush, new object[] { hostBox, portBox, customPortForwardBoxPanel, customPortForwardBox }), followWindowsCbox(accentBrush, new[] { favoriteToggle }) } } };

            // A fixed two-tab layout: no add button, no dragging or reordering, and both tabs are
            // created with IsClosable false.
            var tabView = new Microsoft.UI.Xaml.Controls.TabView { IsAddTabButtonVisible = false, TabWidthMode = TabViewWidthMode.SizeToContent, CanDragTabs = false, CanReorderTabs = false };
            
            var connectionTab = new Microsoft.UI.Xaml.Controls.TabViewItem { Header = "Connection", IsClosable = false, IconSource = new FontIconSource { Glyph = "\uE700", FontFamily = new FontFamily("Segoe Fluent Icons") }, Content = new ScrollViewer { Padding = new Thickness(0, 16, 0, 0), Content = new StackPanel { Spacing = 24, Children = { makeSection("Connection", accentBrush), connectionBorder, makeSection("Authentication", accentBrush), authBorder, makeSection("Security & Keep-Alive", accentBrush), securityBorder } } } };
            
            var advancedTab = new Microsoft.UI.Xaml.Controls.TabViewItem { Header = "Advanced", IsClosable = false, IconSource = new FontIconSource { Glyph = "\uE90F", FontFamily = new FontFamily("Segoe Fluent Icons") }, Content = new ScrollViewer { Padding = new Thickness(0, 16, 0, 0), Content = new StackPanel { Spacing = 24, Children = { makeSection("Terminal & Tunnels", accentBrush), terminalBorder } } } };
            
            tabView.TabItems.Add(connectionTab);
            tabView.TabItems.Add(advancedTab);

            // A fixed 560 by 560 layout: row 0 sizes to the header and row 1 gives the tab view
            // the remaining height.
            var content = new Grid { Width = 560, Height = 560, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } }, Background = (Brush)Application.Current.Resources["SystemControlPageBackgroundChromeLowBrush"] };
            var header = new Microsoft.UI.Xaml.Controls.Border
            {
                Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
                Padding = new Thickness(16, 20, 16, 20),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = $"{(existing == null ? "Create New Session" : "Edit Session")}", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = accentBrush },
                        new TextBlock { Text = existing == null ? "Setup connection metadata, security, and tunnel forwarding rules." : $"Configurations for '{existing.Name}'.", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], TextWrapping = TextWrapping.Wrap }
                    }
                }
            };
            Microsoft.UI.Xaml.Controls.Grid.SetRow(header, 0);
            content.Children.Add(header);
            Microsoft.UI.Xaml.Controls.Grid.SetRow(tabView, 1);
            content.Children.Add(tabView);

            // The three buttons map to the outcomes handled at the end of the method: Primary
            // saves and connects, Secondary saves and opens a tab, and Close abandons the edit.
            var dialog = new ContentDialog
            {
                Title = null,
                Content = content, PrimaryButtonText = existing == null ? "Save & Connect" : "Save Configuration", SecondaryButtonText = "Launch Server Terminal", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot
            };

            // Run before the dialog opens so that an existing session with a key path starts with
            // the password box disabled.
            refreshKeyState();

            var testPasswordLink = new Microsoft.UI.Xaml.Controls.HyperlinkButton
            {
                Content = "Does your password contain special characters (e.g. $, `, \", #, !, &)? Test it safely in console (⚠️ plaintext visibility)",
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            };

            StackPanel testPasswordPanel;
            PasswordBox loginPasswordBox;
            TextBox loginPasswordText;
            // The test row is built twice: the masked copy shows a PasswordBox and the revealed
            // copy shows a TextBox. The masked copy's controls become loginPasswordBox and
            // loginPasswordText, and only one copy is visible at a time.
            var maskedBorder = BuildTestPasswordGrid(false, out var maskedGrid, out var maskedPwd, out var maskedTbx, out var maskedToggle);
            var revealedBorder = BuildTestPasswordGrid(true, out var revealedGrid, out var revealedPwd, out var revealedTbx, out var revealedToggle);
            testPasswordPanel = new StackPanel { Children = { maskedBorder, revealedBorder } };
            loginPasswordBox = maskedPwd;
            loginPasswordText = maskedTbx;
            revealedBorder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            // Both the panel and the revealed copy start collapsed; the link shows the panel and
            // the toggle buttons swap the copies.
            testPasswordPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

            testPasswordLink.Click += (tlSender, tlArgs) =>
            {
                testPasswordPanel.Visibility = testPasswordPanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            };

            // All four test fields start with the session password, so an existing password
            // appears in whichever copy is shown.
            loginPasswordBox.Password = passwordBox.Password;
            loginPasswordText.Text = passwordBox.Password;
            revealedPwd.Password = passwordBox.Password;
            revealedTbx.Text = passwordBox.Password;

            // Each sync copies its source field into the other three test fields and into
            // passwordBox, so typing in any visible copy changes the Password that is saved.
            // passwordBox has no handler of its own here, so typing in it directly does not update
            // the test fields.
            void SyncFromLoginBox() { passwordBox.Password = loginPasswordBox.Password; loginPasswordText.Text = loginPasswordBox.Password; revealedPwd.Password = loginPasswordBox.Password; revealedTbx.Text = loginPasswordBox.Password; }
            void SyncFromLoginText() { passwordBox.Password = loginPasswordText.Text; loginPasswordBox.Password = loginPasswordText.Text; revealedPwd.Password = loginPasswordText.Text; revealedTbx.Text = loginPasswordText.Text; }
            void SyncFromRevealedBox() { passwordBox.Password = revealedPwd.Password; loginPasswordBox.Password = revealedPwd.Password; loginPasswordText.Text = revealedPwd.Password; revealedTbx.Text = revealedPwd.Password; }
            void SyncFromRevealedText() { passwordBox.Password = revealedTbx.Text; loginPasswordBox.Password = revealedTbx.Text; loginPasswordText.Text = revealedTbx.Text; revealedPwd.Password = revealedTbx.Text; }

            loginPasswordBox.PasswordChanged += (pSender, pArgs) => SyncFromLoginBox();
            loginPasswordText.TextChanged += (pSender, pArgs) => SyncFromLoginText();
            revealedPwd.PasswordChanged += (pSender, pArgs) => SyncFromRevealedBox();
            revealedTbx.TextChanged += (pSender, pArgs) => SyncFromRevealedText();

            // The copy to show is decided from the masked border's current visibility rather than
            // from the toggle's state, and all four toggle events route here, so any check or
            // uncheck swaps the two copies.
            void ToggleVisibility()
            {
                bool reveal = maskedBorder.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
                maskedBorder.Visibility = reveal ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
                revealedBorder.Visibility = reveal ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            }

            maskedToggle.Checked += (taSender, taArgs) => ToggleVisibility();
            maskedToggle.Unchecked += (taSender, taArgs) => ToggleVisibility();
            revealedToggle.Checked += (taSender, taArgs) => ToggleVisibility();
            revealedToggle.Unchecked += (taSender, taArgs) => ToggleVisibility();

            keyBoxPanel.Children.Add(testPasswordLink);
            keyBoxPanel.Children.Add(testPasswordPanel);

            // PublicKey and KeyboardInteractive disable the password box, and Password enables it.
            // A selection that is not an SshAuthenticationMethod counts as Password.
            SelectionChangedEventHandler updateVisibility = (s, args) =>
            {
                var method = methodBox.SelectedItem as SshAuthenticationMethod? ?? SshAuthenticationMethod.Password;
                bool showKeyPicker = (method == SshAuthenticationMethod.PublicKey || method == SshAuthenticationMethod.KeyboardInteractive);
                passwordBox.IsEnabled = !showKeyPicker;
            };
            methodBox.SelectionChanged += updateVisibility;
            // Called once with null arguments right after refreshKeyState, so the method decides
            // the initial state. For example, an existing Password-method session with a key path
            // opens with the password box enabled again.
            updateVisibility(null!, null!);


            var result = await dialog.ShowAsync();
            // None means Cancel or Escape, so nothing is saved.
            if (result == ContentDialogResult.None) return;
            // By this point the dialog is already closed, so a blank name, host or username drops
            // all edits without any message.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(hostBox.Text) || string.IsNullOrWhiteSpace(usernameBox.Text)) return;

            // Reusing the existing Id and CreatedAt makes the save an update of that session; a
            // new session gets a fresh Guid string and the current UTC time. NumberBox doubles are
            // truncated to int, and the no-key marker becomes a null KeyFilePath.
            var config = new SshSessionConfig
            {
                Id = existing?.Id ?? Guid.NewGuid().ToString(),
                Name = nameBox.Text,
                Group = groupBox.Text,
                Host = hostBox.Text,
                Port = (int)portBox.Value,
                Username = usernameBox.Text,
                Password = passwordBox.Password,
                AuthenticationMethod = (SshAuthenticationMethod)methodBox.SelectedItem,
                KeyFilePath = (keyPathText.Text == "No key file attached") ? null : keyPathText.Text,
                IdentityLabel = identityBox.Text,
                AgentForwarding = agentForwardingToggle.IsOn,
                JumpHost = jumpHostBox.Text,
                ConnectionTimeoutSeconds = (int)connectionTimeoutBox.Value,
                IdleTimeoutSeconds = (int)keepAliveBox.Value,
                StrictHostKeyChecking = strictHostToggle.IsOn,
                PortForwardText = forwardTextView.Text,
                IsFavorite = favoriteToggle.IsOn,
                CreatedAt = existing?.CreatedAt ?? DateTimeOffset.UtcNow
            };

            if (result == ContentDialogResult.Primary) { await ViewModel.SaveAndConnectEditorAsync(config); }
            else if (result == ContentDialogResult.Secondary) { _ = ViewModel.SaveSessionConfigurationAsync(config); ViewModel.AddTab(config); }
            else { await ViewModel.SaveSessionConfigurationAsync(config); }
        }

        /// <summary>
        /// Lists only the top-level files of the user's .ssh folder; subfolders are not searched.
        /// Files ending in .pub and the known non-key names are excluded without regard to case.
        /// For example, a folder holding id_ed25519, id_ed25519.pub and known_hosts yields only
        /// id_ed25519. A missing folder gives an empty list, and an IO error returns whatever had
        /// been collected so far.
        /// </summary>
        private static List<string> DiscoverLocalSshKeys()
        {
            var keys = new List<string>();
            try
            {
                var sshFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
                if (!System.IO.Directory.Exists(sshFolder)) return keys;

                var ignoredFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "config", "known_hosts", "known_hosts.old", "authorized_keys", "environment" };
                foreach (var filePath in System.IO.Directory.GetFiles(sshFolder))
                {
                    var fileName = System.IO.Path.GetFileName(filePath);
                    if (!fileName.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) && !ignoredFiles.Contains(fileName))
                    {
                        keys.Add(filePath);
                    }
                }
            }
            catch { }
            return keys;
        }

        /// <summary>
        /// Three columns: the input fills column 0, and the generate button and reveal toggle size
        /// to their content. The PasswordBox and the TextBox share column 0, and isRevealed decides
        /// which one is visible. The TextBox can neither be clicked nor reached with Tab, so in the
        /// revealed copy it only displays the value. The controls are returned through out
        /// parameters so that the caller can wire the sync handlers between the copies.
        /// </summary>
        private Microsoft.UI.Xaml.Controls.Border BuildTestPasswordGrid(bool isRevealed, out Grid gridOut, out PasswordBox pwdOut, out TextBox tbxOut, out ToggleButton toggleOut)
        {
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pwd = new PasswordBox { PlaceholderText = "Type password to test...", Password = "", IsPasswordRevealButtonEnabled = false, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12, CornerRadius = new CornerRadius(6, 0, 0, 6) };
            var txt = new TextBox { PlaceholderText = "Type password to test...", Text = "", IsHitTestVisible = false, IsTabStop = false, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed, CornerRadius = new CornerRadius(6, 0, 0, 6) };
            var tog = new ToggleButton { Width = 36, Height = 34, CornerRadius = new CornerRadius(0, 6, 6, 0), Content = new FontIcon { Glyph = "\uE890", FontSize = 12 }, IsChecked = false, VerticalAlignment = VerticalAlignment.Center };
            var dice = new Microsoft.UI.Xaml.Controls.Button { Width = 36, Height = 34, CornerRadius = new CornerRadius(4), Content = new FontIcon { Glyph = "\uE8EF", FontSize = 12 }, Margin = new Thickness(0, 0, 0, 0) };
            ToolTipService.SetToolTip(dice, "Generate Secure Test Password");
            // Writes the same generated password into both inputs of this copy. Setting the
            // TextBox text raises TextChanged, which the caller's sync handlers use to carry the
            // value to the other copy and to the session password.
            dice.Click += (s, e) =>
            {
                string pass = PasswordGenerator.Generate();
                pwd.Password = pass;
                txt.Text = pass;
            };

            if (isRevealed)
            {
                txt.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                pwd.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }

            Grid.SetColumn(pwd, 0); grid.Children.Add(pwd);
            Grid.SetColumn(txt, 0); grid.Children.Add(txt);
            Grid.SetColumn(dice, 1); grid.Children.Add(dice);
            Grid.SetColumn(tog, 2); grid.Children.Add(tog);

            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                Padding = new Thickness(12),
                Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = grid
            };

            gridOut = grid; pwdOut = pwd; tbxOut = txt; toggleOut = tog;
            return border;
        }

        /// <summary>
        /// Puts each target into a padded card in the given order; every entry must be a UIElement,
        /// or the cast throws InvalidCastException.
        /// </summary>
        private Microsoft.UI.Xaml.Controls.Border followWindowsCbox(Brush accentBrush, object[] targets)
        {
            var panel = new StackPanel { Spacing = 12 };
            foreach (var t in targets) { panel.Children.Add((UIElement)t); }
            return new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], Padding = new Thickness(16), Child = panel };
        }

        /// <summary>
        /// The heading is upper-cased, so "Security &amp; Keep-Alive" shows as "SECURITY &amp;
        /// KEEP-ALIVE"; the 24-pixel top margin adds to the parent panel's spacing.
        /// </summary>
        private TextBlock makeSection(string text, Brush accentBrush) => new TextBlock { Text = text.ToUpperInvariant(), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = accentBrush, Margin = new Thickness(0, 24, 0, 8) };

        /// <summary>
        /// OpenBroadcastDialog runs on the view model first; ShowBroadcastDialog is async void, so
        /// this handler returns while the dialog is still open.
        /// </summary>
        private void OnBroadcastClicked(object sender, RoutedEventArgs e)
        {
            ViewModel.OpenBroadcastDialog();
            ShowBroadcastDialog();
        }

        private async void ShowBroadcastDialog()
        {
            var content = new StackPanel { Spacing = 16, Width = 400 };
            content.Children.Add(new TextBlock
            {
                Text = "Type a command to broadcast synchronously to all active, connected SSH terminal panes.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });

            var cmdBox = new TextBox
            {
                PlaceholderText = "e.g. sudo systemctl restart nginx",
                FontFamily = new FontFamily("Cascadia Mono, Consolas")
            };
            content.Children.Add(cmdBox);

            var dialog = new ContentDialog
            {
                Title = "Broadcast Input",
                Content = content,
                PrimaryButtonText = "Send to All",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot
            };

            // Only Send to All forwards the text, which is passed as typed, including when it is
            // empty.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                ViewModel.BroadcastInput(cmdBox.Text);
            }
        }

        /// <summary>
        /// Both fields are passed as typed, so a snippet can be saved with an empty name or an
        /// empty command.
        /// </summary>
        private async System.Threading.Tasks.Task ShowAddSnippetDialogAsync()
        {
            var content = new StackPanel { Spacing = 12 };
            var nameBox = new TextBox { PlaceholderText = "Snippet Title (e.g. Restart Nginx)" };
            var cmdBox = new TextBox { PlaceholderText = "Command Text (e.g. sudo systemctl restart nginx)", FontFamily = new FontFamily("Cascadia Mono, Consolas") };

            content.Children.Add(new TextBlock { Text = "SAVE NEW COMMAND SNIPPET", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["SystemAccentColorBrush"] });
            content.Children.Add(nameBox);
            content.Children.Add(cmdBox);

            var dialog = new ContentDialog { Title = "Add Snippet", Content = content, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await ViewModel.SaveSnippetAsync(new SnippetItemViewModel(new SshCommandSnippet { Name = nameBox.Text, CommandText = cmdBox.Text }));
            }
        }

        /// <summary>
        /// Needs the selected tab's active terminal to have a connected session. Any earlier SFTP
        /// service is disposed before a new one is built on the same SshSession. The pane flag is
        /// set only after the constructor succeeds, so a failure shows an error dialog and leaves
        /// the pane closed.
        /// </summary>
        private async void OnSftpClicked(object sender, RoutedEventArgs e)
        {
            var activeTerm = ViewModel.SelectedTab?.ActiveTerminal;
            if (activeTerm?.SshSession == null || activeTerm.SshSession.State != SshConnectionState.Connected)
            {
                await new ContentDialog { Title = "No Active Connection", Content = "Pane must be connected to launch a companion SFTP workspace panel.", CloseButtonText = "OK", XamlRoot = RootGrid.XamlRoot }.ShowAsync();
                return;
            }

            try
            {
                ViewModel.CurrentSftp?.Dispose();
                ViewModel.CurrentSftp = new SftpService(activeTerm.SshSession, activeTerm.DisplayTitle);
                ViewModel.IsSftpPaneOpen = true;
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync("SFTP Subsystem Error", ex.Message);
            }
        }

        /// <summary>
        /// The pane is hidden first, then the service is disposed and the reference cleared, so a
        /// later open starts from null and does not dispose this instance a second time.
        /// </summary>
        private void OnCloseSftpClicked(object sender, RoutedEventArgs e)
        {
            ViewModel.IsSftpPaneOpen = false;
            ViewModel.CurrentSftp?.Dispose();
            ViewModel.CurrentSftp = null;
        }

        private async void OnReconnectClicked(object sender, RoutedEventArgs e)
        {
            await ViewModel.ReconnectActiveTabAsync();
        }

        private async void OnDisconnectClicked(object sender, RoutedEventArgs e)
        {
            await ViewModel.DisconnectActiveTabAsync();
        }


        /// <summary>
        /// Builds the credential vault dialog: a filtered list grouped by note, plus an add form
        /// that saves straight away without closing the dialog. After the dialog closes, Load
        /// Selected fetches the chosen credential by Id and fills the add fields, and Delete
        /// Selected removes it by Id and rebuilds the list.
        /// </summary>
        private async void OnCredentialsClicked(object sender, RoutedEventArgs e)
        {
            var content = new StackPanel { Spacing = 16, Width = 400 };
            var warnBanner = new InfoBar { Severity = InfoBarSeverity.Warning, Title = "Security Notice", Message = "Saved credentials are encrypted with AES-256 and protected by Windows DPAPI bound to your machine and user account.", IsOpen = true };
            content.Children.Add(warnBanner);

            var filterBox = new TextBox { PlaceholderText = "Filter credentials by username or note..." };
            var credListView = new ListView { MinHeight = 200, MaxHeight = 350, Background = (Brush)Application.Current.Resources["LayerOnMicaBaseAltFillColorDefaultBrush"] };

            // Rebuilds the list from ViewModel.Credentials on every call. Entries are grouped by
            // Note, and a blank note goes under "General Credentials". Each group gets a disabled
            // header item, so headers cannot be selected. For example, two credentials noted
            // "Prod" produce the header "GROUP: PROD" followed by their two entries.
            void RefreshCredentialsList(string filter = "")
            {
                credListView.Items.Clear();
                var grouped = new Dictionary<string, List<StoredCredential>>();
                foreach (var c in ViewModel.Credentials)
                {
                    // A non-blank filter keeps an entry when the username or the note contains it,
                    // ignoring case; for example, "adm" matches the user admin or the note "Admin
                    // boxes".
                    if (!string.IsNullOrWhiteSpace(filter) && !c.Username.Contains(filter, StringComparison.OrdinalIgnoreCase) && !c.Note.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                    string grp = !string.IsNullOrWhiteSpace(c.Note) ? c.Note : "General Credentials";
                    if (!grouped.ContainsKey(grp)) grouped[grp] = new List<StoredCredential>();
                    grouped[grp].Add(c);
                }

                foreach (var group in grouped)
                {
                    credListView.Items.Add(new ListViewItem { Content = new TextBlock { Text = $"GROUP: {group.Key.ToUpperInvariant()}", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["SystemAccentColorBrush"] }, IsEnabled = false });
                    foreach (var c in group.Value)
                    {
                        var panel = new StackPanel { Spacing = 4, Padding = new Thickness(4) };
                        panel.Children.Add(new TextBlock { Text = $"{c.Username}", FontWeight = FontWeights.SemiBold, FontSize = 13 });
                        panel.Children.Add(new TextBlock { Text = $"Password Hash: {c.MaskedPassword}", FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12 });
                        
                        var linkBtn = new Microsoft.UI.Xaml.Controls.HyperlinkButton { Content = new TextBlock { Text = $"Linked Sessions ({c.ReferenceCount}):", FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] }, Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, Tag = c };
                        linkBtn.Click += (se, ev) => { if (se is Microsoft.UI.Xaml.Controls.HyperlinkButton btn && btn.Tag is StoredCredential cred) { OnLinkedSessionsClicked(se, ev); } };
                        panel.Children.Add(linkBtn);
                        
                        if (c.ReferenceCount > 0) { panel.Children.Add(new TextBlock { Text = $"Linked Sessions ({c.ReferenceCount}):", FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] }); }
                        
                        // Tag holds the StoredCredential so that the dialog's buttons can find the
                        // selected entry's Id after the dialog closes.
                        var item = new ListViewItem { Content = panel, Tag = c };
                        credListView.Items.Add(item);
                    }
                }
            }

            filterBox.TextChanged += (s, ev) => RefreshCredentialsList(filterBox.Text);
            RefreshCredentialsList();

            content.Children.Add(filterBox);
            content.Children.Add(credListView);
            content.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Width = 400, Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"] });
            content.Children.Add(new TextBlock { Text = "ADD MANUAL CREDENTIAL", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });

            var userBox = new TextBox { PlaceholderText = "SSH Username (e.g. root)" };
            var passBox = new PasswordBox { PlaceholderText = "SSH Password" };
            var labelBox = new TextBox { PlaceholderText = "Label or Category (e.g. Production Web Servers)" };
            
            var btnRow = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, ColumnSpacing = 12 };
            var addBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Save Credential", Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = false };
            var genBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Generate Random Password", HorizontalAlignment = HorizontalAlignment.Stretch, Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["DefaultButtonStyle"] };
            Grid.SetColumn(addBtn, 0); Grid.SetColumn(genBtn, 1);
            btnRow.Children.Add(addBtn); btnRow.Children.Add(genBtn);
            
            // The same rule is applied in all three handlers: Save stays enabled only while the
            // username is not blank and the password is not empty.
            userBox.TextChanged += (s, e) => addBtn.IsEnabled = !string.IsNullOrWhiteSpace(userBox.Text) && passBox.Password.Length > 0;
            passBox.PasswordChanged += (s, e) => addBtn.IsEnabled = !string.IsNullOrWhiteSpace(userBox.Text) && passBox.Password.Length > 0;
            genBtn.Click += (s, e) => { passBox.Password = PasswordGenerator.Generate(); addBtn.IsEnabled = !string.IsNullOrWhiteSpace(userBox.Text) && passBox.Password.Length > 0; };
            // After the save, the list is rebuilt with the current filter and the form is cleared,
            // so several credentials can be added in one session of the dialog.
            addBtn.Click += async (s, e) => { await ViewModel.SaveCredentialAsync(new StoredCredential { Username = userBox.Text, Password = passBox.Password, Note = labelBox.Text }); RefreshCredentialsList(filterBox.Text); addBtn.IsEnabled = false; userBox.Text = string.Empty; passBox.Password = string.Empty; labelBox.Text = string.Empty; };

            content.Children.Add(userBox); content.Children.Add(passBox); content.Children.Add(labelBox); content.Children.Add(btnRow);

            var dialog = new ContentDialog { Title = "SSH Credentials Vault", Content = content, PrimaryButtonText = "Load Selected", SecondaryButtonText = "Delete Selected", CloseButtonText = "Close", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot };
            
            var result = await dialog.ShowAsync();
            // Group headers carry no Tag, so only real credential entries pass this check.
            if (result == ContentDialogResult.Primary && credListView.SelectedItem is ListViewItem sel && sel.Tag is StoredCredential cred)
            {
                var fetched = await ViewModel.GetCredentialAsync(cred.Id);
                userBox.Text = fetched.Username; passBox.Password = fetched.Password; labelBox.Text = fetched.Note;
            }
            else if (result == ContentDialogResult.Secondary && credListView.SelectedItem is ListViewItem selDel && selDel.Tag is StoredCredential credDel)
            {
                await ViewModel.DeleteCredentialAsync(credDel.Id);
                RefreshCredentialsList(filterBox.Text);
            }
        }

        /// <summary>
        /// Turns pasted KEY=VALUE text into a session that is saved and connected. The host comes
        /// from HOST; failing that, from the first entry of SERVERS split on spaces or commas;
        /// failing that, the loopback address. For example, SERVERS=web1,web2 gives host web1, with
        /// the name "Import web1" unless NAME is set.
        /// </summary>
        private async void OnImportClicked(object sender, RoutedEventArgs e)
        {
            var content = new StackPanel { Spacing = 16 };
            content.Children.Add(new TextBlock { Text = "Paste KEY=VALUE environment or .env settings lines directly to configure connection settings:", TextWrapping = TextWrapping.Wrap });
            var envBox = new TextBox { PlaceholderText = "HOST=production.server.example\nUSER=admin\nPASS=secret\nPORT=2222", AcceptsReturn = true, Height = 180, FontFamily = new FontFamily("Cascadia Mono, Consolas") };
            content.Children.Add(envBox);

            var dialog = new ContentDialog { Title = "Import Environment Configuration", Content = content, PrimaryButtonText = "Import & Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(envBox.Text))
            {
                var kvs = EnvironmentParser.ParseEnvironment(envBox.Text);
                string host = kvs.TryGetValue("HOST", out var h) ? h : kvs.TryGetValue("SERVERS", out var s) ? s.Split(' ', ',')[0] : "127.0.0.1";
                // Defaults: port 22 when PORT is missing or not a number, USER then USERNAME then
                // root, PASS then PASSWORD then an empty string, the group "Imported
                // Configurations", and strict host-key checking unless STRICT_HOST_KEY parses as a
                // bool.
                var config = new SshSessionConfig { Name = kvs.TryGetValue("NAME", out var n) ? n : $"Import {host}", Host = host, Port = kvs.TryGetValue("PORT", out var p) && int.TryParse(p, out var pt) ? pt : 22, Username = kvs.TryGetValue("USER", out var u) ? u : kvs.TryGetValue("USERNAME", out var un) ? un : "root", Password = kvs.TryGetValue("PASS", out var pw) ? pw : kvs.TryGetValue("PASSWORD", out var pwd) ? pwd : string.Empty, Group = kvs.TryGetValue("GROUP", out var g) ? g : "Imported Configurations", StrictHostKeyChecking = kvs.TryGetValue("STRICT_HOST_KEY", out var sk) && bool.TryParse(sk, out var skb) ? skb : true };
                await ViewModel.SaveAndConnectEditorAsync(config);
            }
        }


        /// <summary>
        /// Builds a preferences dialog from the current Settings. On Save, the theme, notification
        /// flag, update-check flag and manifest URL are written. The settings are then saved, the
        /// theme applied, and the view model initialized again.
        /// </summary>
        private async void OnSettingsClicked(object sender, RoutedEventArgs e)
        {
            var panel = new StackPanel { Spacing = 12 };
            
            var themeSelector = new ComboBox
            {
                Header = "Application Appearance Scheme",
                ItemsSource = Enum.GetValues<AppThemeMode>(),
                SelectedItem = ViewModel.Settings.Theme,
                Width = 240
            };
            panel.Children.Add(themeSelector);

            panel.Children.Add(new ToggleSwitch { Header = "Native Windows Auth (AAD/GitHub)", IsOn = ViewModel.Settings.UseNativeWindowsAuth });
            panel.Children.Add(new ToggleSwitch { Header = "Auto-Download OpenSSH on Startup", IsOn = ViewModel.Settings.DownloadOpenSshAtStartup });
            
            var notifToggle = new ToggleSwitch { Header = "Desktop Toast Notifications", IsOn = ViewModel.Settings.EnableNotifications };
            var updateToggle = new ToggleSwitch { Header = "Background Update Check on Startup", IsOn = ViewModel.Settings.CheckForUpdatesAutomatically };
            var manifestBox = new TextBox { Header = "Update Manifest JSON URL", Text = ViewModel.Settings.UpdateManifestUrl, PlaceholderText = UpdateManager.DefaultManifestUrl };

            panel.Children.Add(notifToggle);
            panel.Children.Add(updateToggle);
            panel.Children.Add(manifestBox);

            var dialog = new ContentDialog { Title = "Application Preferences", Content = panel, PrimaryButtonText = "Save Settings", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                ViewModel.Settings.Theme = (AppThemeMode)themeSelector.SelectedItem;
                ViewModel.Settings.EnableNotifications = notifToggle.IsOn;
                ViewModel.Settings.CheckForUpdatesAutomatically = updateToggle.IsOn;
                // A blank URL is saved as UpdateManager.DefaultManifestUrl instead of as an empty
                // string.
                ViewModel.Settings.UpdateManifestUrl = string.IsNullOrWhiteSpace(manifestBox.Text) ? UpdateManager.DefaultManifestUrl : manifestBox.Text;

                // The settings are saved before the theme is applied and before re-initialization,
                // so InitializeAsync works with the values just saved.
                await ViewModel.SaveSettingsAsync();
                ApplyThemeSetting(ViewModel.Settings.Theme);
                await ViewModel.InitializeAsync();
            }
        }

    private async void OnNewSessionClicked(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox { Header = "Session Name", Text = "New Server", Margin = new Thickness(0, 0, 0, 8) };
        var hostBox = new TextBox { Header = "Hostname or IP", PlaceholderText = "e.g. 192.168.1.100", Margin = new Thickness(0, 0, 0, 8) };
        var portBox = new TextBox { Header = "Port", Text = ViewModel.Settings.DefaultPort.ToString(), Margin = new Thickness(0, 0, 0, 8) };
        var userBox = new TextBox { Header = "Username", PlaceholderText = "e.g. root", Margin = new Thickness(0, 0, 0, 8) };
        
        var authCombo = new ComboBox { Header = "Authentication Method", Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        authCombo.Items.Add("SSH Agent / Default");
        authCombo.Items.Add("Public Key File");
        authCombo.Items.Add("Password");
        authCombo.SelectedIndex = 0;

        // Smart SSH key discovery
        var discoveredKeys = DiscoverLocalSshKeys();

        var keyBox = new ComboBox
        {
            Header = "Private Key (optional — search ~/.ssh or browse)",
            IsEditable = true,
            PlaceholderText = "Select or browse a private key...",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (var key in discoveredKeys)
        {
            keyBox.Items.Add(key);
        }

        var browseBtn = new Button
        {
            Content = "Browse...",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6, 0, 0, 0)
        };
        browseBtn.Click += async (s, args) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            // "*" allows files with no extension, which is common for private keys.
            picker.FileTypeFilter.Add("*");
            picker.FileTypeFilter.Add(".pem");
            picker.FileTypeFilter.Add(".key");
            picker.FileTypeFilter.Add(".ppk");

            // A desktop WinUI 3 app must link the picker to its window handle before showing it.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                keyBox.Text = file.Path;
                // Picking a key file moves the default Agent choice to Public Key File, but leaves
                // an explicit Password choice alone.
                if (authCombo.SelectedIndex == 0)
                {
                    authCombo.SelectedIndex = 1;
                }
            }
        };

        var keyGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(keyBox, 0);
        Grid.SetColumn(browseBtn, 1);
        keyGrid.Children.Add(keyBox);
        keyGrid.Children.Add(browseBtn);

        var panel = new StackPanel { Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(hostBox);
        panel.Children.Add(portBox);
        panel.Children.Add(userBox);
        panel.Children.Add(authCombo);
        panel.Children.Add(keyGrid);

        var dialog = new ContentDialog
        {
            Title = "New SSH Session",
            Content = panel,
            PrimaryButtonText = "Connect & Save",
            SecondaryButtonText = "Save Only",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary || result == ContentDialogResult.Secondary)
        {
            var host = hostBox.Text.Trim();
            // An invalid host closes the dialog without saving anything.
            if (!HostValidator.IsValidHost(host))
            {
                return;
            }

            // A port that does not parse or is zero or negative falls back to 22, not to
            // Settings.DefaultPort shown in the box.
            if (!int.TryParse(portBox.Text.Trim(), out int port) || port <= 0)
            {
                port = 22;
            }

            var authIndex = authCombo.SelectedIndex;
            // Index 0 maps to Agent, 1 to PublicKeyFile and 2 to Password; this must follow the
            // order of the Items.Add calls above.
            var auth = authIndex == 1 ? AuthMethod.PublicKeyFile : (authIndex == 2 ? AuthMethod.Password : AuthMethod.Agent);
            // The key box is editable, so Text holds either a typed path or a picked one; blank
            // means no key path.
            var keyPath = string.IsNullOrWhiteSpace(keyBox.Text) ? null : keyBox.Text.Trim();

            var config = new SshSessionConfig
            {
                Name = string.IsNullOrWhiteSpace(nameBox.Text) ? host : nameBox.Text.Trim(),
                Host = host,
                Port = port,
                Username = userBox.Text.Trim(),
                AuthenticationMethod = auth,
                PrivateKeyPath = keyPath,
                ColorLabel = "#0078D4"
            };

            // The session is saved before any connect, so both "Connect & Save" and "Save Only"
            // store it.
            await ViewModel.SaveNewSessionAsync(config);

            if (result == ContentDialogResult.Primary)
            {
                await ViewModel.ConnectSessionAsync(config);
            }
        }
    }
    }
}
