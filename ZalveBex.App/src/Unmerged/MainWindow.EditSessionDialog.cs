/*
 * When the session editor dialog opens, this looks up its named controls and attaches two click
 * handlers. Browse opens a file picker and writes the chosen key path into the key box. Add
 * validates the port fields and appends a rule to the forwarding rules of the session being
 * edited. RefreshList draws one row per rule in that list when the dialog opens and after each
 * change, and each row's remove button deletes its rule and redraws.
 */
using System.Runtime.InteropServices;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZalveBex.App;

public sealed partial class MainWindow : Window
{
    private async void EditSessionDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        var keyBox = (ComboBox)sender.FindName("SessionKeyBox");
        var authCombo = (ComboBox)sender.FindName("SessionAuthCombo");
        var browseBtn = (Button)sender.FindName("BrowseKeyButton");

        browseBtn.Click += async (s, args) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add("*");
            picker.FileTypeFilter.Add(".pem");
            picker.FileTypeFilter.Add(".key");
            picker.FileTypeFilter.Add(".ppk");

            // A desktop WinUI app has to link the picker to its window handle, or
            // PickSingleFileAsync cannot show the picker.
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);

            // If the user cancels, the picker returns null and nothing changes.
            var file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                keyBox.Text = file.Path;
                // Picking a key moves the auth choice from index 0 to index 1. Any other selection
                // is left as it is.
                if (authCombo.SelectedIndex == 0) authCombo.SelectedIndex = 1;
            }
        };

        // Port Forwarding wiring
        var forwardsListPanel = (StackPanel)sender.FindName("ForwardsListPanel");
        var fwdSrcBox        = (TextBox)    sender.FindName("FwdSrcPortBox");
        var fwdTypeCombo     = (ComboBox)   sender.FindName("FwdTypeCombo");
        var fwdDestPortBox   = (TextBox)    sender.FindName("FwdDestPortBox");
        var fwdDestHostBox   = (TextBox)    sender.FindName("FwdDestHostBox");
        var btnAddFwd        = (Button)     sender.FindName("BtnAddForward");

        // The session's own forwarding rules are edited, so what is added or removed is saved
        // with it.
        var forwards = _viewModel.EditingSession?.PortForwards ?? [];

        void RefreshList()
        {
            forwardsListPanel.Children.Clear();
            foreach (var rule in forwards.ToList())
            {
                var row = new Grid { ColumnSpacing = 6 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var lbl = new TextBlock
                {
                    Text = rule.ToSshArgument(),
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var btn = new Button
                {
                    Content = "✕",
                    Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2),
                };
                // Each button keeps a reference to its own rule. Remove drops the first equal
                // entry, and then every row is rebuilt from the list.
                btn.Click += (s, args) => { forwards.Remove(rule); RefreshList(); };

                Grid.SetColumn(lbl, 0);
                Grid.SetColumn(btn, 1);
                row.Children.Add(lbl);
                row.Children.Add(btn);
                forwardsListPanel.Children.Add(row);
            }
        }
        RefreshList();

        btnAddFwd.Click += (s, args) =>
        {
            // An empty or non-numeric value, 0 or 70000 is rejected with no message and no rule
            // added.
            if (!int.TryParse(fwdSrcBox.Text.Trim(), out int srcPort) || srcPort is < 1 or > 65535) return;
            // Index 1 is Remote and index 2 is Dynamic. Anything else, including -1 when nothing
            // is selected, is Local.
            var type = fwdTypeCombo.SelectedIndex switch { 1 => ZalveBex.Core.Models.PortForwardType.Remote, 2 => ZalveBex.Core.Models.PortForwardType.Dynamic, _ => ZalveBex.Core.Models.PortForwardType.Local };
            // A failed parse leaves dstPort at 0. Dynamic rules skip the range check, so they can
            // keep 0.
            int.TryParse(fwdDestPortBox.Text.Trim(), out int dstPort);
            if (type != ZalveBex.Core.Models.PortForwardType.Dynamic && dstPort is < 1 or > 65535) return;
            forwards.Add(new ZalveBex.Core.Models.PortForwardRule
            {
                Type            = type,
                BindAddress     = "127.0.0.1",
                SourcePort      = srcPort,
                DestinationHost = string.IsNullOrWhiteSpace(fwdDestHostBox.Text) ? "127.0.0.1" : fwdDestHostBox.Text.Trim(),
                DestinationPort = dstPort,
            });
            // Only the port boxes are cleared. The host and type stay for the next rule.
            fwdSrcBox.Text = string.Empty;
            fwdDestPortBox.Text = string.Empty;
            RefreshList();
        };
    }
}
