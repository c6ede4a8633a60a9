/*
 * One message bubble of ChatPage. Each log record of a chat is one exchange and gives two
 * messages: the user's prompt and the assistant's final_answer with its tool calls and context
 * use; both carry the log's id as MessageId. While a turn runs, ApplyLog updates the assistant
 * message from each polled record, so the members that change during a turn raise PropertyChanged.
 * Background is set by the page from the theme (App.IsDarkTheme); the rest is computed here, off
 * the UI, so that it can be tested.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace ZenbeRa.Windows.Models;

public sealed class ChatMessageViewModel : INotifyPropertyChanged
{
    public const string UserRole = "user";
    public const string AssistantRole = "assistant";
    private static readonly string[] RunningStatuses = ["running", "pending", "queued", "started", "streaming"];

    private string _text = "";
    private bool _isStreaming;
    private int _contextTokens;
    private int _contextLimitTokens;
    private Brush? _background;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string MessageId { get; set; } = "";
    public string Role { get; init; } = AssistantRole;
    public ObservableCollection<ToolCallViewModel> ToolCalls { get; } = [];

    public string Text { get => _text; set => Set(ref _text, value ?? ""); }
    public bool IsStreaming { get => _isStreaming; set => Set(ref _isStreaming, value); }
    public int ContextTokens { get => _contextTokens; private set => Set(ref _contextTokens, value); }
    public int ContextLimitTokens { get => _contextLimitTokens; private set => Set(ref _contextLimitTokens, value); }
    public Brush? Background { get => _background; set => Set(ref _background, value); }

    public bool IsUser => Role == UserRole;
    /// <summary>User messages sit on the right, assistant messages on the left.</summary>
    public HorizontalAlignment Alignment => IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public Visibility ToolCallsVisibility => ToolCalls.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string ToolCallsHeader => ToolCalls.Count == 1 ? "1 tool call" : $"{ToolCalls.Count} tool calls";
    public Visibility ContextVisibility => ContextTokens > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>For example "Context: 1,200 of 8,192 tokens"; without a limit only the use is shown.</summary>
    public string ContextLabel => ContextLimitTokens > 0
        ? string.Format(CultureInfo.CurrentCulture, "Context: {0:N0} of {1:N0} tokens", ContextTokens, ContextLimitTokens)
        : string.Format(CultureInfo.CurrentCulture, "Context: {0:N0} tokens", ContextTokens);

    /// <summary>The user message and the assistant message of one log record.</summary>
    public static (ChatMessageViewModel User, ChatMessageViewModel Assistant) FromLog(JsonObject log)
    {
        var id = ReadString(log, "id");
        var user = new ChatMessageViewModel { Role = UserRole, MessageId = id, Text = ReadString(log, "prompt") };
        var assistant = new ChatMessageViewModel { Role = AssistantRole };
        assistant.ApplyLog(log);
        return (user, assistant);
    }

    /// <summary>
    /// Takes the answer so far, the tool calls and the context figures of a (possibly still
    /// running) log record; the message streams while the record's status says it runs.
    /// </summary>
    public void ApplyLog(JsonObject log)
    {
        if (ReadString(log, "id") is { Length: > 0 } id) MessageId = id;
        Text = ReadString(log, "final_answer");
        IsStreaming = RunningStatuses.Contains(ReadString(log, "status").ToLowerInvariant());
        // A call's result may arrive in a later record than the call, so any change rebuilds them.
        var calls = (log["tool_calls"] as JsonArray ?? []).Select(ToolCallViewModel.FromNode).ToList();
        if (!calls.SequenceEqual(ToolCalls))
        {
            ToolCalls.Clear();
            foreach (var call in calls) ToolCalls.Add(call);
            OnPropertyChanged(nameof(ToolCallsVisibility));
            OnPropertyChanged(nameof(ToolCallsHeader));
        }
        var metrics = log["metrics"] as JsonObject;
        ContextTokens = ReadInt(metrics, "context_tokens");
        ContextLimitTokens = ReadInt(metrics, "context_limit_tokens");
        OnPropertyChanged(nameof(ContextVisibility));
        OnPropertyChanged(nameof(ContextLabel));
    }

    private static string ReadString(JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    private static int ReadInt(JsonNode? node, string key) =>
        node?[key] is JsonValue value && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? (int)number
            : 0;

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
