/*
 * Loads saved conversation runs and tunnel tool actions from the backend client and shows them on
 * this page. On each load the page fetches tunnel history, then fetches the chat list and then
 * each chat's logs. It flattens the logs into LogEntryViewModel items and sorts them newest first.
 * Those items feed a filtered list whose selection fills the detail pane. ShowEntry parses the
 * selected run's raw JSON once, and a family of static formatters turns each section into readable
 * text. The JSON helpers at the end return fallbacks instead of throwing, so a malformed record
 * degrades to placeholder text rather than failing the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace ZenbeRa.Windows.Pages;

/// <summary>Saved conversation-run history shown as card-style log entries.</summary>
public sealed partial class LogsPage : Page
{
    /// <summary>
    /// Full, unfiltered set of runs from the last load. ApplyFilter builds a separate filtered list
    /// from it for the ListView.
    /// </summary>
    private readonly ObservableCollection<LogEntryViewModel> _entries = new();
    /// <summary>
    /// Set while code changes the list's selection or items, so LogsList_SelectionChanged ignores
    /// those changes and only user picks call ShowEntry.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// Id of the run shown in the detail pane. Reloads and filter changes use it to select the same
    /// run again.
    /// </summary>
    private string _selectedLogId;
    /// <summary>
    /// Raw record of the shown run, kept for Copy JSON; an empty value means no run is selected.
    /// </summary>
    private string _selectedRawJson = "";
    /// <summary>
    /// Stops a second LoadAsync from starting while one is still awaiting the backend, for example
    /// on a double click of Refresh.
    /// </summary>
    private bool _loading;
    private bool _tunnelLoading;
    /// <summary>
    /// Paging cursor from the last tunnel response's next_before; it is null when there are no
    /// older actions to fetch.
    /// </summary>
    private long? _tunnelBefore;

    /// <summary>
    /// Builds the page with empty details. Data is fetched only once the page is loaded, because
    /// loading needs the XamlRoot and the backend client.
    /// </summary>
    public LogsPage()
    {
        InitializeComponent();
        LogsList.ItemsSource = _entries;
        // Runs on every Loaded event, so coming back to the page fetches fresh data. Tunnel
        // history is awaited first, then run history.
        Loaded += async (_, _) =>
        {
            await LoadTunnelHistoryAsync();
            await LoadAsync();
        };
        // Placeholder text is set here so the detail pane reads "Select a run" until the first
        // load picks an entry.
        ShowEmptyDetails();
    }

    /// <summary>
    /// Refreshes both tunnel actions and runs in order. Each loader has its own busy flag, so a
    /// refresh that overlaps a running load returns early for that part.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadTunnelHistoryAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Runs on every keystroke and rebuilds the visible list from _entries, with no new request to
    /// the backend.
    /// </summary>
    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void RefreshTunnel_Click(object sender, RoutedEventArgs e) => await LoadTunnelHistoryAsync();

    private async void OlderTunnel_Click(object sender, RoutedEventArgs e) => await LoadTunnelHistoryAsync(older: true);

    /// <summary>
    /// Fetches one page of up to 50 tunnel actions. With older set it appends the next page to the
    /// rows; otherwise it replaces them and resets the cursor from the response.
    /// </summary>
    private async System.Threading.Tasks.Task LoadTunnelHistoryAsync(bool older = false)
    {
        // Re-entry guard; a click while a request is in flight is dropped, not queued.
        if (_tunnelLoading) return;
        var client = App.Backend.Client;
        if (client is null)
        {
            TunnelMessage.Text = "Connect to the backend to view tunnel actions.";
            return;
        }

        _tunnelLoading = true;
        OlderTunnelButton.IsEnabled = false;
        try
        {
            // The before cursor is sent only when paging older and a cursor exists. For example,
            // with older true and _tunnelBefore 1234 the path is
            // tunnel/history?limit=50&before=1234; otherwise it is just tunnel/history?limit=50.
            var path = $"tunnel/history?limit=50{(older && _tunnelBefore is not null ? $"&before={_tunnelBefore}" : "")}";
            var response = await client.GetAsync(path);
            // Drops the response if the page was unloaded or the backend client was replaced while
            // the request ran, so stale data never lands in the current view.
            if (!IsLoaded || !ReferenceEquals(App.Backend.Client, client)) return;

            // A plain refresh starts the rows over; paging older keeps the existing rows and
            // appends below them.
            if (!older) TunnelRows.Children.Clear();
            // A total that isn't a number throws here and ends up in TunnelMessage through the
            // catch below.
            var total = response["total"]?.GetValue<long>() ?? 0;
            TunnelCount.Text = $"{total} actions";
            TunnelMessage.Text = total == 0 ? "No tunnel actions recorded yet." : string.Empty;
            foreach (var item in (response["entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // Each action becomes a clickable button. Its Tag holds the action id as a string,
                // which TunnelAction_Click needs; an entry without an id gets a null Tag, and
                // clicking it does nothing.
                var row = new Microsoft.UI.Xaml.Controls.Button
                {
                    Content = new TextBlock
                    {
                        Text = $"{item["tool_name"]} · {item["status"]} · {item["started_at"]} · " +
                               $"{ReadDouble(item, "elapsed_seconds"):0.000}s",
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    },
                    Tag = item["id"]?.ToString(),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                row.Click += TunnelAction_Click;
                TunnelRows.Children.Add(row);
            }

            // A missing next_before clears the cursor and hides Older. A refresh therefore always
            // restarts paging from the newest page.
            _tunnelBefore = response["next_before"]?.GetValue<long>();
            OlderTunnelButton.Visibility = _tunnelBefore is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        }
        catch (System.Exception ex)
        {
            if (IsLoaded) TunnelMessage.Text = ex.Message;
        }
        finally
        {
            // Runs on success, failure and the early return for a stale response, so the busy flag
            // and the Older button are always restored.
            _tunnelLoading = false;
            OlderTunnelButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fetches one tunnel action by the id stored in the clicked row's Tag and shows its status,
    /// timing, inputs and result in a modal dialog.
    /// </summary>
    private async void TunnelAction_Click(object sender, RoutedEventArgs e)
    {
        // Returns without any message if the sender isn't a row button, the row has no id, or no
        // backend client is connected.
        if (sender is not Microsoft.UI.Xaml.Controls.Button button ||
            button.Tag is not string invocationId ||
            App.Backend.Client is not { } client) return;
        try
        {
            // The id is escaped so characters such as '/' or '?' stay inside one path segment.
            var detail = await client.GetAsync($"tunnel/history/{Uri.EscapeDataString(invocationId)}");
            if (!IsLoaded || !ReferenceEquals(App.Backend.Client, client)) return;
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = $"{detail["status"]} · {detail["started_at"]} · " +
                       $"{ReadDouble(detail, "elapsed_seconds"):0.000}s",
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            });
            if (detail["completed_at"] is not null)
                panel.Children.Add(new TextBlock { Text = "Completed: " + detail["completed_at"], TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
            foreach (var field in new (string Key, string Header)[] { ("arguments", "Inputs"), ("result", "Result") })
            {
                var payload = detail[field.Key]?.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) ?? "null";
                // Caps each payload at 60,000 characters before it goes into a TextBox. A
                // 75,000-character result shows its first 60,000 characters plus a truncation
                // note. A field missing from the detail shows as the text null.
                if (payload.Length > 60_000) payload = payload[..60_000] + "\n… truncated in view";
                panel.Children.Add(new TextBox
                {
                    Header = field.Header,
                    Text = payload,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    MaxHeight = 230,
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                });
            }
            // The dialog needs the page's XamlRoot to know which window to show in.
            var dialog = new ContentDialog
            {
                Title = detail["tool_name"]?.ToString() ?? "Tunnel action",
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                CloseButtonText = "Close",
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            if (IsLoaded) TunnelMessage.Text = ex.Message;
        }
    }

    /// <summary>
    /// Reloads the full run history. It lists the chats, reads up to 100 of them with at most 8
    /// requests in flight, then rebuilds the list and restores the previous selection.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Re-entry guard shared with Refresh and Loaded; an overlapping call returns at once.
        if (_loading) return;
        var client = App.Backend.Client;
        if (client is null)
        {
            ShowMessage("The backend API is not connected.");
            return;
        }
        _loading = true;
        try
        {
            FooterText.Text = "Loading conversation run history…";
            // Only the first 100 chats returned by the backend are read; the footer reports when
            // more exist.
            const int maxChatLoads = 100;
            var chatResponse = await client.GetAsync("chats");
            var chats = ((chatResponse["chats"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()).ToList();
            // Limits concurrent chat reads to 8. The using disposes it only after WhenAll has
            // finished every task, so no read still holds it.
            using var loadLimiter = new System.Threading.SemaphoreSlim(8, 8);
            // WhenAll keeps the input order and waits for every chat. A chat that fails is
            // reported through its Failed flag instead of making the whole load fail.
            var chatEntries = await System.Threading.Tasks.Task.WhenAll(chats.Take(maxChatLoads).Select(
                async chat => await LoadChatEntriesAsync(client, chat, loadLimiter)));
            // Counts chats that could not be read; their partial entries are still kept below.
            var readFailures = chatEntries.Count(result => result.Failed);
            var normalizedEntries = chatEntries.SelectMany(result => result.Entries).ToList();
            var previousId = _selectedLogId;
            _entries.Clear();
            // Sorts newest first. Start times that don't parse become DateTimeOffset.MinValue and
            // sink to the bottom.
            foreach (var entry in normalizedEntries.OrderByDescending(e => NormalizeDate(e.StartedAt)))
                _entries.Add(entry);
            ApplyFilter();

            // Keeps the same run selected across reloads when its id still exists; otherwise it
            // falls back to the newest run, or to nothing when the list is empty.
            var selected = _entries.FirstOrDefault(e => e.Id == previousId) ?? _entries.FirstOrDefault();
            // The handler is muted because ShowEntry is called directly on the next lines, so the
            // selection change doesn't also show the entry.
            _changingSelection = true;
            LogsList.SelectedItem = selected;
            _changingSelection = false;
            if (selected is not null) ShowEntry(selected);
            else ShowEmptyDetails();

            CountBadge.Text = $"{_entries.Count} runs";
            // Replaces the footer that ApplyFilter just wrote with a load summary. For example,
            // 140 chats give "Loaded latest 100 of 140 chats · N runs".
            FooterText.Text = chats.Count > maxChatLoads
                ? $"Loaded latest {maxChatLoads} of {chats.Count} chats · {_entries.Count} runs"
                : $"{_entries.Count} run(s) across {chats.Count} chat(s)";
            // Partial read failures use the non-error style because the rest of the history still
            // loaded. A clean load closes any earlier message.
            if (readFailures > 0)
                ShowMessage($"Loaded available logs; {readFailures} chat session(s) could not be read.", isError: false);
            else
                MessageBar.IsOpen = false;
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message);
            FooterText.Text = "Unable to load run history";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Reads one chat's saved logs into view models. It returns the entries together with whether
    /// reading failed, and throws only for exceptions CrashGuard.IsFatal marks fatal. It is static
    /// and touches no UI, so it can continue off the UI thread after ConfigureAwait(false).
    /// </summary>
    private static async System.Threading.Tasks.Task<(List<LogEntryViewModel> Entries, bool Failed)> LoadChatEntriesAsync(
        ApiClient client, JsonObject chat, System.Threading.SemaphoreSlim loadLimiter)
    {
        var entries = new List<LogEntryViewModel>();
        var chatId = ReadString(chat, "id");
        // A chat without an id is skipped, not counted as a failure.
        if (string.IsNullOrWhiteSpace(chatId)) return (entries, false);
        // Records whether the semaphore was actually acquired, so finally releases only a slot
        // this call took.
        var entered = false;
        try
        {
            await loadLimiter.WaitAsync().ConfigureAwait(false);
            entered = true;
            // The chat id is escaped so that it forms a single path segment.
            var response = await client.GetAsync("chats/" + Uri.EscapeDataString(chatId)).ConfigureAwait(false);
            var title = ReadString(response["chat"], "title", "Untitled chat");
            // A response without a logs array gives no entries and no failure.
            if (response["logs"] is not JsonArray logs) return (entries, false);
            foreach (var log in logs.OfType<JsonObject>())
            {
                var metrics = log["metrics"] as JsonObject;
                var toolCalls = log["tool_calls"] as JsonArray;
                // A log without an id gets a fresh Guid. Such a run gets a new id on every reload,
                // so its selection can't be restored afterwards.
                entries.Add(new LogEntryViewModel
                {
                    Id = ReadString(log, "id", Guid.NewGuid().ToString()),
                    ChatId = chatId,
                    ChatTitle = title,
                    RequestId = ReadString(log, "request_id"),
                    Prompt = ReadString(log, "prompt"),
                    Status = ReadString(log, "status", "unknown"),
                    StartedAt = ReadString(log, "started_at"),
                    CompletedAt = ReadString(log, "completed_at"),
                    FinalAnswer = ReadString(log, "final_answer"),
                    MetricSummary = FormatMetrics(metrics),
                    ToolCallCount = toolCalls?.Count ?? 0,
                    RawJson = log.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                });
            }
            return (entries, false);
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            // Returns whatever entries were built before the error, flagged as failed, so
            // LoadAsync still shows them and counts the chat as unreadable.
            return (entries, true);
        }
        finally
        {
            // Releases only when WaitAsync succeeded; releasing a slot that was never taken would
            // raise the semaphore's count beyond its limit of 8.
            if (entered) loadLimiter.Release();
        }
    }

    /// <summary>
    /// Rebuilds the visible list from _entries using the filter text, keeps the current run
    /// selected if it is still visible, and updates the footer counts.
    /// </summary>
    private void ApplyFilter()
    {
        // Returns while LogsList is still null, so a call made before the page's named controls
        // exist does nothing.
        if (LogsList is null) return;
        var query = FilterBox.Text.Trim();
        // An empty query keeps every run. Otherwise a run stays if its SearchText or chat id
        // contains the query, ignoring case under the current culture.
        var filtered = _entries
            .Where(e => query.Length == 0
                || e.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || e.ChatId.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        _changingSelection = true;
        // Clearing ItemsSource before assigning the new list makes the ListView rebuild its items
        // from scratch.
        LogsList.ItemsSource = null;
        LogsList.ItemsSource = filtered;
        // If the shown run is filtered out, the list has no selection but the detail pane keeps
        // showing that run.
        LogsList.SelectedItem = filtered.FirstOrDefault(e => e.Id == _selectedLogId);
        _changingSelection = false;

        // Example: 3 matches out of 40 runs shows "3 of 40 runs"; an empty query shows "40 saved
        // run(s)".
        FooterText.Text = query.Length == 0
            ? $"{_entries.Count} saved run(s)"
            : $"{filtered.Count} of {_entries.Count} runs";
    }

    private void LogsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingSelection || LogsList.SelectedItem is not LogEntryViewModel entry) return;
        ShowEntry(entry);
    }

    /// <summary>
    /// Fills the whole detail pane from one entry. It also records the entry's id and raw JSON for
    /// later reselection and copying.
    /// </summary>
    private void ShowEntry(LogEntryViewModel entry)
    {
        _selectedLogId = entry.Id;
        _selectedRawJson = entry.RawJson;

        // The heading is the prompt cut to 100 characters, or a generic title when no prompt was
        // saved.
        DetailHeading.Text = string.IsNullOrWhiteSpace(entry.Prompt)
            ? "Run details"
            : Shorten(entry.Prompt, 100);
        DetailSubheading.Text = $"{entry.ChatTitle}  ·  Started {entry.StartedAt}" +
            (string.IsNullOrWhiteSpace(entry.RequestId) ? "" : $"  ·  Request {entry.RequestId}");

        StatusValue.Text = entry.Status.ToUpperInvariant();
        MetricsValue.Text = entry.MetricSummary;
        ToolCountValue.Text = entry.ToolCallCount.ToString();
        PromptBox.Text = string.IsNullOrWhiteSpace(entry.Prompt)
            ? "The input prompt was not captured for this run."
            : entry.Prompt;
        AnswerBox.Text = string.IsNullOrWhiteSpace(entry.FinalAnswer)
            ? "No final answer was saved for this run."
            : entry.FinalAnswer;
        // The raw record is parsed once here. If parsing fails, selected stays null and each
        // formatter below shows its own fallback text.
        JsonNode selected = null;
        try { selected = JsonNode.Parse(entry.RawJson); } catch (System.Text.Json.JsonException) { }

        EpisodicContextBox.Text = FormatJsonSection(selected, "episodic_context",
            "Episodic context was not captured for this run.");
        FlowModelBox.Text = FormatFlowModel(selected?["flow_model"]);
        ModelRequestsBox.Text = FormatModelRequests(selected?["model_requests"]);
        ToolTrimsBox.Text = FormatToolTrims(selected?["tool_trims"]);
        ModelNotesBox.Text = FormatModelNotes(selected?["model_notes"]);
        ToolTraceBox.Text = FormatToolCalls(selected?["tool_calls"]);
        DetailsBox.Text = entry.RawJson;
    }

    /// <summary>
    /// Resets the pane to its placeholder state. Clearing the id and raw JSON makes Copy JSON ask
    /// for a selection instead of copying stale text.
    /// </summary>
    private void ShowEmptyDetails()
    {
        _selectedLogId = null;
        _selectedRawJson = "";
        DetailHeading.Text = "Select a run";
        DetailSubheading.Text = "Saved prompts, results and traces appear here.";
        StatusValue.Text = "—";
        MetricsValue.Text = "—";
        ToolCountValue.Text = "—";
        PromptBox.Text = "";
        AnswerBox.Text = "";
        EpisodicContextBox.Text = "";
        FlowModelBox.Text = "";
        ModelRequestsBox.Text = "";
        ToolTrimsBox.Text = "";
        ModelNotesBox.Text = "";
        ToolTraceBox.Text = "";
        DetailsBox.Text = "";
    }

    /// <summary>
    /// Copies the shown run's raw record to the clipboard and reports the result in the info bar.
    /// </summary>
    private void CopyRaw_Click(object sender, RoutedEventArgs e)
    {
        // A blank value means nothing is selected, or the pane was just reset.
        if (string.IsNullOrWhiteSpace(_selectedRawJson))
        {
            ShowMessage("Select a run before copying its record.");
            return;
        }
        try
        {
            var package = new DataPackage();
            package.SetText(_selectedRawJson);
            Clipboard.SetContent(package);
            ShowMessage("Run JSON copied to the clipboard.", isError: false);
        }
        catch (Exception ex)
        {
            ShowMessage("Could not copy to clipboard: " + ex.Message);
        }
    }

    /// <summary>
    /// The isError flag sets both the title and the severity. Success-style messages also carry
    /// partial-failure notices.
    /// </summary>
    private void ShowMessage(string text, bool isError = true)
    {
        MessageBar.Title = isError ? "Run history" : "Run history updated";
        MessageBar.Message = text;
        MessageBar.Severity = isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        MessageBar.IsOpen = true;
    }

    /// <summary>
    /// Builds a one-line metrics summary that holds only positive values, joined with " · ". For
    /// example, elapsed 12.34, input 1200, output 300, rounds 2, context 4000 of limit 8192 gives
    /// "12.3s total · in 1,200 / out 300 · 2 model rounds · context 4,000/8,192" under en-US
    /// grouping.
    /// </summary>
    private static string FormatMetrics(JsonObject metrics)
    {
        if (metrics is null || metrics.Count == 0) return "No metrics";
        var elapsed = ReadDouble(metrics, "elapsed_seconds");
        var total = ReadInt(metrics, "total_tokens");
        var input = ReadInt(metrics, "input_tokens");
        var output = ReadInt(metrics, "output_tokens");
        var tokensPerSecond = ReadDouble(metrics, "tokens_per_second");
        var generation = ReadDouble(metrics, "generation_seconds");
        var rounds = ReadInt(metrics, "model_rounds");
        var context = ReadInt(metrics, "context_tokens");
        var limit = ReadInt(metrics, "context_limit_tokens");
        var parts = new List<string>();
        if (elapsed > 0) parts.Add($"{elapsed:0.0}s total");
        if (generation > 0) parts.Add($"{generation:0.0}s generation");
        // Total tokens are shown only when neither the input nor the output count is positive.
        if (input > 0 || output > 0) parts.Add($"in {input:N0} / out {output:N0}");
        else if (total > 0) parts.Add($"{total:N0} tokens");
        if (tokensPerSecond > 0) parts.Add($"{tokensPerSecond:0.0} tok/s");
        if (rounds > 0) parts.Add($"{rounds} model rounds");
        if (limit > 0) parts.Add($"context {context:N0}/{limit:N0}");
        // "Metrics recorded" means the object had keys but none of the known values was positive.
        return parts.Count == 0 ? "Metrics recorded" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Pretty-prints one key of the record. A missing key or a non-object record gives the fallback
    /// text.
    /// </summary>
    private static string FormatJsonSection(JsonNode record, string key, string fallback)
    {
        var node = record is JsonObject obj ? obj[key] : null;
        if (node is null) return fallback;
        try
        {
            return node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch { return node.ToString(); }
    }

    /// <summary>
    /// Lists the known flow-model fields as "Label: value" lines. Missing or blank fields are left
    /// out, and a boolean such as enabled prints as true or false.
    /// </summary>
    private static string FormatFlowModel(JsonNode node)
    {
        if (node is not JsonObject obj || obj.Count == 0) return "No Flow Model decision was recorded for this run.";
        var builder = new System.Text.StringBuilder();
        AddLine(builder, "Model", Text(obj, "model"));
        AddLine(builder, "Enabled", Text(obj, "enabled"));
        AddLine(builder, "Status", Text(obj, "status"));
        AddLine(builder, "Action", Text(obj, "action"));
        AddLine(builder, "Flow", Text(obj, "flow_name"));
        AddLine(builder, "Flow ID", Text(obj, "flow_id"));
        AddLine(builder, "Requested name", Text(obj, "requested_name"));
        AddLine(builder, "Reason", Text(obj, "reason"));
        AddLine(builder, "Error", Text(obj, "error"));
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Writes one block per model round, with the round number, tool-usage figures and the system
    /// prompt, and a rule line between rounds.
    /// </summary>
    private static string FormatModelRequests(JsonNode node)
    {
        if (node is not JsonArray rounds || rounds.Count == 0)
            return "No structured model-request records were captured for this run.";
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < rounds.Count; index++)
        {
            if (rounds[index] is not JsonObject item) continue;
            // The builder is empty only before the first block, so rules appear between rounds and
            // never before the first.
            if (builder.Length > 0) builder.AppendLine().AppendLine(new string('─', 48));
            // A round without its own number uses its position. The third element, for example,
            // prints "ROUND 3". Skipped non-object elements still count toward the position.
            builder.Append("ROUND ").AppendLine(Text(item, "round", (index + 1).ToString()));
            var usage = item["tool_usage"] as JsonObject;
            if (usage is not null && usage.Count > 0)
            {
                foreach (var (key, label) in new[]
                {
                    ("tool_calls_used", "Tool calls used"),
                    ("max_tool_calls", "Max tool calls"),
                    ("tool_calls_remaining", "Tool calls remaining"),
                    ("tool_rounds_used", "Tool rounds used"),
                    ("max_tool_rounds", "Max tool rounds"),
                    ("tool_rounds_remaining", "Tool rounds remaining"),
                    ("context_remaining", "Context remaining"),
                    ("tool_definition_tokens", "Tool-definition tokens")
                })
                {
                    AddLine(builder, label, Text(usage, key));
                }
                // Keys already printed in the fixed order above. Any other usage key is listed
                // after them with a readable label, in the order the object holds them.
                var known = new[]
                {
                    "tool_calls_used", "max_tool_calls", "tool_calls_remaining",
                    "tool_rounds_used", "max_tool_rounds", "tool_rounds_remaining",
                    "context_remaining", "tool_definition_tokens"
                }.ToHashSet(StringComparer.Ordinal);
                foreach (var metric in usage)
                {
                    if (!known.Contains(metric.Key))
                        AddLine(builder, Humanize(metric.Key), NodeText(metric.Value));
                }
            }
            builder.AppendLine().AppendLine("SYSTEM PROMPT");
            builder.AppendLine(Text(item, "system_prompt", "System prompt not captured."));
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Writes one block per trimming stage with its settings, then each part's prompts, output and
    /// error, then the combined summary. Blank values are left out.
    /// </summary>
    private static string FormatToolTrims(JsonNode node)
    {
        if (node is not JsonArray stages || stages.Count == 0)
            return "No tool-trimming stages were recorded for this run.";
        var builder = new System.Text.StringBuilder();
        foreach (var stage in stages.OfType<JsonObject>())
        {
            if (builder.Length > 0) builder.AppendLine().AppendLine(new string('─', 48));
            // Example header: round 2 with before_round 3 prints "SOURCE ROUND 2 → REQUEST ROUND
            // 3"; a missing round prints "?".
            builder.Append("SOURCE ROUND ").Append(Text(stage, "round", "?"));
            var beforeRound = Text(stage, "before_round");
            if (!string.IsNullOrWhiteSpace(beforeRound))
                builder.Append(" → REQUEST ROUND ").Append(beforeRound);
            builder.AppendLine();
            AddLine(builder, "Status", Text(stage, "status"));
            AddLine(builder, "Trimmer model", Text(stage, "trimmer_model"));
            AddLine(builder, "Threshold", Text(stage, "threshold"));
            AddLine(builder, "Source token estimate", Text(stage, "source_tokens_estimate"));
            AddLine(builder, "Context remaining", Text(stage, "context_remaining_tokens"));
            AddLine(builder, "Trim limit", Text(stage, "trim_limit_tokens"));
            AddLine(builder, "Message", Text(stage, "message"));

            if (stage["parts"] is JsonArray parts)
            {
                foreach (var part in parts.OfType<JsonObject>())
                {
                    builder.AppendLine().Append("  PART ").Append(Text(part, "part_no", "?"))
                        .Append('/').AppendLine(Text(part, "part_count", "?"));
                    AddLine(builder, "  Tool", Text(part, "tool_name"));
                    AddLine(builder, "  Status", Text(part, "status"));
                    AddLine(builder, "  Model called", Text(part, "model_called"));
                    AddLine(builder, "  Source chars", Text(part, "source_chars"));
                    AddLine(builder, "  Source tokens", Text(part, "source_tokens_estimate"));
                    AddLine(builder, "  Target tokens", Text(part, "target_tokens"));
                    var systemPrompt = Text(part, "system_prompt");
                    if (!string.IsNullOrWhiteSpace(systemPrompt))
                    {
                        builder.AppendLine("  SYSTEM PROMPT");
                        builder.AppendLine(systemPrompt);
                    }
                    var stagedInput = Text(part, "user_prompt");
                    if (!string.IsNullOrWhiteSpace(stagedInput))
                    {
                        builder.AppendLine("  INPUT");
                        builder.AppendLine(stagedInput);
                    }
                    // The summary stands in when no model output was saved, which is why the
                    // heading says OUTPUT / FALLBACK.
                    var modelOutput = Text(part, "model_output");
                    if (string.IsNullOrWhiteSpace(modelOutput)) modelOutput = Text(part, "summary");
                    if (!string.IsNullOrWhiteSpace(modelOutput))
                    {
                        builder.AppendLine("  OUTPUT / FALLBACK");
                        builder.AppendLine(modelOutput);
                    }
                    var error = Text(part, "error");
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        builder.AppendLine("  ERROR");
                        builder.AppendLine(error);
                    }
                }
            }
            var combined = Text(stage, "combined_summary");
            if (!string.IsNullOrWhiteSpace(combined))
            {
                builder.AppendLine().AppendLine("COMBINED SUMMARY PASSED TO CHAT MODEL");
                builder.AppendLine(combined);
            }
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists the model notes by round, with kind, selected tools and text, under a fixed preamble.
    /// An empty or missing array gives a single explanatory line.
    /// </summary>
    private static string FormatModelNotes(JsonNode node)
    {
        if (node is not JsonArray notes || notes.Count == 0)
            return "No explicit model output or tool-selection notes were emitted for this run. Private hidden chain-of-thought is not exposed.";

        var builder = new System.Text.StringBuilder("This view shows observable model output and tool selections, not private hidden chain-of-thought.").AppendLine().AppendLine();
        foreach (var note in notes.OfType<JsonObject>())
        {
            // The builder already holds the preamble, so a rule line comes before every note, the
            // first one included.
            if (builder.Length > 0) builder.AppendLine().AppendLine(new string('─', 48));
            builder.Append("ROUND ").Append(Text(note, "round", "?"));
            // The kind is made readable, so "tool_selection" becomes "TOOL SELECTION"; a missing
            // kind shows as MODEL OUTPUT.
            builder.Append(" · ").AppendLine(Text(note, "kind", "model_output").Replace('_', ' ').ToUpperInvariant());
            var tools = note["tool_names"] is JsonArray toolArray
                ? string.Join(", ", toolArray.Select(item => NodeText(item)).Where(x => !string.IsNullOrWhiteSpace(x)))
                : "";
            if (!string.IsNullOrWhiteSpace(tools)) AddLine(builder, "Selected tools", tools);
            var text = Text(note, "text");
            if (!string.IsNullOrWhiteSpace(text)) builder.AppendLine().AppendLine(text);
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Writes each tool call with its number, name, arguments, and its result or a "not recorded"
    /// note, with a rule line between calls.
    /// </summary>
    private static string FormatToolCalls(JsonNode node)
    {
        if (node is not JsonArray calls || calls.Count == 0) return "No tools were called during this run.";
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < calls.Count; index++)
        {
            if (calls[index] is not JsonObject call) continue;
            if (builder.Length > 0) builder.AppendLine().AppendLine(new string('─', 48));
            // Numbering uses the array position, so a skipped non-object element leaves a gap in
            // the numbers.
            builder.Append("TOOL ").Append(index + 1).Append(" · ").AppendLine(Text(call, "name", "Unknown tool"));
            builder.AppendLine("ARGUMENTS");
            builder.AppendLine(PrettyNode(call["arguments"]));
            var result = call["result"];
            // The result is checked for null so a call with no result can be marked as not
            // recorded instead of printing the text null.
            if (result is not null)
            {
                builder.AppendLine().AppendLine("RESULT");
                builder.AppendLine(PrettyNode(result));
                // When the result object has an error key, an extra "Tool error" line shows it
                // after the full result.
                if (result is JsonObject resultObject && resultObject["error"] is { } errorNode)
                    AddLine(builder, "Tool error", NodeText(errorNode));
            }
            else builder.AppendLine().AppendLine("Result not recorded yet (the run may still have been running when saved).");
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Indented JSON for any node. Null gives the text null, and a serializer failure falls back to
    /// ToString.
    /// </summary>
    private static string PrettyNode(JsonNode node)
    {
        if (node is null) return "null";
        try
        {
            return node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch { return node.ToString(); }
    }

    /// <summary>
    /// Reads one key as text. A non-object node, a missing key or any exception gives the fallback.
    /// </summary>
    private static string Text(JsonNode node, string key, string fallback = "")
    {
        try { return NodeText(node is JsonObject obj ? obj[key] : null, fallback); }
        catch { return fallback; }
    }

    /// <summary>
    /// String values come back without JSON quotes. Numbers, booleans, objects and arrays use the
    /// node's own ToString.
    /// </summary>
    private static string NodeText(JsonNode node, string fallback = "")
    {
        if (node is null) return fallback;
        // A JSON string value returns its raw text, so "abc" prints as abc.
        if (node is JsonValue value && value.TryGetValue<string>(out var text)) return text ?? fallback;
        return node.ToString();
    }

    /// <summary>
    /// Blank values write nothing, so optional fields never leave empty "Label:" lines.
    /// </summary>
    private static void AddLine(System.Text.StringBuilder sb, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) sb.Append(label).Append(": ").AppendLine(value);
    }

    /// <summary>
    /// Splits on underscores and drops empty pieces. For example, "cache__hit_rate" becomes "cache
    /// hit rate".
    /// </summary>
    private static string Humanize(string value) => string.Join(" ", value.Split('_', StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Unparseable or empty dates become the earliest possible value, so they sort last in the
    /// newest-first order.
    /// </summary>
    private static DateTimeOffset NormalizeDate(string value)
        => DateTimeOffset.TryParse(value, out var parsed) ? parsed : DateTimeOffset.MinValue;

    /// <summary>
    /// The result keeps the given total length. For example, a 150-character prompt with a length
    /// of 100 becomes 99 characters plus "…". The length must be at least 1.
    /// </summary>
    private static string Shorten(string value, int length)
        => value.Length > length ? string.Concat(value.AsSpan(0, length - 1), "…") : value;

    /// <summary>
    /// Prefers a real JSON string. Any other value goes through the catch below, and a null node or
    /// missing key gives the fallback.
    /// </summary>
    private static string ReadString(JsonNode node, string key, string fallback = "")
    {
        try { return node?[key] is null ? fallback : node[key].GetValue<string>(); }
        catch
        {
            // A non-string value, such as the number 5, comes back as its text "5". A node that
            // can't be indexed by key gives the fallback.
            try { return node?[key]?.ToString() ?? fallback; }
            catch { return fallback; }
        }
    }
    /// <summary>
    /// Only JSON numbers read; a missing key, a string such as "1.5" or any failure gives 0.
    /// </summary>
    private static double ReadDouble(JsonNode node, string key)
    {
        try { return node?[key]?.GetValue<double>() ?? 0; }
        catch { return 0; }
    }
    /// <summary>
    /// Values that don't read as an int, such as 3.7 or text, make the read fail and give 0.
    /// Callers treat 0 as absent and leave it out of the summary.
    /// </summary>
    private static int ReadInt(JsonNode node, string key)
    {
        try { return node?[key]?.GetValue<int>() ?? 0; }
        catch { return 0; }
    }
}
