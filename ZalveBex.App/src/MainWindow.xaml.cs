/*
 * Acts as the code-behind for the main window, turning clicks, key accelerators and view-model
 * events into dialogs that are built in code and into calls on MainViewModel. The constructor in
 * MainWindow.Toolbar.cs subscribes to host-key challenges and property changes, loads the XAML and
 * then starts initialization without waiting for it; the saved theme and the optional update check
 * are applied only after that initialization finishes. A change of the selected tab and the split buttons both
 * end in UpdateSplitLayout, which resizes the terminal grid's rows and columns. Each dialog method
 * creates its controls locally, awaits ShowAsync, and reads the controls only after the dialog
 * closes to build the configs, credentials or settings it passes to the view model.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppNotifications;
using ZalveBex.App.ViewModels;
using ZalveBex.App.Controls;
using ZalveBex.Core.Models;
using ZalveBex.Updater;
using Windows.Foundation;
using Windows.System;

namespace ZalveBex.App
{
    /// <summary>
    /// Primary application window hosting tabbed SSH terminal sessions.
    /// </summary>
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// InitializeAsync is awaited before any Settings value is read, because both the theme and
        /// the update flags come from the loaded settings. The update check runs only when
        /// CheckForUpdatesAutomatically is on, and any exception leaves the update badge hidden.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeAndCheckUpdatesAsync()
        {
            await ViewModel.InitializeAsync();

            ApplyThemeSetting(ViewModel.Settings.Theme);

            // Silent background update check on startup
            if (ViewModel.Settings.CheckForUpdatesAutomatically)
            {
                try
                {
                    // A blank or whitespace manifest setting falls back to the built-in manifest
                    // address, so the check never runs with an empty URL.
                    var manifestUrl = string.IsNullOrWhiteSpace(ViewModel.Settings.UpdateManifestUrl) 
                        ? "https://updates.example/app/manifest.json" 
                        : ViewModel.Settings.UpdateManifestUrl;

                    var currentVersion = UpdateManager.GetCurrentAppVersion();
                    var result = await UpdateManager.CheckForUpdatesAsync(manifestUrl, currentVersion, null);
                    
                    // The badge appears only when an update is reported and a manifest was
                    // returned; for example, a manifest Version of 2.1.0 shows the text "Update
                    // v2.1.0".
                    if (result.IsUpdateAvailable && result.LatestManifest != null)
                    {
                        UpdateBadgeText.Text = "Update v" + result.LatestManifest.Version;
                        UpdateBadgeButton.Visibility = Visibility.Visible;
                    }
                }
                catch
                {
                    // Silently ignore errors during background checks
                }
            }
        }

        /// <summary>
        /// Maps the stored mode onto RootGrid rather than the whole window. Any value other than
        /// DarkMode or LightMode maps to ElementTheme.Default, which follows the system setting.
        /// </summary>
        private void ApplyThemeSetting(AppThemeMode theme)
        {
            RootGrid.RequestedTheme = theme switch
            {
                AppThemeMode.DarkMode => ElementTheme.Dark,
                AppThemeMode.LightMode => ElementTheme.Light,
                _ => ElementTheme.Default
            };
            
            // Refresh both terminal instances with matching theme color palettes
            PrimaryTerminal.RefreshTheme();
            SecondaryTerminal.RefreshTheme();
        }

        /// <summary>
        /// Only a SelectedTab change triggers a relayout; every other property name is ignored, so
        /// changes to a tab's own Split value must call UpdateSplitLayout directly.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedTab))
            {
                UpdateSplitLayout();
            }
        }

        /// <summary>
        /// The terminal area is a grid of three columns and three rows, where index 1 in each
        /// direction is the divider track. A vertical split opens the columns and folds the rows to
        /// row 0. A horizontal split does the reverse. None zeroes both the middle and last tracks.
        /// A missing selected tab counts as None. In the None case the divider and the secondary
        /// pane keep their Grid positions; after either split those tracks are now zero-sized.
        /// </summary>
        private void UpdateSplitLayout()
        {
            var split = ViewModel.SelectedTab?.Split ?? SplitOrientation.None;

            if (split == SplitOrientation.Vertical)
            {
                // Columns: Left (1*) | Divider (3) | Right (1*)
                TermCol0.Width = new GridLength(1, GridUnitType.Star);
                // A fixed 3-pixel gutter for the divider, with the two star columns sharing the
                // rest; in a 1000-pixel-wide area each pane gets (1000 - 3) / 2 = 498.5 pixels.
                TermCol1.Width = new GridLength(3, GridUnitType.Pixel);
                TermCol2.Width = new GridLength(1, GridUnitType.Star);

                TermRow0.Height = new GridLength(1, GridUnitType.Star);
                // Rows 1 and 2 are zeroed so that row 0 takes the full height and both panes sit
                // side by side.
                TermRow1.Height = new GridLength(0, GridUnitType.Pixel);
                TermRow2.Height = new GridLength(0, GridUnitType.Pixel);

                Microsoft.UI.Xaml.Controls.Grid.SetColumn(SplitDivider, 1);
                Microsoft.UI.Xaml.Controls.Grid.SetRow(SplitDivider, 0);

                // The row is reset to 0 as well, because a previous horizontal split left the
                // secondary pane in row 2, which is now zero-high.
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(SecondaryTerminal, 2);
                Microsoft.UI.Xaml.Controls.Grid.SetRow(SecondaryTerminal, 0);
            }
            else if (split == SplitOrientation.Horizontal)
            {
                // Rows: Top (1*) | Divider (3) | Bottom (1*)
                TermCol0.Width = new GridLength(1, GridUnitType.Star);
                // The mirror of the vertical case: columns 1 and 2 collapse so column 0 spans the
                // full width, and the rows carry the 1*, 3 px, 1* split.
                TermCol1.Width = new GridLength(0, GridUnitType.Pixel);
                TermCol2.Width = new GridLength(0, GridUnitType.Pixel);

                TermRow0.Height = new GridLength(1, GridUnitType.Star);
                TermRow1.Height = new GridLength(3, GridUnitType.Pixel);
                TermRow2.Height = new GridLength(1, GridUnitType.Star);

                Microsoft.UI.Xaml.Controls.Grid.SetRow(SplitDivider, 1);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(SplitDivider, 0);

                // The column is reset to 0 because a previous vertical split left the secondary
                // pane in column 2, which is now zero-wide.
                Microsoft.UI.Xaml.Controls.Grid.SetRow(SecondaryTerminal, 2);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(SecondaryTerminal, 0);
            }
            else
            {
                // None
                TermCol0.Width = new GridLength(1, GridUnitType.Star);
                // Only cell (0,0) keeps any size, so the primary pane fills the area.
                TermCol1.Width = new GridLength(0, GridUnitType.Pixel);
                TermCol2.Width = new GridLength(0, GridUnitType.Pixel);

                TermRow0.Height = new GridLength(1, GridUnitType.Star);
                TermRow1.Height = new GridLength(0, GridUnitType.Pixel);
                TermRow2.Height = new GridLength(0, GridUnitType.Pixel);
            }
        }

        #region Session, Tab, Split and Window Commands

        /// <summary>
        /// Each session menu item carries its SessionItemViewModel in Tag; if the sender or Tag has
        /// another type, the click does nothing.
        /// </summary>
        private async void OnSessionConnectClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SessionItemViewModel session)
            {
                await ViewModel.ConnectSessionAsync(session.Config);
            }
        }

        private async void OnSessionEditClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SessionItemViewModel session)
            {
                await ShowSessionDialogAsync(session.Config);
            }
        }

        private async void OnSessionCloneClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SessionItemViewModel session)
            {
                await ViewModel.CloneSessionAsync(session);
            }
        }

        private async void OnSessionFavoriteClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is SessionItemViewModel session)
            {
                await ViewModel.ToggleFavoriteAsync(session);
            }
        }

        /// <summary>
        /// The relayout is called directly after the split is enabled, because changing the tab's
        /// Split does not raise the SelectedTab change that OnViewModelPropertyChanged listens for.
        /// </summary>
        private async void OnSplitVerticalClicked(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTab == null) return;
            await ViewModel.SelectedTab.EnableSplitAsync(SplitOrientation.Vertical);
            UpdateSplitLayout();
        }

        private async void OnSplitHorizontalClicked(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTab == null) return;
            await ViewModel.SelectedTab.EnableSplitAsync(SplitOrientation.Horizontal);
            UpdateSplitLayout();
        }

        /// <summary>
        /// Closing the split also needs a direct relayout, for the same reason as enabling it.
        /// </summary>
        private void OnCloseSplitClicked(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTab == null) return;
            ViewModel.SelectedTab.CloseSplit();
            UpdateSplitLayout();
        }

        private void OnToggleFullscreenClicked(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        /// <summary>
        /// Fullscreen returns to the Default presenter, and any other presenter kind switches to
        /// FullScreen; the kind in use before fullscreen is not restored. Failures are ignored,
        /// leaving the window as it was.
        /// </summary>
        private void ToggleFullscreen()
        {
            try
            {
                var currentPresenter = AppWindow.Presenter.Kind;
                var newKind = currentPresenter == AppWindowPresenterKind.FullScreen 
                    ? AppWindowPresenterKind.Default 
                    : AppWindowPresenterKind.FullScreen;

                AppWindow.SetPresenter(newKind);
            }
            catch { }
        }

        /// <summary>
        /// Handled is set before the dialog opens, so the key combination does not route any
        /// further while the dialog is open.
        /// </summary>
        private async void OnCtrlTInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            args.Handled = true;
            await ShowSessionDialogAsync(null);
        }

        /// <summary>
        /// Closes only the selected tab and does nothing when no tab is selected.
        /// </summary>
        private async void OnCtrlWInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            args.Handled = true;
            if (ViewModel.SelectedTab != null)
            {
                await ViewModel.CloseTabAsync(ViewModel.SelectedTab);
            }
        }

        private void OnF11Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            args.Handled = true;
            ToggleFullscreen();
        }

        /// <summary>
        /// Each tab menu item carries its TerminalTabViewModel in Tag, so the action applies to
        /// that tab even when another tab is selected.
        /// </summary>
        private async void OnTabDuplicateClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is TerminalTabViewModel tab)
            {
                await ViewModel.DuplicateTabAsync(tab);
            }
        }

        private async void OnTabReconnectClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is TerminalTabViewModel tab)
            {
                // Calls the tab's own ReconnectAsync instead of the view model's active-tab
                // version, so a tab that is not selected can be reconnected.
                await tab.ReconnectAsync();
            }
        }

        private async void OnTabCloseMenuClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is TerminalTabViewModel tab)
            {
                await ViewModel.CloseTabAsync(tab);
            }
        }

        private async void OnTabCloseOthersClicked(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem && menuItem.Tag is TerminalTabViewModel tab)
            {
                await ViewModel.CloseOtherTabsAsync(tab);
            }
        }
        #endregion

        #region Dialog Helpers

        private async System.Threading.Tasks.Task ShowInfoDialogAsync(string title, string message)
        {
            await new ContentDialog { Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, CloseButtonText = "OK", XamlRoot = RootGrid.XamlRoot }.ShowAsync();
        }

        #endregion
    }
}
