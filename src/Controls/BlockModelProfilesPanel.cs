/*
 * Lists the saved model profiles fetched from the backend, one row each with edit and delete
 * buttons, and opens dialogs to create, edit or delete them. LoadAsync rebuilds the rows from a
 * GET request. DeleteAsync and EditAsync post a change and then call LoadAsync so the list shows
 * the result. A shared _busy flag stops a delete or save from starting while another is pending.
 * _epoch is bumped on Loaded and Unloaded, so a load that finishes after the control left or
 * re-entered the tree drops its response.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Controls;

public sealed class BlockModelProfilesPanel : UserControl
{
    readonly StackPanel _panel = new() { Spacing = 10, Margin = new Thickness(0, 20, 0, 0) };
    readonly StackPanel _rows = new() { Spacing = 8 };
    readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    readonly Button _add = new() { Content = "New Block model profile" };
    /// <summary>
    /// True only while a delete or save request is in flight; both DeleteAsync and EditAsync check
    /// it before acting.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Each LoadAsync call captures this value and ignores its response if the value has changed by
    /// the time the request returns.
    /// </summary>
    int _epoch;

    public BlockModelProfilesPanel()
    {
        Content = _panel;
        _panel.Children.Add(new TextBlock
        {
            Text = "Block models",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
        });
        _panel.Children.Add(new TextBlock
        {
            Text = "Save named model profiles with their own provider and credentials. Select a profile in each Block; changes apply to the next Play Agent run.",
            TextWrapping = TextWrapping.Wrap,
        });
        _panel.Children.Add(_rows);
        // Calling with no profile opens the dialog in create mode.
        _add.Click += async (_, _) => await EditAsync();
        _panel.Children.Add(_add);
        _panel.Children.Add(new TextBlock
        {
            Text = "Default — Chat model · Built-in profile. Uses the current Chat Model settings and follows changes automatically.",
            TextWrapping = TextWrapping.Wrap,
        });
        var refresh = new Button { Content = "Refresh profiles" };
        refresh.Click += async (_, _) => await LoadAsync();
        _panel.Children.Add(refresh);
        _panel.Children.Add(_message);
        Loaded += async (_, _) =>
        {
            // Bumped before loading, so any load still pending from an earlier visit is discarded.
            _epoch++;
            await LoadAsync();
        };
        Unloaded += (_, _) => _epoch++;
    }

    /// <summary>
    /// Returns the value under key as a string, or fallback when the row is null, the key is
    /// missing or its value is null; for example, a new profile with no "api" gives "openai" in
    /// EditAsync.
    /// </summary>
    static string Text(JsonNode? row, string key, string fallback = "") =>
        row?[key]?.ToString() ?? fallback;

    async Task LoadAsync()
    {
        var client = App.Backend.Client;
        // Without a client, only the message changes and any rows already shown stay as they are.
        if (client is null)
        {
            _message.Text = "Start the backend to manage Block model profiles.";
            return;
        }
        var epoch = _epoch;
        try
        {
            var response = await client.GetAsync("block-model-profiles");
            // Checked after the await: if the control was unloaded or reloaded, or the backend
            // client was replaced meanwhile, the response is dropped without touching the rows.
            if (epoch != _epoch || !ReferenceEquals(App.Backend.Client, client)) return;
            _rows.Children.Clear();
            // A response without "profiles" is treated as an empty list.
            foreach (var profile in response["profiles"]?.AsArray() ?? [])
            {
                // Null entries and the built-in default are skipped; the default is described by
                // the fixed text below the Add button instead.
                if (profile is null || (profile["is_default"]?.GetValue<bool>() ?? false)) continue;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new TextBlock
                {
                    Text = $"{Text(profile, "name")} · {Text(profile, "api")} · {Text(profile, "model")}",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 400,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var edit = new Button { Content = "Edit profile" };
                // The lambda captures this row's node, so the dialog is prefilled from this
                // profile.
                edit.Click += async (_, _) => await EditAsync(profile);
                row.Children.Add(edit);
                var delete = new Button { Content = "Delete profile" };
                delete.Click += async (_, _) => await DeleteAsync(profile);
                row.Children.Add(delete);
                _rows.Children.Add(row);
            }
            // Setting an empty string also clears an error left by an earlier failed call.
            _message.Text = _rows.Children.Count == 0 ? "No Block model profiles saved." : "";
        }
        catch (Exception exception) { if (epoch == _epoch) _message.Text = exception.Message; }
    }

    async Task DeleteAsync(JsonNode profile)
    {
        if (_busy || App.Backend.Client is not { } client) return;
        var confirmation = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete Block model profile?",
            Content = Text(profile, "name"),
            PrimaryButtonText = "Delete profile",
            CloseButtonText = "Cancel",
        };
        // Only the primary button continues; Cancel or dismissing the dialog leaves everything
        // unchanged.
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary) return;
        // Set only after the dialog closes, so _busy covers just the request and the reload.
        _busy = true;
        try
        {
            await client.PostAsync("block-model-profiles/delete",
                new { id = Text(profile, "id") });
            // The list is reloaded only after a successful delete; any failure goes to the message
            // line instead.
            await LoadAsync();
        }
        catch (Exception exception) { _message.Text = exception.Message; }
        finally { _busy = false; }
    }

    async Task EditAsync(JsonNode? profile = null)
    {
        if (_busy || App.Backend.Client is not { } client)
        {
            _message.Text = "Start the backend to manage profiles.";
            return;
        }
        var form = new StackPanel { Spacing = 10, MinWidth = 480 };
        // Builds a TextBox prefilled from the profile's key, or from fallback, and appends it to
        // the form. The order of the calls therefore sets the order of the fields.
        TextBox input(string label, string key, string fallback = "")
        {
            var box = new TextBox { Header = label, Text = Text(profile, key, fallback) };
            form.Children.Add(box);
            return box;
        }
        var name = input("Profile name", "name");
        var provider = new ComboBox { Header = "Provider", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (label, value) in new[]
        { ("OpenAI-compatible", "openai"), ("Anthropic", "anthropic"), ("Google Gemini", "gemini") })
            provider.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        // Selects the item whose tag matches the profile's api value; a new profile starts on
        // "openai".
        provider.SelectedItem = provider.Items.OfType<ComboBoxItem>().First(x => (string?)x.Tag == Text(profile, "api", "openai"));
        form.Children.Add(provider);
        var model = input("Model ID", "model");
        var endpoint = input("Base URL", "base_url", "http://localhost:1234/v1");
        // The Base URL box is disabled for Gemini. The initial state is set here, and the handler
        // on the next line keeps it in sync when the selection changes.
        endpoint.IsEnabled = Text(profile, "api", "openai") != "gemini";
        provider.SelectionChanged += (_, _) => endpoint.IsEnabled = (provider.SelectedItem as ComboBoxItem)?.Tag?.ToString() != "gemini";
        var hasKey = profile?["has_api_key"]?.GetValue<bool>() ?? false;
        // The saved key is never loaded into the box; only the has_api_key flag decides the
        // placeholder text.
        var key = new PasswordBox { Header = "API key", PlaceholderText = hasKey ? "Saved — leave blank to keep" : "Optional for local endpoints" };
        form.Children.Add(key);
        // Shown only when a key is saved. Checking it disables the password box.
        var clear = new CheckBox { Content = "Clear saved API key", Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed };
        clear.Checked += (_, _) => key.IsEnabled = false;
        clear.Unchecked += (_, _) => key.IsEnabled = true;
        form.Children.Add(clear);
        // Numeric settings are edited and sent as plain text, so any rejection comes back from the
        // backend and is shown in the feedback line.
        var timeout = input("Timeout (seconds)", "timeout", "180");
        var max = input("Max output tokens", "max_tokens", "2048");
        var context = input("Context window (tokens)", "context_tokens", "32768");
        var temperature = input("Temperature", "temperature", "0.1");
        var thinking = new CheckBox { Content = "Enable thinking / reasoning", IsChecked = profile?["thinking"]?.GetValue<bool>() ?? false };
        form.Children.Add(thinking);
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(feedback);
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = profile is null ? "New Block model profile" : "Edit Block model profile" };
        dialog.Content = new ScrollViewer { Content = form, MaxHeight = 560 };
        dialog.PrimaryButtonText = "Save profile"; dialog.CloseButtonText = "Cancel";
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelling by default keeps the dialog open, so a failed save leaves the form and
            // its error visible; a successful save closes it with Hide.
            args.Cancel = true;
            if (_busy) return;
            // The Save button stays disabled until the request finishes, whether it succeeds or
            // fails.
            _busy = true; dialog.IsPrimaryButtonEnabled = false;
            try
            {
                // The key is sent as typed, including when blank, together with the state of the
                // clear flag.
                var body = new Dictionary<string, object?> {
                    ["name"] = name.Text, ["model"] = model.Text, ["api"] = (provider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "openai",
                    ["base_url"] = endpoint.Text, ["api_key"] = key.Password, ["clear_api_key"] = clear.IsChecked == true,
                    ["timeout"] = timeout.Text, ["max_tokens"] = max.Text,
                    ["context_tokens"] = context.Text, ["temperature"] = temperature.Text, ["thinking"] = thinking.IsChecked == true };
                // An id is added only when editing; a new profile is posted without one.
                if (profile is not null) body["id"] = Text(profile, "id");
                await client.PostAsync("block-model-profiles", body);
                dialog.Hide();
                await LoadAsync();
            }
            catch (Exception exception) { feedback.Text = exception.Message; }
            finally { _busy = false; dialog.IsPrimaryButtonEnabled = true; }
        };
        // Completes when the dialog closes, either through Cancel or through the Hide call after a
        // save.
        await dialog.ShowAsync();
    }
}
