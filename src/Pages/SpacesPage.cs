/*
 * Builds a page that shows each space from the backend as a collapsible card listing its member
 * blocks, and sends create, rename, delete and remove actions through a shared tool-call helper.
 * LoadAsync fetches the spaces, then pages through every block, and Render rebuilds all rows from
 * the cached arrays. ActAsync runs one change at a time, disables the page meanwhile and reloads
 * on success. A version counter, the loaded flag and the group captured at the start let stale
 * loads and actions drop their results instead of overwriting newer state.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages;

public sealed class SpacesPage : Page
{
    private readonly StackPanel _root, _rows; private readonly TextBox _name; private readonly TextBlock _error;
    /// <summary>
    /// _loadVersion goes up on every load and on unload, and a load applies its results only while
    /// its captured version still matches. _expanded holds a space id or "spaceId:blockId" for each
    /// open expander.
    /// </summary>
    private JsonArray _spaces = new(), _blocks = new(); private bool _busy, _pageLoaded; private int _loadVersion; private readonly HashSet<string> _expanded = [];
    /// <summary>
    /// Read fresh on each use, so comparing it with a value captured earlier detects a group change
    /// during an await.
    /// </summary>
    private string Group => WorkspaceTools.DefaultGroup;
    public SpacesPage()
    {
        _root = new StackPanel { Spacing = 14, Padding = new Thickness(24) }; _rows = new StackPanel { Spacing = 12 };
        _name = new TextBox { PlaceholderText = "New Space name", MinWidth = 240 }; _error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _root.Children.Add(new TextBlock { Text = "Spaces", FontSize = 26, FontWeight = FontWeights.SemiBold });
        _root.Children.Add(new TextBlock { Text = "Organize shared Blocks into reusable diagrams. Deleting a Space keeps its Blocks.", TextWrapping = TextWrapping.Wrap });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_name);
        // The name box is cleared only when the action succeeded, so a failure or a busy page
        // keeps the typed text.
        actions.Children.Add(Button("Create Space", async () => { if (await ActAsync("create_space", new JsonObject { ["name"] = _name.Text })) _name.Text = string.Empty; }));
        actions.Children.Add(Button("Refresh", LoadAsync)); _root.Children.Add(actions); _root.Children.Add(_error); _root.Children.Add(_rows);
        Content = new ScrollViewer { Content = _root };
        // Bumping the version on unload makes any load still in flight find a mismatch and discard
        // its data. Clearing _pageLoaded also keeps failures from writing error text.
        Loaded += async (_, _) => { _pageLoaded = true; await LoadAsync(); }; Unloaded += (_, _) => { _pageLoaded = false; _loadVersion++; };
    }
    private static Button Button(string label, Func<Task> action) { var b = new Button { Content = label }; b.Click += async (_, _) => await action(); return b; }
    private async Task LoadAsync()
    {
        var client = App.Backend.Client; if (client is null) { _error.Text = "Start the backend to manage Spaces."; return; }
        // Refresh can start overlapping loads. With versions 3 and 4 running, load 3 sees
        // _loadVersion 4 and returns without rendering.
        var group = Group; var version = ++_loadVersion;
        try
        {
            var spaces = await SharedSpaces.ImportAsync(client, group);
            var allBlocks = new JsonArray(); var offset = 0;
            while (true)
            {
                // A full page of 500 means more may follow. For 1,200 blocks the offsets are 0,
                // 500 and 1000, and the loop stops on the page of 200.
                var response = await WorkspaceTools.CallAsync(client, "list_blocks", new { group_id = group, include_disconnected = true, limit = 500, offset });
                if (response["error"] is not null) throw new InvalidOperationException(response["error"]!.ToString());
                // A JsonNode can have only one parent, so each block is cloned before it is added
                // to allBlocks.
                var page = response["blocks"] as JsonArray ?? []; foreach (var block in page) allBlocks.Add(block?.DeepClone());
                // Staleness is checked between pages, so an abandoned load stops calling the
                // backend early.
                if (page.Count < 500) break; if (!_pageLoaded || group != Group || version != _loadVersion) return; offset += 500;
            }
            if (!_pageLoaded || group != Group || version != _loadVersion) return;
            _spaces = spaces; _blocks = allBlocks; _error.Text = string.Empty; Render();
        }
        catch (Exception ex) { if (_pageLoaded && group == Group && version == _loadVersion) _error.Text = ex.Message; }
    }
    private Expander Disclosure(string key, object header, object content)
    {
        // Expansion is restored from _expanded because Render recreates every expander.
        var expander = new Expander { Header = header, Content = content, IsExpanded = _expanded.Contains(key), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Keeps _expanded in step with the user's toggling, so the state survives the next render.
        expander.RegisterPropertyChangedCallback(Expander.IsExpandedProperty, (_, _) => { if (expander.IsExpanded) _expanded.Add(key); else _expanded.Remove(key); });
        return expander;
    }
    private void Render()
    {
        _rows.Children.Clear();
        foreach (var space in _spaces.OfType<JsonObject>())
        {
            var id = space["id"]!.ToString(); var name = space["name"]!.ToString();
            // The header count comes from this set. Ids with no matching loaded block are counted
            // but get no card.
            var ids = ((space["blockIDs"] as JsonArray) ?? []).Select(v => v!.ToString()).ToHashSet();
            var card = new StackPanel { Spacing = 10, Padding = new Thickness(12) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The "main" space gets no rename or delete buttons. The rename request is sent only
            // when the dialog closes with Save.
            if (id != "main") { actions.Children.Add(Button("Rename Space", async () => { var rename = new TextBox { Text = name }; if (await new ContentDialog { XamlRoot = XamlRoot, Title = "Rename Space", Content = rename, PrimaryButtonText = "Save", CloseButtonText = "Cancel" }.ShowAsync() == ContentDialogResult.Primary) await ActAsync("update_space", new JsonObject { ["space_id"] = id, ["name"] = rename.Text }); })); actions.Children.Add(Button("Delete Space", async () => { if (await new ContentDialog { XamlRoot = XamlRoot, Title = "Delete Space?", Content = "Its Blocks will remain in the workspace.", PrimaryButtonText = "Delete", CloseButtonText = "Cancel" }.ShowAsync() == ContentDialogResult.Primary) await ActAsync("delete_space", new JsonObject { ["space_id"] = id }); })); }
            else card.Children.Add(new TextBlock { Text = "Main automatically includes all workspace Blocks." });
            card.Children.Add(actions);
            // Cards follow the order of _blocks, not the order of blockIDs.
            foreach (var block in _blocks.OfType<JsonObject>().Where(b => ids.Contains(b["block_id"]!.ToString())))
            {
                var bid = block["block_id"]!.ToString(); var blockCard = new StackPanel { Spacing = 8 };
                blockCard.Children.Add(new TextBlock { Text = block["scope"]?.ToString() ?? bid, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                if (!string.IsNullOrWhiteSpace(block["summary"]?.ToString())) blockCard.Children.Add(new TextBlock { Text = block["summary"]!.ToString(), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                blockCard.Children.Add(new TextBlock { Text = bid, IsTextSelectionEnabled = true });
                if (id != "main") blockCard.Children.Add(Button("Remove from Space", () => ActAsync("remove_block_from_space", new JsonObject { ["space_id"] = id, ["block_id"] = bid })));
                var header = new StackPanel { Spacing = 4 };
                header.Children.Add(new TextBlock { Text = block["scope"]?.ToString() ?? bid, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
                header.Children.Add(new TextBlock { Text = block["status"]?.ToString() ?? "planned", Opacity = 0.7 });
                // The key joins space and block ids, so the same block in two spaces opens
                // independently.
                card.Children.Add(Disclosure(id + ":" + bid, header, blockCard));
            }
            // The empty note depends on the id count, so a space whose ids all lack loaded blocks
            // shows neither cards nor this note.
            if (ids.Count == 0) card.Children.Add(new TextBlock { Text = "No Blocks in this Space." });
            _rows.Children.Add(Disclosure(id, $"{name} · {ids.Count} Blocks", card));
        }
    }
    /// <summary>
    /// Returns true only when the tool reply carries no error. The reload's own failures are caught
    /// inside LoadAsync and don't change the result.
    /// </summary>
    private async Task<bool> ActAsync(string tool, JsonObject args)
    {
        // While another action runs, a second one returns false immediately without calling the
        // backend.
        if (_busy) return false; var client = App.Backend.Client; if (client is null) { _error.Text = "Start the backend to manage Spaces."; return false; }
        var group = Group; _busy = true; IsEnabled = false;
        // group_id is written into args here, so callers never set it. The reload is skipped when
        // the page has unloaded or the group changed during the call.
        try { args["group_id"] = group; var response = await WorkspaceTools.CallAsync(client, tool, args); if (response["error"] is not null) throw new InvalidOperationException(response["error"]!.ToString()); if (_pageLoaded && group == Group) await LoadAsync(); return true; }
        catch (Exception ex) { if (_pageLoaded && group == Group) _error.Text = ex.Message; return false; }
        finally { _busy = false; IsEnabled = true; }
    }
}
