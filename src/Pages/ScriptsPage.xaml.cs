/*
 * Code-behind for the scripts workspace: it loads script records through WorkspaceTools.CallAsync
 * into a local collection, shows a filtered copy in the list, and fills the editor from the
 * selected record plus a separate code fetch. Save, enable toggle and delete each make one backend
 * call and then reload the whole list, restoring the selection by script id. A run posts to
 * scripts/run with a fresh run id kept in _activeRun, so Stop can post scripts/stop for that run
 * while the run call is still waiting. _busy and SetBusy gate the buttons, and _changingSelection
 * mutes the selection handler whenever the code itself changes the selection.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;

namespace ZenbeRa.Windows.Pages;

public sealed partial class ScriptsPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Master list of every loaded script. After the first ApplyFilter the ListView shows a
    /// filtered List built from this collection rather than the collection itself.
    /// </summary>
    private readonly ObservableCollection<ScriptItemViewModel> _scripts = [];
    /// <summary>
    /// True while code sets SelectedItem, so ScriptsList_SelectionChanged does not reload the
    /// editor or start another read_script call.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// Null until the backend client exists; the Loaded handler reads it again, and most actions
    /// show a message or return while it is null.
    /// </summary>
    private ApiClient? _client = App.Backend.Client;

    /// <summary>
    /// Null or blank means the editor holds a new script, which makes Save call create_script
    /// instead of update_script.
    /// </summary>
    private string? _selectedScriptId;
    private bool _busy;
    /// <summary>
    /// Holds the id, group and client of the run in flight, so Stop reaches the same client the run
    /// was posted with. It is non-null only while Run_Click awaits, and during that time the list,
    /// Refresh and New script are blocked.
    /// </summary>
    private (Guid id, string group, ApiClient client)? _activeRun;
    private bool _stopping;

    public ScriptsPage()
    {
        InitializeComponent();
        ScriptsList.ItemsSource = _scripts;
        // The client is read again here because it may not have existed yet when the page was
        // constructed; LoadAsync catches its own errors.
        Loaded += async (_, _) => { _client = App.Backend.Client; await LoadAsync(); };
        SetEditorEnabled(false);
        OutputBox.Text = "Run a script to view stdout, stderr, exit code, and timing here.";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A reload would rebuild the list and clear the editor and output of the script that is
        // running.
        if (_activeRun is null) await LoadAsync();
    }

    private void FilterBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => ApplyFilter();

    private async Task LoadAsync()
    {
        if (_client is null) { ShowMessage("The backend API is not available yet."); return; }
        try
        {
            CountText.Text = "Loading scripts…";
            // Asks for at most 500 scripts, so any scripts beyond that are not listed.
            var result = await WorkspaceTools.CallAsync(_client, "list_scripts", new { group_id = WorkspaceTools.DefaultGroup, limit = 500 });
            // The id is kept before the list is cleared, so the same script can be selected again
            // after the rebuild.
            var previousId = _selectedScriptId;
            _scripts.Clear();
            // Entries that are not objects are skipped, and missing fields take defaults; for
            // example, a record with no "enabled" key counts as enabled.
            if (result["scripts"] is JsonArray scripts)
                foreach (var node in scripts)
                    if (node is JsonObject item)
                        _scripts.Add(new ScriptItemViewModel
                        {
                            ScriptId = ReadString(item, "script_id"),
                            Name = ReadString(item, "name", "Untitled script"),
                            Description = ReadString(item, "description"),
                            RunCommand = ReadString(item, "run_command", "python {script_path}"),
                            Timeout = ReadInt(item, "timeout", 30),
                            Enabled = ReadBool(item, "enabled", true),
                            UpdatedAt = ReadString(item, "updated_at")
                        });
            ApplyFilter();
            // Falls back to the first script when the previous id is gone; after a delete the id
            // is null, so the first remaining script is shown. An empty list opens a blank editor.
            var selected = _scripts.FirstOrDefault(s => s.ScriptId == previousId) ?? _scripts.FirstOrDefault();
            _changingSelection = true;
            ScriptsList.SelectedItem = selected;
            _changingSelection = false;
            if (selected is not null) await ShowScriptAsync(selected);
            else NewEditor(focus: false);
            // ApplyFilter's count text stays while a filter is active, so it matches the list.
            if (FilterBox.Text.Trim().Length == 0) CountText.Text = $"{_scripts.Count} script(s) in this stack";
            ClearMessage();
        }
        catch (Exception ex) { ShowMessage(ex.Message); CountText.Text = "Unable to load scripts"; }
    }

    private void ApplyFilter()
    {
        // Returns while ScriptsList is not yet assigned, so a TextChanged event raised that early
        // does nothing.
        if (ScriptsList is null) return;
        var query = FilterBox.Text.Trim();
        // Keeps a script when the trimmed query appears, ignoring case, in its name, description
        // or run command; for example, "PY" matches "python {script_path}". An empty query keeps
        // every script.
        var filtered = _scripts.Where(s => query.Length == 0
            || s.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || s.Description.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || s.RunCommand.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        _changingSelection = true;
        // The filtered List is not observable, so ItemsSource is cleared first to make the
        // ListView rebind to the new list.
        ScriptsList.ItemsSource = null;
        ScriptsList.ItemsSource = filtered;
        // The current script stays selected only if it passed the filter; otherwise nothing is
        // selected, but the editor keeps showing that script.
        ScriptsList.SelectedItem = filtered.FirstOrDefault(s => s.ScriptId == _selectedScriptId);
        _changingSelection = false;
        CountText.Text = query.Length == 0 ? $"{_scripts.Count} script(s) in this stack" : $"{filtered.Count} of {_scripts.Count} scripts";
    }

    private async void ScriptsList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Skips selection changes made by code, and skips deselection, when SelectedItem is null.
        if (_changingSelection || ScriptsList.SelectedItem is not ScriptItemViewModel script) return;
        await ShowScriptAsync(script);
    }

    /// <summary>
    /// Fills every field at once from the cached list entry, then replaces the "Loading code…"
    /// placeholder with the code returned by read_script. Run is enabled only for enabled scripts.
    /// </summary>
    private async Task ShowScriptAsync(ScriptItemViewModel script)
    {
        if (_client is null) return;
        _selectedScriptId = script.ScriptId;
        EditorHeading.Text = script.Name;
        EditorSubheading.Text = "Edit the code and execution settings, or run this script locally.";
        ScriptStatusText.Text = script.Enabled ? "Enabled" : "Disabled";
        NameBox.Text = script.Name;
        DescriptionBox.Text = script.Description;
        RunCommandBox.Text = script.RunCommand;
        // Matches the NumberBox range; a stored timeout of 0 shows as 1, and 5000 shows as 3600.
        TimeoutBox.Value = Math.Clamp(script.Timeout, 1, 3600);
        CodeBox.Text = "Loading code…";
        ArgumentsBox.Text = "";
        OutputBox.Text = "";
        IdText.Text = $"Script ID: {script.ScriptId}  ·  Updated: {script.UpdatedAt}";
        StatusText.Text = script.Enabled ? "Ready to run" : "Disabled — enable before running";
        ToggleButton.Content = script.Enabled ? "Disable" : "Enable";
        ToggleButton.IsEnabled = true; DeleteButton.IsEnabled = true; RunButton.IsEnabled = script.Enabled;
        SetEditorEnabled(true);

        try
        {
            var detail = await WorkspaceTools.CallAsync(_client, "read_script", new { script_id = script.ScriptId, group_id = WorkspaceTools.DefaultGroup });
            // A reply that arrives after another script or the new-script editor was opened is
            // dropped, so it cannot put this script's code into that editor.
            if (_selectedScriptId != script.ScriptId) return;
            CodeBox.Text = ReadString(detail["script"], "code");
            // "found" defaults to true, so a response without that key raises no message; a
            // missing "script" object leaves the code box empty.
            if (!ReadBool(detail, "found", true)) ShowMessage("Script not found. Refresh the list and try again.");
        }
        catch (Exception ex) { if (_selectedScriptId == script.ScriptId) { CodeBox.Text = ""; ShowMessage(ex.Message); } }
    }

    private void NewScript_Click(object sender, RoutedEventArgs e)
    {
        if (_activeRun is null) NewEditor(focus: true);
    }

    /// <summary>
    /// Clears the selected id so the next Save creates a script. Toggle, Delete and Run stay
    /// disabled because a new script has no id yet.
    /// </summary>
    private void NewEditor(bool focus)
    {
        _selectedScriptId = null;
        _changingSelection = true;
        ScriptsList.SelectedItem = null;
        _changingSelection = false;
        EditorHeading.Text = "Create a script";
        EditorSubheading.Text = "Define reusable local code and how it should be executed.";
        ScriptStatusText.Text = "New script";
        NameBox.Text = ""; DescriptionBox.Text = ""; CodeBox.Text = ""; RunCommandBox.Text = "python {script_path}";
        TimeoutBox.Value = 30; ArgumentsBox.Text = ""; OutputBox.Text = ""; IdText.Text = string.Empty;
        StatusText.Text = "Save before running.";
        ToggleButton.IsEnabled = false; DeleteButton.IsEnabled = false; RunButton.IsEnabled = false;
        SetEditorEnabled(true);
        if (focus) NameBox.Focus(FocusState.Programmatic);
    }

    private void SetEditorEnabled(bool enabled)
    {
        NameBox.IsEnabled = enabled; DescriptionBox.IsEnabled = enabled; CodeBox.IsEnabled = enabled;
        RunCommandBox.IsEnabled = enabled; TimeoutBox.IsEnabled = enabled; ArgumentsBox.IsEnabled = enabled;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null) { ShowMessage("The backend API is not available yet."); return; }
        // Only these three fields are required; the description may be empty.
        if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(CodeBox.Text) || string.IsNullOrWhiteSpace(RunCommandBox.Text))
        { ShowMessage("Name, code, and run command are required."); return; }
        try
        {
            SetBusy(true); StatusText.Text = "Saving script…";
            // All text fields except the code are trimmed, so indentation and trailing newlines in
            // the code are kept. The timeout is clamped to 1–3600 before it is cast to int; a
            // cleared box (NaN) sends the default of 30 seconds.
            var payload = new Dictionary<string, object?>
            {
                ["name"] = NameBox.Text.Trim(), ["description"] = DescriptionBox.Text.Trim(), ["code"] = CodeBox.Text,
                ["run_command"] = RunCommandBox.Text.Trim(), ["timeout"] = double.IsNaN(TimeoutBox.Value) ? 30 : (int)Math.Clamp(TimeoutBox.Value, 1, 3600),
                ["group_id"] = WorkspaceTools.DefaultGroup
            };
            var tool = string.IsNullOrWhiteSpace(_selectedScriptId) ? "create_script" : "update_script";
            if (tool == "update_script") payload["script_id"] = _selectedScriptId;
            var result = await WorkspaceTools.CallAsync(_client, tool, payload);
            // A string "error" in the response becomes an exception, so the catch shows it and
            // reports that the save failed.
            if (result["error"] is JsonValue error) throw new InvalidOperationException(error.GetValue<string>());
            // The id from the response lets LoadAsync select the saved script; if no id comes
            // back, the current id (or an empty one) is kept.
            _selectedScriptId = ReadString(result, "script_id", _selectedScriptId ?? "");
            await LoadAsync();
            // Set after LoadAsync because ShowScriptAsync overwrites StatusText with the script's
            // ready or disabled text.
            StatusText.Text = "Script saved.";
        }
        catch (Exception ex) { ShowMessage(ex.Message); StatusText.Text = "Save failed."; }
        finally { SetBusy(false); }
    }

    private async void ToggleEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null || string.IsNullOrWhiteSpace(_selectedScriptId)) return;
        var script = _scripts.FirstOrDefault(s => s.ScriptId == _selectedScriptId);
        if (script is null) return;
        try
        {
            SetBusy(true);
            // Sends the opposite of the cached flag; the reload then refreshes the button label
            // and whether Run is allowed.
            var result = await WorkspaceTools.CallAsync(_client, "set_script_enabled", new { script_id = script.ScriptId, enabled = !script.Enabled, group_id = WorkspaceTools.DefaultGroup });
            if (result["error"] is JsonValue error) throw new InvalidOperationException(error.GetValue<string>());
            await LoadAsync();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { SetBusy(false); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_client is null || string.IsNullOrWhiteSpace(_selectedScriptId)) return;
        // Close is the default button, so pressing Enter cancels. WinUI 3 needs XamlRoot set
        // before a ContentDialog can be shown.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Delete script?", Content = $"{NameBox.Text} will be permanently removed. Scheduled jobs using it may stop working.",
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close, XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        try
        {
            SetBusy(true);
            var result = await WorkspaceTools.CallAsync(_client, "delete_script", new { script_id = _selectedScriptId, group_id = WorkspaceTools.DefaultGroup });
            if (result["error"] is JsonValue error) throw new InvalidOperationException(error.GetValue<string>());
            // Cleared so LoadAsync selects the first remaining script instead of looking for the
            // deleted one.
            _selectedScriptId = null;
            await LoadAsync();
        }
        catch (Exception ex) { ShowMessage(ex.Message); }
        finally { SetBusy(false); }
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The client is copied locally, so the whole run uses one client even if _client is
        // replaced.
        var client = _client;
        if (client is null || string.IsNullOrWhiteSpace(_selectedScriptId)) return;
        var script = _scripts.FirstOrDefault(s => s.ScriptId == _selectedScriptId);
        if (script is null || !script.Enabled) return;

        // _activeRun is set before SetBusy so the Stop button becomes enabled. The finally block
        // clears it together with _stopping and then refreshes the buttons.
        var run = (id: Guid.NewGuid(), group: WorkspaceTools.DefaultGroup, client);
        _activeRun = run;
        try
        {
            SetBusy(true); StatusText.Text = "Running script…"; OutputBox.Text = "";
            // A WinUI TextBox ends lines with "\r", so "\r\n" and "\r" both become LF; the text is
            // split on LF and empty lines are dropped; for example "a\r\rb" becomes ["a", "b"].
            // Lines that hold only spaces are kept.
            var arguments = ArgumentsBox.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n', StringSplitOptions.None).Where(s => s.Length > 0).ToArray();
            var result = await client.PostAsync("scripts/run", new { run_id = run.id, script_id = script.ScriptId, args = arguments, group_id = run.group });
            // The full response is shown as indented JSON, whatever fields it has.
            OutputBox.Text = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            ClearMessage();
            // Checks "cancelled" first, then "ok", then the "error" text. If none of them applies,
            // the exit code is shown, with -1 when "return_code" is missing.
            StatusText.Text = ReadBool(result, "cancelled") ? "Script stopped." : ReadBool(result, "ok") ? "Script finished." : ReadString(result, "error", $"Script finished with exit code {ReadInt(result, "return_code", -1)}.");
        }
        catch (Exception ex) { ShowMessage(ex.Message); StatusText.Text = "Run failed."; OutputBox.Text = ex.ToString(); }
        finally { _activeRun = null; _stopping = false; SetBusy(false); }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Uses the run captured at click time; a second click while a stop is pending does
        // nothing.
        if (_activeRun is not { } run || _stopping) return;
        _stopping = true;
        SetBusy(true);
        StatusText.Text = "Stopping script…";
        try
        {
            var result = await run.client.PostAsync("scripts/stop", new { run_id = run.id, group_id = run.group });
            // The id check keeps this response from touching the UI after the run has already
            // ended. If the backend did not start stopping, the Stop button is enabled again, and
            // the run's own response sets the final status.
            if (_activeRun?.id == run.id && !ReadBool(result, "stopping"))
            {
                _stopping = false;
                SetBusy(true);
                StatusText.Text = "Waiting for script output…";
            }
        }
        catch (Exception ex)
        {
            if (_activeRun?.id == run.id)
            {
                _stopping = false;
                SetBusy(true);
                ShowMessage(ex.Message);
                StatusText.Text = "Running script…";
            }
        }
    }

    /// <summary>
    /// Recomputes every action button from _busy, _activeRun and _stopping. Call it after changing
    /// any of them, because the buttons do not update on their own.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        var selected = _scripts.FirstOrDefault(s => s.ScriptId == _selectedScriptId);
        SaveButton.IsEnabled = !_busy;
        ToggleButton.IsEnabled = !_busy && selected is not null;
        DeleteButton.IsEnabled = !_busy && selected is not null;
        RunButton.IsEnabled = !_busy && selected?.Enabled == true;
        StopButton.IsEnabled = _activeRun is not null && !_stopping;
        StopButton.Content = _stopping ? "Stopping…" : "Stop Script";
        ScriptsList.IsEnabled = _activeRun is null;
    }

    private void ShowMessage(string message)
    {
        MessageBar.Title = "Scripts workspace";
        MessageBar.Message = message;
        MessageBar.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error;
        MessageBar.IsOpen = true;
    }

    private void ClearMessage() => MessageBar.IsOpen = false;

    /// <summary>
    /// A missing key or null node gives the fallback. A value that is not a string falls back to
    /// its JSON text; for example, the number 42 becomes "42".
    /// </summary>
    private static string ReadString(JsonNode? node, string key, string fallback = "")
    { try { return node?[key]?.GetValue<string>() ?? fallback; } catch { return node?[key]?.ToString() ?? fallback; } }
    /// <summary>
    /// A value of the wrong type gives the fallback; for example, a timeout stored as the string
    /// "45" reads as 30 when called with fallback 30.
    /// </summary>
    private static int ReadInt(JsonNode? node, string key, int fallback = 0)
    { try { return node?[key]?.GetValue<int>() ?? fallback; } catch { return fallback; } }
    private static bool ReadBool(JsonNode? node, string key, bool fallback = false)
    { try { return node?[key]?.GetValue<bool>() ?? fallback; } catch { return fallback; } }
}
