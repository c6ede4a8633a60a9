/*
 * Searches the backend's memory for the default group and lists the hits, either as facts and
 * passages or as entities depending on the selected mode. SearchAsync sends one tool call, maps
 * each returned row to a SearchResultViewModel and fills the results collection the list is bound
 * to. A generation counter ties each reply to the search that asked for it. Editing the query,
 * switching mode or leaving the page bumps it and empties the results, and a reply whose
 * generation, backend client or default group no longer matches is dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages
{
    public sealed partial class SearchPage : Page
    {
        /// <summary>
        /// False until a search finishes; while it is false UpdateEmptyState shows the introductory
        /// texts.
        /// </summary>
        private bool _searched;
        /// <summary>
        /// Bumped by every search and every invalidation; a reply is applied only if its generation
        /// is still the latest.
        /// </summary>
        private int _searchGeneration;
        private readonly ObservableCollection<SearchResultViewModel> _results = [];
        /// <summary>
        /// Taken again on load and at the start of each search, so a backend started after the page
        /// was made is picked up.
        /// </summary>
        private ApiClient? _client = App.Backend.Client;

        public SearchPage()
        {
            InitializeComponent();
            ResultsList.ItemsSource = _results;
            UpdateEmptyState();
            Loaded += (_, _) => _client = App.Backend.Client;
            // Leaving the page invalidates any search in flight, so its reply is discarded.
            Unloaded += (_, _) => InvalidateSearch();
        }

        private async void Search_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await SearchAsync();
        private async void QueryBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key != global::Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            await SearchAsync();
        }

        private void Clear_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            QueryBox.Text = string.Empty;
            _results.Clear();
            _searched = false;
            ResultCount.Text = string.Empty;
            ErrorBar.IsOpen = false;
            UpdateEmptyState();
            QueryBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }

        private void QueryBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) =>
            InvalidateSearch();

        private void SearchMode_Checked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
            InvalidateSearch();

        /// <summary>
        /// Runs on every query edit or mode change, so the results shown always match the current
        /// query and mode; a search still running will find a newer generation and be dropped.
        /// </summary>
        private void InvalidateSearch()
        {
            _searchGeneration++;
            _results.Clear();
            _searched = false;
            // The guard covers calls made before these elements are assigned; the counter and
            // results are updated either way.
            if (LoadingRing is null || ResultCount is null || ErrorBar is null || EmptyState is null) return;
            LoadingRing.IsActive = false;
            ResultCount.Text = string.Empty;
            ErrorBar.IsOpen = false;
            UpdateEmptyState();
        }

        private async Task SearchAsync()
        {
            var query = QueryBox.Text.Trim();
            _client = App.Backend.Client;
            // An empty query only swaps the empty-state texts; no request is sent.
            if (query.Length == 0)
            {
                EmptyTitle.Text = "Enter a search query";
                EmptyMessage.Text = "Search works best with a clear question or a few meaningful concepts.";
                EmptyState.Visibility = Visibility.Visible;
                return;
            }
            if (_client is null)
            {
                ShowError("The backend API is not available yet.");
                return;
            }

            var entities = EntitiesMode.IsChecked == true;
            var generation = ++_searchGeneration;
            // Client and group are captured before the await, so the check afterwards can tell
            // whether either changed while the call ran.
            var client = _client;
            var group = WorkspaceTools.DefaultGroup;
            LoadingRing.IsActive = true;
            ErrorBar.IsOpen = false;
            try
            {
                // Entities mode calls search_nodes and reads "nodes"; the other mode calls
                // search_memory_facts and reads "results"; both pass k = 20.
                var result = await WorkspaceTools.CallAsync(client, entities ? "search_nodes" : "search_memory_facts", new { query, group_ids = new[] { group }, k = 20 });
                if (generation != _searchGeneration || !ReferenceEquals(client, App.Backend.Client) || group != WorkspaceTools.DefaultGroup)
                    return;
                var rows = (entities ? result["nodes"] : result["results"]) as System.Text.Json.Nodes.JsonArray;
                _results.Clear();
                if (rows is not null)
                    foreach (var raw in rows)
                    {
                        // Rows that are not JSON objects are skipped.
                        if (raw is not System.Text.Json.Nodes.JsonObject row) continue;
                        var score = row["score"]?.GetValue<double>();
                        string title, detail, kind;
                        if (entities)
                        {
                            title = row["name"]?.GetValue<string>() ?? "Unnamed entity";
                            var entityKind = row["kind"]?.GetValue<string>() ?? "entity";
                            var summary = row["summary"]?.GetValue<string>() ?? string.Empty;
                            // A kind of "person" with summary "x" gives "person · x"; a blank
                            // summary gives "Entity type: person".
                            detail = string.IsNullOrWhiteSpace(summary) ? $"Entity type: {entityKind}" : $"{entityKind} · {summary}";
                            kind = "Entity";
                        }
                        else
                        {
                            kind = row["type"]?.GetValue<string>() == "passage" ? "Passage" : "Fact";
                            if (kind == "Passage")
                            {
                                title = "Memory passage";
                                detail = row["text"]?.GetValue<string>() ?? string.Empty;
                            }
                            else
                            {
                                var source = row["source"]?.GetValue<string>() ?? string.Empty;
                                var relationship = row["relation"]?.GetValue<string>() ?? string.Empty;
                                var target = row["target"]?.GetValue<string>() ?? string.Empty;
                                // Blank parts are left out, so source "A", relation "knows" and an
                                // empty target give "A  ·  knows"; the detail falls back to this
                                // title when the row has no fact text.
                                title = string.Join("  ·  ", new[] { source, relationship, target }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                detail = row["fact"]?.GetValue<string>() ?? title;
                                // A row with manual set to true is labelled a pinned fact.
                                if (row["manual"]?.GetValue<bool>() == true) kind = "Pinned fact";
                            }
                        }
                        // A score of 0.84567 is shown as "Score 0.846", a row without a score
                        // shows "Result", and a blank title becomes "Search result".
                        _results.Add(new() { Id = row["id"]?.GetValue<string>() ?? string.Empty, Kind = kind, Title = string.IsNullOrWhiteSpace(title) ? "Search result" : title, Detail = detail, Score = score is null ? "Result" : $"Score {score.Value:0.000}" });
                    }
                _searched = true;
                ResultCount.Text = $"{_results.Count} result(s)";
                UpdateEmptyState();
                // These texts are set after UpdateEmptyState, which leaves the texts alone once a
                // search has run.
                if (_results.Count == 0)
                {
                    EmptyTitle.Text = "No matching results";
                    EmptyMessage.Text = "Try different words or switch between Facts & passages and Entities.";
                }
            }
            catch (Exception exception)
            {
                // The failure of a superseded search is dropped so it cannot overwrite the state
                // of a newer one.
                if (generation != _searchGeneration) return;
                ShowError(exception.Message);
                _results.Clear(); _searched = true;
                ResultCount.Text = "Search failed";
                UpdateEmptyState();
            }
            finally
            {
                // Only the latest search turns the ring off, so an older one finishing does not
                // stop the spinner of a newer one.
                if (generation == _searchGeneration) LoadingRing.IsActive = false;
            }
        }

        private void UpdateEmptyState()
        {
            EmptyState.Visibility = _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // After a search the texts stay as the caller set them, for no results or for a
            // failure.
            if (!_searched)
            {
                EmptyTitle.Text = "Search your memory";
                EmptyMessage.Text = "Enter a question above to retrieve related facts, passages, and entities.";
            }
            else if (_results.Count > 0)
            {
                EmptyState.Visibility = Visibility.Collapsed;
            }
        }
        private void ShowError(string message) { ErrorBar.Message = message; ErrorBar.IsOpen = true; }
    }
}
