/*
 * Drives the Flows page: it loads the Flow list from the backend, filters it locally, and runs the
 * create, edit, history, restore, enable/disable and delete dialogs. Every backend call goes
 * through CallToolAsync, which adds a timeout, turns an "error" field into an exception and can
 * tie the call to the page's lifetime. LoadAsync is the single refresh path: it replaces _flows,
 * then ApplyFilter rebuilds _visibleFlows, which is the list's source, and both try to keep the
 * Flow whose id is in _selectedFlowId selected. Each mutating action calls its tool, awaits
 * LoadAsync and writes a result line into FeedbackText, while failures go to the ErrorBar and
 * flows-page.log. Loaded creates the cancellation source and subscribes to refresh requests,
 * Unloaded cancels and unsubscribes, and most handlers check _pageLoaded first.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using VirtualKey = global::Windows.System.VirtualKey;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;

namespace ZenbeRa.Windows.Pages;

/// <summary>
/// Native human editor for the shared procedural Flow layer.
/// </summary>
public sealed partial class FlowsPage : Page
{
    /// <summary>
    /// Holds every Flow from the last successful list_flows call, in backend order. Filtering never
    /// removes items from it, and mutating actions look up refreshed view models here by FlowId.
    /// </summary>
    private readonly ObservableCollection<FlowItemViewModel> _flows = [];
    /// <summary>
    /// Holds the filtered subset that FlowsList actually displays. ApplyFilter is the only place
    /// that rebuilds it.
    /// </summary>
    private readonly ObservableCollection<FlowItemViewModel> _visibleFlows = [];
    /// <summary>
    /// Set while code changes FlowsList.SelectedItem itself. FlowsList_SelectionChanged ignores
    /// those changes, so they do not overwrite _selectedFlowId or FeedbackText.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// True between Loaded and Unloaded. Deferred callbacks, loads and dialogs check it, so nothing
    /// runs against a page that has left the tree.
    /// </summary>
    private bool _pageLoaded;
    /// <summary>
    /// Id of the Flow to keep selected across reloads and filter changes. View models are rebuilt
    /// on every load, so selection is restored by id rather than by reference.
    /// </summary>
    private string? _selectedFlowId;
    /// <summary>
    /// Together with _reloadQueued this coalesces loads. A LoadAsync call that arrives mid-load
    /// only sets the queue flag, and the running load schedules one more pass when it finishes, so
    /// three refresh clicks during one load give two loads, not four.
    /// </summary>
    private bool _isLoading;
    private bool _reloadQueued;
    /// <summary>
    /// Set when the latest load failed. UpdateEmptyState uses it to show the failure text and Retry
    /// instead of the create prompt.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Guards ShowDialogSafeAsync so this page shows at most one ContentDialog at a time.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Cancelled on Unloaded and replaced on the next Loaded. Calls made with cancelOnUnload, and
    /// the token LoadAsync captures, come from it.
    /// </summary>
    private CancellationTokenSource? _pageCts;

    /// <summary>
    /// Read on every use rather than cached, because the client can be null until the backend is
    /// available.
    /// </summary>
    private ApiClient? CurrentClient => App.Backend.Client;

    public FlowsPage()
    {
        InitializeComponent();
        // The list is bound to the filtered collection, not to _flows, so ApplyFilter controls
        // what is shown.
        FlowsList.ItemsSource = _visibleFlows;
        Loaded += FlowsPage_Loaded;
        Unloaded += FlowsPage_Unloaded;
    }

    private void FlowsPage_Loaded(object sender, RoutedEventArgs e)
    {
        _pageLoaded = true;
        // The previous source was cancelled on Unloaded, so a fresh one is needed or every
        // cancelOnUnload call would cancel at once. Disposing it here is why Unloaded only
        // cancels.
        _pageCts?.Dispose();
        _pageCts = new CancellationTokenSource();
        LogFlowInfo("Loaded", "Flows page loaded; scheduling the initial flow-list request.");
        // Removing before adding keeps a single subscription even if Loaded fires more than once
        // without an Unloaded in between.
        WorkspaceNavigation.FlowsRefreshRequested -= OnFlowsRefreshRequested;
        WorkspaceNavigation.FlowsRefreshRequested += OnFlowsRefreshRequested;
        // The initial load is queued instead of called directly, so the Loaded handler returns
        // first. The _pageLoaded check drops the load if the page unloaded before the queued
        // callback ran.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_pageLoaded) RunUi("InitialLoad", LoadAsync);
        });
    }

    private void FlowsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Cleared first, so queued callbacks and in-flight loads see the page as gone.
        _pageLoaded = false;
        LogFlowInfo("Unloaded", "Flows page unloaded.");
        WorkspaceNavigation.FlowsRefreshRequested -= OnFlowsRefreshRequested;
        // Cancel can throw ObjectDisposedException once the source has been disposed. That case
        // needs no handling because there is nothing left to cancel.
        try { _pageCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // Every async entry point that touches UI runs through RunUi, which
    // surfaces any exception in the page's own inline error bar.
    private void RunUi(string operation, Func<Task> work) =>
        CrashGuard.RunAsync($"FlowsPage.{operation}", work, ex =>
            ShowError($"Flows hit an unexpected problem ({operation}). {ex.Message}"));

    /// <summary>
    /// Calls a backend tool with a time budget, surfaces backend-reported
    /// errors as exceptions, and optionally ties the call to this page's
    /// lifetime so nothing outlives navigation.
    /// </summary>
    private async Task<JsonNode?> CallToolAsync(
        string name,
        object arguments,
        int timeoutSeconds = 30,
        bool cancelOnUnload = false)
    {
        // A missing client fails fast with a message the user can read, instead of a null
        // reference.
        var client = CurrentClient ?? throw new InvalidOperationException(
            "The backend API is not available yet. Start or repair the backend, then try again.");
        // Without cancelOnUnload the call only gets the timeout. With it, leaving the page also
        // cancels the call through the linked source.
        var pageToken = cancelOnUnload ? _pageCts?.Token ?? CancellationToken.None : CancellationToken.None;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(pageToken);
        // The linked token fires after timeoutSeconds even if the page token never cancels; with
        // the default that is after 30 seconds.
        linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            var result = await WorkspaceTools.CallAsync(client, name, arguments, linked.Token);
            // A response like {"error": "Flow not found"} becomes an exception carrying that text,
            // so callers handle backend-reported and transport failures in the same catch. An
            // error field that is not a non-blank string is passed through as a normal result.
            if (result is JsonObject obj
                && obj["error"] is JsonValue err
                && err.TryGetValue<string>(out var message)
                && !string.IsNullOrWhiteSpace(message))
            {
                throw new InvalidOperationException(message);
            }

            // The result may be null or any JSON shape; each caller checks for the shape it needs.
            return result;
        }
        catch (OperationCanceledException) when (!pageToken.IsCancellationRequested)
        {
            // Cancellation that did not come from the page token must be the timeout, so it is
            // rethrown as a TimeoutException naming the tool and its budget. Cancellation caused
            // by the page propagates unchanged as OperationCanceledException.
            throw new TimeoutException(
                $"The backend did not answer '{name}' within {timeoutSeconds} seconds. It may be busy; try again.");
        }
    }

    private void OnFlowsRefreshRequested()
    {
        // The refresh event may be raised from any thread, so the load is marshalled onto the UI
        // thread. A request that arrives mid-load is queued by LoadAsync for one follow-up pass.
        // The task is discarded because LoadAsync catches its own non-fatal errors.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_pageLoaded) _ = LoadAsync();
        });
    }

    /// <summary>
    /// Shared by the toolbar Refresh button, the error bar's Retry button and the empty state's Try
    /// again button.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) =>
        RunUi("Refresh", LoadAsync);

    private void Visibility_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored before Loaded. Show disabled changes the include_disabled argument, so unlike
        // the text filter it needs a new backend request.
        if (!_pageLoaded) return;
        RunUi("ShowDisabledChanged", LoadAsync);
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_pageLoaded) return;
        // Filtering works only on the loaded _flows and makes no backend call.
        CrashGuard.Run("FlowsPage.Filter", () => ApplyFilter(),
            ex => ShowError($"Could not filter Flows. {ex.Message}"));
    }

    private async Task LoadAsync()
    {
        // LoadAsync touches XAML, so a call from another thread posts itself to the UI thread and
        // returns at once. The returned task does not wait for that posted load.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => RunUi("Load", LoadAsync));
            return;
        }

        if (!_pageLoaded) return;
        if (_isLoading)
        {
            // Coalesces with the running load; its finally block starts one follow-up pass.
            _reloadQueued = true;
            return;
        }
        if (CurrentClient is null)
        {
            // Without a client the rows already shown stay visible. The empty state shows the
            // failure text only if nothing was visible.
            _loadFailed = true;
            ShowError("The backend API is not available yet. Start or repair the backend, then refresh Flows.");
            SetCountText("Backend unavailable");
            UpdateEmptyState(_visibleFlows.Count);
            return;
        }

        // Set before the first await, so calls that arrive during the request take the queueing
        // branch above.
        _isLoading = true;
        // Captured now, so the check after the await tests this page session's token even if
        // _pageCts is replaced.
        var token = _pageCts?.Token ?? CancellationToken.None;
        try
        {
            SetCountText("Loading Flows…");
            LogFlowInfo("LoadAsync", "Requesting list_flows for stack '" + WorkspaceTools.DefaultGroup + "'.");
            // Requests up to 500 Flows of the default group, tied to the page lifetime with a
            // 25-second budget.
            var result = await CallToolAsync("list_flows", new
            {
                group_id = WorkspaceTools.DefaultGroup,
                include_disabled = IncludeDisabledBox?.IsChecked == true,
                limit = 500,
            }, timeoutSeconds: 25, cancelOnUnload: true);

            // The page can unload while the request is in flight; in that case stop here without
            // touching the UI.
            if (!_pageLoaded || token.IsCancellationRequested) return;

            // Saved before the list is replaced, because ApplyFilter below may clear
            // _selectedFlowId when that Flow is filtered out.
            var previousId = _selectedFlowId;
            var incoming = new List<FlowItemViewModel>();
            var skipped = 0;
            // Only an object with a flows array is accepted; anything else fails the whole load.
            // Within the array, non-object rows and rows without a non-blank flow_id count as
            // skipped. For example, 10 rows with 2 missing ids load 8 and report 2 skipped.
            if (result is JsonObject obj
                && obj["flows"] is JsonArray flows)
            {
                foreach (var row in flows)
                {
                    try
                    {
                        if (row is not JsonObject item)
                        {
                            skipped++;
                            continue;
                        }
                        var flowId = ReadString(item, "flow_id");
                        if (string.IsNullOrWhiteSpace(flowId))
                        {
                            skipped++;
                            continue;
                        }
                        // Missing or mistyped fields fall back through the Read helpers, so a bare
                        // row shows as Untitled Flow, version 1, enabled, in the default group.
                        incoming.Add(new FlowItemViewModel
                        {
                            FlowId = flowId,
                            Name = ReadString(item, "name", "Untitled Flow"),
                            Purpose = ReadString(item, "purpose"),
                            Procedure = ReadString(item, "procedure"),
                            Note = ReadString(item, "note"),
                            GroupId = ReadString(item, "group_id", WorkspaceTools.DefaultGroup),
                            Version = ReadInt(item, "version", 1),
                            Enabled = ReadBool(item, "enabled", true),
                        });
                    }
                    catch (Exception ex) when (!CrashGuard.IsFatal(ex))
                    {
                        // One malformed row must not take down the dashboard.
                        skipped++;
                        LogFlowError("LoadAsync (row)", ex);
                    }
                }
            }
            else
            {
                throw new InvalidDataException(
                    "The backend returned an unexpected response for list_flows (no 'flows' list).");
            }

            // Selection is cleared before the collection is emptied, with change events
            // suppressed. This keeps the clear from resetting _selectedFlowId through the
            // SelectionChanged handler.
            _changingSelection = true;
            try
            {
                FlowsList.SelectedItem = null;
                _flows.Clear();
                foreach (var flow in incoming)
                    _flows.Add(flow);
            }
            finally
            {
                _changingSelection = false;
            }

            // Cleared before ApplyFilter, which calls UpdateEmptyState, so an empty but successful
            // result shows the create prompt rather than the failure text.
            _loadFailed = false;
            LogFlowInfo(
                "LoadAsync",
                $"Received {incoming.Count} current Flow records ({skipped} skipped).");
            // Rebuilds the visible list, the empty state and the count for the current filter
            // text.
            var visible = ApplyFilter();

            // Reselects the previously selected Flow if it survived both the reload and the
            // filter. Otherwise nothing stays selected and the default hint returns.
            var selected = visible.FirstOrDefault(flow => flow.FlowId == previousId);
            _changingSelection = true;
            try { FlowsList.SelectedItem = selected; }
            finally { _changingSelection = false; }
            _selectedFlowId = selected?.FlowId;
            UpdateEmptyState(visible.Count);
            // Uses the same wording as ApplyFilter. For example, 12 loaded Flows with 3 matching
            // the filter read "3 of 12 Flow(s)".
            SetCountText(FilterBox.Text.Trim().Length == 0
                ? $"{_flows.Count} Flow(s) in {WorkspaceTools.DefaultGroup}"
                : $"{visible.Count} of {_flows.Count} Flow(s)");
            FeedbackText.Text = selected is null
                ? "Double-click a Flow to edit, or right-click for actions."
                : $"Selected: {selected.Name} · v{selected.Version}";
            // A clean load also closes any earlier error, including one left by a previous failed
            // load.
            if (skipped > 0)
                ShowError($"{skipped} Flow record(s) could not be read and were skipped. See flows-page.log.");
            else
                HideError();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Page left — nothing to show.
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            // Any non-fatal failure, such as a timeout, a backend error or a bad response shape,
            // keeps the rows already shown and marks the load as failed for the empty state.
            // UpdateEmptyState is wrapped, so a problem there cannot escape this catch.
            LogFlowError("LoadAsync", ex);
            _loadFailed = true;
            // Timeout messages are already complete sentences, so only other errors get the
            // prefix.
            ShowError(ex is TimeoutException
                ? ex.Message
                : $"Could not load Flows. {ex.Message}");
            SetCountText("Unable to load Flows");
            CrashGuard.Run("FlowsPage.LoadAsync (empty state)",
                () => UpdateEmptyState(_visibleFlows.Count));
        }
        finally
        {
            // Runs on success, on failure and on page cancel, so _isLoading is never left set. A
            // queued reload is posted rather than called, so it starts after this load has fully
            // finished, and it is dropped if the page has unloaded.
            _isLoading = false;
            if (_reloadQueued && _pageLoaded)
            {
                _reloadQueued = false;
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_pageLoaded) RunUi("QueuedReload", LoadAsync);
                });
            }
        }
    }

    private void SetCountText(string text)
    {
        if (CountText is not null) CountText.Text = text;
    }

    private List<FlowItemViewModel> ApplyFilter()
    {
        // Trimmed, so a filter of only spaces means no filter.
        var query = FilterBox?.Text?.Trim() ?? string.Empty;
        // Matches a case-insensitive substring in the current culture across name, purpose,
        // procedure and note. For example, "  deploy " becomes "deploy" and matches a Flow named
        // "Deploy site" as well as one whose note mentions deployment.
        var filtered = _flows
            .Where(flow => query.Length == 0
                || flow.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || flow.Purpose.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || flow.Procedure.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || flow.Note.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        var selectedId = _selectedFlowId;
        // Selection is dropped before Clear and set again after the refill, with SelectionChanged
        // suppressed throughout, so a rebuild is never read as the user deselecting.
        _changingSelection = true;
        FlowsList.SelectedItem = null;
        _visibleFlows.Clear();
        foreach (var flow in filtered)
            _visibleFlows.Add(flow);
        // If the selected Flow is filtered out, _selectedFlowId becomes null, so clearing the
        // filter later does not bring that selection back.
        var selected = filtered.FirstOrDefault(flow => flow.FlowId == selectedId);
        FlowsList.SelectedItem = selected;
        _changingSelection = false;
        _selectedFlowId = selected?.FlowId;

        // The empty state and the count follow the filtered count, not the total.
        UpdateEmptyState(filtered.Count);
        if (CountText is not null)
        {
            CountText.Text = query.Length == 0
                ? $"{_flows.Count} Flow(s) in {WorkspaceTools.DefaultGroup}"
                : $"{filtered.Count} of {_flows.Count} Flow(s)";
        }

        return filtered;
    }

    private void UpdateEmptyState(int visibleCount)
    {
        // Whether a filter is active decides between the two messages that are not about a
        // failure.
        var filtering = (FilterBox?.Text?.Trim() ?? string.Empty).Length > 0;
        var showEmpty = visibleCount == 0;

        // The list and the empty panel share a grid row, so exactly one of them is visible.
        if (FlowsList is not null)
            FlowsList.Visibility = showEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (EmptyStatePanel is not null)
            EmptyStatePanel.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;

        // The failure text needs both an empty list and a failed last load, so a failed reload
        // that still has rows shows only the error bar. For example, visibleCount 0 with
        // _loadFailed true shows "Flows could not be loaded" with Retry visible and Create hidden.
        // After a good load with filter "xyz" it shows "No matching Flows" with Create.
        var failed = showEmpty && _loadFailed;
        if (EmptyTitleText is not null)
        {
            EmptyTitleText.Text = failed
                ? "Flows could not be loaded"
                : filtering ? "No matching Flows" : "No Flows yet";
        }
        if (EmptyDescriptionText is not null)
        {
            EmptyDescriptionText.Text = failed
                ? "The backend did not return your Flows. Your data is unchanged. Check that the backend is running, then try again."
                : filtering
                    ? "Try another search, or clear the filter to see all Flows."
                    : "Reusable procedures created by the Flow Model will appear here. Create a Flow manually to get started.";
        }
        if (EmptyRetryButton is not null)
        {
            EmptyRetryButton.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        }
        if (EmptyCreateButton is not null)
        {
            EmptyCreateButton.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void FlowsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only changes made by the user reach the body; changes made in code are filtered out by
        // _changingSelection.
        if (_changingSelection || !_pageLoaded) return;
        if (FlowsList.SelectedItem is FlowItemViewModel flow)
        {
            // Remembering the id keeps this Flow selected across later reloads.
            _selectedFlowId = flow.FlowId;
            FeedbackText.Text = $"Selected: {flow.Name} · v{flow.Version} · {(flow.Enabled ? "Enabled" : "Disabled")}";
        }
        else
        {
            _selectedFlowId = null;
            FeedbackText.Text = "Double-click a Flow to edit, or right-click for actions.";
        }
    }

    private void FlowsList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Marked handled, so the double tap does not bubble further up the tree.
        e.Handled = true;
        // The row that was hit is preferred over SelectedItem, since a double tap can land on a
        // row that is not the current selection. The fallback covers taps whose source is not
        // inside an item container.
        var flow = GetFlowFromHit(e.OriginalSource as DependencyObject)
            ?? FlowsList.SelectedItem as FlowItemViewModel;
        if (flow is not null)
        {
            RunUi("Edit", () => ShowEditorAsync(flow));
        }
    }

    /// <summary>
    /// Any failure while building or showing the menu goes to the error bar instead of escaping the
    /// handler.
    /// </summary>
    private void FlowsList_RightTapped(object sender, RightTappedRoutedEventArgs e) =>
        CrashGuard.Run("FlowsPage.ContextMenu", () => ShowContextMenu(e),
            ex => ShowError($"Could not open the Flow menu. {ex.Message}"));

    private void ShowContextMenu(RightTappedRoutedEventArgs e)
    {
        // The row under the pointer wins over the current selection. A tap on empty space with
        // nothing selected shows no menu.
        var flow = GetFlowFromHit(e.OriginalSource as DependencyObject)
            ?? FlowsList.SelectedItem as FlowItemViewModel;
        if (flow is null) return;

        // The row is selected with changes suppressed, so FeedbackText and _selectedFlowId are set
        // by hand below rather than by SelectionChanged.
        _changingSelection = true;
        FlowsList.SelectedItem = flow;
        _changingSelection = false;
        _selectedFlowId = flow.FlowId;
        FeedbackText.Text = $"Selected: {flow.Name} · v{flow.Version}";

        // Each item's handler captures this view model, so every action targets the Flow as it was
        // when the menu opened, even if a reload replaces the list in the meantime.
        var menu = new MenuFlyout();
        var edit = new MenuFlyoutItem { Text = "Edit Flow" };
        edit.Click += (_, _) => RunUi("Edit", () => ShowEditorAsync(flow));
        menu.Items.Add(edit);

        var history = new MenuFlyoutItem { Text = "Version History" };
        history.Click += (_, _) => RunUi("History", () => ShowVersionsAsync(flow));
        menu.Items.Add(history);

        menu.Items.Add(new MenuFlyoutSeparator());

        // The label follows the current state, so an enabled Flow offers Disable.
        var toggle = new MenuFlyoutItem { Text = flow.Enabled ? "Disable" : "Enable" };
        toggle.Click += (_, _) => RunUi("Toggle", () => ToggleEnabledAsync(flow));
        menu.Items.Add(toggle);

        var delete = new MenuFlyoutItem { Text = "Delete Flow…" };
        delete.Click += (_, _) => RunUi("Delete", () => DeleteFlowAsync(flow));
        menu.Items.Add(delete);

        // Shown at the pointer position relative to the list, and marked handled so the event does
        // not bubble further.
        menu.ShowAt(FlowsList, e.GetPosition(FlowsList));
        e.Handled = true;
    }

    private void FlowsList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter with a Flow selected opens the editor; other keys keep the list's default
        // handling.
        if (e.Key != VirtualKey.Enter || FlowsList.SelectedItem is not FlowItemViewModel flow)
            return;
        e.Handled = true;
        RunUi("Edit", () => ShowEditorAsync(flow));
    }

    private static FlowItemViewModel? GetFlowFromHit(DependencyObject? source)
    {
        // Starts from the element actually hit, often a TextBlock inside the item template, and
        // climbs parents until it finds a ListViewItem whose content is a Flow. It returns null
        // once it passes the root.
        while (source is not null)
        {
            if (source is ListViewItem item && item.Content is FlowItemViewModel flow)
                return flow;
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// With no argument the editor opens in create mode.
    /// </summary>
    private void NewFlow_Click(object sender, RoutedEventArgs e) =>
        RunUi("NewFlow", () => ShowEditorAsync());

    private async Task<ContentDialogResult> ShowDialogSafeAsync(ContentDialog dialog)
    {
        // Returns None, which every caller treats as cancel, when this page already has a dialog
        // open, has unloaded, or has no XamlRoot to host one.
        if (_dialogOpen || !_pageLoaded || XamlRoot is null)
            return ContentDialogResult.None;

        _dialogOpen = true;
        try
        {
            // Assigned again here, so a dialog built before the page had a XamlRoot still attaches
            // to it.
            dialog.XamlRoot = XamlRoot;
            return await dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or InvalidOperationException)
        {
            // WinUI refuses to open a second dialog at the same time.
            LogFlowError("ShowDialog", ex);
            // A refusal is reported in the error bar and returned as None, so the calling action
            // simply stops.
            ShowError("Another dialog is already open. Close it and try again.");
            return ContentDialogResult.None;
        }
        finally
        {
            // Always cleared, even after a failure, so one failed dialog cannot block every later
            // one.
            _dialogOpen = false;
        }
    }

    private async Task ShowEditorAsync(FlowItemViewModel? initialFlow = null)
    {
        // Checked up front, so the user is not asked to type a Flow that cannot be saved.
        if (CurrentClient is null)
        {
            ShowError("The backend API is not available yet. Start or repair the backend, then try again.");
            return;
        }

        // flow is null in create mode. After a History visit it is replaced by the refreshed view
        // model, so the next save sends the new version.
        var flow = initialFlow;
        // State survives dialog re-opens.
        var draftName = flow?.Name ?? string.Empty;
        var draftPurpose = flow?.Purpose ?? string.Empty;
        var draftProcedure = flow?.Procedure ?? string.Empty;
        var draftNote = flow?.Note ?? string.Empty;
        // Carries a save failure into the next dialog's validation text.
        string? draftError = null;

        // Each pass builds a new dialog with new controls filled from the drafts. The loop ends on
        // Cancel, on a dismissed or refused dialog, on a successful save, or when the page unloads
        // after a failed save.
        while (true)
        {
            // MaxLength 200 stops typing past the limit that is checked on submit; the other boxes
            // rely on that check alone.
            var nameBox = new TextBox { Header = "Name", PlaceholderText = "A clear name for this reusable procedure", MaxLength = 200, Text = draftName };
            var purposeBox = new TextBox { Header = "Purpose — when / why to use this Flow", PlaceholderText = "Describe when it should be used and the intended outcome.", Text = draftPurpose, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72, MaxHeight = 130, VerticalContentAlignment = VerticalAlignment.Top };
            var procedureBox = new TextBox { Header = "Procedure", PlaceholderText = "1. Gather the required inputs…\n2. Review…\n3. Produce the result…", Text = draftProcedure, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, MaxHeight = 360, VerticalContentAlignment = VerticalAlignment.Top };
            var noteBox = new TextBox { Header = "Note (optional)", PlaceholderText = "Constraints, caveats, or examples", Text = draftNote, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 150, VerticalContentAlignment = VerticalAlignment.Top };
            var validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.9, Visibility = Visibility.Collapsed };
            // Shows the last save error when the dialog reopens after a failure.
            if (!string.IsNullOrWhiteSpace(draftError))
            {
                validation.Text = draftError;
                validation.Visibility = Visibility.Visible;
            }

            var panel = new StackPanel { Spacing = 12, MinWidth = 620 };
            // Create mode and edit mode differ only in this text, the title, the button labels,
            // the id line and the History button.
            panel.Children.Add(new TextBlock { Text = flow is null ? "Create a reusable, versioned procedure. Name, purpose, and procedure are required." : $"Saving creates a new immutable version of {flow.Name}.", TextWrapping = TextWrapping.Wrap, Opacity = 0.72 });
            panel.Children.Add(nameBox);
            panel.Children.Add(purposeBox);
            panel.Children.Add(procedureBox);
            panel.Children.Add(noteBox);
            if (flow is not null)
            {
                panel.Children.Add(new TextBlock { Text = $"Flow ID: {flow.FlowId} · Current version: {flow.Version}", FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap });
            }
            panel.Children.Add(validation);

            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 650 };
            // An empty SecondaryButtonText hides the History button, so create mode never returns
            // a secondary result.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = flow is null ? "New Flow" : "Edit Flow",
                Content = scroll,
                PrimaryButtonText = flow is null ? "Create Flow" : "Save New Version",
                SecondaryButtonText = flow is null ? string.Empty : "History",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Validation runs inside the click handler. Setting args.Cancel keeps the dialog open
            // with the message shown, so an invalid form never returns Primary.
            dialog.PrimaryButtonClick += (_, args) =>
            {
                if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(purposeBox.Text) || string.IsNullOrWhiteSpace(procedureBox.Text))
                {
                    args.Cancel = true;
                    validation.Text = "Flow name, purpose, and procedure are required.";
                    validation.Visibility = Visibility.Visible;
                    return;
                }
                // Lengths are measured after trimming, to match what is sent. For example, a
                // procedure of 8,001 characters after trimming is rejected, while 8,000 passes.
                if (nameBox.Text.Trim().Length > 200 || purposeBox.Text.Trim().Length > 2000 || procedureBox.Text.Trim().Length > 8000 || noteBox.Text.Trim().Length > 4000)
                {
                    args.Cancel = true;
                    validation.Text = "Maximum lengths: name 200, purpose 2,000, procedure 8,000, note 4,000 characters.";
                    validation.Visibility = Visibility.Visible;
                }
            };

            // None here can mean Cancel, Escape or a refused dialog; all of them reach the return
            // below.
            var result = await ShowDialogSafeAsync(dialog);
            // Preserve whatever the user had typed for a potential re-open.
            draftName = nameBox.Text;
            draftPurpose = purposeBox.Text;
            draftProcedure = procedureBox.Text;
            draftNote = noteBox.Text;
            draftError = null;

            // For History, the edit dialog closes, the history dialog runs, and then the editor
            // reopens with the drafts intact. The Flow is looked up again in the reloaded list, so
            // a restore done in History changes the version that is shown and sent.
            if (result == ContentDialogResult.Secondary && flow is not null)
            {
                await ShowVersionsAsync(flow);
                flow = _flows.FirstOrDefault(item => item.FlowId == flow.FlowId) ?? flow;
                continue;
            }
            if (result != ContentDialogResult.Primary) return;

            try
            {
                // Edits keep the Flow's own group; new Flows go to the default group.
                var group = flow?.GroupId ?? WorkspaceTools.DefaultGroup;
                // For a new Flow, flow_id and expected_version are null. For an edit they carry
                // the id and the version the editor showed, and enabled keeps the current state.
                // The save gets 60 seconds and is not cancelled by leaving the page.
                var json = await CallToolAsync("save_flow", new
                {
                    name = draftName.Trim(),
                    purpose = draftPurpose.Trim(),
                    procedure = draftProcedure.Trim(),
                    note = draftNote.Trim(),
                    flow_id = flow?.FlowId,
                    group_id = group,
                    expected_version = flow?.Version,
                    source = "human",
                    enabled = flow?.Enabled ?? true,
                }, timeoutSeconds: 60);
                // If the response has no flow_id, the known id is used instead. For a new Flow
                // that leaves an empty id, which matches nothing.
                var savedId = ReadString(json, "flow_id", flow?.FlowId ?? string.Empty);
                // Set before the reload, so LoadAsync's restore-by-id selects the saved Flow.
                _selectedFlowId = savedId;
                await LoadAsync();
                // Looked up in the full list after the reload and selected with changes
                // suppressed, so the SelectionChanged text does not replace the saved message
                // below.
                var savedFlow = _flows.FirstOrDefault(item => item.FlowId == savedId);
                if (savedFlow is not null && _pageLoaded)
                {
                    _selectedFlowId = savedFlow.FlowId;
                    _changingSelection = true;
                    try { FlowsList.SelectedItem = savedFlow; }
                    finally { _changingSelection = false; }
                }
                FeedbackText.Text = "Flow saved. Previous versions are preserved in local knowledge.";
                HideError();
                return;
            }
            catch (Exception ex) when (!CrashGuard.IsFatal(ex))
            {
                // Reopen the dialog with everything typed and a clear inline error.
                LogFlowError("SaveFlow", ex);
                // The editor reopens with all drafts kept and the error shown both inline and in
                // the error bar. If the page has gone, the loop stops instead.
                draftError = ex.Message;
                ShowError(ex.Message);
                if (!_pageLoaded) return;
                continue;
            }
        }
    }

    private async Task ShowVersionsAsync(FlowItemViewModel initialFlow)
    {
        if (CurrentClient is null)
        {
            ShowError("The backend API is not available yet. Start or repair the backend, then try again.");
            return;
        }

        // Each pass fetches the history and shows it; after a restore it reloads and shows the
        // history again. Done, a failed fetch or a failed restore ends the loop.
        var flow = initialFlow;
        while (true)
        {
            JsonArray versions;
            try
            {
                // A response without a versions array is treated as an empty history rather than
                // an error. This call uses the default 30-second budget and is not tied to the
                // page lifetime.
                versions = (await CallToolAsync("list_flow_versions", new
                {
                    flow_id = flow.FlowId,
                    group_id = flow.GroupId,
                }) as JsonObject)?["versions"] as JsonArray ?? new JsonArray();
            }
            catch (Exception ex) when (!CrashGuard.IsFatal(ex))
            {
                LogFlowError("ListVersions", ex);
                ShowError(ex.Message);
                return;
            }

            var list = new StackPanel { Spacing = 10, MinWidth = 620 };
            if (versions.Count == 0)
            {
                list.Children.Add(new TextBlock { Text = "No version history was returned.", Opacity = 0.7 });
            }

            // Written by a Restore click and read after the dialog closes. It stays null if the
            // user closes the dialog with Done.
            int? restoreVersion = null;
            // Declared before the rows are built, so their click handlers can close the dialog. It
            // is assigned once the dialog exists, before the dialog is shown.
            ContentDialog? historyDialogRef = null;
            foreach (var node in versions)
            {
                // Non-object entries are skipped. Missing fields fall back, so an entry without a
                // version reads as v1 and one without a current flag as not current.
                if (node is not JsonObject version) continue;
                var versionNumber = ReadInt(version, "version", 1);
                var current = ReadBool(version, "current");
                var name = ReadString(version, "name", flow.Name);
                var purpose = ReadString(version, "purpose");
                var procedure = ReadString(version, "procedure");
                var note = ReadString(version, "note");

                var row = new Border
                {
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(70, 128, 128, 128)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 2),
                };

                var grid = new Grid { ColumnSpacing = 12 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var meta = new StackPanel { Spacing = 5 };
                var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                top.Children.Add(new TextBlock { Text = $"v{versionNumber}", FontWeight = FontWeights.SemiBold });
                if (current)
                {
                    top.Children.Add(new TextBlock { Text = "Current", Opacity = 0.7, FontSize = 12 });
                }
                meta.Children.Add(top);
                meta.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrWhiteSpace(purpose))
                {
                    meta.Children.Add(new TextBlock { Text = purpose, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
                }
                meta.Children.Add(new TextBlock { Text = procedure, TextWrapping = TextWrapping.Wrap, MaxLines = 5 });
                if (!string.IsNullOrWhiteSpace(note))
                {
                    meta.Children.Add(new TextBlock { Text = $"Note: {note}", Opacity = 0.65, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
                }
                grid.Children.Add(meta);

                if (current)
                {
                    // The Current version has no Restore action.
                    var currentLabel = new TextBlock
                    {
                        Text = "Current",
                        Opacity = 0.68,
                        VerticalAlignment = VerticalAlignment.Top,
                    };
                    Grid.SetColumn(currentLabel, 1);
                    grid.Children.Add(currentLabel);
                }
                else
                {
                    // The handler captures versionNumber from this iteration, so each button
                    // restores its own version.
                    var restore = new Button { Content = "Restore", VerticalAlignment = VerticalAlignment.Top, Tag = versionNumber };
                    restore.Click += (_, _) =>
                    {
                        restoreVersion = versionNumber;
                    };
                    Grid.SetColumn(restore, 1);
                    grid.Children.Add(restore);
                }

                row.Child = grid;
                // Any button in the row closes the history dialog.
                foreach (var historyButton in grid.Children.OfType<Button>())
                {
                    // Hiding completes ShowDialogSafeAsync below. The restore target is recorded
                    // by the other click handler on the same button.
                    historyButton.Click += (_, _) => historyDialogRef?.Hide();
                }
                list.Children.Add(row);
            }

            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520 };
            var historyDialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = $"Flow history — {flow.Name}",
                Content = scroll,
                CloseButtonText = "Done",
                DefaultButton = ContentDialogButton.Close,
            };
            historyDialogRef = historyDialog;

            // The dialog result is ignored; whether Restore was clicked is read from
            // restoreVersion.
            await ShowDialogSafeAsync(historyDialog);
            // Done, a refused dialog or an unloaded page ends here without any backend call.
            if (restoreVersion is not { } restoreTarget || !_pageLoaded) return;

            try
            {
                // source marks the new version as a human restore; the call gets 60 seconds.
                await CallToolAsync("restore_flow_version", new
                {
                    flow_id = flow.FlowId,
                    version = restoreTarget,
                    group_id = flow.GroupId,
                    source = "human_restore",
                }, timeoutSeconds: 60);
                await LoadAsync();
                // The refreshed view model is used for the next pass, which fetches the history
                // again.
                flow = _flows.FirstOrDefault(item => item.FlowId == flow.FlowId) ?? flow;
                FeedbackText.Text = $"Restored v{restoreTarget} into the current version history.";
                HideError();
            }
            catch (Exception ex) when (!CrashGuard.IsFatal(ex))
            {
                LogFlowError("RestoreVersion", ex);
                ShowError(ex.Message);
                return;
            }
        }
    }

    private async Task ToggleEnabledAsync(FlowItemViewModel flow)
    {
        if (CurrentClient is null)
        {
            ShowError("The backend API is not available yet. Start or repair the backend, then try again.");
            return;
        }

        try
        {
            // Requests the opposite of the state this view model holds. The call gets 60 seconds
            // and is not tied to the page lifetime.
            await CallToolAsync("set_flow_enabled", new
            {
                flow_id = flow.FlowId,
                enabled = !flow.Enabled,
                group_id = flow.GroupId,
                source = "human",
            }, timeoutSeconds: 60);
            await LoadAsync();
            // flow is the instance from before the reload, which LoadAsync replaced rather than
            // changed, so its Enabled still holds the old state. A Flow that was enabled therefore
            // reports "disabled".
            var change = flow.Enabled ? "disabled" : "enabled";
            FeedbackText.Text = $"Flow {change} in a new immutable version.";
            HideError();
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            LogFlowError("ToggleEnabled", ex);
            ShowError(ex.Message);
        }
    }

    private async Task DeleteFlowAsync(FlowItemViewModel flow)
    {
        if (CurrentClient is null)
        {
            ShowError("The backend API is not available yet. Start or repair the backend, then try again.");
            return;
        }

        // Cancel is the default button, so pressing Enter does not delete.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete Flow?",
            Content = $"{flow.Name} and all preserved versions will be permanently deleted. This cannot be undone.",
            PrimaryButtonText = "Delete Flow",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Any result other than Primary, including a refused dialog, leaves the Flow untouched.
        if (await ShowDialogSafeAsync(confirm) != ContentDialogResult.Primary) return;

        try
        {
            await CallToolAsync("delete_flow", new
            {
                flow_id = flow.FlowId,
                group_id = flow.GroupId,
                source = "human",
            }, timeoutSeconds: 60);
            // Cleared before the reload, so no stale id is carried into the next selection
            // restore.
            _selectedFlowId = null;
            await LoadAsync();
            FeedbackText.Text = "Flow and all preserved versions deleted.";
            HideError();
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            LogFlowError("DeleteFlow", ex);
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Marshals onto the UI thread when needed so async completions that resume
    /// on a worker thread cannot touch XAML off-thread.
    /// </summary>
    private void ShowError(string message)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => ShowError(message));
            return;
        }
        // ErrorBar is null until InitializeComponent has run; a message sent before then is
        // dropped.
        if (ErrorBar is null) return;
        // A new message replaces the previous one, so only the latest error is shown.
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    private void HideError()
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(HideError);
            return;
        }
        if (ErrorBar is not null) ErrorBar.IsOpen = false;
    }

    /// <summary>
    /// Diagnostic breadcrumbs for the Flows page, written to flows-page.log.
    /// </summary>
    private static void LogFlowInfo(string operation, string message) =>
        CrashGuard.AppendLog("flows-page.log", $"{operation}: {message}");

    /// <summary>
    /// Logs the whole exception text, including its type and stack trace, not only the message.
    /// </summary>
    private static void LogFlowError(string operation, Exception exception) =>
        CrashGuard.AppendLog("flows-page.log", $"{operation}: {exception}");

    private static string ReadString(JsonNode? node, string key, string fallback = "")
    {
        try
        {
            // Returns the fallback when the node or key is missing, when the value is JSON null,
            // or when it is not a string. For example, "name": 42 yields the fallback.
            return node?[key]?.GetValue<string>() ?? fallback;
        }
        catch (InvalidOperationException)
        {
            return fallback;
        }
    }

    private static int ReadInt(JsonNode? node, string key, int fallback = 0)
    {
        try
        {
            // Any conversion failure yields the fallback. For example, "version": "3" is a string,
            // so it returns the fallback, not 3.
            return node?[key]?.GetValue<int>() ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private static bool ReadBool(JsonNode? node, string key, bool fallback = false)
    {
        try
        {
            // Uses the same pattern for booleans. A missing current flag reads as false, while
            // LoadAsync passes true as the fallback so that a missing enabled reads as enabled.
            return node?[key]?.GetValue<bool>() ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
