/*
 * Builds the main window's whole visual tree in code: a root grid with a 32-pixel title bar row
 * above a body split into a 260-pixel sidebar and a content area. InitializeComponent calls
 * BuildSidebar and BuildContent, which fill the control fields the rest of the class reads and
 * wire every button, menu item and shortcut to its handler. Small factory helpers return buttons,
 * menu items and accelerators with their event already attached. The session list and the tab
 * strip share ShowItemMenu, which puts the right-clicked item's data context into each menu item's
 * Tag so the click handlers can find their target.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT;
using WinRT.Interop;
using ZalveBex.App.Controls;
using ZalveBex.App.Dialogs;
using ZalveBex.App.Services;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Payload;
using ZalveBex.Storage.Models;
using ZalveBex.Storage.Services;
using ZalveBex.Updater;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml.Shapes;

namespace ZalveBex.App;

/// <summary>
/// Janela principal do ZalveBex, com <see cref="TabView"/> nativo para as sessões de terminal.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tab header template that binds the header text to Title and tints a fixed glyph with
    /// StatusBrush from each tab's data item. It is parsed by XamlReader.Load in BuildContent, so a
    /// mistake here shows up only when the window is built, not at compile time, and the default
    /// xmlns is required for the element names to resolve.
    /// </summary>
    private const string TabItemTemplateXaml =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<TabViewItem Header=\"{Binding Title}\">" +
        "<TabViewItem.IconSource>" +
        "<FontIconSource Glyph=\"&#xE756;\" Foreground=\"{Binding StatusBrush}\" />" +
        "</TabViewItem.IconSource>" +
        "</TabViewItem>" +
        "</DataTemplate>";

    /// <summary>
    /// Control fields are assigned only by InitializeComponent and its builders, so they are null
    /// until it has run and must not be read before then.
    /// </summary>
    private Grid RootGrid;
    private Grid AppTitleBar;
    private TabView MainTabView;
    private Grid TerminalWorkspaceGrid;
    /// <summary>
    /// Tracks of the terminal grid kept as fields; only TermCol0 and TermRow0 start at one star,
    /// and the others start at zero.
    /// </summary>
    private ColumnDefinition TermCol0;
    private ColumnDefinition TermCol1;
    private ColumnDefinition TermCol2;
    private RowDefinition TermRow0;
    private RowDefinition TermRow1;
    private RowDefinition TermRow2;
    private TerminalControl PrimaryTerminal;
    private Border SplitDivider;
    private TerminalControl SecondaryTerminal;
    private Button UpdateBadgeButton;
    private TextBlock UpdateBadgeText;
    private TextBox QuickConnectBox;

    /// <summary>
    /// Accelerators sit on RootGrid, so Ctrl+T, Ctrl+W and F11 work from any focused element inside
    /// the window's content; F11 takes no modifier.
    /// </summary>
    private void InitializeComponent()
    {
        RootGrid = new Grid();
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        RootGrid.KeyboardAccelerators.Add(CreateAccelerator(VirtualKeyModifiers.Control, VirtualKey.T, OnCtrlTInvoked));
        RootGrid.KeyboardAccelerators.Add(CreateAccelerator(VirtualKeyModifiers.Control, VirtualKey.W, OnCtrlWInvoked));
        RootGrid.KeyboardAccelerators.Add(CreateAccelerator(VirtualKeyModifiers.None, VirtualKey.F11, OnF11Invoked));

        AppTitleBar = new Grid { Height = 32 };
        AppTitleBar.Children.Add(new TextBlock
        {
            Text = "ZalveBex",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        });
        RootGrid.Children.Add(AppTitleBar);

        var bodyGrid = new Grid();
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(bodyGrid, 1);
        RootGrid.Children.Add(bodyGrid);

        var sidebar = BuildSidebar();
        bodyGrid.Children.Add(sidebar);

        var content = BuildContent();
        Grid.SetColumn(content, 1);
        bodyGrid.Children.Add(content);

        Content = RootGrid;
    }

    /// <summary>
    /// The session list fills the star row, and the footer buttons sit in the auto-height row below
    /// it.
    /// </summary>
    private Grid BuildSidebar()
    {
        var sidebar = new Grid();
        sidebar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // A single flyout is shared by every list item; ShowItemMenu passes the item that was
        // right-clicked through each entry's Tag.
        var sessionMenu = new MenuFlyout();
        sessionMenu.Items.Add(CreateMenuItem("Conectar", OnSessionConnectClicked));
        sessionMenu.Items.Add(CreateMenuItem("Editar", OnSessionEditClicked));
        sessionMenu.Items.Add(CreateMenuItem("Clonar", OnSessionCloneClicked));
        sessionMenu.Items.Add(CreateMenuItem("Favorito", OnSessionFavoriteClicked));
        sessionMenu.Items.Add(CreateMenuItem("Excluir", OnSessionDeleteClicked));

        var sessionList = new ListView { SelectionMode = ListViewSelectionMode.Single, ItemsSource = ViewModel.FilteredSessions, DisplayMemberPath = "Name" };
        sessionList.DoubleTapped += OnSessionDoubleTapped;
        // With T as object, any element that has a non-null DataContext opens the menu; if the
        // element under the pointer has a null DataContext, no menu opens.
        sessionList.ContextRequested += (sender, args) => ShowItemMenu<object>(sessionMenu, args);
        sidebar.Children.Add(sessionList);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(8) };

        // The badge text is kept in its own field so it can be changed apart from the button, and
        // a click on the badge goes to the same handler as the Configurações button.
        UpdateBadgeText = new TextBlock();
        UpdateBadgeButton = new Button { Content = UpdateBadgeText };
        UpdateBadgeButton.Click += OnSettingsClicked;
        footer.Children.Add(UpdateBadgeButton);

        footer.Children.Add(CreateButton("Tela cheia", OnToggleFullscreenClicked));
        footer.Children.Add(CreateButton("Importar", OnImportClicked));
        footer.Children.Add(CreateButton("Credenciais", OnCredentialsClicked));
        footer.Children.Add(CreateButton("Configurações", OnSettingsClicked));

        Grid.SetRow(footer, 1);
        sidebar.Children.Add(footer);

        return sidebar;
    }

    /// <summary>
    /// Three rows: the toolbar and the tab strip size to their content, and the terminal workspace
    /// takes the remaining height.
    /// </summary>
    private Grid BuildContent()
    {
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(8) };
        toolbar.Children.Add(CreateButton("Nova sessão", OnNewSessionClicked));
        toolbar.Children.Add(CreateButton("SFTP", OnSftpClicked));
        toolbar.Children.Add(CreateButton("Broadcast", OnBroadcastClicked));
        toolbar.Children.Add(CreateButton("Snippets", OnSnippetsClicked));
        toolbar.Children.Add(CreateButton("Reconectar", OnReconnectClicked));
        toolbar.Children.Add(CreateButton("Desconectar", OnDisconnectClicked));

        var splitMenu = new MenuFlyout();
        splitMenu.Items.Add(CreateMenuItem("Dividir verticalmente", OnSplitVerticalClicked));
        splitMenu.Items.Add(CreateMenuItem("Dividir horizontalmente", OnSplitHorizontalClicked));
        splitMenu.Items.Add(CreateMenuItem("Fechar divisão", OnCloseSplitClicked));
        // The DropDownButton opens splitMenu when clicked, so the three split actions need no
        // handler of their own here.
        toolbar.Children.Add(new DropDownButton { Content = "Dividir", Flyout = splitMenu });

        QuickConnectBox = new TextBox { Width = 240 };
        QuickConnectBox.KeyDown += OnQuickConnectKeyDown;
        toolbar.Children.Add(QuickConnectBox);
        toolbar.Children.Add(CreateButton("Conectar", OnQuickConnectClicked));

        content.Children.Add(toolbar);

        var tabMenu = new MenuFlyout();
        tabMenu.Items.Add(CreateMenuItem("Duplicar", OnTabDuplicateClicked));
        tabMenu.Items.Add(CreateMenuItem("Reconectar", OnTabReconnectClicked));
        tabMenu.Items.Add(CreateMenuItem("Fechar", OnTabCloseMenuClicked));
        tabMenu.Items.Add(CreateMenuItem("Fechar outras", OnTabCloseOthersClicked));

        // The built-in add button is hidden, and a "+" in the strip footer calls the same handler
        // as the Nova sessão toolbar button.
        MainTabView = new TabView
        {
            IsAddTabButtonVisible = false,
            TabStripFooter = CreateButton("+", OnNewSessionClicked),
            TabItemTemplate = (DataTemplate)XamlReader.Load(TabItemTemplateXaml)
        };
        // TabView does not remove a tab when its close button is pressed; it only raises this
        // event, and the removal is left to OnTabCloseRequested.
        MainTabView.TabCloseRequested += OnTabCloseRequested;
        // The menu opens only when the right-clicked element's DataContext is a
        // TerminalTabViewModel, such as a tab header; clicks on empty strip space are ignored.
        MainTabView.ContextRequested += (sender, args) => ShowItemMenu<TerminalTabViewModel>(tabMenu, args);
        Grid.SetRow(MainTabView, 1);
        content.Children.Add(MainTabView);

        // Terminals take the star column, and the SFTP header takes an auto column whose width
        // comes from its content.
        TerminalWorkspaceGrid = new Grid();
        TerminalWorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TerminalWorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(TerminalWorkspaceGrid, 2);
        content.Children.Add(TerminalWorkspaceGrid);

        var terminalGrid = new Grid();
        // Column 0 holds the primary pane, column 1 the divider and column 2 the secondary pane.
        // While TermCol1 and TermCol2 are 0, the primary terminal gets the full width.
        TermCol0 = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        TermCol1 = new ColumnDefinition { Width = new GridLength(0) };
        TermCol2 = new ColumnDefinition { Width = new GridLength(0) };
        terminalGrid.ColumnDefinitions.Add(TermCol0);
        terminalGrid.ColumnDefinitions.Add(TermCol1);
        terminalGrid.ColumnDefinitions.Add(TermCol2);
        TermRow0 = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        TermRow1 = new RowDefinition { Height = new GridLength(0) };
        TermRow2 = new RowDefinition { Height = new GridLength(0) };
        terminalGrid.RowDefinitions.Add(TermRow0);
        terminalGrid.RowDefinitions.Add(TermRow1);
        terminalGrid.RowDefinitions.Add(TermRow2);

        PrimaryTerminal = new TerminalControl();
        terminalGrid.Children.Add(PrimaryTerminal);

        // The divider and the second terminal start collapsed, so only one terminal is visible
        // until their visibility and track sizes are changed.
        SplitDivider = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.Gray),
            Visibility = Visibility.Collapsed
        };
        Grid.SetColumn(SplitDivider, 1);
        terminalGrid.Children.Add(SplitDivider);

        SecondaryTerminal = new TerminalControl { Visibility = Visibility.Collapsed };
        Grid.SetColumn(SecondaryTerminal, 2);
        terminalGrid.Children.Add(SecondaryTerminal);

        TerminalWorkspaceGrid.Children.Add(terminalGrid);

        var sftpHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(8) };
        sftpHeader.Children.Add(new TextBlock { Text = "SFTP", VerticalAlignment = VerticalAlignment.Center });
        sftpHeader.Children.Add(CreateButton("Fechar", OnCloseSftpClicked));
        Grid.SetColumn(sftpHeader, 1);
        TerminalWorkspaceGrid.Children.Add(sftpHeader);

        return content;
    }

    /// <summary>
    /// Each helper attaches its handler before returning, so callers never receive a control that
    /// is not yet wired.
    /// </summary>
    private static KeyboardAccelerator CreateAccelerator(
        VirtualKeyModifiers modifiers,
        VirtualKey key,
        Windows.Foundation.TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> invoked)
    {
        var accelerator = new KeyboardAccelerator { Modifiers = modifiers, Key = key };
        accelerator.Invoked += invoked;
        return accelerator;
    }

    private static Button CreateButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text };
        button.Click += click;
        return button;
    }

    private static MenuFlyoutItem CreateMenuItem(string text, RoutedEventHandler click)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Leaves the event unhandled and shows nothing when the source is not a FrameworkElement or
    /// its DataContext is not a T, so the event keeps bubbling.
    /// </summary>
    private static void ShowItemMenu<T>(MenuFlyout menu, ContextRequestedEventArgs args) where T : class
    {
        if (args.OriginalSource is not FrameworkElement source || source.DataContext is not T item)
            return;

        // Every entry gets the same item, which replaces whatever the previous right-click stored.
        foreach (var menuItem in menu.Items)
            menuItem.Tag = item;

        // TryGetPosition fails for keyboard-invoked context menus (Shift+F10 or the menu key), and
        // in that case the flyout is anchored to the element itself.
        if (args.TryGetPosition(source, out var point))
            menu.ShowAt(source, point);
        else
            menu.ShowAt(source);

        // Marking the event handled stops it from bubbling to ancestors, so a parent does not also
        // respond to the same request.
        args.Handled = true;
    }
}
