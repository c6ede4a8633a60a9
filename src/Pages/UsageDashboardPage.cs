/*
 * Shows token-usage statistics fetched from the backend client, either for all saved chats or for
 * the active chat. RefreshAsync reads the active chat id, fetches the usage payload for the chosen
 * period, rebuilds the model list while keeping the previous choice, then calls ApplyMetrics.
 * ApplyMetrics uses the payload totals when no model is selected and sums the matching stage
 * entries when one is. The _busy and _loading flags keep the combo boxes' SelectionChanged events
 * from starting a second refresh while one is running or while the model list is being rebuilt.
 * Missing or unparseable JSON values are read as 0 or false by the Long, Double and Bool helpers.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages;

public sealed partial class UsageDashboardPage : Page
{
    /// <summary>
    /// Always the first item in ModelCombo; when it is selected, no model filter applies and
    /// payload-level totals are used.
    /// </summary>
    private static readonly string AllModels = "All models";
    /// <summary>
    /// True only while ModelCombo is being cleared and refilled, so the SelectionChanged events
    /// that this raises do not trigger a refresh.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set for the whole of RefreshAsync, so a refresh cannot overlap another one.
    /// </summary>
    private bool _busy;
    private string? _activeChatId;
    /// <summary>
    /// The last usage response, kept so that ApplyMetrics can read it; it is set to null when
    /// session scope has no active chat.
    /// </summary>
    private JsonObject? _payload;

    public UsageDashboardPage()
    {
        InitializeComponent();
        // Loaded fires each time the page enters the visual tree, so each return to the page
        // fetches the data again.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The XAML sets ScopeCombo's initial selection, which can raise this event before the page
        // is loaded; IsLoaded keeps that from starting a refresh ahead of the Loaded handler. A
        // change made while a refresh is running is ignored rather than queued.
        if (!_loading && !_busy && IsLoaded)
            await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // No await falls between this check and setting _busy, so on the UI thread the plain bool
        // is enough to prevent re-entry.
        if (_busy)
            return;

        var client = App.Backend.Client;
        if (client is null)
        {
            ShowError("The Python backend is not connected. Start or repair the backend, then refresh the dashboard.");
            return;
        }

        _busy = true;
        BusyRing.IsActive = true;
        DashboardInfo.IsOpen = false;
        try
        {
            var chatState = await client.GetAsync("chats");
            // Read on every refresh, so the session period always follows whichever chat is
            // currently active.
            _activeChatId = chatState["active_chat_id"]?.ToString();

            // Any tag other than "session", or no selection, falls back to the all-time query.
            var scope = ScopeCombo.SelectedItem is ComboBoxItem selectedScope
                ? selectedScope.Tag?.ToString() ?? "all"
                : "all";
            if (scope == "session" && string.IsNullOrWhiteSpace(_activeChatId))
            {
                _payload = null;
                UpdateEmpty("No active chat session. Create or select a chat, or change the period to All time.");
                return;
            }

            // The id is escaped because it becomes part of a query string.
            var path = scope == "session" && !string.IsNullOrWhiteSpace(_activeChatId)
                ? $"token-usage?chat_id={Uri.EscapeDataString(_activeChatId)}"
                : "token-usage";
            // A response that is not a JSON object leaves _payload null and shows an error. The
            // early return still passes through finally, which clears the busy state.
            _payload = (await client.GetAsync(path)) as JsonObject;
            if (_payload is null)
            {
                ShowError("The backend returned an unexpected usage response.");
                return;
            }

            // Captured before the list is cleared. If the model still appears in the new payload
            // it is selected again; otherwise the selection falls back to AllModels.
            var previousModel = SelectedModel;

            _loading = true;
            ModelCombo.Items.Clear();
            ModelCombo.Items.Add(AllModels);
            if (_payload["models"] is JsonArray models)
            {
                foreach (var node in models)
                {
                    var model = node?.ToString();
                    // Ordinal matching drops duplicate and blank names. A name equal to AllModels
                    // is also skipped, because that item is already in the list.
                    if (!string.IsNullOrWhiteSpace(model) && !ModelCombo.Items.Cast<object>().Any(item => string.Equals(item?.ToString(), model, StringComparison.Ordinal)))
                        ModelCombo.Items.Add(model);
                }
            }
            ModelCombo.SelectedItem = ModelCombo.Items.Cast<object>()
                .FirstOrDefault(item => string.Equals(item?.ToString(), previousModel, StringComparison.Ordinal)) ?? AllModels;
            // Cleared before ApplyMetrics runs; finally clears it again in case the rebuild
            // throws.
            _loading = false;

            ApplyMetrics();
        }
        catch (Exception ex)
        {
            // Any failure, including a network error or an overflow while summing, is shown in the
            // InfoBar with its message text.
            ShowError(ex.Message);
        }
        finally
        {
            _loading = false;
            _busy = false;
            BusyRing.IsActive = false;
        }
    }

    /// <summary>
    /// The items are plain strings, so ToString returns the model name; no selection counts as all
    /// models.
    /// </summary>
    private string SelectedModel => ModelCombo.SelectedItem?.ToString() ?? AllModels;

    private void ApplyMetrics()
    {
        if (_payload is null)
            return;

        var selectedModel = SelectedModel;
        var allModels = selectedModel == AllModels;
        // Entries in "stages" that are not JSON objects are dropped, and a missing array gives an
        // empty list.
        var stages = (_payload["stages"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var filteredStages = allModels
            ? stages
            : stages.Where(stage => string.Equals(stage["model"]?.ToString(), selectedModel, StringComparison.Ordinal)).ToList();

        long input;
        long output;
        long total;
        long requests;
        long chats;
        long turns;
        double promptSeconds;
        double generationSeconds;
        bool promptEstimated;
        bool generationEstimated;
        long trackedTurns;
        long legacyTurns;
        long reportedRequests;
        long estimatedRequests;
        // With all models selected, every figure comes straight from the payload totals. With one
        // model selected, the token, time and request counts are summed over that model's stages.
        if (allModels)
        {
            input = Long(_payload, "input_tokens");
            output = Long(_payload, "output_tokens");
            total = Long(_payload, "total_tokens");
            requests = Long(_payload, "request_count");
            chats = Long(_payload, "chat_count");
            turns = Long(_payload, "turn_count");
            promptSeconds = Double(_payload, "prompt_processing_seconds");
            generationSeconds = Double(_payload, "generation_seconds");
            promptEstimated = Bool(_payload, "prompt_rate_estimated");
            generationEstimated = Bool(_payload, "generation_rate_estimated");
            trackedTurns = Long(_payload, "tracked_turn_count");
            legacyTurns = Long(_payload, "legacy_turn_count");
            reportedRequests = Long(_payload, "reported_usage_requests");
            estimatedRequests = Long(_payload, "estimated_usage_requests");
        }
        else
        {
            input = Sum(filteredStages, "input_tokens");
            output = Sum(filteredStages, "output_tokens");
            total = Sum(filteredStages, "total_tokens");
            requests = Sum(filteredStages, "request_count");
            promptSeconds = SumDouble(filteredStages, "prompt_processing_seconds");
            generationSeconds = SumDouble(filteredStages, "generation_seconds");
            // A rate is flagged as estimated when no stage matches or when any matching stage is
            // estimated. For example, two stages flagged false and true give "partly estimated".
            promptEstimated = filteredStages.Count == 0 || filteredStages.Any(stage => Bool(stage, "prompt_rate_estimated"));
            generationEstimated = filteredStages.Count == 0 || filteredStages.Any(stage => Bool(stage, "generation_rate_estimated"));
            reportedRequests = Sum(filteredStages, "reported_usage_requests");
            estimatedRequests = Sum(filteredStages, "estimated_usage_requests");
            // Chat and turn counts come from model_summaries keyed by model name. If that entry is
            // missing, Long returns 0 for each count.
            var modelSummary = _payload["model_summaries"]?[selectedModel];
            chats = Long(modelSummary, "chat_count");
            turns = Long(modelSummary, "turn_count");
            trackedTurns = Long(modelSummary, "tracked_turn_count");
            legacyTurns = Long(modelSummary, "legacy_turn_count");
        }

        TotalTokensValue.Text = Format(total);
        InputTokensValue.Text = Format(input);
        OutputTokensValue.Text = Format(output);
        var scopeValue = (ScopeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        var scopeText = scopeValue == "session" ? "selected chat session" : "all saved chats";
        TotalTokensDetail.Text = $"{Format(input)} prompt + {Format(output)} generated · {scopeText}";
        ChatsTurnsValue.Text = $"{Format(chats)} chats";
        ChatsTurnsDetail.Text = $"{Format(turns)} saved turns";
        // This uses double division, and gives 0 when no time was recorded. For example, 1200
        // input tokens over 4 seconds give 300, shown as "300.0".
        PromptRateValue.Text = FormatRate(promptSeconds > 0 ? input / promptSeconds : 0);
        GenerationRateValue.Text = FormatRate(generationSeconds > 0 ? output / generationSeconds : 0);
        PromptRateDetail.Text = promptEstimated ? "Input tokens per second · partly estimated" : "Input tokens per second";
        GenerationRateDetail.Text = generationEstimated ? "Output tokens per second · partly estimated" : "Output tokens per second";
        ScopeSummary.Text = $"{Format(requests)} requests";
        StageSubtitle.Text = allModels ? "Grouped by pipeline stage and model." : $"Filtered to {selectedModel}";
        CoverageSummary.Text = $"{Format(trackedTurns)} turns with tracked usage · {Format(legacyTurns)} legacy turns · {Format(reportedRequests)} provider-reported requests · {Format(estimatedRequests)} estimated requests";

        // Each bar is scaled against the overall total rather than the largest stage. A stage with
        // 250 tokens out of 1000 fills a quarter of its bar. The floor of 1 avoids a zero maximum
        // when there is no usage.
        var maxTokens = Math.Max(1, total);
        var rows = filteredStages.Select(stage =>
        {
            var stageTotal = Long(stage, "total_tokens");
            // The title falls back from "title" to "stage_id" to "Model stage". A stage with no
            // model is labelled "Unknown / historical".
            return new StageRow
            {
                Title = stage["title"]?.ToString() ?? stage["stage_id"]?.ToString() ?? "Model stage",
                Model = stage["model"]?.ToString() ?? "Unknown / historical",
                TotalTokens = stageTotal,
                BarValue = Long(stage, "total_tokens"),
                BarMaximum = Math.Max(1, maxTokens),
                TotalTokensText = Format(Long(stage, "total_tokens")),
                InputText = "Input · " + Format(Long(stage, "input_tokens")),
                OutputText = "Output · " + Format(Long(stage, "output_tokens")),
                RequestsText = Format(Long(stage, "request_count")) + " req.",
            };
        }).ToList();

        StageList.ItemsSource = rows;
        // The InfoBar was closed at the start of the refresh, so it only reopens here when no
        // stage rows remain after filtering.
        EmptyStages.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0)
        {
            DashboardInfo.Severity = InfoBarSeverity.Informational;
            DashboardInfo.Title = "No usage data yet";
            DashboardInfo.Message = "Complete a chat turn to collect model usage metrics.";
            DashboardInfo.IsOpen = true;
        }
    }

    /// <summary>
    /// Used when session scope has no active chat. It has informational severity, unlike ShowError,
    /// and sets its own ScopeSummary and CoverageSummary text.
    /// </summary>
    private void UpdateEmpty(string message)
    {
        ClearMetricDisplays();
        ScopeSummary.Text = "No session";
        CoverageSummary.Text = "Coverage statistics appear after chat runs have been saved.";
        DashboardInfo.Severity = InfoBarSeverity.Informational;
        DashboardInfo.Title = "Choose a chat session";
        DashboardInfo.Message = message;
        DashboardInfo.IsOpen = true;
    }

    private void ShowError(string message)
    {
        ClearMetricDisplays();
        ScopeSummary.Text = "Unavailable";
        CoverageSummary.Text = "Coverage statistics could not be loaded.";
        DashboardInfo.Severity = InfoBarSeverity.Error;
        DashboardInfo.Title = "Could not load dashboard";
        DashboardInfo.Message = message;
        DashboardInfo.IsOpen = true;
    }

    /// <summary>
    /// Resets the metric cards to the placeholder text the XAML starts with. ScopeSummary and
    /// CoverageSummary are left for the caller to set.
    /// </summary>
    private void ClearMetricDisplays()
    {
        TotalTokensValue.Text = "—";
        InputTokensValue.Text = "—";
        OutputTokensValue.Text = "—";
        TotalTokensDetail.Text = "Prompt + generated";
        ChatsTurnsValue.Text = "—";
        ChatsTurnsDetail.Text = "Saved activity";
        PromptRateValue.Text = "—";
        GenerationRateValue.Text = "—";
        PromptRateDetail.Text = "Input tokens per second";
        GenerationRateDetail.Text = "Output tokens per second";
        StageSubtitle.Text = "Grouped by pipeline stage and model.";
        StageList.ItemsSource = null;
        EmptyStages.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Parses the node's text, so a JSON number 42 and a string "42" both give 42. A fractional
    /// value such as 12.5, a missing key or a non-object node all give 0.
    /// </summary>
    private static long Long(JsonNode? node, string key)
    {
        if (node is not JsonObject obj || !long.TryParse(obj[key]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return 0;
        return value;
    }

    /// <summary>
    /// Values that fail to parse, including NaN and infinities, become 0, so rate division never
    /// receives a non-finite time.
    /// </summary>
    private static double Double(JsonNode? node, string key)
    {
        if (node is not JsonObject obj || !double.TryParse(obj[key]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            return 0;
        return value;
    }

    private static bool Bool(JsonNode? node, string key)
    {
        // A JSON true prints as "true" and parses to true. A missing key, null or any non-boolean
        // text gives false.
        return node is JsonObject obj && bool.TryParse(obj[key]?.ToString(), out var value) && value;
    }

    /// <summary>
    /// LINQ's long Sum is checked, so an overflow throws; the exception is caught and shown by
    /// RefreshAsync.
    /// </summary>
    private static long Sum(IEnumerable<JsonObject> entries, string key) => entries.Sum(entry => Long(entry, key));
    private static double SumDouble(IEnumerable<JsonObject> entries, string key) => entries.Sum(entry => Double(entry, key));

    /// <summary>
    /// Bound by the stage template with {Binding}. It has no change notification, so a new list of
    /// rows is built on every ApplyMetrics call.
    /// </summary>
    private sealed class StageRow
    {
        public string Title { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public long TotalTokens { get; set; }
        public double BarValue { get; set; }
        /// <summary>
        /// Defaults to 1 so that a ProgressBar never receives a zero maximum.
        /// </summary>
        public double BarMaximum { get; set; } = 1;
        public string TotalTokensText { get; set; } = "0";
        public string InputText { get; set; } = string.Empty;
        public string OutputText { get; set; } = string.Empty;
        public string RequestsText { get; set; } = string.Empty;
    }
    /// <summary>
    /// Uses group separators in the user's culture; for example, en-US shows 1234567 as
    /// "1,234,567".
    /// </summary>
    private static string Format(long value) => value.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Always shows one decimal place; for example, 300 becomes "300.0".
    /// </summary>
    private static string FormatRate(double value) => value.ToString("N1", CultureInfo.CurrentCulture);
}
