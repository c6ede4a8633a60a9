/*
 * Builds one card per messaging channel and keeps each card matched to the backend's "channels"
 * report, which is fetched on load and on every timer tick. RefreshAsync (polling) and ActAsync
 * (button and checkbox posts) both pass the returned JSON to ApplyAsync. ApplyAsync updates each
 * card's state, status text, first-time settings and QR image, and UpdateControls then works out
 * what can be clicked. Three flags are shared state: _busy blocks overlapping posts, _refreshing
 * blocks overlapping polls, and _permissionsLoading stops a checkbox update made by code from
 * posting back.
 */
namespace ZenbeRa.Windows.Pages;

using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Media.Imaging;

public sealed partial class ChannelsPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// DispatcherTimer ticks run on the UI thread, so the handlers can touch controls directly.
    /// </summary>
    private readonly Microsoft.UI.Xaml.DispatcherTimer _timer = new()
    { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Keyed by the channel name the backend reports; ApplyAsync skips report entries whose name
    /// has no card here.
    /// </summary>
    private readonly Dictionary<string, Card> _cards = [];
    private bool _busy, _refreshing, _permissionsLoading;

    public ChannelsPage()
    {
        this.InitializeComponent();
        AddCard("whatsapp");
        AddCard("telegram");
        _timer.Tick += async (_, _) => await RefreshAsync();
        // The timer starts only after the first refresh, and only if the page is still loaded by
        // then, so a page closed during that await never starts polling.
        Loaded += async (_, _) => { await RefreshAsync(); if (IsLoaded) _timer.Start(); };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            // Clears typed secrets so they do not stay in the controls after the page is gone.
            foreach (var card in _cards.Values) { card.ApiHash.Password = ""; card.Password.Password = ""; }
        };
    }

    /// <summary>
    /// Lays out a card: title, status, then the inputs for its channel (API ID, hash and help link
    /// for telegram, the Node path for any other name), then the QR image, the two-step password
    /// box and its button (hidden until needed), and the action row. It then wires each button to a
    /// backend post.
    /// </summary>
    private void AddCard(string name)
    {
        var card = new Card { Name = name };
        _cards[name] = card;
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = name == "telegram" ? "Telegram" : "WhatsApp",
            FontSize = 19, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        panel.Children.Add(card.Status);
        if (name == "telegram")
        {
            panel.Children.Add(card.ApiId);
            panel.Children.Add(card.ApiHash);
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.HyperlinkButton
            {
                Content = "Get your Telegram API ID and hash",
                NavigateUri = new Uri("https://my.telegram.org/apps")
            });
        }
        else panel.Children.Add(card.Node);
        panel.Children.Add(card.Qr);
        panel.Children.Add(card.Password);
        panel.Children.Add(card.Complete);
        card.Password.Visibility = card.Complete.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        var row = new Microsoft.UI.Xaml.Controls.StackPanel
        { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        foreach (var button in new[] { card.Setup, card.Connect, card.Disconnect, card.Unlink })
        {
            row.Children.Add(button);
        }
        panel.Children.Add(row);
        Cards.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new(16), CornerRadius = new(10), Child = panel,
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SubtleFillColorSecondaryBrush"]
        });
        card.Setup.Click += async (_, _) => await ActAsync(name + "/setup", new JsonObject { ["node_path"] = card.Node.Text });
        card.Connect.Click += async (_, _) =>
        {
            // Telegram connects with its API ID; every other channel connects with the Node path.
            var body = name == "telegram" ? new JsonObject { ["api_id"] = card.ApiId.Text } : new JsonObject { ["node_path"] = card.Node.Text };
            // A blank hash box sends no api_hash key; the placeholder set in ApplyAsync tells the
            // user a saved hash is kept.
            if (name == "telegram" && card.ApiHash.Password.Length > 0) body["api_hash"] = card.ApiHash.Password;
            // The hash is cleared only after a successful post, so a failed attempt can be retried
            // without typing it again.
            if (await ActAsync(name + "/connect", body)) card.ApiHash.Password = "";
        };
        card.Disconnect.Click += async (_, _) => await ActAsync(name + "/disconnect", []);
        // Unlink uses the same endpoint as Disconnect and adds forget=true.
        card.Unlink.Click += async (_, _) => await ActAsync(name + "/disconnect", new JsonObject { ["forget"] = true });
        card.Complete.Click += async (_, _) =>
        { if (await ActAsync("telegram/password", new JsonObject { ["password"] = card.Password.Password })) card.Password.Password = ""; };
        // Runs once the card exists, so its buttons start disabled until the first report marks it
        // Initialized.
        UpdateControls();
    }

    /// <summary>
    /// Every card is locked while a post is running or no backend client exists. Otherwise the
    /// state decides: "qr" counts as active, so Setup, Connect and the inputs are locked while
    /// Disconnect and Unlink stay usable. "disconnected" unlocks Connect but disables Disconnect.
    /// </summary>
    private void UpdateControls()
    {
        SendPermission.IsEnabled = !_busy && App.Backend.Client is not null;
        foreach (var card in _cards.Values)
        {
            var active = card.State is "connected" or "connecting" or "qr" or "password_required" or "installing";
            var ready = !_busy && App.Backend.Client is not null && card.Initialized;
            card.Setup.IsEnabled = card.Connect.IsEnabled = ready && !active;
            card.Node.IsEnabled = card.ApiHash.IsEnabled = card.ApiId.IsEnabled = ready && !active;
            card.Disconnect.IsEnabled = ready && card.State is not ("disconnected" or "installing");
            card.Unlink.IsEnabled = ready && card.State != "installing";
            card.Complete.IsEnabled = ready;
            card.Password.Visibility = card.Complete.Visibility = card.State == "password_required" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    private async Task ApplyAsync(JsonNode result)
    {
        // Setting IsChecked raises Checked or Unchecked; with this flag set, Permission_Changed
        // ignores those events, so a refresh never posts the permission back.
        _permissionsLoading = true;
        SendPermission.IsChecked = result["send_enabled"]?.GetValue<bool>() == true;
        _permissionsLoading = false;
        foreach (var item in (result["channels"] as JsonArray ?? []).OfType<JsonObject>())
            if (_cards.TryGetValue(item["channel"]?.ToString() ?? "", out var card))
            {
                card.State = item["status"]?.ToString() ?? "disconnected";
                card.Status.Text = card.State.Replace('_', ' ') + " · " + item["detail"]?.ToString();
                // Inputs are filled from saved settings only on the first report, so later polls
                // do not overwrite what the user is typing; a missing node_path falls back to
                // "node".
                if (!card.Initialized)
                {
                    card.ApiId.Text = item["settings"]?["api_id"]?.ToString() ?? "";
                    card.Node.Text = item["settings"]?["node_path"]?.ToString() ?? "node";
                    card.Initialized = true;
                }
                card.ApiHash.PlaceholderText = item["settings"]?["has_api_hash"]?.GetValue<bool>() == true ? "Saved — leave blank to keep" : "API hash from my.telegram.org";
                card.Setup.Content = item["support_installed"]?.GetValue<bool>() == true ? "Repair support" : "Install support";
                var qr = item["qr_png"]?.ToString() ?? "";
                // The image is rebuilt only when the QR string changes, not on every poll. Any
                // change hides the old code first, so an empty or non-PNG value leaves the image
                // hidden.
                if (qr != card.LastQr)
                {
                    card.LastQr = qr; card.Qr.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    if (qr.StartsWith("data:image/png;base64,"))
                    {
                        using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                        var writer = new global::Windows.Storage.Streams.DataWriter(stream);
                        try
                        {
                            // Strips the data-URL prefix and decodes the rest; bad base64 throws
                            // up to the caller, which shows the message.
                            writer.WriteBytes(Convert.FromBase64String(qr["data:image/png;base64,".Length..]));
                            await writer.StoreAsync();
                            // Detaching before the writer is disposed keeps the stream open for
                            // the bitmap to read.
                            writer.DetachStream();
                        }
                        finally { writer.Dispose(); }
                        // Rewinds so the bitmap reads from the first byte.
                        stream.Seek(0);
                        var image = new BitmapImage();
                        await image.SetSourceAsync(stream);
                        card.Qr.Source = image;
                        card.Qr.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    }
                }
            }
        UpdateControls();
    }

    private async Task RefreshAsync()
    {
        // A tick that arrives while a fetch is still awaiting is dropped, not queued.
        if (_refreshing) return;
        if (App.Backend.Client is not { } client) { ErrorText.Text = "Start the backend to manage Channels."; UpdateControls(); return; }
        _refreshing = true;
        try
        {
            // A failed fetch shows its message only when no post is running, so a poll error does
            // not replace an action's error.
            var result = await client.GetAsync("channels");
            // The reply is applied only if the page is still shown and the client was not replaced
            // during the await, so a stale reply cannot overwrite newer state.
            if (IsLoaded && ReferenceEquals(App.Backend.Client, client)) await ApplyAsync(result);
        }
        catch (Exception ex) { if (IsLoaded && !_busy) ErrorText.Text = ex.Message; }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Posts to "channels/" plus the path and returns true only when the post succeeds; callers use
    /// this to clear secret fields. It returns false without posting if an action is already
    /// running or no backend exists.
    /// </summary>
    private async Task<bool> ActAsync(string path, JsonObject body)
    {
        if (_busy || App.Backend.Client is not { } client) return false;
        // Setting _busy and locking the controls before the await stops a second click from
        // starting a parallel post.
        _busy = true; ErrorText.Text = ""; UpdateControls();
        try { var result = await client.PostAsync("channels/" + path, body); if (IsLoaded && ReferenceEquals(App.Backend.Client, client)) await ApplyAsync(result); return true; }
        catch (Exception ex) { if (IsLoaded) ErrorText.Text = ex.Message; return false; }
        finally { _busy = false; UpdateControls(); }
    }
    private async void Permission_Changed(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Skips changes made by ApplyAsync and any event raised while the page is not loaded.
        if (!_permissionsLoading && IsLoaded)
            await ActAsync("permissions", new JsonObject { ["send_enabled"] = SendPermission.IsChecked == true });
    }

    /// <summary>
    /// Per-channel controls and state: State holds the backend's status string, LastQr holds the
    /// last QR string seen, and Initialized is set once saved settings have been copied into the
    /// inputs.
    /// </summary>
    private sealed class Card
    {
        public string Name = "", State = "disconnected", LastQr = "";
        public bool Initialized;
        public Microsoft.UI.Xaml.Controls.TextBlock Status = new() { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
        public Microsoft.UI.Xaml.Controls.TextBox ApiId = new() { Header = "Telegram API ID" };
        public Microsoft.UI.Xaml.Controls.PasswordBox ApiHash = new() { Header = "Telegram API hash" };
        public Microsoft.UI.Xaml.Controls.TextBox Node = new() { Header = "Node.js executable (22.13 or later)", Text = "node" };
        public Microsoft.UI.Xaml.Controls.PasswordBox Password = new() { Header = "Telegram two-step verification password" };
        public Microsoft.UI.Xaml.Controls.Image Qr = new() { Width = 240, Height = 240, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        public Microsoft.UI.Xaml.Controls.Button Setup = new() { Content = "Install support" };
        public Microsoft.UI.Xaml.Controls.Button Connect = new() { Content = "Connect / Pair" };
        public Microsoft.UI.Xaml.Controls.Button Disconnect = new() { Content = "Disconnect" };
        public Microsoft.UI.Xaml.Controls.Button Unlink = new() { Content = "Unlink" };
        public Microsoft.UI.Xaml.Controls.Button Complete = new() { Content = "Complete Telegram login" };
    }
}
