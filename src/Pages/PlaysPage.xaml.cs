/*
 * Keeps a list of the current workspace group's saved programs in step with the backend, and runs
 * the editor's source there. LoadAsync refreshes the list when the page loads, when the backend
 * client changes and every two seconds. Each load takes a number from _listRequest, and a reply is
 * applied only while that number is still the newest. PlayEditorState holds the last saved name
 * and source, so the discard dialog appears only when the editor really differs from them. A run
 * posts the code under a fresh id and polls that run's trace until the post returns; Stop sends
 * the same id.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace ZenbeRa.Windows.Pages;

public sealed partial class PlaysPage : Page
{
    /// <summary>
    /// Null unless the backend reports Running. LoadAsync and the handlers compare this by
    /// reference with the client they captured, to notice a restart or a new connection.
    /// </summary>
    private static ApiClient? ConnectedClient => App.Backend.State == BackendState.Running ? App.Backend.Client : null;
    private const string StarterSource = "# A minimal Play program\n# Use output.show(...) to display a result.\noutput.show(\"Hello from ZenbeRa Plays\")\n";
    private readonly System.Collections.ObjectModel.ObservableCollection<PlayProgramViewModel> _programs = [];
    private ApiClient? _client;
    private string? _selectedProgramId;
    private JsonObject? _lastResult;
    /// <summary>
    /// The newest trace polled during the current run. Run_Click replaces it with an empty array at
    /// the start of each run.
    /// </summary>
    private JsonArray _liveTrace = [];
    private DispatcherTimer? _traceTimer;
    private readonly DispatcherTimer _programsTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Keeps a new trace request from starting while the previous one is still waiting, since a
    /// request can take longer than the 350 ms tick.
    /// </summary>
    private bool _tracePollPending;
    /// <summary>
    /// Set around every selection change made in code, so ProgramsList_SelectionChanged ignores
    /// them and shows no dialog.
    /// </summary>
    private bool _changingSelection;
    private bool _busy;
    /// <summary>
    /// Holds the run id, group and client captured when the run started. Stop and trace polling use
    /// these captured values, so a later change of workspace or client does not send their requests
    /// elsewhere. It is null when no run is in progress.
    /// </summary>
    private (Guid Id, string Group, ApiClient Client)? _activeRun;
    private bool _stoppingRun;
    private readonly PlayEditorState _editorState;
    private bool _pageLoaded;
    /// <summary>
    /// True while the discard dialog is open. The timer, list selection and New all skip their work
    /// while it is set.
    /// </summary>
    private bool _confirmingChange;
    /// <summary>
    /// Incremented by each load and on Unloaded. A reply counts as current only if its number still
    /// equals this.
    /// </summary>
    private int _listRequest;
    /// <summary>
    /// Number of the list load still in flight, or null. The timer starts no new background load
    /// while this is set.
    /// </summary>
    private int? _pendingListRequest;

    public PlaysPage()
    {
        // With caching enabled, one instance survives navigation, so Loaded and Unloaded can run
        // many times. That is why the backend event is subscribed and removed in those handlers.
        NavigationCacheMode = NavigationCacheMode.Enabled;
        InitializeComponent();
        ProgramsList.ItemsSource = _programs;
        SourceBox.Text = StarterSource;
        // Uses the starter text as the baseline, so a fresh page does not count as modified.
        _editorState = new(NameBox.Text, SourceBox.Text);
        OutputBox.Text = "Run your Play to see output, execution trace, or the full result.";
        SetExistingProgram(false);
        UpdateActions();
        _programsTimer.Tick += async (_, _) =>
        {
            if (_pageLoaded && ConnectedClient is not null && !_busy && !_confirmingChange && _pendingListRequest is null) await LoadAsync(background: true);
        };
        Loaded += async (_, _) =>
        {
            _pageLoaded = true;
            App.Backend.StateChanged += Backend_StateChanged;
            _programsTimer.Start();
            await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _pageLoaded = false;
            // Bumping the counter makes any load still in flight fail StillCurrent, so its reply
            // is dropped.
            _listRequest++;
            _programsTimer.Stop();
            _pendingListRequest = null;
            App.Backend.StateChanged -= Backend_StateChanged;
        };
    }

    /// <summary>
    /// Moves the work onto the UI thread before touching controls. The list reloads only when the
    /// connected client instance has changed.
    /// </summary>
    private void Backend_StateChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(async () =>
    {
        if (_pageLoaded && !ReferenceEquals(_client, ConnectedClient)) await LoadAsync();
    });

    private async Task LoadAsync(bool background = false)
    {
        // Example: load A takes 3, then load B takes 4. When A's reply arrives, 3 no longer
        // matches 4, so A is discarded.
        var request = ++_listRequest;
        // _client is updated even when it is null, so UpdateActions disables the backend actions.
        var client = _client = ConnectedClient;
        var group = WorkspaceTools.DefaultGroup;
        // A reply is current only if the page is loaded, no newer load has started, the client is
        // the same and the workspace group has not changed.
        bool StillCurrent() => _pageLoaded && request == _listRequest && ReferenceEquals(client, ConnectedClient) && group == WorkspaceTools.DefaultGroup;
        if (client is null)
        {
            _pendingListRequest = null;
            // Clearing the list changes the selection, and the flag keeps that change from
            // reaching the selection handler.
            _changingSelection = true;
            _programs.Clear();
            _changingSelection = false;
            CountText.Text = "Waiting for backend…";
            UpdateActions();
            return;
        }
        _pendingListRequest = request;
        try
        {
            if (!background) CountText.Text = "Loading saved Plays…";
            var result = await client.GetAsync($"plays/programs?group_id={Uri.EscapeDataString(group)}");
            // A background reply is also dropped if a save, run, delete or dialog began while it
            // was waiting.
            if (!StillCurrent() || background && (_busy || _confirmingChange)) return;
            if (result["programs"] is not JsonArray programs) throw new InvalidOperationException("The backend returned an invalid saved Plays list.");
            // Missing fields fall back to defaults: the group to the requested group, the name to
            // "Untitled Play", and the rest to empty strings.
            var loaded = programs.OfType<JsonObject>().Select(raw =>
                new PlayProgramViewModel { Id = ReadString(raw, "id"), GroupId = ReadString(raw, "group_id", group), Name = ReadString(raw, "name", "Untitled Play"), Source = ReadString(raw, "source"), UpdatedAt = ReadString(raw, "updated_at") }).ToArray();
            // A background result that matches the current list in every field is skipped, so the
            // list and selection are left alone. It is still applied after a failed load, so the
            // error text gets replaced.
            if (background && _programs.Select(ProgramFields).SequenceEqual(loaded.Select(ProgramFields)) && CountText.Text != "Unable to load Plays") return;
            _changingSelection = true;
            try
            {
                _programs.Clear();
                foreach (var program in loaded) _programs.Add(program);
                // Selection is restored by id because every item is a new object.
                ProgramsList.SelectedItem = _programs.FirstOrDefault(p => p.Id == _selectedProgramId);
            }
            finally { _changingSelection = false; }
            if (_selectedProgramId is not null && ProgramsList.SelectedItem is null)
            {
                // The selected program is gone from the backend, so the editor becomes a draft
                // with an empty baseline. Save will then create a new program instead of updating
                // the removed one.
                _selectedProgramId = null;
                _editorState.AcceptBaseline("", "");
                EditorStateText.Text = "Unsaved draft";
            }
            else if (ProgramsList.SelectedItem is PlayProgramViewModel selected && !_editorState.IsModified(NameBox.Text, SourceBox.Text))
            {
                // An unmodified editor takes the backend's copy, so changes saved elsewhere show
                // up. Each text box is written only when its text differs.
                _editorState.AcceptBaseline(selected.Name, selected.Source);
                if (NameBox.Text != selected.Name) NameBox.Text = selected.Name;
                if (SourceBox.Text != selected.Source) SourceBox.Text = selected.Source;
                EditorStateText.Text = "Saved · " + selected.UpdatedAt;
            }
            CountText.Text = _programs.Count == 0 ? "No saved Plays in this stack" : $"{_programs.Count} saved Play(s) in this stack";
            if (!background) MessageBar.IsOpen = false;
        }
        catch (Exception ex)
        {
            // Background failures stay silent, and failures from replies that are no longer
            // current are ignored.
            if (background || !StillCurrent()) return;
            ShowMessage(ex.Message);
            CountText.Text = "Unable to load Plays";
        }
        finally
        {
            // Cleared only if it still holds this load's number, because a newer load may have
            // replaced it.
            if (_pendingListRequest == request) _pendingListRequest = null;
            if (StillCurrent()) UpdateActions();
        }
    }

    /// <summary>
    /// Tuples of strings compare field by field, which is how the unchanged-list check above
    /// detects any difference.
    /// </summary>
    private static (string Id, string GroupId, string Name, string Source, string UpdatedAt) ProgramFields(PlayProgramViewModel program) =>
        (program.Id, program.GroupId, program.Name, program.Source, program.UpdatedAt);

    private async void ProgramsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made in code, changes while busy or while a dialog is open, a
        // cleared selection, and picking the program that is already shown.
        if (_changingSelection || _busy || _confirmingChange || ProgramsList.SelectedItem is not PlayProgramViewModel program || program.Id == _selectedProgramId) return;
        // After the dialog the page may have unloaded, or a refresh may have replaced the items.
        // The program must still be in the list before it is shown.
        if (await CanReplaceEditorAsync() && _pageLoaded && _programs.Contains(program)) ShowProgram(program);
        else
        {
            _changingSelection = true;
            // Declined or stale: the list goes back to the program still in the editor, or to no
            // selection for a draft.
            ProgramsList.SelectedItem = _programs.FirstOrDefault(item => item.Id == _selectedProgramId);
            _changingSelection = false;
        }
    }

    private async Task<bool> CanReplaceEditorAsync()
    {
        if (!_editorState.IsModified(NameBox.Text, SourceBox.Text)) return true;
        _confirmingChange = true;
        try
        {
            var dialog = new ContentDialog()
            {
            Title = "Discard unsaved changes?",
            Content = "The edits in this Play will be lost.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
            };
            // Only Discard returns true. Cancel, the default button, returns false.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally { _confirmingChange = false; }
    }

    /// <summary>
    /// Loads a program into the editor and makes its text the new baseline, so it counts as
    /// unmodified. It also clears the previous run's result and enables Delete.
    /// </summary>
    private void ShowProgram(PlayProgramViewModel program)
    {
        _selectedProgramId = program.Id;
        NameBox.Text = program.Name;
        SourceBox.Text = program.Source;
        _editorState.AcceptBaseline(program.Name, program.Source);
        EditorStateText.Text = "Saved · " + program.UpdatedAt;
        DeleteButton.IsEnabled = true;
        _lastResult = null;
        OutputBox.Text = "Program loaded. Run it to inspect output and execution trace.";
        RunSummaryText.Text = "Ready to run";
        SetExistingProgram(true);
    }

    private async void NewPlay_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy && !_confirmingChange && await CanReplaceEditorAsync()) NewDraft(focus: true);
    }

    /// <summary>
    /// Resets to an unsaved starter draft. Its baseline equals the starter text, so New followed by
    /// New shows no dialog.
    /// </summary>
    private void NewDraft(bool focus)
    {
        _selectedProgramId = null;
        _changingSelection = true; ProgramsList.SelectedItem = null; _changingSelection = false;
        NameBox.Text = "Untitled Play";
        SourceBox.Text = StarterSource;
        _editorState.AcceptBaseline(NameBox.Text, SourceBox.Text);
        EditorStateText.Text = "Unsaved draft";
        DeleteButton.IsEnabled = false;
        _lastResult = null;
        OutputBox.Text = "Run your Play to see the output here.";
        RunSummaryText.Text = "Draft · Save to add it to the library";
        SetExistingProgram(false);
        if (focus) NameBox.Focus(FocusState.Programmatic);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null) { ShowMessage("The backend API is not connected."); return; }
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { ShowMessage("Enter a name for this Play."); return; }
        if (SourceBox.Text.Trim().Length == 0) { ShowMessage("Program source cannot be empty."); return; }
        try
        {
            SetBusy(true);
            RunSummaryText.Text = "Saving Play…";
            // With no id the post goes to the collection and creates a program; with an id such as
            // "p1" it goes to "plays/programs/p1" and updates that program.
            var result = await _client.PostAsync(string.IsNullOrWhiteSpace(_selectedProgramId) ? "plays/programs" : $"plays/programs/{Uri.EscapeDataString(_selectedProgramId)}",
                new { group_id = WorkspaceTools.DefaultGroup, name, source = SourceBox.Text });
            if (result["program"] is not JsonObject program) throw new InvalidOperationException("The backend response did not include a saved Play.");
            _selectedProgramId = ReadString(program, "id");
            var savedName = ReadString(program, "name");
            var savedSource = ReadString(program, "source");
            // The name box is replaced only if the user left it alone during the save. The source
            // box is never overwritten, so text typed during the save stays and is caught by the
            // modified check below.
            if (NameBox.Text.Trim() == name) NameBox.Text = savedName;
            _editorState.AcceptBaseline(savedName, savedSource);
            // The reload uses the id just assigned, so the saved program ends up selected in the
            // list.
            await LoadAsync();
            ShowMessage("Play saved.", isError: false);
            var modifiedDuringSave = _editorState.IsModified(NameBox.Text, SourceBox.Text);
            EditorStateText.Text = modifiedDuringSave ? "Modified · not saved" : "Saved";
            RunSummaryText.Text = modifiedDuringSave ? "Saved · editor contains newer unsaved changes" : "Saved · Ready to run";
        }
        catch (Exception ex) { ShowMessage(ex.Message); RunSummaryText.Text = "Save failed"; }
        finally { SetBusy(false); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The id, group and client are captured before the dialog, so they can be compared with
        // the page's state after the user answers.
        var id = _selectedProgramId;
        var group = WorkspaceTools.DefaultGroup;
        var client = _client;
        if (_busy || string.IsNullOrWhiteSpace(id) || client is null) return;
        var dialog = new ContentDialog()
        {
            Title = "Delete saved Play?",
            Content = $"{NameBox.Text} will be permanently deleted from {group}.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Deletion is abandoned if the page unloaded, the client or group changed, or another
        // program was selected while the dialog was open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary
            || !_pageLoaded
            || !ReferenceEquals(client, ConnectedClient)
            || group != WorkspaceTools.DefaultGroup
            || id != _selectedProgramId) return;
        try
        {
            SetBusy(true);
            _ = await client.DeleteAsync($"plays/programs/{Uri.EscapeDataString(id)}", new { group_id = group });
            // Resets the editor before reloading, so the reload does not look for the deleted id
            // and the deleted text is not kept.
            NewDraft(focus: false);
            await LoadAsync();
            ShowMessage("Play deleted.", isError: false);
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { SetBusy(false); }
    }

    private async void InsertTrigger_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var client = _client;
        if (client is null) return;
        var group = WorkspaceTools.DefaultGroup;
        try
        {
            // Asks for up to 500 of the group's scripts, without examples.
            var result = await WorkspaceTools.CallAsync(client, "list_scripts", new { group_id = group, limit = 500, include_examples = false });
            // Stops if the workspace group changed during the call, or if the page is no longer
            // attached (XamlRoot is null).
            if (WorkspaceTools.DefaultGroup != group || XamlRoot is null) return;
            var scripts = (result["scripts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Where(item => item["enabled"]?.GetValue<bool>() ?? true).ToList();
            if (scripts.Count == 0) { ShowMessage("No enabled Scripts in this stack."); return; }
            var selector = new ComboBox { ItemsSource = scripts.Select(item => item["name"]?.ToString()).ToList(), SelectedIndex = 0 };
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Choose listener Script", Content = selector, PrimaryButtonText = "Insert Script trigger", CloseButtonText = "Cancel" };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary || selector.SelectedIndex < 0 || WorkspaceTools.DefaultGroup != group) return;
            // The combo box items were built from scripts in the same order, so the selected index
            // picks the matching script.
            var chosenId = scripts[selector.SelectedIndex]["script_id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(chosenId)) return;
            // Replace (not prepend) so a stale first line can never accumulate into duplicates.
            var body = System.Text.RegularExpressions.Regex.Replace(SourceBox.Text, @"^trigger\s*=\s*listen\([^\r\n]*\)[ \t]*(?:\r?\n|$)", "");
            // Serializing the id writes it as a quoted, escaped string literal inside listen(...).
            SourceBox.Text = $"trigger = listen({JsonSerializer.Serialize(chosenId)})\n{body}";
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null) { ShowMessage("The backend API is not connected."); return; }
        if (string.IsNullOrWhiteSpace(SourceBox.Text)) { ShowMessage("Program source is empty."); return; }
        // Each run gets a fresh id, sent as run_id, so the trace poll and Stop address exactly
        // this run.
        var active = (Id: Guid.NewGuid(), Group: WorkspaceTools.DefaultGroup, Client: _client);
        _activeRun = active;
        try
        {
            SetBusy(true);
            RunProgress.IsActive = true;
            RunSummaryText.Text = "Running… agent calls may take a while.";
            _lastResult = null;
            _liveTrace = [];
            // Switching to the trace view raises SelectionChanged, which redraws the output
            // through UpdateOutputView.
            OutputModeBox.SelectedIndex = 1;
            // Polling starts before the post, so steps appear while the post is still waiting.
            StartTracePolling(active);
            OutputBox.Text = "Waiting for the first step to finish…";
            var result = await active.Client.PostAsync("plays/run",
                new { group_id = active.Group, run_id = active.Id, code = SourceBox.Text, timeout_seconds = 300 });
            // A reply that is not an object becomes an empty object. Then ok is false and the
            // summary reads "Failed · s · 0 steps".
            _lastResult = result as JsonObject ?? new JsonObject();
            var ok = ReadBool(_lastResult, "ok");
            var cancelled = ReadBool(_lastResult, "cancelled");
            var elapsed = ReadString(_lastResult, "elapsed_seconds");
            var steps = ReadString(_lastResult, "steps", "0");
            // Cancelled takes precedence over ok. Example: ok true, elapsed "1.5", steps 3 gives
            // "Completed · 1.5s · 3 steps".
            RunSummaryText.Text = $"{(cancelled ? "Stopped" : ok ? "Completed" : "Failed")} · {elapsed}s · {steps} steps";
            EditorStateText.Text = string.IsNullOrWhiteSpace(_selectedProgramId) ? "Draft run" : "Saved Play · may contain unsaved edits";
            UpdateOutputView();
            if (!ok && !cancelled) ShowMessage(ReadString(_lastResult, "error", "Play returned an unsuccessful result."));
            else MessageBar.IsOpen = false;
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message);
            OutputBox.Text = ex.ToString();
            RunSummaryText.Text = "Run failed";
        }
        finally
        {
            // Polling stops and the run state is cleared before SetBusy, so the UpdateActions call
            // inside SetBusy disables Stop.
            StopTracePolling();
            _activeRun = null;
            _stoppingRun = false;
            SetBusy(false);
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Needs a run in progress, and ignores further clicks while a stop request is pending.
        if (_activeRun is not { } run || _stoppingRun) return;
        _stoppingRun = true;
        UpdateActions();
        try
        {
            var result = await run.Client.PostAsync("plays/stop", new { group_id = run.Group, run_id = run.Id });
            // If the backend reports that it is not stopping and the same run is still active,
            // Stop is enabled again.
            if (_activeRun?.Id == run.Id && !ReadBool(result, "stopping")) _stoppingRun = false;
        }
        catch (Exception ex)
        {
            if (_activeRun?.Id == run.Id) { _stoppingRun = false; ShowMessage(ex.Message); }
        }
        finally { UpdateActions(); }
    }

    private void OutputModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateOutputView();

    private void UpdateOutputView()
    {
        // Returns early when OutputBox has not been assigned yet.
        if (OutputBox is null) return;
        // The selected item's Tag gives the mode; with no selection the mode is "output".
        var mode = (OutputModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "output";
        if (_lastResult is null)
        {
            OutputBox.Text = mode == "trace"
                ? (_liveTrace.Count > 0 ? FormatTrace(_liveTrace) : _activeRun is null ? "Execution steps will appear here after you run a program." : "Waiting for the first step to finish…")
                : _activeRun is null ? "Run your Play to see its output." : "Play is running…";
            return;
        }
        // The final result's trace is preferred; the last polled trace is used when the result has
        // none.
        if (mode == "trace") OutputBox.Text = FormatTrace(_lastResult["trace"] as JsonArray ?? _liveTrace);
        else if (mode == "full") OutputBox.Text = _lastResult.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        else
        {
            var output = ReadString(_lastResult, "output");
            var error = ReadString(_lastResult, "error");
            // Output comes first, then the error. An error that is not already part of the shown
            // text is added at the end.
            OutputBox.Text = !string.IsNullOrWhiteSpace(output) ? output : !string.IsNullOrWhiteSpace(error) ? "ERROR\n" + error : "The Play produced no output.";
            if (!string.IsNullOrWhiteSpace(error) && !OutputBox.Text.Contains(error, StringComparison.Ordinal)) OutputBox.Text += "\n\nERROR\n" + error;
        }
    }

    /// <summary>
    /// Starts a 350 ms timer that fetches the run's status and shows its trace. Each tick does
    /// nothing once _activeRun no longer has this run's id.
    /// </summary>
    private void StartTracePolling((Guid Id, string Group, ApiClient Client) run)
    {
        StopTracePolling();
        _traceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _traceTimer.Tick += async (_, _) =>
        {
            if (_tracePollPending || _activeRun?.Id != run.Id) return;
            _tracePollPending = true;
            try
            {
                var url = $"plays/runs/{run.Id}?group_id={Uri.EscapeDataString(run.Group)}";
                // Failed polls are ignored, and the next tick tries again.
                var status = await run.Client.GetAsync(url);
                if (_activeRun?.Id == run.Id && status["trace"] is JsonArray trace)
                {
                    // The clone is an independent array, detached from the response, so it can be
                    // kept and formatted later.
                    _liveTrace = (JsonArray)trace.DeepClone();
                    UpdateOutputView();
                }
            }
            catch { }
            finally { _tracePollPending = false; }
        };
        _traceTimer.Start();
    }

    private void StopTracePolling()
    {
        if (_traceTimer is null) return;
        _traceTimer.Stop();
        // Clearing the pending flag lets the next run's timer poll at once.
        _traceTimer = null; _tracePollPending = false;
    }

    /// <summary>
    /// Example: a step with tool "fetch", status "ok", elapsed_seconds 0.5 and no detail becomes
    /// "01 · fetch\nOK · 0.50s". Steps are separated by blank lines.
    /// </summary>
    private static string FormatTrace(JsonArray trace)
    {
        if (trace.Count == 0) return "Execution steps will appear here after you run a program.";
        return string.Join("\n\n", trace.OfType<JsonObject>().Select((step, index) =>
        {
            // The title falls back through title, tool and kind to "Step".
            var title = ReadString(step, "title", ReadString(step, "tool", ReadString(step, "kind", "Step")));
            var status = ReadString(step, "status", "completed").ToUpperInvariant();
            // Parsed with the invariant culture: 1.234 shows as "1.23s", and text that cannot be
            // parsed shows as "—".
            var elapsed = double.TryParse(ReadString(step, "elapsed_seconds", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? $"{seconds:0.00}s" : "—";
            // The detail prefers error, then output, then result; an empty detail adds no line.
            var detail = ReadString(step, "error", ReadString(step, "output", ReadString(step, "result")));
            return $"{index + 1:00} · {title}\n{status} · {elapsed}" + (string.IsNullOrWhiteSpace(detail) ? "" : "\n" + detail);
        }));
    }

    private void SetExistingProgram(bool existing)
    {
        NameBox.IsEnabled = true;
        SourceBox.IsEnabled = true;
        DeleteButton.IsEnabled = existing;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateActions();
        RunProgress.IsActive = busy;
    }

    /// <summary>
    /// Run, Save, trigger insertion and the list need a client and no operation in progress. Stop
    /// does not depend on _busy, because a run keeps the page busy.
    /// </summary>
    private void UpdateActions()
    {
        var connected = !_busy && _client is not null;
        NewButton.IsEnabled = !_busy;
        // The list is also disabled when it has no items.
        ProgramsList.IsEnabled = connected && _programs.Count > 0;
        RunButton.IsEnabled = connected;
        StopButton.IsEnabled = _activeRun is not null && !_stoppingRun;
        StopButton.Content = _stoppingRun ? "Stopping…" : "Stop";
        SaveButton.IsEnabled = connected;
        DeleteButton.IsEnabled = connected && !string.IsNullOrWhiteSpace(_selectedProgramId);
        TriggerButton.IsEnabled = connected;
    }

    private void ShowMessage(string text, bool isError = true)
    {
        MessageBar.Message = text;
        MessageBar.Severity = isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        MessageBar.IsOpen = true;
    }

    private static string Pretty(JsonNode? value) => value?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "No data available.";
    /// <summary>
    /// GetValue&lt;string&gt; throws for a value that is not a string, and the ToString fallback
    /// then turns a number such as 3 into "3". That is how steps and elapsed_seconds are read.
    /// </summary>
    private static string ReadString(JsonNode? node, string key, string fallback = "")
    {
        try { return node?[key]?.GetValue<string>() ?? fallback; }
        catch
        {
            try { return node?[key]?.ToString() ?? fallback; }
            catch { return fallback; }
        }
    }
    /// <summary>
    /// A missing field or a value that is not a boolean reads as false.
    /// </summary>
    private static bool ReadBool(JsonNode? node, string key) { try { return node?[key]?.GetValue<bool>() ?? false; } catch { return false; } }
}
