/*
 * Shows the backend's active chat and runs chat turns. LoadAsync reads the active chat id from
 * GET chats and its log records from GET chats/{id}; each record becomes a user and an assistant
 * message (ChatMessageViewModel.FromLog). A send posts the message to POST chat, creating a chat
 * first when none is active, and while that post waits a 350 ms timer polls GET chats/{id} and
 * streams the record with the turn's request_id into the assistant message, the same run-and-poll
 * pattern as PlaysPage. After a turn the sidebar is asked to refresh its chat list (the backend may
 * have retitled the chat), the header takes the chat's title as the backend now has it and, when
 * the turn saved a Flow, the Flows are refreshed. The client is taken when the page is made and
 * again when the backend turns Running while the page is loaded, and checked after each await, so
 * replies from a replaced backend are dropped; with no backend the page shows an offline state. A
 * chat opened while its last turn still runs is polled until that record completes, and Send
 * waits for it as for the page's own turn. The files strip (ChatFilesComposer) sits under the
 * input box and shares the busy state of a turn.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Controls;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;

namespace ZenbeRa.Windows.Pages;

public sealed partial class ChatPage : Page
{
    private static ApiClient? ConnectedClient => App.Backend.State == BackendState.Running ? App.Backend.Client : null;
    /// <summary>Null while the backend is not running; then the page stays offline.</summary>
    private ApiClient? _client;
    /// <summary>The empty state's texts from the XAML, shown again once a backend is connected.</summary>
    private readonly string _emptyTitle, _emptyMessage;
    private ChatFilesComposer? _composer;
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>The chat shown; null until the backend reports an active chat or a send creates one.</summary>
    private string? _chatId;
    /// <summary>True from a send until its post returns; blocks a second send.</summary>
    private bool _sending;
    /// <summary>Set by the files strip while it attaches or detaches; sending waits for it.</summary>
    private bool _filesBusy;
    private bool _pollPending;
    private bool _loaded;
    /// <summary>Each load takes a number; only the newest may fill the messages.</summary>
    private int _loadVersion;
    /// <summary>The turn being polled: its chat, request id and assistant message. Send waits while it is set.</summary>
    private (string ChatId, string RequestId, ChatMessageViewModel Assistant)? _activeTurn;

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = [];

    public ChatPage()
    {
        InitializeComponent();
        _pollTimer.Tick += async (_, _) => await PollTurnAsync();
        _emptyTitle = EmptyTitle.Text;
        _emptyMessage = EmptyMessage.Text;
        Connect(ConnectedClient);
        Loaded += async (_, _) =>
        {
            _loaded = true;
            App.Backend.StateChanged += Backend_StateChanged;
            // The backend may have started or restarted while the page was away.
            if (!ReferenceEquals(_client, ConnectedClient) && ConnectedClient is { } client) Connect(client);
            // A draft handed over by "Use in chat" is taken once, then cleared.
            if (WorkspaceNavigation.TakePendingChatDraft() is { } draft)
            {
                InputBox.Text = draft;
                InputBox.SelectionStart = draft.Length;
                InputBox.Focus(FocusState.Programmatic);
            }
            if (!_sending) await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _loaded = false;
            App.Backend.StateChanged -= Backend_StateChanged;
            _pollTimer.Stop();
        };
        UpdateEmptyState();
    }

    /// <summary>
    /// Takes a backend's client: with none the page shows its offline state, with one it builds
    /// the files strip for that client and opens the input box.
    /// </summary>
    private void Connect(ApiClient? client)
    {
        _client = client;
        _composer = client is null ? null : new ChatFilesComposer(client, () => _chatId, AdoptChat, busy => { _filesBusy = busy; UpdateSendState(); });
        ComposerHost.Content = _composer;
        _filesBusy = false;
        EmptyTitle.Text = client is null ? "Backend offline" : _emptyTitle;
        EmptyMessage.Text = client is null ? "Chat needs the local backend. Open Backend setup to install or start it." : _emptyMessage;
        InputBox.IsEnabled = client is not null;
        UpdateSendState();
    }

    /// <summary>
    /// StateChanged may arrive off the UI thread, so the work is queued on the dispatcher. When the
    /// backend turns Running with a new client, the page takes it and loads the active chat.
    /// </summary>
    private void Backend_StateChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(async () =>
    {
        if (!_loaded || ConnectedClient is not { } client || ReferenceEquals(client, _client)) return;
        Connect(client);
        if (!_sending) await LoadAsync();
    });

    /// <summary>Reassigns every bubble's brush after a theme change.</summary>
    internal void RefreshMessageThemeBrushes()
    {
        foreach (var message in Messages) message.Background = BubbleBrush(message.IsUser);
    }

    private static SolidColorBrush BubbleBrush(bool user) => new(App.IsDarkTheme
        ? user ? ColorHelper.FromArgb(255, 0x2B, 0x3D, 0x57) : ColorHelper.FromArgb(255, 0x2C, 0x2C, 0x2C)
        : user ? ColorHelper.FromArgb(255, 0xD8, 0xE7, 0xFB) : ColorHelper.FromArgb(255, 0xF2, 0xF2, 0xF2));

    private void AddMessage(ChatMessageViewModel message)
    {
        message.Background = BubbleBrush(message.IsUser);
        Messages.Add(message);
    }

    /// <summary>Loads the backend's active chat; with none active the page starts empty.</summary>
    private async Task LoadAsync()
    {
        if (_client is not { } client) return;
        var version = ++_loadVersion;
        BusyRing.IsActive = true;
        try
        {
            var chats = await client.GetAsync("chats");
            if (!IsCurrent(client, version)) return;
            var activeId = chats["active_chat_id"] is JsonValue value && value.TryGetValue<string>(out var id) && id.Length > 0 ? id : null;
            if (activeId is null)
            {
                _chatId = null;
                _activeTurn = null;
                _pollTimer.Stop();
                UpdateSendState();
                Messages.Clear();
                ChatTitle.Text = "New chat";
                UpdateEmptyState();
                return;
            }
            await LoadChatAsync(client, activeId, version);
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            if (IsCurrent(client, version)) ShowError("Could not load the chat: " + ex.Message);
        }
        finally
        {
            if (version == _loadVersion) BusyRing.IsActive = false;
        }
    }

    private async Task LoadChatAsync(ApiClient client, string chatId, int version)
    {
        var payload = await client.GetAsync("chats/" + Uri.EscapeDataString(chatId));
        if (!IsCurrent(client, version)) return;
        _chatId = chatId;
        ShowTitle(payload);
        Messages.Clear();
        var logs = (payload["logs"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        foreach (var log in logs)
        {
            var (user, assistant) = ChatMessageViewModel.FromLog(log);
            AddMessage(user);
            AddMessage(assistant);
        }
        UpdateEmptyState();
        ScrollToEnd();
        // A turn that still runs (sent before the page was opened) is polled until it completes.
        _pollTimer.Stop();
        _activeTurn = null;
        if (logs.Count > 0 && Messages[^1].IsStreaming && logs[^1]["request_id"]?.ToString() is { Length: > 0 } requestId)
        {
            _activeTurn = (chatId, requestId, Messages[^1]);
            _pollTimer.Start();
        }
        UpdateSendState();
        _ = _composer?.ReloadAsync();
    }

    private void ShowTitle(JsonNode payload)
    {
        var title = payload["chat"]?["title"] is JsonValue titleValue && titleValue.TryGetValue<string>(out var text) ? text : "";
        ChatTitle.Text = string.IsNullOrWhiteSpace(title) ? "New chat" : title;
    }

    /// <summary>The files strip created a chat for its files: show that chat.</summary>
    private async void AdoptChat(string chatId)
    {
        if (_client is not { } client || _sending || chatId == _chatId) return;
        _chatId = chatId;
        WorkspaceNavigation.RequestChatListRefresh();
        var version = ++_loadVersion;
        try { await LoadChatAsync(client, chatId, version); }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex)) { if (IsCurrent(client, version)) ShowError("Could not load the chat: " + ex.Message); }
    }

    private bool IsCurrent(ApiClient client, int version) =>
        _loaded && version == _loadVersion && ReferenceEquals(client, App.Backend.Client);

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    /// <summary>Enter sends; Shift+Enter falls through to the text box as a line break.</summary>
    private async void InputBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
        if (shift) return;
        e.Handled = true;
        await SendAsync();
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSendState();

    private void UpdateSendState() =>
        SendButton.IsEnabled = _client is not null && !_sending && _activeTurn is null && !_filesBusy && !string.IsNullOrWhiteSpace(InputBox.Text);

    private async Task SendAsync()
    {
        var message = InputBox.Text.Trim();
        if (_client is not { } client || _sending || _activeTurn is not null || _filesBusy || message.Length == 0) return;
        _sending = true;
        // A load still in flight must not replace the turn's messages when it returns.
        _loadVersion++;
        _composer?.SetChatBusy(true);
        ErrorBar.IsOpen = false;
        BusyRing.IsActive = true;
        UpdateSendState();
        var user = new ChatMessageViewModel { Role = ChatMessageViewModel.UserRole, Text = message };
        var assistant = new ChatMessageViewModel { Role = ChatMessageViewModel.AssistantRole, IsStreaming = true };
        try
        {
            var chatId = _chatId;
            if (chatId is null)
            {
                // No active chat yet: the first send creates one, as the sidebar's New chat does.
                var created = await client.PostAsync("chats", new { });
                chatId = created["active_chat_id"]?.GetValue<string>() ?? created["chat"]?["id"]?.GetValue<string>()
                    ?? throw new InvalidOperationException("The backend created no chat.");
                if (!ReferenceEquals(client, App.Backend.Client)) return;
                _chatId = chatId;
                WorkspaceNavigation.RequestChatListRefresh();
            }
            InputBox.Text = "";
            AddMessage(user);
            AddMessage(assistant);
            UpdateEmptyState();
            ScrollToEnd();

            var requestId = Guid.NewGuid().ToString();
            _activeTurn = (chatId, requestId, assistant);
            // Polling starts before the post, so the answer appears while the post still waits.
            _pollTimer.Start();
            var result = await client.PostAsync("chat", new { chat_id = chatId, message, request_id = requestId, group_id = WorkspaceTools.DefaultGroup });
            _activeTurn = null;
            _pollTimer.Stop();
            if (result is JsonObject record)
            {
                assistant.ApplyLog(record);
                user.MessageId = assistant.MessageId;
            }
            assistant.IsStreaming = false;
            ScrollToEnd();
            // The backend may have retitled the chat with this turn.
            var chat = await client.GetAsync("chats/" + Uri.EscapeDataString(chatId));
            if (_loaded && ReferenceEquals(client, _client) && chatId == _chatId) ShowTitle(chat);
            WorkspaceNavigation.RequestChatListRefresh();
            if (result["flow_model"]?["flow_id"] is JsonValue flow && flow.TryGetValue<string>(out var flowId) && flowId.Length > 0)
                WorkspaceNavigation.RequestFlowsRefresh();
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            assistant.IsStreaming = false;
            // A turn that failed before any answer leaves no empty bubble behind.
            if (assistant.Text.Length == 0) Messages.Remove(assistant);
            if (_loaded) ShowError("The message could not be sent: " + ex.Message);
        }
        finally
        {
            _activeTurn = null;
            _pollTimer.Stop();
            _sending = false;
            _composer?.SetChatBusy(false);
            BusyRing.IsActive = false;
            UpdateSendState();
        }
    }

    /// <summary>
    /// One poll of the running turn: the record with the turn's request_id gives the answer so far
    /// and the tool calls. The message keeps streaming until the post returns; failed polls are
    /// ignored and the next tick tries again.
    /// </summary>
    private async Task PollTurnAsync()
    {
        if (_pollPending || _activeTurn is not { } turn || _client is not { } client) return;
        _pollPending = true;
        try
        {
            var payload = await client.GetAsync("chats/" + Uri.EscapeDataString(turn.ChatId));
            if (_activeTurn?.RequestId != turn.RequestId) return;
            var log = (payload["logs"] as JsonArray ?? []).OfType<JsonObject>()
                .LastOrDefault(record => record["request_id"]?.ToString() == turn.RequestId);
            if (log is null) return;
            turn.Assistant.ApplyLog(log);
            // A turn of this page streams until its post returns; a resumed one ends with its record.
            if (_sending) turn.Assistant.IsStreaming = true;
            else if (!turn.Assistant.IsStreaming)
            {
                _activeTurn = null;
                _pollTimer.Stop();
                UpdateSendState();
            }
            ScrollToEnd();
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex)) { }
        finally { _pollPending = false; }
    }

    private void ScrollToEnd()
    {
        if (Messages.Count > 0) MessagesList.ScrollIntoView(Messages[^1]);
    }

    private void UpdateEmptyState() =>
        EmptyState.Visibility = Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void ShowError(string message)
    {
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }
}
