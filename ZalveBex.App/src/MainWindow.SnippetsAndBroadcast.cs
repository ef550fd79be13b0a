/*
 * Builds its dialogs in code each time a button is clicked: a snippet library, a form for adding a
 * snippet and a broadcast prompt. The library works from a copy of the view
 * model's snippets, which the category list and search box filter into a bound collection. Each
 * dialog is attached to this window through its XamlRoot and awaited, and the button the user
 * picks decides whether the view model is asked to run, save or broadcast. The view model owns the
 * data and the actual execution, while this code gathers input, trims it and asks for confirmation
 * where needed.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using ZalveBex.App.ViewModels;
using ZalveBex.Core;
using ZalveBex.Core.Models;
using ZalveBex.SFTP;
using ZalveBex.Security;
using ZalveBex.Storage;
using ZalveBex.Terminal;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace ZalveBex.App;

public sealed partial class MainWindow : Window
{
    private async void SnippetsButton_Click(object sender, RoutedEventArgs e)
    {
        // Filtering always works from this copy, so snippets added to ViewModel.Snippets while the
        // dialog is open do not appear until it is opened again.
        var allSnippets = System.Linq.Enumerable.ToList(ViewModel.Snippets);
        // The list is bound to this observable collection, so the Clear and Add calls in
        // FilterSnippets refresh the ListView. It starts with every snippet, so the list is
        // already full before any filter runs.
        var filteredSnippets = new System.Collections.ObjectModel.ObservableCollection<Core.Models.CommandSnippet>(allSnippets);

        var categoryCombo = new ComboBox
        {
            Header = "Category",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Index 0 holds the literal string that FilterSnippets checks for to mean "no category
        // filter".
        categoryCombo.Items.Add("All Categories");
        // Each category appears once, in default string order; for example, categories Git,
        // Docker, Git give the list All Categories, Docker, Git.
        foreach (var category in System.Linq.Enumerable.OrderBy(
                     System.Linq.Enumerable.Distinct(
                         System.Linq.Enumerable.Select(allSnippets, s => s.Category)),
                     c => c))
        {
            categoryCombo.Items.Add(category);
        }
        // This is set before the SelectionChanged handler is attached, so no filter pass runs
        // here.
        categoryCombo.SelectedIndex = 0;

        var searchBox = new TextBox
        {
            PlaceholderText = "Filter snippets..."
        };

        categoryCombo.SelectionChanged += (_, _) => FilterSnippets();
        searchBox.TextChanged += (_, _) => FilterSnippets();

        // Rebuilds the whole visible collection on every keystroke or category change. A blank or
        // whitespace query matches everything, and any other query is checked against the title,
        // command and description, ignoring case. For example, "TAIL" matches a snippet whose
        // command is "tail -n 100 -f".
        void FilterSnippets()
        {
            var query = searchBox.Text?.Trim() ?? string.Empty;
            // When no item is selected this is null, and then only snippets whose Category is null
            // pass the category test.
            var selectedCategory = categoryCombo.SelectedItem as string;

            filteredSnippets.Clear();

            foreach (var snippet in allSnippets)
            {
                var matchesCategory = selectedCategory == "All Categories" || snippet.Category == selectedCategory;
                var matchesSearch = string.IsNullOrWhiteSpace(query) ||
                                    snippet.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                    snippet.CommandText.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                    snippet.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

                if (matchesCategory && matchesSearch)
                {
                    filteredSnippets.Add(snippet);
                }
            }
        }

        var list = new ListView
        {
            ItemsSource = filteredSnippets,
            MaxHeight = 320
        };

        // The template is parsed from XAML at runtime, and its bindings read Title, Category,
        // CommandText and Description from each CommandSnippet item.
        list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            """

            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid Margin="0,4">
                    <StackPanel Spacing="2">
                        <StackPanel Orientation="Horizontal" Spacing="8">
                            <TextBlock Text="{Binding Title}" FontWeight="Bold"/>
                            <Border Background="#16335B" CornerRadius="3" Padding="5,1">
                                <TextBlock Text="{Binding Category}" FontSize="10" Foreground="#00D4FF"/>
                            </Border>
                        </StackPanel>
                        <TextBlock Text="{Binding CommandText}" FontFamily="Cascadia Mono, Consolas" Foreground="#00D4FF" FontSize="12" TextWrapping="Wrap"/>
                        <TextBlock Text="{Binding Description}" Foreground="#8FA8C8" FontSize="11"/>
                    </StackPanel>
                </Grid>
            </DataTemplate>
            """);

        var panel = new StackPanel { Width = 440, Spacing = 8 };
        panel.Children.Add(categoryCombo);
        panel.Children.Add(searchBox);
        panel.Children.Add(list);

        // Setting XamlRoot attaches the dialog to this window's visual tree so that ShowAsync can
        // display it.
        var dialog = new ContentDialog
        {
            Title = "Command Snippets Library",
            Content = panel,
            PrimaryButtonText = "Execute Selected",
            SecondaryButtonText = "+ Add Snippet",
            CloseButtonText = "Close",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // The secondary button opens the add form and ends the handler, so nothing is run and the
        // library is not shown again afterwards.
        if (result == ContentDialogResult.Secondary)
        {
            await ShowAddSnippetDialogAsync();
            return;
        }

        // Pressing Execute with no row selected ends the handler without running anything or
        // showing a message.
        if (result != ContentDialogResult.Primary ||
            list.SelectedItem is not Core.Models.CommandSnippet snippet)
        {
            return;
        }

        if (snippet.RequiresConfirmation)
        {
            // DefaultButton is Close, so pressing Enter cancels the command instead of running it.
            var confirmDialog = new ContentDialog
            {
                Title = "Confirm Snippet Execution",
                Content = $"Run '{snippet.Title}'?\n\n{snippet.CommandText}",
                PrimaryButtonText = "Run",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };

            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        // Reached only after Execute was pressed with a row selected and, if the snippet requires
        // it, after the user confirmed.
        await ViewModel.ExecuteSnippetAsync(snippet);
    }

    /// <summary>
    /// Saves the snippet only when Save is pressed and both the title and the command contain text
    /// other than whitespace. Otherwise the form is discarded without any message.
    /// </summary>
    private async System.Threading.Tasks.Task ShowAddSnippetDialogAsync()
    {
        var titleBox = new TextBox
        {
            Header = "Title",
            PlaceholderText = "e.g. Tail App Logs"
        };

        var categoryBox = new TextBox
        {
            Header = "Category",
            Text = "Custom"
        };

        var commandBox = new TextBox
        {
            Header = "Command",
            PlaceholderText = "e.g. tail -n 100 -f /var/log/syslog"
        };

        var descriptionBox = new TextBox
        {
            Header = "Description (optional)"
        };

        var confirmCheck = new CheckBox
        {
            Content = "Require confirmation before running"
        };

        var panel = new StackPanel { Width = 380, Spacing = 8 };
        panel.Children.Add(titleBox);
        panel.Children.Add(categoryBox);
        panel.Children.Add(commandBox);
        panel.Children.Add(descriptionBox);
        panel.Children.Add(confirmCheck);

        var dialog = new ContentDialog
        {
            Title = "Add Custom Snippet",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary ||
            string.IsNullOrWhiteSpace(titleBox.Text) ||
            string.IsNullOrWhiteSpace(commandBox.Text))
        {
            return;
        }

        // Every text value is trimmed, and a blank category becomes "Custom". IsChecked is a
        // nullable bool, so the comparison with true turns an indeterminate state into false.
        await ViewModel.SaveSnippetAsync(new CommandSnippet
        {
            Title = titleBox.Text.Trim(),
            Category = string.IsNullOrWhiteSpace(categoryBox.Text) ? "Custom" : categoryBox.Text.Trim(),
            CommandText = commandBox.Text.Trim(),
            Description = descriptionBox.Text.Trim(),
            RequiresConfirmation = confirmCheck.IsChecked == true
        });
    }
    /// <summary>
    /// Each check box writes straight to its target's IsSelected as it is toggled, so selection
    /// changes stay in effect even if the dialog is then cancelled.
    /// </summary>
    private async void BroadcastButton_Click(object sender, RoutedEventArgs e)
    {
        var promptBox = new TextBox
        {
            Header = "Command to broadcast to selected sessions:",
            PlaceholderText = "e.g. uptime",
            AcceptsReturn = false
        };

        var targetsPanel = new StackPanel { Spacing = 4 };
        foreach (var target in ViewModel.BroadcastTargets)
        {
            var check = new CheckBox
            {
                Content = $"{target.Name} ({target.Host})",
                IsChecked = target.IsSelected
            };

            check.Checked += (s, args) => target.IsSelected = true;
            check.Unchecked += (s, args) => target.IsSelected = false;

            targetsPanel.Children.Add(check);
        }

        var panel = new StackPanel { Width = 400, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "WARNING: This command will be sent simultaneously to all checked SSH sessions.",
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange),
            TextWrapping = TextWrapping.Wrap
        });
        
        // With no targets, a grey notice replaces the list, but the prompt and the Confirm button
        // are still shown.
        if (ViewModel.BroadcastTargets.Count > 0)
        {
            panel.Children.Add(new ScrollViewer { MaxHeight = 140, Content = targetsPanel });
        }
        else
        {
            panel.Children.Add(new TextBlock { Text = "No open SSH tabs.", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray) });
        }

        panel.Children.Add(promptBox);

        // Close is the default button, so pressing Enter cancels instead of broadcasting.
        var dialog = new ContentDialog
        {
            Title = "Broadcast Command Execution",
            Content = panel,
            PrimaryButtonText = "Confirm & Execute",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        // The command is passed on only when Confirm is pressed and the text is not blank; it is
        // trimmed first. Which sessions receive it is left to the view model.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(promptBox.Text))
        {
            await ViewModel.ExecuteBroadcastCommandAsync(promptBox.Text.Trim());
        }
    }
}
