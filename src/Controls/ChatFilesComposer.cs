/*
 * Builds a chat file strip that loads the current chat's attached files and working folder from
 * the local service, shows them as removable chips, and posts attach, detach and folder changes
 * back. ReloadAsync fetches the state. Every change goes through RunAsync, which locks the strip,
 * and UpdateAsync, which posts one change and renders the state the service returns. A shared
 * _version counter lets a newer load or change invalidate results still in flight. Chat id checks
 * before and after each await drop work once the selected chat changes.
 */
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeRa.Windows.Controls;
public sealed class ChatFilesComposer : UserControl
{
    private readonly ApiClient _client; private readonly Func<string?> _chatId; private readonly Action<string> _adoptChat; private readonly Action<bool> _onBusy; private readonly StackPanel _root; private readonly StackPanel _actions, _chips; private readonly TextBlock _error, _status;
    /// <summary>
    /// _working covers a running change, _chatBusy is set by the host and _loading covers a reload;
    /// any of them disables the strip. _version rises on each reload, change and unload, so an
    /// await that returns under an older value discards its result.
    /// </summary>
    private bool _working, _chatBusy, _loading; private int _version;
    public ChatFilesComposer(ApiClient client, Func<string?> chatId, Action<string> adoptChat, Action<bool> onBusy)
    { _client = client; _chatId = chatId; _adoptChat = adoptChat; _onBusy = onBusy; _root = new() { Spacing = 8, Margin = new(4, 2, 4, 8) }; _actions = new() { Orientation = Orientation.Horizontal, Spacing = 12 }; _chips = new() { Orientation = Orientation.Horizontal, Spacing = 8 }; _error = new() { TextWrapping = TextWrapping.Wrap }; _status = new() { Text = "Preparing files…", Visibility = Visibility.Collapsed }; _loading=true;
        _actions.Children.Add(Button("Attach files", AttachAsync)); _actions.Children.Add(Button("Working folder", ChooseFolderAsync)); _actions.Children.Add(_status); _root.Children.Add(_actions); _root.Children.Add(new ScrollViewer { Content = _chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }); _root.Children.Add(_error); Content = _root;
        // Bumping _version on unload makes a reload still in flight skip rendering; the next
        // Loaded starts a fresh one.
        Loaded += async (_, _) => await ReloadAsync(); Unloaded += (_, _) => _version++; }
    private static Button Button(string label, Func<Task> action) { var b = new Button { Content = label, Padding = new(8, 4, 8, 4) }; b.Click += async (_, _) => await action(); return b; }
    /// <summary>Reflects an unfinished chat turn without discarding file selections already made for the composer.</summary>
    public void SetChatBusy(bool busy) { _chatBusy = busy; UpdateEnabled(); }
    private void UpdateEnabled() { ControlState.SetEnabled(_actions, !_working && !_chatBusy && !_loading); ControlState.SetEnabled(_chips, !_working && !_chatBusy && !_loading); _status.Visibility = _working ? Visibility.Visible : Visibility.Collapsed; }
    public async Task ReloadAsync()
    {
        if (_working) return;
        // A null chat id leaves out the query string, and the chat_id in the response is then
        // handed to the host to adopt.
        var id = _chatId(); var version = ++_version; _loading=true; UpdateEnabled(); _chips.Children.Clear(); _error.Text = "";
        try { var state = await _client.GetAsync($"chat/files{(id == null ? "" : "?chat_id=" + Uri.EscapeDataString(id))}"); if (version != _version || id != _chatId()) return; Render(state); if (id == null) { var created = state["chat_id"]?.ToString(); if (created != null) _adoptChat(created); } }
        catch (Exception ex) { if (version == _version && id == _chatId()) _error.Text = ex.Message; }
        finally { if (version == _version) { _loading=false; UpdateEnabled(); } }
    }
    private async Task UpdateAsync(object body, string chatId)
    {
        // Throwing cancellation rather than returning also ends the multi-file loop in
        // AttachAsync, and RunAsync shows no message for it.
        if (chatId != _chatId()) throw new OperationCanceledException("The selected chat changed.");
        var payload = JsonSerializer.SerializeToNode(body)!.AsObject(); payload["chat_id"] = chatId;
        var updated = await _client.PostAsync("chat/files", payload);
        if (chatId != _chatId()) throw new OperationCanceledException("The selected chat changed. Remaining files were not attached.");
        // Bumping _version means an older response still in flight cannot overwrite the state
        // rendered here.
        _version++; Render(updated);
    }
    private async Task RunAsync(Func<string,Task> action)
    {
        // Does nothing until a chat id exists; ReloadAsync obtains one from the service.
        if (_working || _chatBusy || _loading || _chatId() is not {} chatId) return;
        _version++; _working = true; _onBusy(true); UpdateEnabled(); _error.Text = ""; string? error = null;
        try { await action(chatId); }
        catch (Exception ex) { if (chatId == _chatId() && ex is not OperationCanceledException) error = ex.Message; }
        finally { _working = false; UpdateEnabled(); _onBusy(false); }
        // After a failure or a chat switch the service may hold a different state than the one
        // shown, for example two of three files attached before the third failed, so the strip is
        // reloaded.
        if (chatId != _chatId() || error != null) await ReloadAsync();
        // The error is set after the reload because ReloadAsync clears _error.Text.
        if (chatId == _chatId() && error != null) _error.Text = error;
    }
    private void Render(JsonNode state)
    {
        _chips.Children.Clear();
        if (state["folder"] is JsonObject folder)
        {
            var path = folder["path"]!.ToString(); var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var text = new TextBlock { Text = path, MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(text, path);
            panel.Children.Add(text);
            // IsChecked is set before the handlers are attached, so rendering posts nothing;
            // toggling the box posts the same path with the new flag.
            var readOnly = new CheckBox { Content = "Read only", IsChecked = folder["read_only"]?.GetValue<bool>() ?? false, MinWidth = 0 }; readOnly.Checked += async (_, _) => await RunAsync(c => UpdateAsync(new { action = "folder", path, read_only = true }, c)); readOnly.Unchecked += async (_, _) => await RunAsync(c => UpdateAsync(new { action = "folder", path, read_only = false }, c)); panel.Children.Add(readOnly);
            // A null path clears the folder.
            panel.Children.Add(Button("Remove folder", () => RunAsync(c => UpdateAsync(new { action = "folder", path = (string?)null }, c)))); _chips.Children.Add(panel);
        }
        // A missing attachments array renders no chips, and entries that are not objects are
        // skipped.
        foreach (JsonObject item in ((state["attachments"] as JsonArray) ?? []).OfType<JsonObject>())
        {
            // For example, name notes.txt with truncated true shows as "notes.txt · partial text".
            var id = item["id"]!.ToString(); var label = item["name"]!.ToString() + ((item["truncated"]?.GetValue<bool>() ?? false) ? " · partial text" : "");
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }; panel.Children.Add(new TextBlock { Text = label, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(Button("Remove", () => RunAsync(c => UpdateAsync(new { action = "detach", attachment_id = id }, c)))); _chips.Children.Add(panel);
        }
        // New buttons and checkboxes start enabled, so the current lock state is applied to them
        // again.
        UpdateEnabled();
    }
    private async Task AttachAsync()
    {
        if (_working || _chatBusy || _loading) return;
        // The chat is captured before the picker opens because the user may switch chats while it
        // is open; files picked for a different chat are dropped.
        var selectedChat = _chatId();
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { "*" } };
            // A desktop WinUI app must tie the picker to its window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var files = await picker.PickMultipleFilesAsync();
            if (selectedChat != _chatId()) return;
            await RunAsync(async chatId =>
            {
                foreach (var file in files)
                {
                    // Stops before the next file once the chat changes; files already posted stay
                    // attached.
                    if (chatId != _chatId()) throw new OperationCanceledException();
                    var props = await file.GetBasicPropertiesAsync();
                    // The limit is 10 × 1024 × 1024 = 10,485,760 bytes per file and is checked
                    // before reading. An oversized file stops the loop, and the files before it
                    // stay attached.
                    if (props.Size > 10UL * 1024 * 1024) throw new InvalidOperationException("Each attachment must be 10 MB or smaller.");
                    var buffer = await global::Windows.Storage.FileIO.ReadBufferAsync(file);
                    var bytes = new byte[buffer.Length];
                    using var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(buffer);
                    reader.ReadBytes(bytes);
                    // Each file is posted on its own, so the chips update after every file.
                    await UpdateAsync(new { action = "attach", name = file.Name, content_base64 = Convert.ToBase64String(bytes) }, chatId);
                }
            });
        }
        catch (Exception ex) { _error.Text = ex.Message; }
    }
    private async Task ChooseFolderAsync()
    {
        if (_working || _chatBusy || _loading) return;
        var selectedChat = _chatId();
        try
        {
            var picker = new global::Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var folder = await picker.PickSingleFolderAsync();
            // A cancelled picker returns null. A newly chosen folder always starts as writable.
            if (folder != null && selectedChat == _chatId()) await RunAsync(chatId => UpdateAsync(new { action = "folder", path = folder.Path, read_only = false }, chatId));
        }
        catch (Exception ex) { _error.Text = ex.Message; }
    }
}
