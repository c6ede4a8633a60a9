/*
 * Turns a fixed table of configuration keys into editable cards, reads and writes them as
 * KEY="value" lines in a .env file under the user profile, validates them and restarts the backend
 * on save. The active navigation section decides which panels show and which fields are built;
 * every load rebuilds _controls, and saving or testing reads back only those controls. The tools
 * section keeps a JSON array of external tool servers, saves it on every edit and pushes it to the
 * backend after a 450 ms quiet period. The tunnel section polls status every two seconds, with a
 * version counter and an edit flag so late replies never overwrite newer local input.
 */
using ZenbeRa.Windows.Controls;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenbeRa.Windows.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// In-memory server list that the rows built by RenderMcpServers edit in place; each row's
    /// handlers write into their own JsonObject, and McpChanged saves the whole array under
    /// RAG_MCP_SERVERS_JSON.
    /// </summary>
    private JsonArray _mcpServers = new();
    /// <summary>
    /// Marks an ApplyMcpAsync run in progress; a call arriving meanwhile only sets _mcpPending,
    /// which makes the running loop go round once more instead of starting a second overlapping
    /// request.
    /// </summary>
    private bool _mcpApplying;
    private bool _mcpPending;
    /// <summary>
    /// Ensures the timer's Tick handler is attached only once, even though LoadMcpServerConfig runs
    /// on every visit to the section.
    /// </summary>
    private bool _mcpTimerReady;
    /// <summary>
    /// Bumped by every edit and on Unloaded; ApplyMcpAsync compares it before and after its request
    /// to tell whether the reply still describes the current list.
    /// </summary>
    private int _mcpRevision;
    /// <summary>
    /// Debounce timer: each edit restarts it, so the backend is contacted only after 450 ms without
    /// further changes.
    /// </summary>
    private readonly DispatcherTimer _mcpTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Self-check of the server editor and tool lists: swaps in three disabled sample servers, one
    /// per transport, and three sample tools, then verifies the rendered row count, the runtime
    /// filter, and that bulk updates stay within one section and skip the blocked tool. Throws
    /// InvalidOperationException on any mismatch; the finally block restores the real list and
    /// leaves the tool panel empty.
    /// </summary>
    internal void CheckMcpEditor()
    {
        // Keeps the real list so the finally block can put it back whatever the outcome.
        var saved = _mcpServers;
        try
        {
            _mcpServers = [
                new JsonObject {["name"]="local-check", ["transport"]="stdio", ["command"]="server --stdio", ["cwd"]=@"C:\Work Folder", ["enabled"]=false},
                new JsonObject {["name"]="http-check", ["transport"]="streamable-http", ["url"]="http://127.0.0.1:1/mcp", ["enabled"]=false},
                new JsonObject {["name"]="sse-check", ["transport"]="sse", ["url"]="http://127.0.0.1:1/sse", ["enabled"]=false}];
            // Each sample has a name plus a command or URL, so both the rendered rows and
            // McpRuntimeServers must yield exactly three.
            RenderMcpServers();
            if (McpServerRows.Children.Count != 3 || McpRuntimeServers().Count != 3) throw new InvalidOperationException("MCP editor failed to render its supported transports.");
            RenderToolRows(JsonNode.Parse("""
                {"tools":[
                  {"name":"builtin-check","enabled":true},
                  {"name":"external-check","source":"mcp","enabled":false},
                  {"name":"unavailable-check","source":"mcp","blocked":true,"enabled":false}
                ]}
                """)!);
            // Disabling built-ins must give only builtin-check mapped to false; enabling external
            // tools must give only external-check, because unavailable-check is blocked, its
            // toggle is disabled, and ToolGroupUpdates leaves disabled toggles out.
            var builtInToggle = ToolGroupUpdates(false, false);
            var externalToggle = ToolGroupUpdates(true, true);
            if (builtInToggle.Count != 1 || builtInToggle["builtin-check"] || externalToggle.Count != 1 || !externalToggle["external-check"])
                throw new InvalidOperationException("Bulk tool controls must stay within their section and skip unavailable tools.");
        }
        finally { _mcpServers = saved; RenderMcpServers(); RenderToolRows(new JsonObject { ["tools"] = new JsonArray() }); }
    }
    private void LoadMcpServerConfig()
    {
        // The handler stops the timer before applying, so one quiet period produces one apply;
        // attaching it lazily here keeps repeated loads from stacking handlers.
        if (!_mcpTimerReady) { _mcpTimerReady = true; _mcpTimer.Tick += async (_, _) => { _mcpTimer.Stop(); await ApplyMcpAsync(); }; }
        try {
            // The .env entry wins over a process environment variable of the same name; with
            // neither present the list starts empty.
            var raw = ReadEnvFile().GetValueOrDefault("RAG_MCP_SERVERS_JSON") ?? Environment.GetEnvironmentVariable("RAG_MCP_SERVERS_JSON") ?? "[]";
            // Blank text counts as an empty array; invalid JSON or any JSON that is not an array
            // is reported in the server info bar, and _mcpServers keeps its previous contents.
            _mcpServers = JsonNode.Parse(string.IsNullOrWhiteSpace(raw) ? "[]" : raw) as JsonArray ?? throw new InvalidDataException("MCP configuration must be a JSON array.");
            RenderMcpServers();
        } catch (Exception e) when (!CrashGuard.IsFatal(e)) { McpMessage(e.Message, InfoBarSeverity.Error); }
    }
    /// <summary>
    /// Shows one status line in the server info bar, used for progress, success and errors of
    /// saving, applying and copying.
    /// </summary>
    private void McpMessage(string message, InfoBarSeverity severity = InfoBarSeverity.Informational)
    { McpServerInfoBar.Severity = severity; McpServerInfoBar.Message = message; McpServerInfoBar.IsOpen = true; }
    /// <summary>
    /// Rebuilds every server card from _mcpServers; the editing handlers capture the card's
    /// JsonObject, so changes flow straight into the array without a separate model.
    /// </summary>
    private void RenderMcpServers()
    {
        McpServerRows.Children.Clear();
        // A server with no "enabled" entry counts as enabled, matching the toggle default below.
        McpEnabledCount.Text = $"{_mcpServers.OfType<JsonObject>().Count(s => s["enabled"]?.GetValue<bool>() ?? true)} enabled";
        if (_mcpServers.Count == 0) McpServerRows.Children.Add(new TextBlock { Text = "No MCP servers configured. Add Parallel Search, Desktop Commander, or any custom MCP server.", TextWrapping = TextWrapping.Wrap });
        foreach (var server in _mcpServers.OfType<JsonObject>())
        {
            var panel = new StackPanel { Spacing = 8 };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            var enabled = new ToggleSwitch { Header = "Enabled", IsOn = server["enabled"]?.GetValue<bool>() ?? true };
            enabled.Toggled += (_, _) => { server["enabled"] = enabled.IsOn; McpChanged(); };
            var remove = new Button { Content = "Remove server" };
            // Removing re-renders first so the card disappears, then saves and schedules an apply.
            remove.Click += (_, _) => { _mcpServers.Remove(server); RenderMcpServers(); McpChanged(); };
            header.Children.Add(enabled); header.Children.Add(remove); panel.Children.Add(header);
            // Local helper that binds one text box to one key of this server; every keystroke
            // writes the value and calls McpChanged, which saves at once and restarts the debounce
            // timer.
            TextBox field(string label, string key, string fallback = "")
            {
                var textBox = new TextBox { Header = label, Text = server[key]?.ToString() ?? fallback };
                // Writing "cwd" drops the workingDirectory and working_directory keys, so the
                // saved object carries only one directory entry.
                textBox.TextChanged += (_, _) => { server[key] = textBox.Text; if (key == "cwd") { server.Remove("workingDirectory"); server.Remove("working_directory"); } McpChanged(); };
                panel.Children.Add(textBox);
                return textBox;
            }
            field("Name", "name");
            var transport = new ComboBox { Header = "Transport", ItemsSource = new[] { "stdio", "streamable-http", "sse" }, SelectedItem = server["transport"]?.ToString() ?? "stdio", HorizontalAlignment = HorizontalAlignment.Stretch };
            // Changing transport re-renders all cards because stdio shows command and directory
            // fields while the other transports show a URL field; the old command or url value
            // stays in the object.
            transport.SelectionChanged += (_, _) => { server["transport"] = transport.SelectedItem?.ToString() ?? "stdio"; RenderMcpServers(); McpChanged(); };
            panel.Children.Add(transport);
            // A missing transport means stdio, here as well as in McpRuntimeServers and
            // CopyMcpClientJson.
            if ((server["transport"]?.ToString() ?? "stdio") == "stdio")
            {
                field("Command", "command");
                // When no "cwd" exists, the box shows a workingDirectory or working_directory
                // value instead; the first edit then moves it to "cwd".
                var cwd = field("Working Directory", "cwd", server["workingDirectory"]?.ToString() ?? server["working_directory"]?.ToString() ?? "");
                var folderActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var chooseFolder = new Button { Content = "Choose folder" };
                // Under WinUI 3 desktop the picker must be initialized with the main window
                // handle. After the await, the path is written only if the page is still loaded
                // and this server is still in the list, since the user may have removed it while
                // the dialog was open; setting the text triggers the box's TextChanged save.
                chooseFolder.Click += async (_, _) => { try { var picker = new global::Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } }; WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!)); var folder = await picker.PickSingleFolderAsync(); if (folder != null && IsLoaded && _mcpServers.Contains(server)) cwd.Text = folder.Path; } catch (Exception e) when (!CrashGuard.IsFatal(e)) { McpMessage(e.Message, InfoBarSeverity.Error); } };
                var clearFolder = new Button { Content = "Clear working directory" };
                // Clearing the text saves an empty "cwd" through the bound TextChanged handler.
                clearFolder.Click += (_, _) => cwd.Text = "";
                folderActions.Children.Add(chooseFolder); folderActions.Children.Add(clearFolder);
                panel.Children.Add(folderActions);
                panel.Children.Add(new TextBlock { Text = "The MCP process is launched with this directory as its current working directory.", TextWrapping = TextWrapping.Wrap, Opacity = .7 });
            }
            else field("Server URL", "url");
            // Any server whose name contains "desktop", in any letter case, gets a warning about
            // shell and file access.
            if ((server["name"]?.ToString() ?? "").Contains("desktop", StringComparison.OrdinalIgnoreCase)) panel.Children.Add(new TextBlock { Text = "Can execute shell commands and modify local files.", TextWrapping = TextWrapping.Wrap });
            McpServerRows.Children.Add(new Border { Child = panel, Padding = new Thickness(12), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray), CornerRadius = new CornerRadius(10) });
        }
    }

    /// <summary>
    /// Appends an enabled server whose name is unique among current names, ignoring case. Example:
    /// with "mcp-server" and "mcp-server-2" present, adding "mcp-server" tries "mcp-server-2", then
    /// settles on "mcp-server-3".
    /// </summary>
    private void AddMcp(string name, string transport = "stdio", string command = "", string url = "")
    {
        var names = _mcpServers.OfType<JsonObject>().Select(s => s["name"]?.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unique = name; var index = 2; while (names.Contains(unique)) unique = $"{name}-{index++}";
        // Both command and url are stored whatever the transport; a fresh custom server has an
        // empty command, so McpRuntimeServers leaves it out until the user fills one in.
        _mcpServers.Add(new JsonObject { ["name"] = unique, ["transport"] = transport, ["command"] = command, ["url"] = url, ["enabled"] = true });
        RenderMcpServers(); McpChanged();
    }
    private void AddMcpServer_Click(object sender, RoutedEventArgs e) => AddMcp("mcp-server");
    /// <summary>
    /// Presets go through AddMcp, so a second click creates a suffixed copy rather than a duplicate
    /// name.
    /// </summary>
    private void AddParallelSearch_Click(object sender, RoutedEventArgs e) => AddMcp("parallel-search", "streamable-http", url: "https://search.parallel.ai/mcp");
    private void AddDesktopCommander_Click(object sender, RoutedEventArgs e) => AddMcp("desktop-commander", "stdio", "npx -y @wonderwhy-er/desktop-commander@latest");
    /// <summary>
    /// Builds the list actually sent to the backend: servers with a nonblank name and a nonblank
    /// command (stdio) or url (other transports), disabled ones included. Each is deep-cloned
    /// because a JsonNode that already has a parent cannot be added to another array.
    /// </summary>
    private JsonArray McpRuntimeServers() => new(_mcpServers.OfType<JsonObject>()
        .Where(s => !string.IsNullOrWhiteSpace(s["name"]?.ToString()) && !string.IsNullOrWhiteSpace(s[(s["transport"]?.ToString() ?? "stdio") == "stdio" ? "command" : "url"]?.ToString()))
        .Select(s => s.DeepClone()).ToArray());
    // Persisting configuration is cheap; rediscovery happens after a quiet
    // period so fields are not reapplied mid-keystroke.
    private void McpChanged()
    {
        // Bumped first so an apply already awaiting the backend treats its reply as stale.
        _mcpRevision++;
        McpEnabledCount.Text = $"{_mcpServers.OfType<JsonObject>().Count(s => s["enabled"]?.GetValue<bool>() ?? true)} enabled";
        // Every edit rewrites the .env entry at once; restarting the timer postpones the backend
        // apply until edits pause for 450 ms. If the save throws, the timer is not restarted and
        // the error is shown instead.
        try { SaveEnvironmentValues(new Dictionary<string, string> { ["RAG_MCP_SERVERS_JSON"] = _mcpServers.ToJsonString() }); McpMessage("Saved. Changes apply automatically; complete the command or URL to connect."); _mcpTimer.Stop(); _mcpTimer.Start(); } catch (Exception e) when (!CrashGuard.IsFatal(e)) { McpMessage(e.Message, InfoBarSeverity.Error); }
    }
    /// <summary>
    /// Pushes the runtime server list to the backend, shows per-server diagnostics and reloads
    /// tools. Runs as a loop: if an edit lands while a request is in flight, or another trigger
    /// sets _mcpPending, it sends again with the newer list before clearing _mcpApplying.
    /// </summary>
    private async Task ApplyMcpAsync()
    {
        // A re-entrant call only asks for another pass, which the active loop picks up.
        if (_mcpApplying) { _mcpPending = true; return; }
        var client = App.Backend.Client;
        // Without a backend client the configuration stays saved locally and nothing is sent.
        if (client is null) { McpMessage("Saved. Start the backend to connect MCP servers."); return; }
        _mcpApplying = true;
        try { do {
            _mcpPending = false;
            var revision = _mcpRevision;
            var runtimeServers = McpRuntimeServers();
            var names = runtimeServers.Select(server => server!["name"]!.ToString().Trim()).ToArray();
            // Duplicate names are rejected ignoring case and surrounding spaces, so "Search" and "
            // search" clash; the throw lands in the catch below and is shown as an error.
            if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) throw new InvalidDataException("Each MCP server needs a unique name.");
            McpMessage("Connecting to MCP servers… Built-in tools remain available.");
            var result = await client.PostAsync("mcp/config", new { servers = runtimeServers });
            // If the page was unloaded or the user left the section during the await, the reply is
            // dropped; the finally block still clears _mcpApplying.
            if (!IsLoaded || CurrentSection != "MCP Tools") return;
            // An edit during the await makes this reply stale; setting _mcpPending makes the
            // do-while condition true, so continue starts another pass with the newer list.
            if (revision != _mcpRevision) { _mcpPending = true; continue; }
            McpDiagnostics.Children.Clear();
            // Each entry shows either the tool count of a reachable server or its failing stage
            // and error text.
            foreach (var server in (result["servers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) McpDiagnostics.Children.Add(new TextBlock { Text = $"{server["name"]}: {(server["reachable"]?.GetValue<bool>() == true ? $"Connected · {server["tool_count"]} tools" : $"{server["error_stage"]}: {server["error"]}")}", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            var error = result["model_tool_error"]?.ToString();
            // A model_tool_error from the backend turns the summary into a warning; otherwise the
            // external tool count is reported as success.
            McpMessage(string.IsNullOrEmpty(error) ? $"Live · {result["model_tool_count"]} external tools available to the chat model." : error, string.IsNullOrEmpty(error) ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
            // Reloads the tool list so newly discovered external tools appear; this await is
            // inside the loop, so pending edits wait until it finishes.
            await RefreshToolsAsync();
        } while (_mcpPending); }
        catch (Exception e) when (!CrashGuard.IsFatal(e)) { McpMessage(e.Message, InfoBarSeverity.Error); }
        finally { _mcpApplying = false; }
    }
    /// <summary>
    /// Reloads tools first, then re-sends the server list, which reloads tools once more after
    /// discovery.
    /// </summary>
    private async void RefreshMcpCapabilities_Click(object sender, RoutedEventArgs e) { await RefreshToolsAsync(); await ApplyMcpAsync(); }
    /// <summary>
    /// Copies an mcpServers JSON object for other clients, built from enabled runtime servers only
    /// and keyed by server name, so a later server with the same name replaces an earlier entry.
    /// </summary>
    private void CopyMcpClientJson_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var servers = new JsonObject();
            foreach (var server in McpRuntimeServers().OfType<JsonObject>().Where(s => s["enabled"]?.GetValue<bool>() ?? true))
            {
                var config = new JsonObject();
                // stdio servers become command, args and an optional cwd; the other transports
                // become url plus a type of "sse" for sse and "http" for streamable-http.
                if ((server["transport"]?.ToString() ?? "stdio") == "stdio")
                {
                    // Splits the command into tokens, keeping double- or single-quoted runs
                    // together, then strips the quotes. Example: a double-quoted C:\My
                    // Tools\srv.exe followed by --stdio gives command C:\My Tools\srv.exe and args
                    // ["--stdio"]. McpRuntimeServers guarantees a nonblank command, so parts[0]
                    // exists.
                    var parts = Regex.Matches(server["command"]!.ToString(), "\"[^\"]*\"|'[^']*'|\\S+").Select(m => m.Value.Trim('"', '\'')).ToArray();
                    config["command"] = parts[0]; config["args"] = new JsonArray(parts.Skip(1).Select(p => JsonValue.Create(p)).ToArray());
                    // Prefers "cwd", then workingDirectory, then working_directory; a blank
                    // directory is left out of the output.
                    var directory = server["cwd"]?.ToString() ?? server["workingDirectory"]?.ToString() ?? server["working_directory"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(directory)) config["cwd"] = directory;
                }
                else { config["url"] = server["url"]?.DeepClone(); config["type"] = server["transport"]?.ToString() == "sse" ? "sse" : "http"; }
                servers[server["name"]!.ToString()] = config;
            }
            // The indented JSON goes onto the system clipboard as plain text.
            var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(new JsonObject { ["mcpServers"] = servers }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            McpMessage("MCP client JSON copied.");
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex)) { McpMessage(ex.Message, InfoBarSeverity.Error); }
    }
    /// <summary>
    /// The settings file is .rag-terminal\.env under the user profile folder; every read and write
    /// on this page goes through this path.
    /// </summary>
    private string ConfigPath => Path.Combine(_configDirectory, ".env");
    private readonly string _configDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rag-terminal");
    /// <summary>
    /// Maps each setting key of the current section, ignoring case, to its field definition and the
    /// control built for it. Cleared and refilled on every section load, so saving and testing only
    /// see the fields of the visible section.
    /// </summary>
    private readonly Dictionary<string, (SettingField Field, Control Control)> _controls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per rendered tool card, the source for search, counts and bulk updates;
    /// _toolFeatureSections holds the built-in category panels that search can hide.
    /// </summary>
    private readonly List<ToolRow> _toolRows = [];
    private readonly List<StackPanel> _toolFeatureSections = [];
    /// <summary>
    /// Polls tunnel status every two seconds while the Tunnel section is open.
    /// </summary>
    private readonly DispatcherTimer _tunnelTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Set while code fills controls, so change handlers can tell programmatic updates from user
    /// edits; shared by the tunnel boxes and the tool toggles.
    /// </summary>
    private bool _loading;
    private bool _toolUpdating;
    /// <summary>
    /// True once a backend status reply has been applied; while false, LoadLocalTunnelSettings
    /// rereads the draft and ApplyTunnelStatus may fill the boxes.
    /// </summary>
    private bool _tunnelLoaded;
    /// <summary>
    /// Last reported running state; decides Start versus Stop and locks the fields while running.
    /// </summary>
    private bool _tunnelActive;
    /// <summary>
    /// Blocks overlapping tunnel actions and stops polls from starting during one;
    /// _tunnelRefreshing likewise stops a second poll while one is awaiting.
    /// </summary>
    private bool _tunnelBusy;
    private bool _tunnelRefreshing;
    // Rapid polling or toggling must never interleave an older/newer backend
    // response with a newer local intent.
    private int _tunnelVersion;
    // Startup state must never overwrite a user's in-progress edit.
    private bool _tunnelEdited;

    public SettingsPage()
    {
        InitializeComponent();
        PathText.Text = "Configuration file: " + ConfigPath;
        // Every Loaded event rebuilds the page for the active section, so coming back to Settings
        // shows fresh values.
        Loaded += async (_, _) => await LoadSectionAsync();
        // Typing in a tunnel box marks the draft as edited unless _loading shows the text came
        // from code.
        foreach (var box in new[] { TunnelExecutable, TunnelId, TunnelOrganization })
            box.TextChanged += (_, _) => { if (!_loading) _tunnelEdited = true; };
        TunnelApiKey.PasswordChanged += (_, _) => { if (!_loading) _tunnelEdited = true; };
        // Each tick polls; RefreshTunnelAsync itself skips when a poll or action is already
        // running.
        _tunnelTimer.Tick += async (_, _) => await RefreshTunnelAsync();
        // On unload both timers stop, the revision bump marks any in-flight server apply as stale,
        // and the typed API key is cleared from the password box.
        Unloaded += (_, _) => { _mcpTimer.Stop(); _mcpRevision++; _tunnelTimer.Stop(); TunnelApiKey.Password = string.Empty; };
    }

    /// <summary>
    /// Falls back to "Chat Model" when navigation has no active section.
    /// </summary>
    private string CurrentSection => !string.IsNullOrWhiteSpace(WorkspaceNavigation.ActiveSettingsSection)
        ? WorkspaceNavigation.ActiveSettingsSection
        : "Chat Model";

    /// <summary>
    /// Disables the clicked button for the whole update check and re-enables it even if the check
    /// throws.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button) button.IsEnabled = false;
        try { await AppUpdater.CheckAsync(XamlRoot, interactive: true); }
        finally { if (sender is Button done) done.IsEnabled = true; }
    }
    /// <summary>
    /// Decides the control: Text and Secret are single-line, Multiline a wrapping box, Boolean a
    /// toggle, Choice a combo box.
    /// </summary>
    private enum FieldKind { Text, Secret, Multiline, Boolean, Choice }
    private sealed record SettingChoice(string Label, string Value);
    /// <summary>
    /// Height is used only as the minimum height of Multiline boxes; Default is both the value
    /// shown when the file lacks the key and the placeholder of Text boxes.
    /// </summary>
    private sealed record SettingField(string Key, string Label, string Hint, FieldKind Kind = FieldKind.Text, string Default = "", IReadOnlyList<SettingChoice>? Choices = null, double Height = 42);
    /// <summary>
    /// Short factory for the Sections table. In that table, default in the kind position means
    /// FieldKind.Text, because Text is the enum's first member and so equals zero.
    /// </summary>
    private static SettingField F(string key, string label, string hint = "", FieldKind kind = FieldKind.Text, string d = "",
        IReadOnlyList<SettingChoice>? choices = null, double height = 42) => new(key, label, hint, kind, d, choices, height);
    /// <summary>
    /// Rebuilds the page for the current section: makes sure the file exists, sets panel
    /// visibility, builds field cards from Sections with values from the file, then runs the
    /// loading specific to Block Models, Tunnel, MCP Tools and Advanced. The tunnel poll is stopped
    /// first so it only restarts when this load ends on the Tunnel section.
    /// </summary>
    private async Task LoadSectionAsync()
    {
        EnsureConfigExists();
        ResultBar.IsOpen = false;
        var section = CurrentSection;
        _tunnelTimer.Stop();
        var isTunnel = section.Equals("Tunnel", StringComparison.OrdinalIgnoreCase);
        var isBlockModels = section.Equals("Block Models", StringComparison.OrdinalIgnoreCase);
        TunnelPanel.Visibility = isTunnel ? Visibility.Visible : Visibility.Collapsed;
        ConfigNotice.Visibility = isTunnel || isBlockModels ? Visibility.Collapsed : Visibility.Visible;
        PathText.Visibility = isTunnel || isBlockModels ? Visibility.Collapsed : Visibility.Visible;
        SectionHint.Text = section + " · settings are written to the same RAG_* environment configuration used by the Python backend.";
        // The backend state is read once per load, so it reflects the moment the section was
        // opened.
        BackendStatusText.Text = App.Backend.State == BackendState.Running ? "Backend running" : App.Backend.State.ToString();
        BackendStatusDot.Fill = new SolidColorBrush(App.Backend.State == BackendState.Running ? Microsoft.UI.Colors.ForestGreen : Microsoft.UI.Colors.DarkOrange);
        FieldsPanel.Children.Clear();
        _controls.Clear();
        McpPanel.Visibility = section.Equals("MCP Tools", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        // The fields panel stays visible for Block Models because its profile panel is placed
        // inside it.
        FieldsPanel.Visibility = isTunnel || section.Equals("MCP Tools", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        AdvancedPanel.Visibility = section.Equals("Advanced", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        SaveRestartButton.Visibility = isTunnel || isBlockModels || section.Equals("MCP Tools", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        TestEndpointButton.Visibility = section.Equals("Chat Model", StringComparison.OrdinalIgnoreCase)
                                     || section.Equals("Embedding Model", StringComparison.OrdinalIgnoreCase)
                                     ? Visibility.Visible : Visibility.Collapsed;
        // Sections with no entry in the table, such as Tunnel, MCP Tools and Block Models, build
        // no field cards.
        if (Sections.TryGetValue(section, out var fields))
        {
            // Values from the file override each field's Default; keys absent from the file show
            // the default.
            var values = ReadEnvFile();
            // A saved local provider with the hash model is shown as the
            // built-in hash choice.
            if (values.GetValueOrDefault("RAG_EMBED_PROVIDER") == "local" && values.GetValueOrDefault("RAG_EMBED_MODEL") == "hash")
                values["RAG_EMBED_PROVIDER"] = "hash";
            // Cards follow table order; the embedding model box still shows the stored hash value,
            // and NormalizeEmbeddingSelection writes provider local again on save.
            foreach (var field in fields) AddField(field, values.TryGetValue(field.Key, out var value) ? value : field.Default);
        }
        if (isBlockModels)
        {
            SectionHint.Text = "Save reusable model profiles for Blocks. Changes apply to the next Play Agent run.";
            FieldsPanel.Children.Add(new BlockModelProfilesPanel());
        }
        // Recomputes the test button from TestStage, replacing the visibility set above, so the
        // Flow, Context and Trimmer sections also get the button.
        UpdateTestEndpointButton();
        if (isTunnel)
        {
            SectionHint.Text = "Configure the built-in and external MCP tools tunnel. Starting it also starts the installed backend when needed.";
            LoadLocalTunnelSettings();
            // Draft values are filled before the first status request, so a pending local edit is
            // already marked and protected from the reply.
            await RefreshTunnelAsync();
            // The timer starts only if the page is still on the Tunnel section after the await,
            // since the user may have navigated away meanwhile.
            if (IsLoaded && CurrentSection == "Tunnel") _tunnelTimer.Start();
        }
        // The saved server list is loaded before tools are fetched and then applied, so the
        // backend receives the file's list on every visit.
        if (section.Equals("MCP Tools", StringComparison.OrdinalIgnoreCase)) { LoadMcpServerConfig(); await RefreshToolsAsync(); await ApplyMcpAsync(); }
        // Reloads the raw text only when the checkbox is already on; otherwise its change handler
        // loads the file when shown.
        if (section.Equals("Advanced", StringComparison.OrdinalIgnoreCase) && ShowRawConfigCheck.IsChecked == true) ConfigText.Text = File.ReadAllText(ConfigPath);
    }
    /// <summary>
    /// While busy every control is disabled; while active the fields and Save are locked, but the
    /// toggle stays usable so the tunnel can be stopped.
    /// </summary>
    private void UpdateTunnelControls()
    {
        var interactive = !_tunnelBusy;
        TunnelSaveButton.IsEnabled = interactive && !_tunnelActive;
        TunnelToggleButton.IsEnabled = interactive;
        TunnelToggleButton.Content = _tunnelBusy ? "Working…" : _tunnelActive ? "Stop Tunnel" : "Start Tunnel";
        TunnelExecutable.IsEnabled = interactive && !_tunnelActive;
        TunnelId.IsEnabled = interactive && !_tunnelActive;
        TunnelOrganization.IsEnabled = interactive && !_tunnelActive;
        TunnelApiKey.IsEnabled = interactive && !_tunnelActive;
    }

    /// <summary>
    /// Fills the tunnel boxes from the locally saved draft until a backend status has been applied.
    /// A draft marked Pending counts as an unsent user edit, so _tunnelEdited keeps the next status
    /// reply from overwriting it. Without a draft the executable box gets its default name and the
    /// others stay empty.
    /// </summary>
    private void LoadLocalTunnelSettings()
    {
        if (_tunnelLoaded) return;
        try
        {
            var draft = TunnelSettingsDraft.Load();
            // _loading is raised only around the assignments so they don't mark the boxes as
            // edited; the finally clears it even if an assignment throws.
            _loading = true;
            TunnelExecutable.Text = draft?.Settings.GetValueOrDefault("executable") ?? "tunnel-client.exe";
            TunnelId.Text = draft?.Settings.GetValueOrDefault("tunnel_id") ?? string.Empty;
            TunnelOrganization.Text = draft?.Settings.GetValueOrDefault("organization_id") ?? string.Empty;
            _tunnelEdited = draft?.Pending == true;
        }
        catch (Exception e) { TunnelError.Text = e.Message; }
        finally { _loading = false; UpdateTunnelControls(); }
    }

    /// <summary>
    /// Applies a status reply: fills the boxes only on the first reply and only when the user has
    /// not edited them, then updates running state, status text, secret warning and key
    /// placeholder. The key itself never comes back; the placeholder only tells whether one is
    /// stored.
    /// </summary>
    private void ApplyTunnelStatus(JsonNode payload)
    {
        if (!_tunnelLoaded && !_tunnelEdited)
        {
            _loading = true;
            TunnelExecutable.Text = payload["settings"]?["executable"]?.ToString() ?? "tunnel-client.exe";
            TunnelId.Text = payload["settings"]?["tunnel_id"]?.ToString() ?? string.Empty;
            TunnelOrganization.Text = payload["settings"]?["organization_id"]?.ToString() ?? string.Empty;
            _loading = false;
        }
        _tunnelLoaded = true;
        _tunnelActive = payload["active"]?.GetValue<bool>() ?? false;
        TunnelStatus.Text = payload["status"]?.ToString() ?? "Stopped";
        TunnelSecretWarning.Text = payload["secret_warning"]?.ToString() ?? string.Empty;
        TunnelApiKey.PlaceholderText = payload["has_api_key"]?.GetValue<bool>() == true
            ? "Key available — leave blank to keep"
            : "Enter runtime API key";
        UpdateTunnelControls();
    }

    /// <summary>
    /// Polls status unless an action is running, a poll is already awaiting, or another section is
    /// showing. Captures _tunnelVersion so a reply that arrives after an action started is dropped.
    /// </summary>
    private async Task RefreshTunnelAsync()
    {
        if (_tunnelBusy || _tunnelRefreshing || CurrentSection != "Tunnel") return;
        var client = App.Backend.Client;
        // Offline, the tunnel is reported as stopped so the button offers Start, which can bring
        // the backend up.
        if (client is null)
        {
            _tunnelActive = false;
            TunnelStatus.Text = "Backend offline. You can save settings; Start Tunnel starts the installed backend.";
            UpdateTunnelControls();
            return;
        }
        _tunnelRefreshing = true;
        var requestVersion = _tunnelVersion;
        try
        {
            var payload = await client.GetAsync("tunnel");
            // Polling may finish after Settings, the section, or the backend
            // store changed. Never write this older response into new controls.
            if (IsLoaded && CurrentSection == "Tunnel" && requestVersion == _tunnelVersion && ReferenceEquals(App.Backend.Client, client)) ApplyTunnelStatus(payload);
        }
        catch (Exception e) { if (IsLoaded && requestVersion == _tunnelVersion) TunnelStatus.Text = e.Message; }
        finally { _tunnelRefreshing = false; }
    }

    /// <summary>
    /// Runs one tunnel action: "config" saves, "start" and "stop" control the tunnel. Non-stop
    /// actions first save the box values as a local draft, so settings survive an offline backend,
    /// then post them; after a successful post the draft is saved again with pending false and the
    /// boxes are handed back to backend status.
    /// </summary>
    private async Task TunnelActionAsync(string action)
    {
        if (_tunnelBusy) return;
        _tunnelBusy = true;
        // Invalidates any status poll already in flight from before this action.
        _tunnelVersion++;
        // Clears the previous action's error so only this run's failure is shown.
        TunnelError.Text = string.Empty;
        UpdateTunnelControls();
        try
        {
            // Stop sends an empty body; the box values matter only for config and start.
            var values = new Dictionary<string, string>();
            if (action != "stop")
            {
                values["executable"] = TunnelExecutable.Text;
                values["tunnel_id"] = TunnelId.Text;
                values["organization_id"] = TunnelOrganization.Text;
                // The key is sent only when typed; a blank box leaves the stored key in place.
                if (!string.IsNullOrWhiteSpace(TunnelApiKey.Password)) values["api_key"] = TunnelApiKey.Password;
            }
            var draft = TunnelSettingsDraft.Load();

            if (action != "stop")
            {
                // A blank secret box preserves the backend or update-resume
                // secret; never reconstruct it from environment variables.
                if (!values.ContainsKey("api_key") && draft?.Pending == true && draft.Payload().TryGetValue("api_key", out var resumeKey)) values["api_key"] = resumeKey;
                TunnelSettingsDraft.Save(values);
            }

            // With no backend, Save ends here: the password box is cleared and _tunnelEdited stays
            // true, so the next status reply cannot overwrite the draft.
            if (App.Backend.Client is null && action == "config")
            {
                TunnelApiKey.Password = string.Empty;
                _tunnelEdited = true;
                TunnelStatus.Text = "Settings saved locally. Start Tunnel will apply them when the backend is ready.";
                // Returning here still runs finally, which clears _tunnelBusy and refreshes the
                // controls.
                return;
            }
            if (App.Backend.Client is null && action == "start")
            {
                TunnelStatus.Text = "Starting backend...";
                // Start may bring the backend up; if there is still no client afterwards, the next
                // line throws and the catch shows its hint.
                await App.Backend.EnsureRunningAsync();
            }
            var client = App.Backend.Client ?? throw new InvalidOperationException("The backend is offline. Install or repair it in Backend Setup, then retry Start Tunnel.");

            // The action name becomes the request path, for example tunnel/start.
            var payload = await client.PostAsync($"tunnel/{action}", values);
            // Only a request the backend accepted clears the pending mark on the draft.
            if (action != "stop") TunnelSettingsDraft.Save(values, pending: false);
            TunnelApiKey.Password = string.Empty;
            _tunnelEdited = false;
            // Clearing both flags lets ApplyTunnelStatus fill the boxes from this reply, the
            // backend's view of the saved settings.
            _tunnelLoaded = false;
            // A local backend replacement can finish while this request is in
            // flight; don't display its new empty store as a settings save.
            if (IsLoaded && ReferenceEquals(App.Backend.Client, client)) ApplyTunnelStatus(payload);
        }
        catch (Exception e) { if (IsLoaded) TunnelError.Text = e.Message; }
        finally { _tunnelBusy = false; UpdateTunnelControls(); }
    }
    private async void TunnelSave_Click(object sender, RoutedEventArgs e) => await TunnelActionAsync("config");
    /// <summary>
    /// Chooses stop or start from the last reported state, not from a fresh query.
    /// </summary>
    private async void TunnelToggle_Click(object sender, RoutedEventArgs e) => await TunnelActionAsync(_tunnelActive ? "stop" : "start");
    /// <summary>
    /// Keys that ValidateUpdates checks as whole numbers; DecimalSettings below lists those parsed
    /// as finite decimals with invariant culture.
    /// </summary>
    private static readonly HashSet<string> IntegerSettings = new(StringComparer.OrdinalIgnoreCase) { "RAG_LLM_MAX_TOKENS", "RAG_LLM_CONTEXT_TOKENS", "RAG_AGENT_MAX_TOOL_ROUNDS", "RAG_AGENT_MAX_TOOL_CALLS", "RAG_FLOW_LLM_MAX_TOKENS", "RAG_FLOW_LLM_CANDIDATE_LIMIT", "RAG_CONTEXT_MAX_REQUESTS", "RAG_CONTEXT_MAX_TURNS", "RAG_CONTEXT_LOOKBACK_REQUESTS", "RAG_TRIMMER_LLM_CONTEXT_TOKENS", "RAG_EMBED_BATCH_SIZE", "RAG_CHUNK_SIZE", "RAG_CHUNK_OVERLAP", "RAG_TOP_K", "RAG_EXTRACT_MAX_CHARS", "RAG_RERANK_CANDIDATES" };
    private static readonly HashSet<string> DecimalSettings = new(StringComparer.OrdinalIgnoreCase) { "RAG_LLM_TIMEOUT", "RAG_LLM_TEMPERATURE", "RAG_FLOW_LLM_TIMEOUT", "RAG_FLOW_LLM_TEMPERATURE", "RAG_CONTEXT_LLM_TIMEOUT", "RAG_CONTEXT_LLM_TEMPERATURE", "RAG_TRIMMER_LLM_TIMEOUT", "RAG_TRIMMER_LLM_TEMPERATURE", "RAG_TOOL_RESULT_TRIM_THRESHOLD", "RAG_EMBED_TIMEOUT", "RAG_RERANK_TIMEOUT" };
    /// <summary>
    /// In every choice list Label is what is shown and Value is what is written to the file and
    /// matched against the stored value.
    /// </summary>
    private static readonly IReadOnlyList<SettingChoice> ProtocolChoices = [new("OpenAI-compatible", "openai"), new("Anthropic", "anthropic"), new("Google Gemini", "gemini")];
    private static readonly IReadOnlyList<SettingChoice> EmbeddingChoices = [new("Ollama / OpenAI-compatible API", "openai"), new("Google Gemini", "gemini"), new("Sentence Transformers (local)", "local"), new("Built-in hash (no semantic model)", "hash")];
    private static readonly IReadOnlyList<SettingChoice> RerankChoices = [new("Off", "none"), new("Local CrossEncoder", "local"), new("HTTP endpoint", "http")];
    private static readonly IReadOnlyList<SettingChoice> ExtractionChoices = [new("Automatic", "auto"), new("LLM-assisted", "llm"), new("Heuristic", "heuristic")];
    /// <summary>
    /// Per-section field table, looked up ignoring case. Array order is the order of cards on
    /// screen, and these keys are exactly what SaveRestart writes for the open section.
    /// </summary>
    private static readonly Dictionary<string, SettingField[]> Sections = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Chat Model"] =
        [
            F("RAG_LLM_API", "API protocol", "Choose the protocol implemented by your model server.", FieldKind.Choice, "openai", ProtocolChoices),
            F("RAG_OPENAI_BASE_URL", "OpenAI-compatible base URL", "For your Windows Ollama instance, use http://127.0.0.1:11434/v1.", default, "http://127.0.0.1:11434/v1"),
            F("RAG_ANTHROPIC_BASE_URL", "Anthropic base URL", "Used only when the API protocol is Anthropic.", default, "http://127.0.0.1:8000"),
            F("RAG_LLM_MODEL", "Chat model", "Model ID passed to the chat endpoint.", default, "openbmb/minicpm5-2b:q4_K_M"),
            F("RAG_LLM_API_KEY", "API key", "Masked in this form. Ollama's OpenAI-compatible endpoint commonly accepts 'ollama'.", FieldKind.Secret, "ollama"),
            F("RAG_LLM_TIMEOUT", "Request timeout (seconds)", "Long local generations may need a generous timeout.", default, "300"),
            F("RAG_LLM_MAX_TOKENS", "Maximum output tokens", "Upper bound for generated text.", default, "1024"),
            F("RAG_LLM_CONTEXT_TOKENS", "Context window tokens", "Used for context budgeting; set this to a value suitable for your model (the tool schemas need ~4.5k tokens, so use 8192 or more).", default, "8192"),
            F("RAG_LLM_TEMPERATURE", "Temperature", "Lower values make responses more deterministic.", default, "0.1"),
            F("RAG_LLM_THINKING", "Enable reasoning / thinking mode", "Some local models expose separate reasoning behavior.", FieldKind.Boolean, "false"),
            F("RAG_AGENT_MAX_TOOL_ROUNDS", "Maximum tool rounds per turn", "How many model/tool cycles an agent turn can use.", default, "32"),
            F("RAG_AGENT_MAX_TOOL_CALLS", "Maximum tool calls per turn", "Limits total tool execution in one chat turn.", default, "64"),
        ],
        ["Flow Model"] =
        [
            F("RAG_FLOW_RECORDING_ENABLED", "Enable Flow recording", "Automatically create and update Flows from chats when a Flow model is configured.", FieldKind.Boolean, "true"),
            F("RAG_FLOW_LLM_API", "API protocol", "Protocol for the dedicated Flow-maintenance model.", FieldKind.Choice, "openai", ProtocolChoices),
            F("RAG_FLOW_LLM_BASE_URL", "Base URL", "Local OpenAI-compatible endpoint or supported provider URL.", default, "http://127.0.0.1:11434/v1"),
            F("RAG_FLOW_LLM_MODEL", "Model ID", "Leave empty to disable automatic Flow maintenance.", default, ""),
            F("RAG_FLOW_LLM_API_KEY", "API key", "Masked in this form.", FieldKind.Secret, "ollama"),
            F("RAG_FLOW_LLM_TIMEOUT", "Timeout (seconds)", "", default, "120"),
            F("RAG_FLOW_LLM_MAX_TOKENS", "Maximum output tokens", "", default, "900"),
            F("RAG_FLOW_LLM_CANDIDATE_LIMIT", "Existing Flow candidates", "Maximum existing Flows supplied to the maintenance model.", default, "20"),
            F("RAG_FLOW_LLM_TEMPERATURE", "Temperature", "", default, "0.1"),
            F("RAG_FLOW_LLM_THINKING", "Enable reasoning mode", "", FieldKind.Boolean, "false"),
            F("RAG_FLOW_LLM_PROMPT", "Flow maintenance prompt", "Optional custom prompt. Clear the field to restore the backend default.", FieldKind.Multiline, height: 170),
        ],
        ["Context Model"] =
        [
            F("RAG_CONTEXT_LLM_API", "API protocol", "", FieldKind.Choice, "openai", ProtocolChoices),
            F("RAG_CONTEXT_LLM_BASE_URL", "Base URL", "", default, "http://127.0.0.1:11434/v1"),
            F("RAG_CONTEXT_LLM_MODEL", "Model ID", "Leave empty to disable the dedicated Context Model.", default, ""),
            F("RAG_CONTEXT_LLM_API_KEY", "API key", "Masked in this form.", FieldKind.Secret, "ollama"),
            F("RAG_CONTEXT_LLM_TIMEOUT", "Timeout (seconds)", "", default, "120"),
            F("RAG_CONTEXT_LLM_MAX_TOKENS", "Maximum output tokens", "", default, "1100"),
            F("RAG_CONTEXT_LLM_TEMPERATURE", "Temperature", "", default, "0.1"),
            F("RAG_CONTEXT_LLM_THINKING", "Enable reasoning mode", "", FieldKind.Boolean, "false"),
            F("RAG_CONTEXT_MAX_REQUESTS", "Maximum tracked requests", "", default, "20"),
            F("RAG_CONTEXT_MAX_TURNS", "Maximum turns per request", "", default, "12"),
            F("RAG_CONTEXT_LOOKBACK_REQUESTS", "Recent requests in context", "How many recent requests are considered for context maintenance.", default, "3"),
            F("RAG_CONTEXT_LLM_PROMPT", "Context maintenance prompt", "Optional custom prompt; clear to use the backend default.", FieldKind.Multiline, height: 170),
        ],
        ["Trimmer Model"] =
        [
            F("RAG_TRIMMER_LLM_API", "API protocol", "", FieldKind.Choice, "openai", ProtocolChoices),
            F("RAG_TRIMMER_LLM_BASE_URL", "Base URL", "", default, "http://127.0.0.1:11434/v1"),
            F("RAG_TRIMMER_LLM_MODEL", "Model ID", "Optional model used to shorten oversized tool results.", default, ""),
            F("RAG_TRIMMER_LLM_API_KEY", "API key", "Masked in this form.", FieldKind.Secret, "ollama"),
            F("RAG_TRIMMER_LLM_TIMEOUT", "Timeout (seconds)", "", default, "120"),
            F("RAG_TRIMMER_LLM_TEMPERATURE", "Temperature", "", default, "0"),
            F("RAG_TRIMMER_LLM_CONTEXT_TOKENS", "Context window tokens", "Used to budget summarized tool results.", default, "8192"),
            F("RAG_TRIMMER_LLM_THINKING", "Enable reasoning mode", "", FieldKind.Boolean, "false"),
            F("RAG_TOOL_RESULT_TRIM_THRESHOLD", "Trim threshold", "Fraction of context budget that triggers result trimming; usually 0.7–0.9.", default, "0.85"),
            F("RAG_TRIMMER_LLM_PROMPT", "Trimmer prompt", "Optional prompt; clear to use the backend default.", FieldKind.Multiline, height: 150),
        ],
        ["System Prompt"] =
        [
            F("RAG_SYSTEM_PROMPT", "System prompt", "Instructions supplied to the chat model. Multiline text is saved safely as an escaped .env value.", FieldKind.Multiline,
              "Given the following conversation, relevant context, and a follow up question, reply with an answer to the current question the user is asking. The current date and time is {datetime}. You have up to {max_tool_rounds} model/tool-calling rounds and {max_tool_calls} tool executions for this turn. Return only your response to the question given the above information following the users instructions as needed.",
              height: 220),
            F("RAG_SYSTEM_PROMPT_VARIABLES_JSON", "System prompt variables (JSON)", "Optional JSON object containing system-prompt variables.", FieldKind.Multiline, height: 120),
            F("RAG_TOOL_USAGE_PROMPT", "Tool usage prompt", "Template explaining remaining tool-call and round budgets.", FieldKind.Multiline, "TOOL USAGE:\n{tool_calls_used} of {max_tool_calls} tool calls per turn used. Remaining: {tool_calls_remaining}\n{tool_rounds_used} of {max_tool_rounds} tool rounds used. Remaining: {tool_rounds_remaining}", height: 130),
        ],
        ["Embedding Model"] =
        [
            F("RAG_EMBED_PROVIDER", "Embedding provider", "Use Ollama's OpenAI-compatible endpoint for nomic-embed-text.", FieldKind.Choice, "openai", EmbeddingChoices),
            F("RAG_EMBED_BASE_URL", "Base URL", "For local Ollama, use http://127.0.0.1:11434/v1.", default, "http://127.0.0.1:11434/v1"),
            F("RAG_EMBED_MODEL", "Embedding model", "Changing embedding models may require a separate data directory / reindex.", default, "nomic-embed-text:v1.5"),
            F("RAG_EMBED_API_KEY", "API key", "Masked in this form; Ollama commonly accepts 'ollama'.", FieldKind.Secret, "ollama"),
            F("RAG_EMBED_TIMEOUT", "Timeout (seconds)", "", default, "120"),
            F("RAG_EMBED_BATCH_SIZE", "Batch size", "Number of documents sent per embedding batch.", default, "16"),
            F("RAG_EMBED_DOC_PREFIX", "Document prefix", "For Nomic, commonly 'search_document: '. Leave blank if already handled upstream.", default, ""),
            F("RAG_EMBED_QUERY_PREFIX", "Query prefix", "For Nomic, commonly 'search_query: '. Leave blank if already handled upstream.", default, ""),
            F("RAG_OFFLINE", "Offline mode", "Prevents optional remote download flows; does not block your local Ollama endpoint.", FieldKind.Boolean, "true"),
        ],
        ["Reranking Model"] =
        [
            F("RAG_RERANK_ENABLED", "Enable reranking", "When enabled, retrieved candidates are reranked before use.", FieldKind.Boolean, "false"),
            F("RAG_RERANK_PROVIDER", "Reranker provider", "", FieldKind.Choice, "none", RerankChoices),
            F("RAG_RERANK_MODEL", "Model ID", "", default, "cross-encoder/ms-marco-MiniLM-L-6-v2"),
            F("RAG_RERANK_DEVICE", "Device", "For local reranking, commonly cpu or cuda.", default, "cpu"),
            F("RAG_RERANK_BASE_URL", "HTTP endpoint", "Used by the HTTP reranker.", default, "http://127.0.0.1:8000"),
            F("RAG_RERANK_API_KEY", "API key", "Masked in this form.", FieldKind.Secret, ""),
            F("RAG_RERANK_TIMEOUT", "Timeout (seconds)", "", default, "60"),
            F("RAG_RERANK_CANDIDATES", "Candidate count", "How many results to send to the reranker.", default, "40"),
        ],
        ["Advanced"] =
        [
            F("RAG_DATA_DIR", "Data directory", "Local database and vector index location.", default, "~/.rag-terminal/data-ollama"),
            F("RAG_DEFAULT_GROUP", "Default stack", "Used when a workspace action does not specify a stack.", default, "main"),
            F("RAG_EXTRACTION", "Document extraction", "", FieldKind.Choice, "auto", ExtractionChoices),
            F("RAG_EXTRACT_MAX_CHARS", "Maximum extracted characters", "Upper bound for text extraction from a single file.", default, "6000"),
            F("RAG_EMBED_DEVICE", "Embedding device", "Applies to local embedding providers.", default, "cpu"),
            F("RAG_CHUNK_SIZE", "Chunk size", "Approximate character/token budget used to split source documents.", default, "256"),
            F("RAG_CHUNK_OVERLAP", "Chunk overlap", "Overlap between adjacent document chunks.", default, "32"),
            F("RAG_TOP_K", "Retrieval candidates", "Number of initial candidates retrieved for a question.", default, "8"),
        ],
    };
    /// <summary>
    /// Builds one bordered card with label, optional hint and the control for its kind, and
    /// registers the control in _controls under the field key. Secrets go into a PasswordBox
    /// already holding the stored value, so saving without touching it rewrites the same key. A
    /// Boolean is on for "true" in any case or "1"; anything else, such as "yes", shows off and
    /// saves as "false".
    /// </summary>
    private void AddField(SettingField field, string value)
    {
        var border = new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray), BorderThickness = new Thickness(1) };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = field.Label, FontSize = 14, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(field.Hint)) stack.Children.Add(new TextBlock { Text = field.Hint, TextWrapping = TextWrapping.Wrap, Opacity = .72, FontSize = 12 });
        Control control = field.Kind switch
        {
            FieldKind.Secret => new PasswordBox { Password = value, MinWidth = 260, MaxWidth = 760, PlaceholderText = "Enter API key" },
            FieldKind.Multiline => new TextBox { Text = value, MinHeight = field.Height, MaxHeight = 380, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top },
            FieldKind.Boolean => new ToggleSwitch { IsOn = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1", OnContent = "Enabled", OffContent = "Disabled" },
            FieldKind.Choice => BuildChoiceControl(field, value),
            _ => new TextBox { Text = value, PlaceholderText = field.Default, MinWidth = 260, MaxWidth = 760 }
        };
        // Multiline boxes scroll vertically once their text passes the 380 maximum height.
        if (field.Kind == FieldKind.Multiline) ScrollViewer.SetVerticalScrollBarVisibility(control, ScrollBarVisibility.Auto);
        stack.Children.Add(control); border.Child = stack; FieldsPanel.Children.Add(border);
        _controls[field.Key] = (field, control);
    }
    /// <summary>
    /// Builds a combo whose SelectedValue is matched against each item's Tag. A stored value that
    /// matches no Tag selects the first item, and saving then writes that item's value; for example
    /// an unknown reranker provider becomes "none".
    /// </summary>
    private ComboBox BuildChoiceControl(SettingField field, string value)
    {
        var combo = new ComboBox { MinWidth = 260, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, SelectedValuePath = "Tag" };
        foreach (var choice in field.Choices ?? [])
            combo.Items.Add(new ComboBoxItem { Content = choice.Label, Tag = choice.Value });
        combo.SelectedValue = value;
        if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
        // A choice change refreshes the test button, whose visibility depends only on the section.
        combo.SelectionChanged += (_, _) => UpdateTestEndpointButton();
        return combo;
    }

    /// <summary>
    /// Parses the .env file into a case-insensitive map in which later lines for the same key win;
    /// blank lines, # comments and lines without "=" are skipped. File.ReadAllLines throws if the
    /// file is missing, and LoadSectionAsync creates it before any field is shown.
    /// </summary>
    private Dictionary<string, string> ReadEnvFile()
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(ConfigPath))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || !trimmed.Contains('=')) continue;
            // Splits at the first "=", so values may themselves contain "=".
            var split = trimmed.IndexOf('=');
            var key = trimmed[..split].Trim();
            // Unquoted values lose an inline comment introduced by a space and #: KEY=abc # note
            // reads as abc, while KEY=a#b stays a#b. Single-quoted values are taken literally,
            // without escapes.
            var value = trimmed[(split + 1)..].Trim();
            // Double-quoted values are decoded as JSON strings, the inverse of
            // SaveEnvironmentValues, so an escaped \n becomes a real line break; malformed escapes
            // fall back to just removing the quotes.
            if (value.Length > 1 && value.StartsWith('"') && value.EndsWith('"')) { try { env[key] = JsonSerializer.Deserialize<string>(value) ?? string.Empty; } catch (JsonException) { env[key] = value[1..^1]; } }
            else if (value.Length > 1 && value.StartsWith('\'') && value.EndsWith('\'')) env[key] = value[1..^1];
            else env[key] = value.Split(" #", 2)[0].Trim();
        }
        return env;
    }
    /// <summary>
    /// Reads a control back as the text written to the file; booleans become lowercase true or
    /// false, and a combo with no selection falls back to the field's default.
    /// </summary>
    private static string ControlValue(SettingField field, Control control) => field.Kind switch
    {
        FieldKind.Secret => ((PasswordBox)control).Password,
        FieldKind.Multiline => ((TextBox)control).Text,
        FieldKind.Boolean => ((ToggleSwitch)control).IsOn ? "true" : "false",
        FieldKind.Choice => ((ComboBox)control).SelectedValue?.ToString() ?? field.Default,
        _ => ((TextBox)control).Text,
    };

    /// <summary>
    /// Maps sections that have a model stage to the stage name sent to the backend; null hides the
    /// test button.
    /// </summary>
    private string? TestStage => CurrentSection switch
    {
        "Chat Model" => "chat",
        "Flow Model" => "flow",
        "Context Model" => "context",
        "Trimmer Model" => "trimmer",
        "Embedding Model" => "embedding",
        _ => null,
    };
    private void UpdateTestEndpointButton()
    {
        if (TestEndpointButton is null) return;
        TestEndpointButton.Visibility = TestStage is null ? Visibility.Collapsed : Visibility.Visible;
        TestEndpointButton.Content = "Test configuration";
    }
    private string ControlValueForKey(string key) => _controls.TryGetValue(key, out var item) ? ControlValue(item.Field, item.Control) : string.Empty;
    /// <summary>
    /// Reverses the hash display mapping: a provider choice of hash is saved as provider local with
    /// model hash, overriding whatever the model box holds.
    /// </summary>
    private static void NormalizeEmbeddingSelection(Dictionary<string, string> updates)
    {
        if (updates.TryGetValue("RAG_EMBED_PROVIDER", out var provider) && provider == "hash")
        {
            updates["RAG_EMBED_PROVIDER"] = "local";
            updates["RAG_EMBED_MODEL"] = "hash";
        }
    }
    /// <summary>
    /// Tests the unsaved values of the visible section: collects them, applies the hash mapping and
    /// the gemini key rule, then posts the stage with the values. Only the key rule is checked
    /// here; the number checks run on save.
    /// </summary>
    private async void TestEndpoint_Click(object sender, RoutedEventArgs e)
    {
        var stage = TestStage;
        if (stage is null) return;
        var client = App.Backend.Client;
        if (client is null) { ShowEndpointResult(InfoBarSeverity.Warning, "Backend unavailable", "Start the backend before testing configuration."); return; }
        // Keys come from _controls, so only the current section's fields are sent.
        var updates = _controls.Values.ToDictionary(item => item.Field.Key, item => ControlValue(item.Field, item.Control), StringComparer.OrdinalIgnoreCase);
        NormalizeEmbeddingSelection(updates);
        if (!ValidateGeminiCredentials(updates)) return;
        TestEndpointButton.IsEnabled = false;
        TestEndpointButton.Content = "Testing…";
        try
        {
            // The reply's ok and message fields decide the bar's severity and text; a request that
            // throws shows as an error instead.
            var result = await client.PostAsync("model-settings/test", new { stage, environment = updates });
            var ok = result["ok"]?.GetValue<bool>() == true;
            ShowEndpointResult(ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                "Configuration test",
                result["message"]?.GetValue<string>() ?? "No test result was returned.");
        }
        catch (Exception ex)
        {
            ShowEndpointResult(InfoBarSeverity.Error, "Configuration test failed", ex.Message);
        }
        finally
        {
            TestEndpointButton.IsEnabled = true;
            TestEndpointButton.Content = "Test configuration";
        }
    }
    private void ShowEndpointResult(InfoBarSeverity severity, string title, string message)
    {
        ResultBar.Severity = severity;
        ResultBar.Title = title;
        ResultBar.Message = message;
        ResultBar.IsOpen = true;
    }

    /// <summary>
    /// Saves the current section and restarts the backend. Values are collected, normalized and
    /// validated before anything is written, so an invalid value leaves the file untouched; the
    /// restart follows the write so the backend reads the new values.
    /// </summary>
    private async void SaveRestart_Click(object sender, RoutedEventArgs e)
    {
        SaveRestartButton.IsEnabled = false;
        try {
            var updates = _controls.Values.ToDictionary(item => item.Field.Key, item => ControlValue(item.Field, item.Control), StringComparer.OrdinalIgnoreCase);
            NormalizeEmbeddingSelection(updates);
            // Returning here still runs finally, so the button is re-enabled after a validation
            // error.
            if (!ValidateUpdates(updates)) return;
            SaveEnvironmentValues(updates);
            ResultBar.Severity = InfoBarSeverity.Success; ResultBar.Title = "Settings saved"; ResultBar.Message = "Restarting the backend so these values take effect…"; ResultBar.IsOpen = true;
            // After the restart the bar reports success only when the state is Running; any other
            // state is shown as a warning.
            await App.Backend.RestartAsync();
            BackendStatusText.Text = App.Backend.State == BackendState.Running ? "Backend running" : App.Backend.State.ToString();
            ResultBar.Message = App.Backend.State == BackendState.Running ? "Configuration saved and backend restarted." : $"Configuration saved; backend state is {App.Backend.State}. Check backend logs if it did not restart.";
            ResultBar.Severity = App.Backend.State == BackendState.Running ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        } catch (Exception ex) { ResultBar.Severity = InfoBarSeverity.Error; ResultBar.Title = "Save failed"; ResultBar.Message = ex.Message; ResultBar.IsOpen = true; } finally { SaveRestartButton.IsEnabled = true; }
    }
    /// <summary>
    /// Rejects switching a stage to or from the gemini provider while its key box still holds the
    /// saved key. Example: the file has RAG_LLM_API=openai and RAG_LLM_API_KEY=ollama; choosing
    /// gemini with the key box unchanged fails, while typing a new key or clearing it passes.
    /// Providers absent from this section's values are skipped.
    /// </summary>
    private bool ValidateGeminiCredentials(Dictionary<string, string> updates)
    {
        var current = ReadEnvFile();
        foreach (var (providerKey, keyName) in new[] { ("RAG_LLM_API", "RAG_LLM_API_KEY"), ("RAG_FLOW_LLM_API", "RAG_FLOW_LLM_API_KEY"), ("RAG_CONTEXT_LLM_API", "RAG_CONTEXT_LLM_API_KEY"), ("RAG_TRIMMER_LLM_API", "RAG_TRIMMER_LLM_API_KEY"), ("RAG_EMBED_PROVIDER", "RAG_EMBED_API_KEY") })
        {
            if (!updates.TryGetValue(providerKey, out var provider)) continue;
            var currentProvider = current.GetValueOrDefault(providerKey);
            var currentKey = current.GetValueOrDefault(keyName);
            // True exactly when one side is gemini and the other is not; a move between two other
            // providers does not count as a change here.
            var providerChanged = !string.Equals(currentProvider, "gemini", StringComparison.OrdinalIgnoreCase) == (provider == "gemini");
            // An empty saved key needs no replacement, and a key that differs from the saved one
            // has already been replaced.
            if (!providerChanged || string.IsNullOrEmpty(currentKey) || updates.GetValueOrDefault(keyName) != currentKey) continue;
            ShowValidationError(keyName, "Replace or clear the saved API key when switching to or from Gemini.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Validates the section's values before they are written, shows the first failure in the
    /// result bar and returns false. Blank values skip the number checks because saving removes
    /// them from the file.
    /// </summary>
    private bool ValidateUpdates(Dictionary<string, string> updates)
    {
        if (!ValidateGeminiCredentials(updates)) return false;
        foreach (var (key, raw) in updates)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (IntegerSettings.Contains(key))
            {
                // Integers are parsed as long with invariant culture, so "1,024" or "1.5" fails;
                // zero is allowed only for chunk overlap and lookback requests.
                if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) { ShowValidationError(key, "Enter a whole number."); return false; }
                var isOverlap = key.Equals("RAG_CHUNK_OVERLAP", StringComparison.OrdinalIgnoreCase);
                var allowsZero = isOverlap || key.Equals("RAG_CONTEXT_LOOKBACK_REQUESTS", StringComparison.OrdinalIgnoreCase);
                if (allowsZero ? parsed < 0 : parsed <= 0) { ShowValidationError(key, isOverlap ? "Enter zero or a positive number." : "Enter a number greater than zero."); return false; }
            }
            if (DecimalSettings.Contains(key))
            {
                // NumberStyles.Float with invariant culture accepts "0.5" and "1e-1" but rejects
                // "0,5"; infinity and NaN are rejected by IsFinite.
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalValue) || !double.IsFinite(decimalValue)) { ShowValidationError(key, "Enter a valid finite number using a dot as the decimal separator."); return false; }
                // Temperature bounds are inclusive, so 0 and 2 pass and 2.1 fails; timeouts must
                // be positive, and the trim threshold may be 1 but not 0.
                if (key.EndsWith("_TEMPERATURE", StringComparison.OrdinalIgnoreCase) && decimalValue is < 0 or > 2) { ShowValidationError(key, "Temperature must be between 0 and 2."); return false; }
                if (key.EndsWith("_TIMEOUT", StringComparison.OrdinalIgnoreCase) && decimalValue <= 0) { ShowValidationError(key, "Timeout must be greater than zero seconds."); return false; }
                if (key.Equals("RAG_TOOL_RESULT_TRIM_THRESHOLD", StringComparison.OrdinalIgnoreCase) && (decimalValue <= 0 || decimalValue > 1)) { ShowValidationError(key, "Trim threshold must be greater than 0 and no greater than 1."); return false; }
            }
        }
        // Any JSON other than an object fails, so "[]" or "42" is rejected.
        if (updates.TryGetValue("RAG_SYSTEM_PROMPT_VARIABLES_JSON", out var variables) && !string.IsNullOrWhiteSpace(variables))
        {
            try { if (JsonNode.Parse(variables) is not JsonObject) { ShowValidationError("RAG_SYSTEM_PROMPT_VARIABLES_JSON", "System prompt variables must be a JSON object."); return false; } }
            catch (JsonException) { ShowValidationError("RAG_SYSTEM_PROMPT_VARIABLES_JSON", "System prompt variables must contain valid JSON."); return false; }
        }
        // Stacks are simple names with stricter safety rules than the other
        // free-form IDs/URLs, which intentionally remain flexible.
        if (updates.TryGetValue("RAG_DEFAULT_GROUP", out var defaultGroup) && !string.IsNullOrWhiteSpace(defaultGroup) &&
            (defaultGroup.Trim() != defaultGroup || defaultGroup.Length is < 1 or > 128 || defaultGroup.Any(char.IsControl)))
        { ShowValidationError("RAG_DEFAULT_GROUP", "Stack must contain 1–128 printable characters without leading or trailing whitespace."); return false; }
        // Runs only when both chunk keys are in this section's values and both parse: 256 with 32
        // passes, 256 with 256 fails. A blank or non-numeric value on either side skips this
        // check.
        if (updates.TryGetValue("RAG_CHUNK_SIZE", out var chunkSize) && updates.TryGetValue("RAG_CHUNK_OVERLAP", out var overlap) && long.TryParse(chunkSize, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) && long.TryParse(overlap, NumberStyles.Integer, CultureInfo.InvariantCulture, out var overlapValue) && size > 0 && overlapValue >= size)
        { ShowValidationError("RAG_CHUNK_OVERLAP", "Chunk overlap must be smaller than chunk size."); return false; }
        return true;
    }
    /// <summary>
    /// The error title names the raw key so the user can match it to the field.
    /// </summary>
    private void ShowValidationError(string key, string message) { ResultBar.Severity = InfoBarSeverity.Error; ResultBar.Title = "Invalid setting: " + key; ResultBar.Message = message; ResultBar.IsOpen = true; }
    private void SaveEnvironmentValues(Dictionary<string, string> updates)
    {
        Directory.CreateDirectory(_configDirectory);
        var lines = File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath).ToList() : new List<string>();
        foreach (var (key, value) in updates)
        {
            // Matching on the key plus "=" keeps RAG_LLM_API from hitting RAG_LLM_API_KEY. Indices
            // are collected before any edit and removed from the end backwards, so earlier indices
            // stay valid.
            var indices = lines.Select((line, index) => (line, index)).Where(pair => pair.line.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).Select(pair => pair.index).ToList();
            // Empty settings are removed from the file, except the tool usage
            // prompt, which is kept as a quoted empty value.
            if (string.IsNullOrWhiteSpace(value) && !key.Equals("RAG_TOOL_USAGE_PROMPT", StringComparison.OrdinalIgnoreCase)) { for (var index = indices.Count - 1; index >= 0; index--) lines.RemoveAt(indices[index]); }
            else { var line = key + "=" + JsonSerializer.Serialize(value); if (indices.Count == 0) lines.Add(line); else { lines[indices[0]] = line; for (var index = indices.Count - 1; index >= 1; index--) lines.RemoveAt(indices[index]); } }
        }
        // Writes a uniquely named temporary file beside the target and moves it over, so the .env
        // file is replaced in one step rather than rewritten in place; the finally removes the
        // temporary if the write or move failed.
        var temporary = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllLines(temporary, lines); File.Move(temporary, ConfigPath, overwrite: true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private async void RefreshTools_Click(object sender, RoutedEventArgs e) => await RefreshToolsAsync();
    /// <summary>
    /// Fetches the tool list and rebuilds the rows; offline it only shows a warning and keeps the
    /// existing rows.
    /// </summary>
    private async Task RefreshToolsAsync()
    {
        var client = App.Backend.Client;
        if (client is null)
        {
            ToolInfoBar.Severity = InfoBarSeverity.Warning;
            ToolInfoBar.Title = "Backend unavailable";
            ToolInfoBar.Message = "Start the backend before editing tool availability.";
            ToolInfoBar.IsOpen = true;
            return;
        }
        // _loading stays raised across the await and the render so toggles set from the payload do
        // not trigger saves.
        _loading = true;
        try
        {
            var payload = await client.GetAsync("tools");
            RenderToolRows(payload);
            ToolInfoBar.IsOpen = false;
        }
        catch (Exception e)
        {
            ToolInfoBar.Severity = InfoBarSeverity.Error;
            ToolInfoBar.Title = "Could not load tools";
            ToolInfoBar.Message = e.Message;
            ToolInfoBar.IsOpen = true;
        }
        finally { _loading = false; }
    }
    /// <summary>
    /// Rebuilds all tool rows from a payload holding a "tools" array: tools with source "mcp" are
    /// external, all others built-in. Built-ins are grouped by category, sorted ignoring case, each
    /// group in its own panel with a three-state checkbox; external tools go straight into the
    /// panel without grouping. A payload without the array renders the built-in heading and the
    /// no-external message.
    /// </summary>
    private void RenderToolRows(JsonNode payload)
    {
        _toolRows.Clear();
        _toolFeatureSections.Clear();
        ToolPanel.Children.Clear();
        var tools = payload["tools"] as JsonArray is { } array ? array.OfType<JsonObject>().ToArray() : [];
        var builtInTools = tools.Where(tool => tool["source"]?.ToString() != "mcp").ToArray();
        var externalTools = tools.Where(tool => tool["source"]?.ToString() == "mcp").ToArray();
        AddToolsHeading("Built-in tools", builtInTools, external: false);
        foreach (var group in builtInTools.GroupBy(ToolCategory).OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // Group controls affect only eligible tools. When every eligible
            // tool is enabled, clicking again disables the complete section.
            var featureSection = new StackPanel { Spacing = 5, Margin = new Thickness(0, 8, 0, 0) };
            // Eligible tools are not blocked and have a name; blocked tools still get cards but
            // are never switched by the group checkbox.
            var eligible = group.Where(tool => tool["blocked"]?.GetValue<bool>() != true && !string.IsNullOrWhiteSpace(tool["name"]?.ToString())).ToArray();
            var enabled = eligible.Count(tool => tool["enabled"]?.GetValue<bool>() ?? true);
            var allEnabled = eligible.Length > 0 && enabled == eligible.Length;
            var groupToggle = new CheckBox
            {
                Content = $"{group.Key} · {enabled}/{eligible.Length} enabled",
                IsEnabled = eligible.Length > 0,
                IsChecked = allEnabled ? true : enabled == 0 ? false : null,
            };
            AutomationProperties.SetName(groupToggle, $"Enable all {group.Key} tools");
            // The tool list and target state are captured at render time; the backend reply
            // re-renders the rows, so the captures are renewed after every change.
            groupToggle.Click += async (_, _) => await SetToolStatesAsync(eligible.ToDictionary(tool => tool["name"]!.GetValue<string>(), _ => !allEnabled));
            featureSection.Children.Add(groupToggle);
            foreach (var tool in group) AddToolRow(tool, featureSection, group.Key);
            _toolFeatureSections.Add(featureSection);
            ToolPanel.Children.Add(featureSection);
        }
        if (externalTools.Length > 0)
        {
            AddToolsHeading("External MCP capabilities", externalTools, external: true);
            foreach (var tool in externalTools) AddToolRow(tool, ToolPanel, "");
        }
        else ToolPanel.Children.Add(new TextBlock { Text = "External MCP capabilities · No external tools discovered. Built-in tools remain available independently.", TextWrapping = TextWrapping.Wrap, Opacity = .7 });
        // Counts rows, so tools skipped by AddToolRow for a blank name are not included.
        ToolCountText.Text = $"{_toolRows.Count} tools · {_toolRows.Count(row => row.Toggle.IsOn)} enabled";
        ApplyToolFilter();
    }

    private static string ToolCategory(JsonObject tool)
    {
        // Category text is trimmed; a missing or blank category becomes "Other".
        var category = tool["category"]?.ToString().Trim();
        return string.IsNullOrWhiteSpace(category) ? "Other" : category;
    }

    /// <summary>
    /// Adds a section heading with enabled counts and Enable All / Disable All buttons. The counts
    /// include blocked tools, but the buttons' updates are computed at click time by
    /// ToolGroupUpdates from the current rows, which leaves blocked ones out.
    /// </summary>
    private void AddToolsHeading(string title, JsonObject[] tools, bool external)
    {
        var enabled = tools.Count(tool => tool["enabled"]?.GetValue<bool>() ?? true);
        ToolPanel.Children.Add(new TextBlock { Text = $"{title} · {enabled}/{tools.Length} enabled", FontSize = 18, Margin = new Thickness(0, 12, 0, 4) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The buttons are disabled when every tool of the section is blocked or the section is
        // empty.
        var eligible = tools.Any(tool => tool["blocked"]?.GetValue<bool>() != true);
        var enableAll = new Button { Content = "Enable All", IsEnabled = eligible };
        var disableAll = new Button { Content = "Disable All", IsEnabled = eligible };
        enableAll.Click += async (_, _) => await SetToolStatesAsync(ToolGroupUpdates(external, true));
        disableAll.Click += async (_, _) => await SetToolStatesAsync(ToolGroupUpdates(external, false));
        actions.Children.Add(enableAll); actions.Children.Add(disableAll);
        ToolPanel.Children.Add(actions);
    }

    /// <summary>
    /// Adds one card with name, source line, description and, for blocked tools, the reason; a tool
    /// with a blank name gets no card and no row. The toggle is disabled for blocked tools, and
    /// that IsEnabled state is what ToolGroupUpdates uses to skip them.
    /// </summary>
    private void AddToolRow(JsonObject tool, StackPanel panel, string category)
    {
        var name = tool["name"]?.GetValue<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name)) return;
        var displayName = tool["display_name"]?.GetValue<string>() ?? name;
        var description = tool["description"]?.GetValue<string>() ?? string.Empty;
        // A missing source defaults to "zenbera", which every filter treats as built-in.
        var source = tool["source"]?.GetValue<string>() ?? "zenbera";
        var server = tool["server"]?.GetValue<string>() ?? string.Empty;
        var enabled = tool["enabled"]?.GetValue<bool>() ?? true;
        // A ToggleSwitch never shows an empty unchecked box; its label names
        // the state directly on both the active and disabled card surfaces.
        var toggle = new ToggleSwitch
        {
            IsEnabled = tool["blocked"]?.GetValue<bool>() != true,
            IsOn = enabled,
            OnContent = "Enabled",
            OffContent = "Disabled",
            Tag = name,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var labelStack = new StackPanel { Spacing = 3 };
        labelStack.Children.Add(new TextBlock { Text = displayName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var meta = string.IsNullOrWhiteSpace(server) ? source : source + " · " + server;
        labelStack.Children.Add(new TextBlock { Text = meta, FontSize = 11, Opacity = .64 });
        if (!string.IsNullOrWhiteSpace(description)) labelStack.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Opacity = .76, FontSize = 12 });
        if (tool["blocked"]?.GetValue<bool>() == true) labelStack.Children.Add(new TextBlock { Text = tool["availability_reason"]?.ToString() ?? "This tool is unavailable.", TextWrapping = TextWrapping.Wrap, Opacity = .7 });

        var grid = new Grid { ColumnSpacing = 14, Margin = new Thickness(10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(labelStack);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        var card = new Border { Padding = new Thickness(2), CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray), BorderThickness = new Thickness(1), Child = grid, Tag = name };
        panel.Children.Add(card);
        _toolRows.Add(new ToolRow(name, displayName, description, source, server, category, card, toggle));
        // The handler is attached after IsOn is set, so building the row never triggers a save.
        toggle.Toggled += ToolToggle_Toggled;
    }

    /// <summary>
    /// Maps every row of one side (external when Source is "mcp") whose toggle is enabled to the
    /// target state; the condition reads as (Source == "mcp") == external.
    /// </summary>
    private Dictionary<string, bool> ToolGroupUpdates(bool external, bool enabled) => _toolRows
        .Where(row => row.Source == "mcp" == external && row.Toggle.IsEnabled)
        .ToDictionary(row => row.Name, _ => enabled);
    /// <summary>
    /// Sends a batch of tool states and re-renders from the reply. Skips when another update is
    /// running, the batch is empty or there is no backend client. ToolControls is disabled during
    /// the request, so no further toggles can fire.
    /// </summary>
    private async Task SetToolStatesAsync(Dictionary<string, bool> updates)
    {
        if (_toolUpdating || updates.Count == 0 || App.Backend.Client is not { } client) return;
        _toolUpdating = true; _loading = true; ToolControls.IsEnabled = false;
        ToolInfoBar.Severity = InfoBarSeverity.Informational; ToolInfoBar.Title = "Saving tool preferences…"; ToolInfoBar.IsOpen = true;
        try
        {
            // The reply carries the new tool list, so no extra fetch is needed on success.
            var payload = await client.PostAsync("tools/settings", new { updates });
            RenderToolRows(payload);
            ToolInfoBar.Severity = InfoBarSeverity.Success; ToolInfoBar.Title = "Tool preferences saved";
            ToolInfoBar.Message = $"Updated {updates.Count} tool(s). Changes apply immediately to chat and the tunnel.";
        }
        catch (Exception ex)
        {
            // On failure the list is reloaded from the backend, so toggles the user flipped snap
            // back to the stored state before the error is shown.
            await RefreshToolsAsync();
            ToolInfoBar.Severity = InfoBarSeverity.Error; ToolInfoBar.Title = "Could not update tools"; ToolInfoBar.Message = ex.Message;
        }
        finally { _loading = false; _toolUpdating = false; ToolControls.IsEnabled = true; ToolInfoBar.IsOpen = true; }
    }
    /// <summary>
    /// Ignores toggles set by code or arriving during a running update; the tool name comes from
    /// the toggle's Tag.
    /// </summary>
    private async void ToolToggle_Toggled(object sender, RoutedEventArgs e)
    { if (_loading || _toolUpdating || sender is not ToggleSwitch { Tag: string name } toggle) return; await SetToolStatesAsync(new Dictionary<string, bool> { [name] = toggle.IsOn }); }
    private void ToolSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyToolFilter();
    /// <summary>
    /// Shows a card when the trimmed query appears, ignoring case, in its name, display name,
    /// description, source, server or category; an empty query shows every card. Example: "web"
    /// keeps every row whose category or server contains "web".
    /// </summary>
    private void ApplyToolFilter()
    {
        var query = ToolSearchBox?.Text?.Trim() ?? string.Empty;
        foreach (var row in _toolRows)
        {
            var visible = string.IsNullOrWhiteSpace(query) || row.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Description.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Source.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Server.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Category.Contains(query, StringComparison.OrdinalIgnoreCase);
            row.Card.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        // Hide a feature when search removes all of its tools.
        foreach (var feature in _toolFeatureSections)
            feature.Visibility = feature.Children.OfType<Border>().Any(row => row.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Snapshot of one rendered tool: the text fields searched by ApplyToolFilter, the card whose
    /// visibility it switches, and the toggle whose IsOn and IsEnabled drive counts and bulk
    /// updates.
    /// </summary>
    private sealed record ToolRow(string Name, string DisplayName, string Description, string Source, string Server, string Category, Border Card, ToggleSwitch Toggle);

    /// <summary>
    /// Shows or hides the raw editor and its save button, loading the file text each time it is
    /// shown; it returns early while ConfigText is still null.
    /// </summary>
    private void ShowRawConfigCheck_Changed(object sender, RoutedEventArgs e)
    { if (ConfigText is null) return; var visible = ShowRawConfigCheck.IsChecked == true; ConfigText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; SaveRawButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; if (visible && File.Exists(ConfigPath)) ConfigText.Text = File.ReadAllText(ConfigPath); }
    /// <summary>
    /// Writes the editor text as the whole file, without the checks used for field saves, then
    /// restarts the backend. "\r\n" first becomes "\n" and then every "\n" becomes the platform
    /// newline, so mixed line endings come out uniform instead of gaining extra carriage returns.
    /// </summary>
    private async void SaveRaw_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_configDirectory);
            await File.WriteAllTextAsync(ConfigPath, ConfigText.Text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
            await App.Backend.RestartAsync();
            ResultBar.Severity = App.Backend.State == BackendState.Running ? InfoBarSeverity.Success : InfoBarSeverity.Warning; ResultBar.Title = "Raw configuration saved"; ResultBar.Message = App.Backend.State == BackendState.Running ? "Configuration saved and backend restarted." : "Configuration saved. Check backend logs if restart did not complete."; ResultBar.IsOpen = true;
        } catch (Exception ex) { ResultBar.Severity = InfoBarSeverity.Error; ResultBar.Title = "Could not save raw configuration"; ResultBar.Message = ex.Message; ResultBar.IsOpen = true; }
    }
    /// <summary>
    /// Starts the reload without awaiting it; errors from it are not observed here.
    /// </summary>
    private void Reload_Click(object sender, RoutedEventArgs e) => _ = LoadSectionAsync();
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenInExplorer(_configDirectory);
    /// <summary>
    /// Opens the configured data folder. "~/" is expanded under the user profile with slashes
    /// turned into separators, a blank value means data-ollama in the config folder, and relative
    /// paths resolve against the config folder. Example: ~/.rag-terminal/data-ollama opens
    /// &lt;profile&gt;\.rag-terminal\data-ollama, and "data" opens &lt;config&gt;\data.
    /// </summary>
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        var env = ReadEnvFile();
        var dataDirectory = env.TryGetValue("RAG_DATA_DIR", out var value) ? value : string.Empty;
        var folder = dataDirectory.StartsWith("~/", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), dataDirectory[2..].Replace('/', Path.DirectorySeparatorChar))
            : string.IsNullOrWhiteSpace(dataDirectory) ? Path.Combine(_configDirectory, "data-ollama") : dataDirectory;
        if (!Path.IsPathRooted(folder)) folder = Path.GetFullPath(Path.Combine(_configDirectory, folder));
        OpenInExplorer(folder);
    }
    /// <summary>
    /// Creates the folder first so Explorer opens an existing location even on a fresh install.
    /// </summary>
    private static void OpenInExplorer(string path) { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true }); }
    /// <summary>
    /// Writes a starter file with quoted defaults only when none exists, so an existing file is
    /// never overwritten. The values use the same double-quoted form that ReadEnvFile decodes, and
    /// the text gets platform line endings plus a final newline.
    /// </summary>
    private void EnsureConfigExists()
    {
        Directory.CreateDirectory(_configDirectory);
        if (File.Exists(ConfigPath)) return;
        File.WriteAllText(ConfigPath, """
# ZenbeRa Windows configuration — local Ollama
RAG_LLM_API="openai"
RAG_OPENAI_BASE_URL="http://127.0.0.1:11434/v1"
RAG_LLM_MODEL="openbmb/minicpm5-2b:q4_K_M"
RAG_LLM_API_KEY="ollama"
RAG_LLM_TIMEOUT="300"
RAG_LLM_MAX_TOKENS="1024"
RAG_LLM_CONTEXT_TOKENS="8192"
RAG_LLM_THINKING="false"
RAG_DATA_DIR="~/.rag-terminal/data-ollama"
RAG_EMBED_PROVIDER="openai"
RAG_EMBED_BASE_URL="http://127.0.0.1:11434/v1"
RAG_EMBED_MODEL="nomic-embed-text:v1.5"
RAG_EMBED_API_KEY="ollama"
RAG_EMBED_TIMEOUT="120"
RAG_EMBED_BATCH_SIZE="16"
RAG_OFFLINE="true"
RAG_DEFAULT_GROUP="main"
""".ReplaceLineEndings(Environment.NewLine) + Environment.NewLine);
    }
}
