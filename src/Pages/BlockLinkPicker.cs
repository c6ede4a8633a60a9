/*
 * Keeps an ordered, duplicate-free list of linked record ids and shows it inside one expander as
 * removable rows, above a search box and a list of tick boxes. Expanding, typing, ticking and
 * removing all go through RefreshAsync, which redraws the chosen rows, waits briefly, asks the
 * server for matching options and rebuilds the tick boxes. A counter stamped on each refresh lets
 * only the latest one change the panel, so overlapping earlier refreshes drop out. Titles learned
 * from any response are cached and used to label ids from then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages;

internal sealed class BlockLinkPicker
{
    private readonly ApiClient _client;
    private readonly string _group;
    private readonly string _blockId;
    private readonly string _kind;
    private readonly string _label;
    private readonly bool _single;
    private readonly List<string> _ids;
    /// <summary>
    /// Titles cached by id from server responses; entries are never removed, and any id without one
    /// is shown as the raw id.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
    private readonly TextBox _search = new() { PlaceholderText = "Search by name" };
    private readonly StackPanel _selected = new() { Spacing = 4 };
    private readonly StackPanel _options = new() { Spacing = 4 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each refresh increments this; a refresh that finds a larger value after an await abandons
    /// its work.
    /// </summary>
    private int _requestVersion;

    /// <summary>
    /// Exposes the live list, so callers see later edits.
    /// </summary>
    public IReadOnlyList<string> Ids => _ids;
    public Expander View { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    public BlockLinkPicker(
        ApiClient client,
        string group,
        string blockId,
        string kind,
        string label,
        IEnumerable<string> ids,
        bool single = false)
    {
        _client = client;
        _group = group;
        _blockId = blockId;
        _kind = kind;
        _label = label;
        _single = single;
        // Keeps first occurrences in order, so ["a","b","a"] becomes ["a","b"].
        _ids = ids.Distinct(StringComparer.Ordinal).ToList();

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(_selected);
        stack.Children.Add(_search);
        stack.Children.Add(_status);
        stack.Children.Add(new ScrollViewer { Content = _options, MaxHeight = 180 });
        View.Content = stack;

        RenderSelection();
        // Options are first fetched when the panel expands, not at construction.
        View.Expanding += async (_, _) => await RefreshAsync();
        _search.TextChanged += async (_, _) => await RefreshAsync();
    }

    private void RenderSelection()
    {
        View.Header = _ids.Count == 0
            ? _label
            : $"{_label} ({_ids.Count} selected)";
        _selected.Children.Clear();
        foreach (var id in _ids)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock
            {
                Text = _names.GetValueOrDefault(id, id),
                MaxWidth = 360,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            var remove = new Button { Content = "Remove" };
            remove.Click += async (_, _) =>
            {
                _ids.Remove(id);
                await RefreshAsync();
            };
            row.Children.Add(remove);
            _selected.Children.Add(row);
        }
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // RenderSelection runs before the delay, so a removal or tick shows at once even if this
        // refresh is later superseded.
        var version = ++_requestVersion;
        RenderSelection();
        _options.Children.Clear();
        _status.Text = "Searching…";
        try
        {
            // If "abc" is typed quickly, three refreshes start but only the third is still current
            // after the pause, so one request goes out.
            await System.Threading.Tasks.Task.Delay(180);
            if (version != _requestVersion)
                return;

            var path = $"block-link-options?kind={Escape(_kind)}&group_id={Escape(_group)}&block_id={Escape(_blockId)}&q={Escape(_search.Text)}";
            // Only the first 100 chosen ids are sent; the server's "selected" array supplies their
            // titles.
            path += string.Concat(_ids.Take(100).Select(id => "&selected=" + Escape(id)));
            var response = await _client.GetAsync(path);
            if (version != _requestVersion)
                return;

            var items = (response["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var selected = response["selected"] as JsonArray ?? new JsonArray();
            // Selected entries come first, so a search item with the same id overwrites their
            // cached title.
            foreach (var item in selected.OfType<JsonObject>().Concat(items))
            {
                var id = item["id"]?.GetValue<string>();
                var title = item["title"]?.GetValue<string>();
                // An empty title is still cached; only a missing or null title is skipped.
                if (!string.IsNullOrEmpty(id) && title is not null)
                    _names[id] = title;
            }
            // Redrawn so the rows show titles just learned.
            RenderSelection();

            foreach (var item in items)
            {
                var id = item["id"]?.GetValue<string>();
                if (string.IsNullOrEmpty(id))
                    continue;
                var option = new CheckBox
                {
                    Content = _names.GetValueOrDefault(id, id),
                    IsChecked = _ids.Contains(id)
                };
                ToolTipService.SetToolTip(option, id);
                option.Click += async (_, _) =>
                {
                    if (option.IsChecked == true)
                    {
                        // In single mode a tick replaces the whole choice: with ["a"] chosen,
                        // ticking "b" leaves ["b"].
                        if (_single) _ids.Clear();
                        if (!_ids.Contains(id)) _ids.Add(id);
                    }
                    else
                        _ids.Remove(id);
                    await RefreshAsync();
                };
                _options.Children.Add(option);
            }

            // The "narrow" hint appears only when results exist and the server reports has_more.
            _status.Text = items.Count == 0 ? "No matching records."
                : (response["has_more"]?.GetValue<bool>() ?? false) ? "Search by name to narrow the results."
                : "";
        }
        catch (Exception e)
        {
            // Errors from superseded refreshes are ignored so they cannot overwrite a newer
            // status.
            if (version == _requestVersion)
                _status.Text = e.Message;
        }
    }

    /// <summary>
    /// Percent-encodes each query value, so characters such as a space, "&amp;" or "=" cannot break
    /// the query string.
    /// </summary>
    internal static string Escape(string value) => Uri.EscapeDataString(value);
}
