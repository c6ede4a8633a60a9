/*
 * Runs a two-pane page: the left lists cron jobs fetched from the backend, and the right edits one
 * job or creates a new one, followed by a stack-wide run history. Every job load fetches the saved
 * Scripts and Plays first, so the editor's target box can be filled, and then reselects the
 * previously selected job by id. A two-second timer polls the job list to refresh listener and run
 * progress, and a run that finishes triggers a history reload. Guard flags stop overlapping async
 * calls and programmatic UI changes from re-entering handlers. The captured client, the group and
 * the request counters let late responses be dropped once the backend, group or page has changed.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages;

public sealed partial class CronJobsPage : Page
{
    /// <summary>
    /// The full, unfiltered job list. ApplyFilter replaces the ListView's ItemsSource with a
    /// filtered copy, so lookups by job id always go through this collection.
    /// </summary>
    private readonly ObservableCollection<CronJobViewModel> _jobs = [];
    /// <summary>
    /// Scripts and Plays from the last LoadTargetsAsync, tagged with type "script" or "ragscript";
    /// RefreshTargetChoices filters them by the type chosen in the editor.
    /// </summary>
    private readonly List<CronTargetOption> _targets = [];
    /// <summary>
    /// Set while code changes the JobsList selection, so JobsList_SelectionChanged does not reload
    /// the editor a second time.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// Set while ShowJob or NewEditor sets the target type, so TargetTypeBox_SelectionChanged does
    /// not reset the targets or clear event mode.
    /// </summary>
    private bool _changingTargetType;
    /// <summary>
    /// True during save, run, delete and toggle requests; it blocks most handlers and the progress
    /// poll.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Id of the job shown in the editor. Null or blank means new-job mode, which makes Save_Click
    /// create instead of update and turns off the job-only buttons.
    /// </summary>
    private string? _selectedJobId;
    /// <summary>
    /// Requests compare against this by reference to tell whether the backend client has been
    /// replaced while they were awaiting.
    /// </summary>
    private ApiClient? _client = App.Backend.Client;
    private readonly DispatcherTimer _listenerTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Keeps a slow poll from overlapping the next timer tick.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// False after Unloaded; async continuations check it before they touch the UI.
    /// </summary>
    private bool _pageLoaded;
    /// <summary>
    /// Makes a LoadAsync call that arrives while another load is running return at once without
    /// reloading.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Bumped on each enable toggle. A poll snapshots it and discards its response if a toggle
    /// happened meanwhile, so older state cannot overwrite the toggle's result.
    /// </summary>
    private int _toggleRevision;
    /// <summary>
    /// Incremented by each history load and on unload; only the request matching the latest number
    /// applies its results.
    /// </summary>
    private int _historyRequest;
    /// <summary>
    /// Allows only one run-detail request and dialog at a time.
    /// </summary>
    private bool _openingHistory;
    /// <summary>
    /// The run started by Run now, with its own run id, group and client, so Stop can name that
    /// exact run before polling reports it as active. It is cleared as soon as the run request
    /// returns.
    /// </summary>
    private (string JobId, string RunId, string Group, ApiClient Client)? _manualRun;
    /// <summary>
    /// Prevents duplicate stop requests and keeps Stop disabled while one is in flight.
    /// </summary>
    private bool _sendingStop;

    public CronJobsPage()
    {
        InitializeComponent();
        JobsList.ItemsSource = _jobs;
        // The client is read again on Loaded because the backend may have changed while the page
        // was away. The timer starts only after the first load, and only if the page was not
        // unloaded during those awaits.
        Loaded += async (_, _) =>
        {
            _pageLoaded = true;
            App.Backend.StateChanged += Backend_StateChanged;
            _client = App.Backend.Client;
            await Task.WhenAll(LoadAsync(), LoadHistoryAsync());
            if (_pageLoaded) _listenerTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            _pageLoaded = false;
            // Makes any in-flight history load discard its result.
            _historyRequest++;
            App.Backend.StateChanged -= Backend_StateChanged;
            _listenerTimer.Stop();
        };
        // Errors are caught inside RefreshListenerProgressAsync, so a failing poll shows a message
        // instead of escaping the timer.
        _listenerTimer.Tick += async (_, _) => await RefreshListenerProgressAsync();
        // The editor stays disabled until a job is shown or the new-job editor opens.
        SetEditorEnabled(false);
        HistoryBox.Text = "Select a job and choose Run history to inspect recent executions.";
    }

    /// <summary>
    /// Ignored while busy, so a reload cannot replace the editor in the middle of a save, run or
    /// delete.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
            await Task.WhenAll(LoadAsync(), LoadHistoryAsync());
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// StateChanged may arrive off the UI thread, so the work is queued on the dispatcher. A reload
    /// happens only when the client instance has actually changed.
    /// </summary>
    private void Backend_StateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (!_pageLoaded || ReferenceEquals(_client, App.Backend.Client)) return;
            _client = App.Backend.Client;
            await Task.WhenAll(LoadAsync(), LoadHistoryAsync());
        });
    }

    private async void RefreshHistory_Click(object sender, RoutedEventArgs e) => await LoadHistoryAsync();

    /// <summary>
    /// Fetches the stack-wide run list and builds ListViewItems directly. Each item's Tag holds the
    /// run id and display name that CronHistoryList_ItemClick reads.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        // The request number is captured before the await. If Refresh history is clicked twice,
        // only the second response matches _historyRequest and is applied.
        var request = ++_historyRequest;
        var client = _client;
        var group = WorkspaceTools.DefaultGroup;
        if (client is null)
        {
            CronHistoryList.ItemsSource = null;
            CronHistoryStatus.Text = "Waiting for backend…";
            return;
        }
        CronHistoryStatus.Text = "Loading run history…";
        try
        {
            var response = await client.GetAsync("cron/runs?group_id=" + Uri.EscapeDataString(group));
            if (!IsCurrentHistory(request, client, group)) return;
            // A missing or non-array "runs" field goes to the catch, so an error is shown rather
            // than an empty list.
            if (response["runs"] is not JsonArray runs) throw new InvalidOperationException("The backend returned an invalid Cron history list.");
            var items = runs.OfType<JsonObject>().Select(run =>
            {
                // Runs whose job no longer exists carry no job_name; they show the job id instead,
                // e.g. "Deleted job · abc".
                var name = ReadString(run, "job_name", "Deleted job · " + ReadString(run, "job_id", ""));
                return new ListViewItem
                {
                    Content = new TextBlock
                    {
                        Text = $"{name}\n{ReadString(run, "started_at", "")} · {ReadString(run, "status", "")} · {ReadString(run, "trigger_source", "")}",
                        TextWrapping = TextWrapping.Wrap
                    },
                    Tag = new CronHistoryRow(ReadString(run, "run_id", ""), name)
                };
            }).ToList();
            CronHistoryList.ItemsSource = items;
            CronHistoryStatus.Text = items.Count == 0 ? "No Cron runs recorded in this stack." : "Select a run to view logs and output.";
        }
        catch (Exception ex)
        {
            // The error is shown only if this request is still the current one.
            if (IsCurrentHistory(request, client, group)) CronHistoryStatus.Text = "Could not load Cron History: " + ex.Message;
        }
    }

    /// <summary>
    /// Fetches one run's details and shows its output, error and full result JSON in a dialog.
    /// </summary>
    private async void CronHistoryList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Items without a CronHistoryRow tag are ignored.
        if (_openingHistory || _client is null || e.ClickedItem is not ListViewItem { Tag: CronHistoryRow row }) return;
        var client = _client; var group = WorkspaceTools.DefaultGroup;
        _openingHistory = true;
        try
        {
            var response = await client.GetAsync("cron/runs/" + Uri.EscapeDataString(row.Id) + "?group_id=" + Uri.EscapeDataString(group));
            // Nothing is shown if the backend client or group changed while the request was
            // awaiting.
            if (!IsCurrentClient(client, group)) return;
            if (response["run"] is JsonObject run)
            {
                var output = ReadString(run, "output"); var error = ReadString(run, "error");
                // The "result" node is pretty-printed; when it is absent, "{}" is shown.
                var result = run["result"]?.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) ?? "{}";
                // The Output section is always present; the Error section is added only when the
                // error text is non-empty.
                var text = "Output\n" + (output.Length == 0 ? "No output recorded." : output);
                if (error.Length > 0) text += "\n\nError\n" + error;
                await ShowTextDialogAsync("Cron run — " + row.Name, text + "\n\nRun details\n" + result);
            }
        }
        catch (Exception ex) { if (IsCurrentClient(client, group)) CronHistoryStatus.Text = ex.Message; }
        finally { _openingHistory = false; }
    }

    /// <summary>
    /// Reloads targets and jobs, rebuilds the view models, then restores the selection by id. Any
    /// exception, from the targets or the jobs, ends up in the error bar.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_loading) return;
        if (_client is null)
        {
            ShowMessage("The backend API is not available yet.");
            return;
        }
        _loading = true;
        // The client this load starts with. If the backend replaces it meanwhile, the reload that
        // Backend_StateChanged asked for returned at once, so this load runs again at the end.
        var client = _client;
        try
        {
            CountText.Text = "Loading Cron Jobs…";
            // Targets load first so ShowJob below can select the job's target in TargetBox.
            await LoadTargetsAsync();
            var group = Uri.EscapeDataString(WorkspaceTools.DefaultGroup);
            var response = await _client.GetAsync($"cron/jobs?group_id={group}");
            // The selected id is remembered before clearing, so the selection survives the reload;
            // if that job is gone, the first job is used.
            var previousId = _selectedJobId;
            _jobs.Clear();
            if (response["jobs"] is JsonArray rows)
            {
                foreach (var node in rows)
                {
                    if (node is not JsonObject row) continue;
                    // Missing fields get display defaults, e.g. a row without cron_expression
                    // shows "0 9 * * 1-5", the same value the new-job editor starts with.
                    var job = new CronJobViewModel
                    {
                        JobId = ReadString(row, "job_id"),
                        Name = ReadString(row, "name", "Untitled job"),
                        TargetType = ReadString(row, "target_type", "script"),
                        TargetId = ReadString(row, "target_id"),
                        TargetName = ReadString(row, "target_name", ReadString(row, "target_id")),
                        CronExpression = ReadString(row, "cron_expression", "0 9 * * 1-5"),
                        TimeZone = ReadString(row, "timezone", "Asia/Kolkata"),
                        Args = (row["args"] as JsonArray ?? []).Select(arg => arg?.ToString() ?? "").ToArray(),
                        Enabled = ReadBool(row, "enabled", true),
                        EventJob = ReadString(row, "trigger_mode") == "event",
                        KeepActive = ReadBool(row, "keep_active"),
                        LastStatus = ReadString(row, "last_status", "Never run"),
                        LastRunAt = ReadString(row, "last_run_at")
                    };
                    ApplyJobProgress(job, row);
                    _jobs.Add(job);
                }
            }
            // ApplyFilter rebinds the list. The selection is then set under _changingSelection, so
            // ShowJob runs once, explicitly, rather than from the handler as well.
            ApplyFilter();
            var selected = _jobs.FirstOrDefault(j => j.JobId == previousId) ?? _jobs.FirstOrDefault();
            _changingSelection = true;
            JobsList.SelectedItem = selected;
            _changingSelection = false;
            if (selected is not null) ShowJob(selected);
            else NewEditor(focus: false);
            // ApplyFilter's count text stays while a filter is active, so it matches the list.
            if (FilterBox.Text.Trim().Length == 0) CountText.Text = $"{_jobs.Count} job(s) in this stack";
            ClearMessage();
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message);
            CountText.Text = "Unable to load Cron Jobs";
        }
        finally { _loading = false; }
        if (_pageLoaded && !ReferenceEquals(client, _client)) await LoadAsync();
    }

    /// <summary>
    /// Derives the next-run label and progress state from one backend row. The label is chosen in
    /// this order: disabled, event trigger, next_run_at present (empty gives "No upcoming run"),
    /// and otherwise the previous label.
    /// </summary>
    private static void ApplyJobProgress(CronJobViewModel job, JsonObject row)
    {
        job.ActiveRunId = ReadString(row, "active_run_id");
        job.IsStopping = ReadBool(row, "is_stopping");
        var listener = row["listener"] as JsonObject;
        // Reads the row's enabled flag, which defaults to false here when it is absent.
        var enabled = ReadBool(row, "enabled");
        var nextLabel = job.NextRunAt;
        if (!enabled) nextLabel = "Disabled";
        else if (job.EventJob) nextLabel = "On Script event";
        else if (row.ContainsKey("next_run_at")) { var nextRun = ReadString(row, "next_run_at"); nextLabel = nextRun?.Length > 0 ? "Next: " + nextRun : "No upcoming run"; }
        else if (!job.Enabled) nextLabel = "Calculating…";
        // The progress label defaults to "Active" for enabled jobs and to empty for disabled ones.
        job.UpdateProgress(
            ReadString(listener, "status"),
            ReadString(row, "progress_label", enabled ? "Active" : ""),
            ReadBool(row, "is_running"), enabled, nextLabel);
    }

    /// <summary>
    /// Applies a fresh row to a job. Only for the selected job does it also update the editor's
    /// status, enabled box and run buttons.
    /// </summary>
    private void UpdateJobState(CronJobViewModel job, JsonObject row)
    {
        var previousEnabled = job.Enabled;
        ApplyJobProgress(job, row);
        if (job.JobId != _selectedJobId) return;
        JobStatusText.Text = job.StatusLabel;
        // The check box is replaced only while it still matches the old Enabled value, so an
        // unsaved edit by the user is kept.
        if (EnabledBox.IsChecked == previousEnabled) EnabledBox.IsChecked = job.Enabled;
        UpdateRunButtons();
    }

    private async void JobToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // The switch is bound OneWay, so a user flip changes IsOn but not job.Enabled. The switch
        // is snapped back, and only the backend response changes Enabled. Resetting IsOn re-raises
        // Toggled with IsOn equal to Enabled, which returns here.
        if (sender is not ToggleSwitch { DataContext: CronJobViewModel job } toggle || toggle.IsOn == job.Enabled) return;
        var requested = toggle.IsOn;
        toggle.IsOn = job.Enabled;
        // In these cases the request is dropped and the switch keeps the old value.
        if (_busy || _loading || _client is not { } client || !_jobs.Contains(job)) return;
        var group = WorkspaceTools.DefaultGroup;
        // Invalidates any poll already in flight, so it cannot undo this toggle.
        _toggleRevision++;
        job.SetToggleAvailable(false);
        SetBusy(true);
        try
        {
            var encoded = Uri.EscapeDataString(job.JobId);
            var response = await client.PostAsync($"cron/jobs/{encoded}/enabled", new { group_id = group, enabled = requested });
            if (response["job"] is not JsonObject updated) throw new InvalidOperationException("The backend did not return the updated job.");
            // The response is not applied if the page unloaded or the group changed meanwhile.
            if (!_pageLoaded || group != WorkspaceTools.DefaultGroup) return;
            UpdateJobState(job, updated);
            ClearMessage();
            // For a newly enabled schedule job, its row is read again from the full list and
            // applied on top, so the next-run label comes from that listing.
            if (job.Enabled && !job.EventJob)
            {
                var full = await client.GetAsync("cron/jobs?group_id=" + Uri.EscapeDataString(group));
                if (_pageLoaded && group == WorkspaceTools.DefaultGroup && full["jobs"] is JsonArray rows)
                {
                    var row = rows.OfType<JsonObject>().FirstOrDefault(row => ReadString(row, "job_id") == job.JobId);
                    if (row is not null) UpdateJobState(job, row);
                }
            }
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { job.SetToggleAvailable(true); SetBusy(false); }
    }

    /// <summary>
    /// Refreshes progress for jobs already in the list. It skips the request when polling, busy or
    /// unloaded, or when no job is enabled, listening or running, so a page holding only disabled
    /// idle jobs makes no calls.
    /// </summary>
    private async Task RefreshListenerProgressAsync()
    {
        if (_polling || _busy || !_pageLoaded || _client is not { } client || !_jobs.Any(job => job.Enabled || job.ListenerActive || job.ActiveRunId.Length > 0)) return;
        _polling = true;
        var group = WorkspaceTools.DefaultGroup;
        var revision = _toggleRevision;
        try
        {
            var response = await client.GetAsync("cron/jobs?group_id=" + Uri.EscapeDataString(group));
            // The response is discarded if a toggle, a busy operation or a group change happened
            // during the request.
            if (!_pageLoaded || _busy || revision != _toggleRevision || WorkspaceTools.DefaultGroup != group || response["jobs"] is not JsonArray rows) return;
            var completedHistoryRun = false;
            foreach (var rowNode in rows)
            {
                if (rowNode is not JsonObject row) continue;
                // Rows are matched by job id. Rows for unknown jobs are ignored, because only
                // LoadAsync adds or removes jobs.
                var job = _jobs.FirstOrDefault(item => item.JobId == ReadString(row, "job_id"));
                if (job is null) continue;
                var wasActive = job.ActiveRunId;
                UpdateJobState(job, row);
                // A run counts as finished when the job had an active run id and now has a
                // different or empty one, e.g. "r1" then "". History is then reloaded once after
                // the loop.
                completedHistoryRun |= wasActive.Length > 0 && wasActive != job.ActiveRunId;
            }
            if (completedHistoryRun) await LoadHistoryAsync();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { _polling = false; }
    }

    /// <summary>
    /// Collects Scripts, up to 500 through the list_scripts call, and Plays from plays/programs
    /// into one list. Exceptions propagate to LoadAsync.
    /// </summary>
    private async Task LoadTargetsAsync()
    {
        if (_client is null) return;
        _targets.Clear();
        var scriptResponse = await WorkspaceTools.CallAsync(_client, "list_scripts", new { group_id = WorkspaceTools.DefaultGroup, limit = 500 });
        if (scriptResponse["scripts"] is JsonArray scripts)
            foreach (var script in scripts.OfType<JsonObject>())
                _targets.Add(new CronTargetOption { Id = ReadString(script, "script_id"), Type = "script", Name = ReadString(script, "name", "Untitled script") });

        var group = Uri.EscapeDataString(WorkspaceTools.DefaultGroup);
        var response = await _client.GetAsync($"plays/programs?group_id={group}");
        if (response["programs"] is JsonArray programs)
            foreach (var program in programs.OfType<JsonObject>())
                _targets.Add(new CronTargetOption { Id = ReadString(program, "id"), Type = "ragscript", Name = ReadString(program, "name", "Untitled Play") });
        RefreshTargetChoices();
    }

    private void ApplyFilter()
    {
        if (JobsList is null) return;
        var query = FilterBox.Text.Trim();
        // A case-insensitive substring match on name, target name or cron expression; an empty
        // query keeps every job. For example, "1-5" matches every job with "0 9 * * 1-5".
        var filtered = _jobs.Where(j => query.Length == 0 || j.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || j.TargetName.Contains(query, StringComparison.CurrentCultureIgnoreCase) || j.CronExpression.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        _changingSelection = true;
        JobsList.ItemsSource = null;
        // The filtered list is a snapshot and does not follow later changes to _jobs until
        // ApplyFilter runs again.
        JobsList.ItemsSource = filtered;
        // The selected job stays selected only if it passes the filter; otherwise nothing is
        // selected, while the editor still shows that job.
        JobsList.SelectedItem = filtered.FirstOrDefault(j => j.JobId == _selectedJobId);
        _changingSelection = false;
        CountText.Text = query.Length == 0 ? $"{_jobs.Count} job(s) in this stack" : $"{filtered.Count} of {_jobs.Count} jobs";
    }

    private void JobsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic changes and a cleared selection leave the editor as it is.
        if (_changingSelection || JobsList.SelectedItem is not CronJobViewModel job) return;
        ShowJob(job);
    }

    private void ShowJob(CronJobViewModel job)
    {
        _selectedJobId = job.JobId;
        EditorHeading.Text = job.Name;
        EditorSubheading.Text = "Review or change the saved schedule.";
        JobStatusText.Text = job.StatusLabel;
        NameBox.Text = job.Name;
        ScheduleBox.Text = job.CronExpression;
        TimeZoneBox.Text = job.TimeZone;
        EnabledBox.IsChecked = job.Enabled;
        // The saved arguments are shown one per line, so a save that leaves the box alone keeps
        // them.
        ArgumentsBox.Text = string.Join("\n", job.Args);
        IdText.Text = $"Job ID: {job.JobId}  ·  Target: {job.TargetTypeLabel} · {job.TargetId}";
        StatusText.Text = job.StatusLabel + " · Last result: " + job.LastStatus;
        HistoryBox.Text = "Last run: " + (string.IsNullOrWhiteSpace(job.LastRunAt) ? "Never" : job.LastRunAt) + "\nNext scheduled run: " + job.NextRunAt;
        // Any type other than "script" maps to index 1, the Play entry. The guard keeps the type
        // handler from clearing event mode.
        _changingTargetType = true; TargetTypeBox.SelectedIndex = job.TargetType == "script" ? 0 : 1; _changingTargetType = false;
        EventModeBox.IsChecked = job.EventJob;
        KeepActiveBox.IsChecked = job.KeepActive;
        // The job's own target is selected by id, falling back to the first target of that type.
        RefreshTargetChoices(job.TargetType, job.TargetId); ToggleTargetArguments(job.TargetType == "script");
        HistoryButton.IsEnabled = DeleteButton.IsEnabled = true;
        UpdateRunButtons();
        SetEditorEnabled(true);
    }

    private void NewJob_Click(object sender, RoutedEventArgs e) => NewEditor(focus: true);

    /// <summary>
    /// Resets the editor to creation defaults. A null _selectedJobId makes the next save a create
    /// and disables the job-only buttons.
    /// </summary>
    private void NewEditor(bool focus)
    {
        _selectedJobId = null;
        _changingSelection = true;
        JobsList.SelectedItem = null;
        _changingSelection = false;
        EditorHeading.Text = "Create a Cron Job";
        EditorSubheading.Text = "Schedule a saved Script or Play using five-field cron syntax.";
        JobStatusText.Text = "New schedule";
        NameBox.Text = "";
        ScheduleBox.Text = "0 9 * * 1-5";
        TimeZoneBox.Text = "Asia/Kolkata";
        ArgumentsBox.Text = "";
        EnabledBox.IsChecked = true;
        HistoryBox.Text = "Save this job to enable scheduling and run history.";
        IdText.Text = string.Empty;
        StatusText.Text = "Schedules run while the backend is running.";
        _changingTargetType = true; TargetTypeBox.SelectedIndex = 0; _changingTargetType = false; EventModeBox.IsChecked = false; KeepActiveBox.IsChecked = false; RefreshTargetChoices("script"); ToggleTargetArguments(true);
        DeleteButton.IsEnabled = RunButton.IsEnabled = StopButton.IsEnabled = HistoryButton.IsEnabled = false;
        SetEditorEnabled(true);
        if (focus) NameBox.Focus(FocusState.Programmatic);
    }

    private void TargetTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns during programmatic type changes and until TargetBox exists.
        if (_changingTargetType || TargetBox is null) return;
        var type = SelectedTargetType();
        RefreshTargetChoices(type);
        // Switching to Script clears event mode, because event triggers are offered only for
        // Plays.
        if (type == "script") EventModeBox.IsChecked = false;
        ToggleTargetArguments(type == "script");
        UpdateTriggerControls();
    }

    private void EventMode_Changed(object sender, RoutedEventArgs e) => UpdateTriggerControls();

    /// <summary>
    /// Event mode is offered only for Plays, keep-active only in event mode, and schedule and time
    /// zone only outside event mode. All of them stay off while busy or while the editor is
    /// disabled, which NameBox.IsEnabled stands for.
    /// </summary>
    private void UpdateTriggerControls()
    {
        if (KeepActiveBox is null) return;
        var play = SelectedTargetType() == "ragscript";
        var eventMode = play && EventModeBox.IsChecked == true;
        EventModeBox.IsEnabled = !_busy && play && NameBox.IsEnabled;
        KeepActiveBox.IsEnabled = !_busy && eventMode && NameBox.IsEnabled;
        ScheduleBox.IsEnabled = TimeZoneBox.IsEnabled = !_busy && !eventMode && NameBox.IsEnabled;
    }

    /// <summary>
    /// Falls back to "script" when no item is selected.
    /// </summary>
    private string SelectedTargetType() => (TargetTypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "script";

    private void RefreshTargetChoices(string? targetType = null, string? targetId = null)
    {
        if (TargetBox is null) return;
        var type = targetType ?? SelectedTargetType();
        // Sorted by name, ignoring case, for the chosen type only.
        var choices = _targets.Where(t => t.Type == type).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        TargetBox.ItemsSource = choices;
        TargetBox.SelectedItem = choices.FirstOrDefault(t => t.Id == targetId) ?? choices.FirstOrDefault();
    }

    private void ToggleTargetArguments(bool enabled)
    {
        ArgumentsBox.IsEnabled = enabled && !_busy;
        ArgumentsBox.Header = enabled ? "Script arguments (one per line)" : "Script arguments (Play does not accept arguments)";
    }

    private void SetEditorEnabled(bool enabled)
    {
        NameBox.IsEnabled = EnabledBox.IsEnabled = enabled; TargetTypeBox.IsEnabled = TargetBox.IsEnabled = enabled; UpdateTriggerControls();
        // In new-job mode, the job-only buttons stay off whatever the value of enabled.
        if (string.IsNullOrWhiteSpace(_selectedJobId)) DeleteButton.IsEnabled = RunButton.IsEnabled = StopButton.IsEnabled = HistoryButton.IsEnabled = false;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null) { ShowMessage("The backend API is not available yet."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowMessage("A job name is required."); return; }
        if (TargetBox.SelectedItem is not CronTargetOption target) { ShowMessage("Choose a saved Script or Play first."); return; }
        var cron = ScheduleBox.Text.Trim();
        var eventMode = target.Type == "ragscript" && EventModeBox.IsChecked == true;
        // Event-mode jobs skip this check. Otherwise the text is split on spaces: "0 9 * * 1-5"
        // gives five fields and passes, while "0 9 * *" gives four and is rejected.
        if (!eventMode && cron.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length != 5)
        { ShowMessage("Cron schedule must contain five fields: minute hour day month weekday."); return; }
        try
        {
            SetBusy(true); StatusText.Text = "Saving schedule…";
            // One argument per line. A WinUI TextBox ends lines with "\r", so "\r\n" and "\r" both
            // count as line breaks; empty lines are dropped, but whitespace-only lines are kept.
            var args = ArgumentsBox.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(s => s.Length > 0).ToArray();
            // Schedule and time zone are sent even in event mode, and args is an empty array for
            // Plays.
            var payload = new Dictionary<string, object?>
            {
                ["group_id"] = WorkspaceTools.DefaultGroup,
                ["name"] = NameBox.Text.Trim(),
                ["target_type"] = target.Type,
                ["target_id"] = target.Id,
                ["trigger_mode"] = eventMode ? "event" : "schedule",
                ["keep_active"] = eventMode && KeepActiveBox.IsChecked == true,
                ["cron_expression"] = cron, ["timezone"] = TimeZoneBox.Text.Trim(),
                ["enabled"] = EnabledBox.IsChecked == true, ["args"] = target.Type == "script" ? args : []
            };
            // Posts to the collection to create a job, or to the job's own path to update it.
            var path = string.IsNullOrWhiteSpace(_selectedJobId) ? "cron/jobs" : "cron/jobs/" + Uri.EscapeDataString(_selectedJobId);
            var response = await _client.PostAsync(path, payload);
            // The id is read from a "job" wrapper or from the top-level object. If neither has
            // job_id, the previous id is kept; for a new job that is "", which LoadAsync treats as
            // no selection.
            var job = response["job"] as JsonObject ?? response as JsonObject;
            _selectedJobId = ReadString(job, "job_id", _selectedJobId ?? "");
            // The reload reselects the saved job by the id just read.
            await LoadAsync();
            StatusText.Text = "Schedule saved.";
        }
        catch (Exception ex) { ShowMessage(ex.Message); StatusText.Text = "Save failed."; }
        finally { SetBusy(false); }
    }

    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _client is not { } client || string.IsNullOrWhiteSpace(_selectedJobId)) return;
        // A fresh run id is generated here and sent with the request, so Stop can name this run
        // while it is still in progress.
        var manual = (JobId: _selectedJobId, RunId: Guid.NewGuid().ToString(), Group: WorkspaceTools.DefaultGroup, Client: client);
        // Set before SetBusy, so SetBusy disables JobsList and the selection stays on this job
        // while it runs.
        _manualRun = manual;
        try
        {
            SetBusy(true); StatusText.Text = "Running job…";
            var encoded = Uri.EscapeDataString(manual.JobId);
            var result = await client.PostAsync($"cron/jobs/{encoded}/run", new { group_id = manual.Group, run_id = manual.RunId });
            // Cleared as soon as the run returns, so Stop turns off and history refreshes while
            // the result dialog is open.
            _manualRun = null; UpdateRunButtons(); await LoadHistoryAsync();
            await ShowJsonDialogAsync("Cron Job run result", result);
            await LoadAsync();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { _manualRun = null; SetBusy(false); }
    }

    /// <summary>
    /// Not blocked by _busy, so it works during a manual run. It sends one stop request for the
    /// selected job's current run.
    /// </summary>
    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_sendingStop || _client is not { } client || string.IsNullOrWhiteSpace(_selectedJobId)) return;
        var job = _jobs.FirstOrDefault(item => item.JobId == _selectedJobId);
        // The manual run's id, group and client are preferred when they belong to the selected
        // job; otherwise the run id reported by polling is used.
        var button = _manualRun?.JobId == _selectedJobId ? _manualRun : null;
        var runId = button?.RunId ?? job?.ActiveRunId;
        if (string.IsNullOrEmpty(runId)) return;
        var group = button?.Group ?? WorkspaceTools.DefaultGroup;
        var encoded = Uri.EscapeDataString(_selectedJobId);
        _sendingStop = true; UpdateRunButtons();
        try
        {
            var stopClient = button?.Client ?? client;
            var response = await stopClient.PostAsync($"cron/jobs/{encoded}/stop", new { group_id = group, run_id = runId });
            // The job is marked as stopping only if the backend confirms and the run is still the
            // job's current or manual run.
            if (ReadBool(response, "stopping") && job is not null && (job.ActiveRunId == runId || _manualRun?.RunId == runId))
            {
                job.IsStopping = true;
                StatusText.Text = "Stopping job…";
            }
            await LoadHistoryAsync();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { _sendingStop = false; UpdateRunButtons(); }
    }

    private async void History_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null || string.IsNullOrWhiteSpace(_selectedJobId)) return;
        try
        {
            var encoded = Uri.EscapeDataString(_selectedJobId);
            var group = Uri.EscapeDataString(WorkspaceTools.DefaultGroup);
            var history = await _client.GetAsync($"cron/jobs/{encoded}/runs?group_id={group}&limit=50");
            // The raw history JSON fills HistoryBox and is also shown in a dialog.
            HistoryBox.Text = System.Text.Json.JsonSerializer.Serialize(history, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await ShowJsonDialogAsync("Run history — " + NameBox.Text, history);
            ClearMessage();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _client is null || string.IsNullOrWhiteSpace(_selectedJobId)) return;
        var dialog = new ContentDialog { Title = "Delete Cron Job?", Content = NameBox.Text + " will stop being scheduled. Existing run history is retained.", PrimaryButtonText = "Delete", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            SetBusy(true);
            var encoded = Uri.EscapeDataString(_selectedJobId);
            await _client.DeleteAsync($"cron/jobs/{encoded}", new { group_id = WorkspaceTools.DefaultGroup });
            // Clearing the id makes LoadAsync select the first remaining job.
            _selectedJobId = null;
            await LoadAsync();
            await LoadHistoryAsync();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The job list is locked only during a manual run, not during other busy operations.
        JobsList.IsEnabled = _manualRun is null;
        SaveButton.IsEnabled = !_busy; SetEditorEnabled(!_busy); ToggleTargetArguments(SelectedTargetType() == "script");
        // Run availability is decided later in UpdateRunButtons; Stop is left to that method so it
        // stays usable while busy.
        if (_busy) DeleteButton.IsEnabled = RunButton.IsEnabled = HistoryButton.IsEnabled = false;
        else if (!string.IsNullOrWhiteSpace(_selectedJobId)) DeleteButton.IsEnabled = HistoryButton.IsEnabled = true;
        UpdateRunButtons();
    }

    private void UpdateRunButtons()
    {
        var job = _jobs.FirstOrDefault(item => item.JobId == _selectedJobId);
        var manualActive = _manualRun?.JobId == _selectedJobId;
        // A job counts as active when it has a manual run here or an active run reported by the
        // backend.
        var active = manualActive || job?.ActiveRunId.Length > 0;
        // Run is offered only for enabled schedule jobs that have no active run and while nothing
        // else is busy.
        RunButton.IsEnabled = !_busy && !active && job is { Enabled: true, EventJob: false };
        StopButton.IsEnabled = active && !_sendingStop && job?.IsStopping != true;
    }

    private Task ShowJsonDialogAsync(string title, JsonNode payload) => ShowTextDialogAsync(title, payload.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

    private async Task ShowTextDialogAsync(string title, string text)
    {
        var box = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 220, MaxHeight = 480, MinWidth = 520, FontFamily = new("Consolas"), VerticalContentAlignment = VerticalAlignment.Top };
        var scroll = new ScrollViewer { Content = box, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 500 };
        // WinUI 3 needs the XamlRoot set before a ContentDialog can be shown.
        await new ContentDialog { Title = title, Content = scroll, CloseButtonText = "Close", XamlRoot = XamlRoot }.ShowAsync();
    }

    private void ShowMessage(string message)
    {
        // Every message on this page is shown with error severity.
        MessageBar.Title = "Cron Jobs workspace"; MessageBar.Message = message; MessageBar.Severity = InfoBarSeverity.Error; MessageBar.IsOpen = true;
    }

    private void ClearMessage() => MessageBar.IsOpen = false;
    private sealed record CronHistoryRow(string Id, string Name);
    /// <summary>
    /// Non-string values throw in GetValue and fall back to their JSON text, e.g. 42 becomes "42".
    /// A missing key or null value returns fallback.
    /// </summary>
    private static string ReadString(JsonNode? node, string key, string fallback = "")
    { try { return node?[key]?.GetValue<string>() ?? fallback; } catch { return node?[key]?.ToString() ?? fallback; } }
    /// <summary>
    /// A value that is not a JSON boolean, such as the string "true", returns fallback.
    /// </summary>
    private static bool ReadBool(JsonNode? node, string key, bool fallback = false)
    { try { return node?[key]?.GetValue<bool>() ?? fallback; } catch { return fallback; } }

    /// <summary>
    /// A history response applies only if the page is loaded, the request is the newest, and the
    /// client and group are unchanged.
    /// </summary>
    private bool IsCurrentHistory(int request, ApiClient client, string group) => _pageLoaded && request == _historyRequest
        && ReferenceEquals(client, _client) && group == WorkspaceTools.DefaultGroup;
    private bool IsCurrentClient(ApiClient client, string group) => _pageLoaded && ReferenceEquals(client, _client) && group == WorkspaceTools.DefaultGroup;
}
