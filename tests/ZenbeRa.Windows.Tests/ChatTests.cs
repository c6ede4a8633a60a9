using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

public class ChatMessageTests
{
    [Fact]
    public void AFinishedRecordGivesBothMessagesWithToolCallsAndContext()
    {
        var log = JsonNode.Parse("""
            {"id": "log-1", "request_id": "r1", "prompt": "What rotates?", "status": "completed",
             "final_answer": "The **deploy key**.",
             "tool_calls": [{"name": "search_memory_facts", "arguments": {"query": "rotate"}, "result": "one match"}],
             "metrics": {"context_tokens": 1200, "context_limit_tokens": 8192}}
            """)!.AsObject();

        var (user, assistant) = ChatMessageViewModel.FromLog(log);

        // The user message is placed on the right and the assistant on the left; both take the
        // record's id as MessageId.
        Assert.Equal(("log-1", "user", "What rotates?", HorizontalAlignment.Right), (user.MessageId, user.Role, user.Text, user.Alignment));
        Assert.Equal(("log-1", "assistant", "The **deploy key**.", false), (assistant.MessageId, assistant.Role, assistant.Text, assistant.IsStreaming));
        Assert.Equal(HorizontalAlignment.Left, assistant.Alignment);
        var call = Assert.Single(assistant.ToolCalls);
        Assert.Equal("search_memory_facts", call.Name);
        // Arguments holds the arguments object as JSON with a space after each colon, so the test
        // looks for a fragment rather than comparing the whole text.
        Assert.Contains("\"query\": \"rotate\"", call.Arguments);
        Assert.Equal("one match", call.Result);
        Assert.Equal(Visibility.Visible, assistant.ToolCallsVisibility);
        // Context counts come from the metrics object; with both present ContextVisibility is
        // Visible.
        Assert.Equal((1200, 8192), (assistant.ContextTokens, assistant.ContextLimitTokens));
        Assert.Equal(Visibility.Visible, assistant.ContextVisibility);
    }

    [Fact]
    public void ARunningRecordStreamsTheAnswerSoFar()
    {
        // A status of running makes the assistant message stream, and a tool call with no result
        // yet shows an empty Result.
        var log = JsonNode.Parse("""{"id": "log-2", "prompt": "Hi", "status": "running", "final_answer": "Hel", "tool_calls": [{"name": "get_episodes"}]}""")!.AsObject();
        var (_, assistant) = ChatMessageViewModel.FromLog(log);
        Assert.True(assistant.IsStreaming);
        Assert.Equal("Hel", assistant.Text);
        Assert.Equal("", Assert.Single(assistant.ToolCalls).Result);

        var changed = new List<string?>();
        assistant.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        log["final_answer"] = "Hello there";
        log["status"] = "completed";
        // The backend records a call before its result; the result arrives in a later record.
        log["tool_calls"]![0]!["result"] = "2 episodes";
        // ApplyLog updates the existing message in place rather than building a new one, so bound
        // views learn of the new Text and IsStreaming through PropertyChanged.
        assistant.ApplyLog(log);
        Assert.Equal(("Hello there", false), (assistant.Text, assistant.IsStreaming));
        Assert.Equal("2 episodes", Assert.Single(assistant.ToolCalls).Result);
        Assert.Contains(nameof(ChatMessageViewModel.Text), changed);
        Assert.Contains(nameof(ChatMessageViewModel.IsStreaming), changed);
    }

    [Fact]
    public void ARecordWithoutPromptOrAnswerStillGivesUsableMessages()
    {
        // A numeric id and no other fields: missing texts come out empty, no tool calls or metrics
        // leave both panels collapsed, and without a running status the message is not streaming.
        var (user, assistant) = ChatMessageViewModel.FromLog(new JsonObject { ["id"] = 7 });
        Assert.Equal("", user.Text);
        Assert.Equal("", assistant.Text);
        Assert.Empty(assistant.ToolCalls);
        Assert.Equal(Visibility.Collapsed, assistant.ToolCallsVisibility);
        Assert.Equal(Visibility.Collapsed, assistant.ContextVisibility);
        Assert.False(assistant.IsStreaming);
    }
}

public class WorkspaceNavigationTests
{
    [Fact]
    public void OpenChatWithDraftOpensChatAndTheDraftIsTakenOnce()
    {
        var requested = new List<string>();
        void OnNavigation(string tag) => requested.Add(tag);
        // NavigationRequested is static, so the handler is removed in finally to keep it from
        // collecting tags during later tests.
        WorkspaceNavigation.NavigationRequested += OnNavigation;
        try
        {
            // OpenChatWithDraft raises NavigationRequested with the Chat tag and stores the draft;
            // TakePendingChatDraft hands it out and clears it, so a second call returns null.
            WorkspaceNavigation.OpenChatWithDraft("Summarise the release notes");
            Assert.Equal(["Chat"], requested);
            Assert.Equal("Summarise the release notes", WorkspaceNavigation.TakePendingChatDraft());
            Assert.Null(WorkspaceNavigation.TakePendingChatDraft());
        }
        finally { WorkspaceNavigation.NavigationRequested -= OnNavigation; }
    }
}

[Collection("Backend")]
public class ChatTurnTests(StandInBackend backend)
{
    [Fact]
    public async Task AChatTurnReturnsTheFinishedRecordAndTheChatListsIt()
    {
        var client = backend.Client;
        await WorkspaceTools.CallAsync(client, "add_memory", new { content = "The staging database is backed up nightly.", name = "Backups", group_id = "main" });
        var created = await client.PostAsync("chats", new { });
        var chatId = created["active_chat_id"]!.GetValue<string>();
        var requestId = Guid.NewGuid().ToString();

        // The request id is chosen by the client, and the backend stores it on the log so the
        // record can be matched when the chat is read back.
        var record = (await client.PostAsync("chat", new { chat_id = chatId, message = "When is staging backed up?", request_id = requestId, group_id = "main" })).AsObject();
        var (_, assistant) = ChatMessageViewModel.FromLog(record);
        Assert.False(assistant.IsStreaming);
        Assert.Contains("backed up nightly", assistant.Text);
        Assert.Equal("search_memory_facts", Assert.Single(assistant.ToolCalls).Name);

        var chat = await client.GetAsync("chats/" + Uri.EscapeDataString(chatId));
        var log = Assert.Single(chat["logs"]!.AsArray());
        Assert.Equal(requestId, log!["request_id"]!.GetValue<string>());
        Assert.Equal(record["final_answer"]!.GetValue<string>(), log["final_answer"]!.GetValue<string>());
        // The new chat takes its title from its first message.
        Assert.Equal("When is staging backed up?", chat["chat"]!["title"]!.GetValue<string>());
    }
}
