/*
 * One saved chat run in LogsPage's list. It is built off the UI thread, so it is a plain class.
 */
namespace ZenbeRa.Windows.Models;

public sealed class LogEntryViewModel
{
    public string Id { get; init; } = "";
    public string ChatId { get; init; } = "";
    public string ChatTitle { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string Prompt { get; init; } = "";
    public string Status { get; init; } = "";
    public string StartedAt { get; init; } = "";
    public string CompletedAt { get; init; } = "";
    public string FinalAnswer { get; init; } = "";
    public string MetricSummary { get; init; } = "";
    public int ToolCallCount { get; init; }
    public string RawJson { get; init; } = "";

    /// <summary>What the filter box searches: prompt, answer, chat title, status and request id.</summary>
    public string SearchText => $"{Prompt}\n{FinalAnswer}\n{ChatTitle}\n{Status}\n{RequestId}";
    /// <summary>The prompt's first line, or a placeholder when no prompt was saved.</summary>
    public string TitleLabel => string.IsNullOrWhiteSpace(Prompt)
        ? "Run without prompt"
        : Prompt.Trim().Split('\n')[0].Trim();
    public string StatusLabel => Status.ToUpperInvariant();
    public string SubtitleLabel => string.IsNullOrWhiteSpace(StartedAt) ? ChatTitle : $"{ChatTitle} · {StartedAt}";
    public string ToolLabel => ToolCallCount == 1 ? "1 tool call" : $"{ToolCallCount} tool calls";
}
