/*
 * Hosts a terminal page in a WebView2, serves its files from embedded assembly resources under a
 * virtual origin, and talks to it only through JSON web messages. Session output from the bound
 * view model is moved onto the control's dispatcher and kept in a buffer until the page sends
 * "ready". After that it is posted as base64 "output" messages. Messages from the page drive
 * keyboard input, resizing, clipboard copy and paste, the search bar and opening links. Load
 * starts WebView initialization and attaches the view model, DataContext changes swap the output
 * subscription, and unload detaches it.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using ZalveBex.App.ViewModels;
using ZalveBex.Core.Events;

namespace ZalveBex.App.Controls;

public sealed partial class TerminalControl : UserControl
{
    /// <summary>
    /// The currently attached view model. While it is null, input and resize messages from the page
    /// are dropped and the settings fall back to their defaults.
    /// </summary>
    private TerminalTabViewModel? _viewModel;
    /// <summary>
    /// Output chunks kept in arrival order until the "ready" message flushes them. Both the queued
    /// output callbacks and the message handler touch it.
    /// </summary>
    private readonly List<byte[]> _pendingOutput = new();
    /// <summary>
    /// Set before the first await so that a second load during initialization does not start
    /// another one. It is cleared again if initialization fails.
    /// </summary>
    private bool _webViewInitialized;
    /// <summary>
    /// Set by the page's "ready" message and never cleared in this control. Settings, focus and
    /// direct output posting all depend on it.
    /// </summary>
    private bool _xtermReady;

    /// <summary>
    /// A host name with no server behind it. Every request under it is answered by
    /// OnWebResourceRequested from embedded resources.
    /// </summary>
    private const string VirtualOrigin = "https://appassets.zalvebex.local/";

    public TerminalControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // ViewModel can arrive later via DataContext binding.
        if (DataContext is TerminalTabViewModel vm)
        {
            AttachViewModel(vm);
        }

        // Added on every load and removed on every unload, so reloading the control does not stack
        // handlers.
        DataContextChanged += OnDataContextChanged;
        await EnsureWebViewReadyAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DataContextChanged -= OnDataContextChanged;
        DetachViewModel();
    }

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        DetachViewModel();
        if (args.NewValue is TerminalTabViewModel vm)
        {
            AttachViewModel(vm);
        }
    }

    /// <summary>
    /// Initialization succeeds at most once: it creates an environment with a per-user data folder,
    /// turns off browser UI, wires the handlers, then navigates.
    /// </summary>
    private async Task EnsureWebViewReadyAsync()
    {
        if (_webViewInitialized)
        {
            return;
        }

        _webViewInitialized = true;

        try
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalveBex", "WebView2");

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(userDataFolder);

            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: null);

            await TerminalWebView.EnsureCoreWebView2Async(environment);

            var core = TerminalWebView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            // Routes every request under the virtual origin, of any resource type, to
            // OnWebResourceRequested.
            core.AddWebResourceRequestedFilter(VirtualOrigin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.WebMessageReceived += OnWebMessageReceived;

            // Navigation comes after the handlers are attached, so the request for index.html is
            // already intercepted.
            core.Navigate(VirtualOrigin + "index.html");
        }
        catch
        {
            // If the runtime or file extraction fails, allow another attempt later.
            _webViewInitialized = false;
        }
    }

    /// <summary>
    /// Resolves the requested path to an embedded resource and returns it with a content type, or
    /// returns a 404.
    /// </summary>
    private void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!args.Request.Uri.StartsWith(VirtualOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string relativePath = args.Request.Uri.Substring(VirtualOrigin.Length).Split('?')[0].TrimStart('/');
        if (string.IsNullOrEmpty(relativePath))
        {
            relativePath = "index.html";
        }

        // Flat resource names with '/' replaced by '.'
        string resourceName = "ZalveBex.App.Terminal." + relativePath.Replace('/', '.').Replace('-', '_');

        // Example: "js/addon-fit.js" maps to "ZalveBex.App.Terminal.js.addon_fit.js".
        Assembly assembly = Assembly.GetExecutingAssembly();
        Stream? stream = assembly.GetManifestResourceStream(resourceName);

        if (stream is null)
        {
            // Fallback: suffix search tolerates different naming schemes emitted by SDK/XAML merging.
            string targetSuffix = "." + relativePath.Replace('/', '.');
            string? match = System.Linq.Enumerable.FirstOrDefault(assembly.GetManifestResourceNames(),
                n => n.EndsWith(targetSuffix, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                stream = assembly.GetManifestResourceStream(match);
            }
        }

        if (stream is null)
        {
            // Reached when neither the exact name nor the suffix search finds a resource. The 404
            // response has no body.
            args.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }

        // The type is chosen from the path's extension. Any extension not listed is served as
        // application/octet-stream.
        string extension = Path.GetExtension(relativePath).ToLowerInvariant();
        string contentType = extension switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream"
        };

        args.Response = sender.Environment.CreateWebResourceResponse(
            stream.AsRandomAccessStream(),
            200,
            "OK",
            "Content-Type: " + contentType);
    }

    /// <summary>
    /// When the page is already ready, settings and focus are sent at once for the new view model.
    /// Otherwise the "ready" handler sends them later.
    /// </summary>
    private void AttachViewModel(TerminalTabViewModel vm)
    {
        _viewModel = vm;
        vm.Session.OutputReceived += OnSessionOutputReceived;

        if (_xtermReady)
        {
            ApplyTerminalSettings();
            PostJson(new { kind = "focus" });
        }
    }

    /// <summary>
    /// Does nothing when no view model is attached, so calling it twice is harmless.
    /// </summary>
    private void DetachViewModel()
    {
        if (_viewModel is not null)
        {
            _viewModel.Session.OutputReceived -= OnSessionOutputReceived;
            _viewModel = null;
        }
    }

    private void OnSessionOutputReceived(object? sender, TerminalDataEventArgs e)
    {
        // Null or empty chunks are ignored and never queued.
        if (e.Data is null || e.Data.Length == 0)
        {
            return;
        }

        // Buffering and posting both run in the queued callback on the control's dispatcher, where
        // the "ready" handler also drains the buffer. Chunks that arrive before the page is ready,
        // or while older ones still wait for that flush, are kept behind them rather than dropped.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_xtermReady || _pendingOutput.Count > 0)
            {
                _pendingOutput.Add(e.Data);
                return;
            }

            PostOutputBytes(e.Data);
        });
    }

    private void PostOutputBytes(byte[] bytes)
    {
        // Base64 avoids any string-marshalling issues across the WebView2 message bridge.
        PostJson(new { kind = "output", data = Convert.ToBase64String(bytes) });
    }

    /// <summary>
    /// Sends the terminal settings again after the app theme changed; before the page is ready the
    /// "ready" handler sends them itself.
    /// </summary>
    public void RefreshTheme()
    {
        if (_xtermReady) ApplyTerminalSettings();
    }

    /// <summary>
    /// Font size outside 8–36, or missing, becomes 14; for example, 40 is sent as 14. A blank font
    /// family becomes "Cascadia Mono" and scrollback of zero or less becomes 10000. The cursor,
    /// blink and theme values are fixed.
    /// </summary>
    private void ApplyTerminalSettings()
    {
        var profile = _viewModel?.Config.TerminalSettings;
        PostJson(new
        {
            kind = "settings",
            fontSize = profile?.FontSize is >= 8 and <= 36 ? profile.FontSize : 14,
            fontFamily = string.IsNullOrWhiteSpace(profile?.FontFamily) ? "Cascadia Mono" : profile.FontFamily,
            scrollbackLines = profile?.ScrollbackLines > 0 ? profile.ScrollbackLines : 10000,
            cursorStyle = "block",
            blinkCursor = false,
            theme = "#00d4ff"
        });
    }

    /// <summary>
    /// Dispatches on "kind", and messages with no kind or an unknown kind are ignored. The catch
    /// also swallows failures from GetInt32 on non-integer values and from the awaited session,
    /// clipboard and launcher calls.
    /// </summary>
    private async void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            using var doc = JsonDocument.Parse(args.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("kind", out var kindEl))
            {
                return;
            }

            switch (kindEl.GetString() ?? string.Empty)
            {
                case "ready":
                    // Set before the settings are sent, so later attaches and RefreshTheme post
                    // directly.
                    _xtermReady = true;
                    ApplyTerminalSettings();

                    // The session gets the page's initial grid size before the buffered output is
                    // written.
                    if (root.TryGetProperty("cols", out var readyCols) &&
                        root.TryGetProperty("rows", out var readyRows) &&
                        _viewModel is not null)
                    {
                        await _viewModel.Session.ResizeTerminalAsync(readyCols.GetInt32(), readyRows.GetInt32());
                    }

                    // If the buffer is non-empty, chunks that arrive during the awaited resize
                    // still queue behind it because its count is non-zero, so the flush keeps
                    // arrival order.
                    foreach (var bytes in _pendingOutput)
                    {
                        PostOutputBytes(bytes);
                    }

                    _pendingOutput.Clear();
                    PostJson(new { kind = "focus" });
                    break;

                case "input":
                    // Empty or missing input strings are not sent to the session.
                    if (_viewModel is not null &&
                        root.TryGetProperty("data", out var inputEl) &&
                        inputEl.GetString() is { Length: > 0 } input)
                    {
                        await _viewModel.Session.SendInputAsync(input);
                    }
                    break;

                case "size":
                    if (_viewModel is not null &&
                        root.TryGetProperty("cols", out var colEl) &&
                        root.TryGetProperty("rows", out var rowEl))
                    {
                        await _viewModel.Session.ResizeTerminalAsync(colEl.GetInt32(), rowEl.GetInt32());
                    }
                    break;

                // Copied text is placed on the system clipboard; an empty string is ignored.
                case "copy":
                    if (root.TryGetProperty("data", out var copyEl) &&
                        copyEl.GetString() is { Length: > 0 } copied)
                    {
                        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                        package.SetText(copied);
                        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                    }
                    break;

                // The clipboard text is read here and sent back as a "paste" message. Non-text
                // content or empty text sends nothing.
                case "paste":
                    var view = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                    if (view.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                    {
                        string text = await view.GetTextAsync();
                        if (!string.IsNullOrEmpty(text))
                        {
                            PostJson(new { kind = "paste", data = text });
                        }
                    }
                    break;

                // Toggles the search bar. Closing it sends the same empty "find" and "focus"
                // messages as OnCloseSearchClicked.
                case "search":
                    SearchBar.Visibility = SearchBar.Visibility == Visibility.Visible
                        ? Visibility.Collapsed
                        : Visibility.Visible;

                    if (SearchBar.Visibility == Visibility.Visible)
                    {
                        SearchInputBox.Focus(FocusState.Programmatic);
                    }
                    else
                    {
                        PostJson(new { kind = "find", data = "" });
                        PostJson(new { kind = "focus" });
                    }
                    break;

                // Only absolute http or https URIs are opened, with the system default handler.
                // Other schemes, such as file:, are ignored.
                case "link":
                    if (root.TryGetProperty("data", out var linkEl) &&
                        linkEl.GetString() is { Length: > 0 } linkText &&
                        Uri.TryCreate(linkText, UriKind.Absolute, out var uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        await Windows.System.Launcher.LaunchUriAsync(uri);
                    }
                    break;
            }
        }
        catch
        {
            // Malformed bridge message — ignore
        }
    }

    /// <summary>
    /// Messages are dropped silently before CoreWebView2 exists. Anonymous objects serialize with
    /// their property names as written, e.g. {"kind":"focus"}.
    /// </summary>
    private void PostJson(object payload)
    {
        if (TerminalWebView.CoreWebView2 is null)
        {
            return;
        }

        string json = JsonSerializer.Serialize(payload);
        TerminalWebView.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Enter sends the current query; Escape closes the bar through the same path as the close
    /// button.
    /// </summary>
    private void OnSearchBoxKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            PostJson(new { kind = "find", data = SearchInputBox.Text });
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape)
        {
            OnCloseSearchClicked(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void OnSearchNextClicked(object sender, RoutedEventArgs e)
    {
        // Sends the same "find" message that Enter does.
        PostJson(new { kind = "find", data = SearchInputBox.Text });
    }

    private void OnCloseSearchClicked(object sender, RoutedEventArgs e)
    {
        SearchBar.Visibility = Visibility.Collapsed;
        PostJson(new { kind = "find", data = "" });
        PostJson(new { kind = "focus" });
    }
}
