/*
 * Requests between pages and the main window: open a workspace page by its sidebar tag, refresh
 * the chat list or the Flows, and the Settings section to show. MainWindow and FlowsPage subscribe;
 * ChatPage and PromptLibraryPage raise them.
 */
namespace ZenbeRa.Windows.Services;

public static class WorkspaceNavigation
{
    private static string? _pendingChatDraft;

    /// <summary>The Settings section shown next; null shows the default section.</summary>
    public static string? ActiveSettingsSection { get; set; }

    public static event Action<string>? NavigationRequested;
    public static event Action? ChatListRefreshRequested;
    public static event Action? FlowsRefreshRequested;

    /// <summary>Keeps the text as the chat's pending draft and asks for the Chat page.</summary>
    public static void OpenChatWithDraft(string text)
    {
        Interlocked.Exchange(ref _pendingChatDraft, text);
        NavigationRequested?.Invoke("Chat");
    }

    /// <summary>The pending draft, once: a second call returns null.</summary>
    public static string? TakePendingChatDraft() => Interlocked.Exchange(ref _pendingChatDraft, null);

    public static void RequestChatListRefresh() => ChatListRefreshRequested?.Invoke();

    public static void RequestFlowsRefresh() => FlowsRefreshRequested?.Invoke();
}
