/*
 * Shows the health of a local backend by fetching its status object through the app's current API
 * client and turning the JSON into label/value rows and count cards, which are built in code. It
 * fetches the tool registry only while the raw panel is visible. Loading the page schedules a
 * refresh one dispatcher turn later, and every refresh runs through RunUi, so unhandled faults are
 * logged and shown in the error bar. A per-page cancellation source, cancelled on unload, is
 * linked with a per-request timeout, and the catch filters use it to tell an unload from a slow
 * backend. The _loading and _reloadQueued flags merge overlapping refresh requests into at most
 * one follow-up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZenbeRa.Windows.Pages;

public sealed partial class StatusPage : Page
{
    /// <summary>
    /// Created on each Loaded and cancelled on Unloaded; each request links its timeout to this
    /// token.
    /// </summary>
    private CancellationTokenSource? _pageCts;
    /// <summary>
    /// True while RefreshAsync awaits the backend; a second refresh that arrives in this window
    /// only sets _reloadQueued.
    /// </summary>
    private bool _loading;
    private bool _pageLoaded;
    /// <summary>
    /// Several refresh requests during one slow request collapse into this single flag, so the
    /// finally block runs exactly one more refresh.
    /// </summary>
    private bool _reloadQueued;
    /// <summary>
    /// Indented status JSON from the last successful refresh, cached even while the raw panel is
    /// hidden so opening the panel shows it at once.
    /// </summary>
    private string? _lastStatusJson;

    private const int StatusTimeoutSeconds = 18;
    private const int ToolRegistryTimeoutSeconds = 10;
    private static readonly JsonSerializerOptions Pretty =
        new() { WriteIndented = true };

    /// <summary>
    /// Read on every use, so a client that appears or goes away between refreshes is picked up;
    /// null is treated as offline.
    /// </summary>
    private ApiClient? CurrentClient => App.Backend.Client;

    public StatusPage()
    {
        InitializeComponent();
        Loaded += Page_Loaded;
        Unloaded += Page_Unloaded;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        _pageLoaded = true;
        // A cancelled source stays cancelled, so a page loaded again after an unload needs a fresh
        // source rather than the old one.
        _pageCts?.Dispose();
        _pageCts = new CancellationTokenSource();
        Log("Loaded", "Status page activated; scheduling a deferred refresh.");

        // Do not issue backend requests from the XAML Loaded event.  Move the
        // actual work one dispatcher turn later so the page can paint first.
        DispatcherQueue.TryEnqueue(() =>
            RunUi("InitialRefresh", RefreshAsync));
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _pageLoaded = false;

        Log("Unloaded", "Status page unloaded; cancelling in-flight requests.");

        // Cancel throws ObjectDisposedException on a disposed source; there is nothing left to
        // cancel then, so the exception is ignored.
        try
        {
            _pageCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void RunUi(string operation, Func<Task> work)
    {
        // The handler logs the full exception but raises the error bar only while the page is
        // loaded; it catches whatever RefreshAsync and RefreshRawAsync let through, such as
        // exceptions CrashGuard.IsFatal accepts.
        CrashGuard.RunAsync($"StatusPage.{operation}", work, ex =>
        {
            Log($"{operation} failed", ex.ToString());

            if (_pageLoaded)
                ShowError($"{operation} failed", ex.Message);
        });
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RunUi("Refresh", RefreshAsync);
    }

    private void RawToggle_Checked(object sender, RoutedEventArgs e)
    {
        if (RawPanel is null) return;

        RawPanel.Visibility = Visibility.Visible;

        // The cached status appears immediately, while the tools request below runs on its own
        // timeout.
        if (!string.IsNullOrWhiteSpace(_lastStatusJson))
            StatusText.Text = _lastStatusJson;

        RunUi("LoadToolRegistry", RefreshRawAsync);
    }

    private void RawToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (RawPanel is not null)
            RawPanel.Visibility = Visibility.Collapsed;
    }

    private async Task RefreshAsync()
    {
        // All flags and controls below are touched only on the UI thread, which is why they need
        // no locking; a call from another thread re-posts itself and returns.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() =>
                RunUi("Refresh", RefreshAsync));
            return;
        }

        if (!_pageLoaded)
            return;

        if (_loading)
        {
            // For example, pressing Refresh twice during an 18-second wait leads to one follow-up
            // refresh, not two.
            _reloadQueued = true;
            return;
        }

        var client = CurrentClient;
        if (client is null)
        {
            BackendPillText.Text = "Offline";
            ShowError(
                "Backend unavailable",
                "Start the local backend, then press Retry.");
            return;
        }

        _loading = true;
        BusyRing.IsActive = true;

        var outerToken = _pageCts?.Token ?? CancellationToken.None;
        // The linked token fires after 18 s or on unload, whichever comes first; the catch filters
        // below check outerToken to find out which.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(StatusTimeoutSeconds));

        try
        {
            BackendPillText.Text = "Checking…";
            CloseError();

            Log("Refresh", "Requesting GET /status.");
            var sw = Stopwatch.StartNew();
            var node = await client.GetAsync("status", timeout.Token);
            Log(
                "Refresh",
                $"GET /status completed in {sw.Elapsed.TotalMilliseconds:0} ms; response type {node.GetType().Name}.");

            // The page may have unloaded during the await; returning here still runs the finally
            // block, which clears _loading.
            if (!_pageLoaded || outerToken.IsCancellationRequested)
                return;

            var status = node as JsonObject
                ?? throw new InvalidDataException("The backend /status response was not a JSON object.");

            // A reply with a non-blank string "error" counts as a failure and ends in the generic
            // catch, which sets the pill to Error; an error value that is not a string is ignored.
            if (status["error"] is JsonValue errorValue
                && errorValue.TryGetValue<string>(out var error)
                && !string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException(error);
            }

            BackendPillText.Text = "Online";

            _lastStatusJson = ToBoundedJson(status);

            if (RawToggle.IsChecked == true)
                StatusText.Text = _lastStatusJson;

            Log("Render", "Rendering health rows and count cards.");

            RenderHealth(status);
            RenderCounts(status["counts"] as JsonObject);

            Log("Render", "Health rows and count cards rendered.");

            // The tools request is awaited while _loading is still set, so refreshes asked for
            // during it are queued as well.
            if (RawToggle.IsChecked == true)
                await RefreshRawAsync();
        }
        catch (OperationCanceledException) when (outerToken.IsCancellationRequested)
        {
            // The page token caused this cancellation, so the page is unloading; it is only logged
            // and no control is touched.
            Log("Refresh", "Status refresh cancelled because the page was unloaded.");
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation here comes from the 18-second timer in the linked source.
            BackendPillText.Text = "Slow";
            ShowError(
                "Status timed out",
                $"The backend did not answer /status within {StatusTimeoutSeconds} seconds. See status-page.log for the last completed step.");
            Log("Refresh timeout", $"GET /status exceeded {StatusTimeoutSeconds} seconds.");
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            BackendPillText.Text = "Error";
            Log("Refresh error", ex.ToString());
            ShowError("Status refresh failed", ex.Message);
        }
        finally
        {
            // Cleared on every path, early returns included, so the page cannot stay stuck in the
            // loading state.
            _loading = false;

            if (_pageLoaded)
                BusyRing.IsActive = false;

            if (_reloadQueued && _pageLoaded)
            {
                _reloadQueued = false;
                // The follow-up refresh is posted rather than awaited, so this call finishes and
                // releases _loading before the next one starts.
                DispatcherQueue.TryEnqueue(() =>
                    RunUi("QueuedRefresh", RefreshAsync));
            }
        }
    }

    private async Task RefreshRawAsync()
    {
        // Also called from RefreshAsync, so it does nothing unless the raw panel is open.
        if (!_pageLoaded || RawToggle.IsChecked != true)
            return;

        var client = CurrentClient;

        if (client is null)
        {
            ToolsText.Text = "Backend unavailable.";
            return;
        }

        var outerToken = _pageCts?.Token ?? CancellationToken.None;
        using var timeout =
            CancellationTokenSource.CreateLinkedTokenSource(outerToken);

        timeout.CancelAfter(
            TimeSpan.FromSeconds(ToolRegistryTimeoutSeconds));

        try
        {
            Log(
                "RawTools",
                "Requesting GET /tools because raw panel is visible.");

            var tools =
                await client.GetAsync("tools", timeout.Token);

            // The toggle may have been turned off during the await; in that case the stale result
            // is dropped.
            if (!_pageLoaded
                || outerToken.IsCancellationRequested
                || RawToggle.IsChecked != true)
            {
                return;
            }

            ToolsText.Text = ToBoundedJson(tools);

            Log("RawTools", "Tool registry loaded.");
        }
        catch (OperationCanceledException)
            when (outerToken.IsCancellationRequested)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            // A timeout only changes the tools box; the status pill and the error bar are left
            // alone.
            ToolsText.Text =
                $"Tool registry timed out after {ToolRegistryTimeoutSeconds} seconds. Close this panel and try again later.";

            Log(
                "RawTools timeout",
                $"GET /tools exceeded {ToolRegistryTimeoutSeconds} seconds.");
        }
        catch (Exception ex)
            when (!CrashGuard.IsFatal(ex))
        {
            ToolsText.Text =
                "Could not load tool registry: " + ex.Message;

            Log("RawTools error", ex.ToString());
        }
    }

    private void RenderHealth(JsonObject status)
    {
        // Rebuilds eight rows in a fixed order; a missing section reads as null and each value
        // falls back to its default.
        HealthRows.Children.Clear();

        var llm = status["llm"];
        var model = Read(llm, "model", "none configured");
        var llmProvider = Read(llm, "provider", "provider");
        var reachable = ReadBool(llm, "reachable");
        var listed = ReadBoolNullable(llm, "model_listed");

        // Example: provider "p", model "m1", reachable true and model_listed false give "p · m1:
        // reachable; model is not listed by the endpoint"; a missing model_listed adds nothing.
        var llmValue = model == "none configured"
            ? model
            : $"{llmProvider} · {model}: {(reachable ? "reachable" : "not reachable")}"
              + (listed == false
                    ? "; model is not listed by the endpoint"
                    : string.Empty);

        var embedding = status["embedding"];
        var embeddingValue =
            $"{Read(embedding, "model", "?")} · dim {Read(embedding, "dim", "?")}";

        var reranking = status["reranking"];
        // A missing or non-boolean "enabled" shows Off; enabled true with no other fields gives
        // "Provider · configured · 0 candidates".
        var rerankingValue = !ReadBool(reranking, "enabled")
            ? "Off"
            : $"{Read(reranking, "provider", "Provider")} · {Read(reranking, "model", "configured")} · {Read(reranking, "candidates", "0")} candidates";

        AddHealthRow("Version", Read(status, "version", "?"));
        AddHealthRow("Database", Read(status, "database", "?"));
        AddHealthRow("Databases", CompactValue(status["databases"]));
        AddHealthRow("LLM", llmValue);
        AddHealthRow("Embeddings", embeddingValue);
        AddHealthRow("Reranking", rerankingValue);
        AddHealthRow("Extraction", Read(status, "extraction_mode", "?"));
        AddHealthRow("Data directory", Read(status, "data_dir", "?"));
    }

    private void AddHealthRow(string label, string value)
    {
        // Fixed 112-pixel label column and a star-sized value column that wraps; the value text
        // can be selected for copying.
        var row = new Grid
        {
            ColumnSpacing = 16
        };

        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(112)
        });

        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        var key = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Top
        };

        var text = new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            VerticalAlignment = VerticalAlignment.Top
        };

        Grid.SetColumn(key, 0);
        Grid.SetColumn(text, 1);

        row.Children.Add(key);
        row.Children.Add(text);

        HealthRows.Children.Add(row);
    }

    private void RenderCounts(JsonObject? counts)
    {
        CountCardsPanel.Children.Clear();

        if (counts is null || counts.Count == 0)
        {
            CountCardsPanel.Children.Add(new TextBlock
            {
                Text = "No memory counts were reported by the backend.",
                Opacity = 0.7,
                Margin = new Thickness(4)
            });

            return;
        }

        // Keys are sorted case-insensitively in the current culture and only the first 40 become
        // cards; "long__term" becomes "LONG TERM" because empty pieces are dropped.
        foreach (var kv in counts
                     .OrderBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase)
                     .Take(40))
        {
            // Numbers show as their text, nested objects as JSON, and a JSON null as "0".
            var value = kv.Value?.ToString() ?? "0";
            var label = string.Join(" ",
                                    kv.Key.Split(
                                        '_',
                                        StringSplitOptions.RemoveEmptyEntries))
                                .ToUpperInvariant();

            var panel = new StackPanel
            {
                Spacing = 4
            };

            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 24,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontFamily = new FontFamily("Consolas")
            });

            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap
            });

            CountCardsPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 8, 8),
                Child = panel
            });
        }
    }

    private void ShowError(string title, string message)
    {
        // Does nothing once the page has unloaded, so late failures do not raise the bar on a page
        // that is gone.
        if (StatusErrorBar is null || !_pageLoaded)
            return;

        StatusErrorBar.Title = title;
        StatusErrorBar.Message = message;
        StatusErrorBar.IsOpen = true;
    }

    private void CloseError()
    {
        if (StatusErrorBar is not null)
            StatusErrorBar.IsOpen = false;
    }

    /// <summary>
    /// Caps text at 200,000 characters; a 250,000-character document keeps its first 200,000
    /// characters plus a marker, so a cut result may not be valid JSON.
    /// </summary>
    private static string ToBoundedJson(JsonNode node)
    {
        const int MaxCharacters = 200_000;

        var text = node.ToJsonString(Pretty);

        return text.Length <= MaxCharacters
            ? text
            : text[..MaxCharacters] + "\n… output truncated for UI safety …";
    }

    private static string CompactValue(JsonNode? node)
    {
        if (node is null) return "?";

        try
        {
            // Compact single-line JSON with default options, cut at 2,000 characters with an
            // ellipsis.
            var text = node.ToJsonString(null);
            return text.Length <= 2_000 ? text : text[..2_000] + "…";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Converts any value with ToString, so a string comes out without quotes and a number such as
    /// dim 384 as "384"; a missing, blank or non-indexable node returns the fallback.
    /// </summary>
    private static string Read(
        JsonNode? node,
        string key,
        string fallback = "?")
    {
        try
        {
            var value = node?[key]?.ToString();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Only a real JSON boolean counts; the string "true" makes GetValue throw and so reads as
    /// false.
    /// </summary>
    private static bool ReadBool(JsonNode? node, string key)
    {
        try
        {
            return node?[key]?.GetValue<bool>() ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing key, so RenderHealth can warn only when model_listed is
    /// explicitly false.
    /// </summary>
    private static bool? ReadBoolNullable(JsonNode? node, string key)
    {
        try
        {
            return node?[key]?.GetValue<bool>();
        }
        catch
        {
            return null;
        }
    }

    private static void Log(string stage, string message)
    {
        // Each entry is the stage, a colon, then the message, written to status-page.log, the file
        // named in the timeout message.
        CrashGuard.AppendLog("status-page.log", stage + ": " + message);
    }
}
