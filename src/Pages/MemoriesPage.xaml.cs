/*
 * Lists memories fetched from the backend, filters them locally, shows one in a detail pane and
 * lets the user add, edit or delete memories through dialogs. LoadAsync rebuilds _memories from a
 * get_episodes call and passes control to ApplyFilter, which binds a filtered snapshot to the
 * list. Every save or delete ends by calling LoadAsync again. The _refreshingSelection flag is
 * shared by these methods and the selection handler so that selection changes made by code do not
 * redraw the detail pane. EditMemoryAsync builds its dialog in code and keeps entity and fact rows
 * as key-to-TextBox maps, which it turns into JSON on save.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZenbeRa.Windows.Pages;

public sealed partial class MemoriesPage : Page
{
    /// <summary>
    /// Every memory from the last load, unfiltered; the list itself shows a filtered copy built by
    /// ApplyFilter.
    /// </summary>
    private readonly ObservableCollection<MemoryItemViewModel> _memories = [];
    /// <summary>
    /// Read again on Loaded, so a client that became available after construction is picked up;
    /// while it is null, loading and editing only show an error.
    /// </summary>
    private ApiClient? _client = App.Backend.Client;
    /// <summary>
    /// Set around selection changes made by code so that MemoriesList_SelectionChanged ignores
    /// them.
    /// </summary>
    private bool _refreshingSelection;

    public MemoriesPage()
    {
        InitializeComponent();
        // Replaced by the filtered list the first time ApplyFilter runs.
        MemoriesList.ItemsSource = _memories;
        // Each Loaded event, including a return to this page, refreshes the client and reloads the
        // list.
        Loaded += async (_, _) =>
        {
            _client = App.Backend.Client;
            await LoadAsync();
        };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Fetches up to 100 episodes of the default group, rebuilds _memories, reapplies the filter
    /// and restores the selection. Failures go to the error bar, and the loading ring is switched
    /// off in every case.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_client is null)
        {
            ShowError("The backend API is not available yet.");
            return;
        }

        LoadingRing.IsActive = true;
        try
        {
            var result = await WorkspaceTools.CallAsync(
                _client,
                "get_episodes",
                new { group_ids = new[] { WorkspaceTools.DefaultGroup }, limit = 100 }
            );
            // Captured before the rebuild so the same memory, matched by id, can be reselected
            // afterwards.
            var selectedId = (MemoriesList.SelectedItem as MemoryItemViewModel)?.Id;
            _memories.Clear();
            if (result["episodes"] is JsonArray episodes)
            {
                foreach (var node in episodes)
                {
                    // Entries that are not JSON objects are skipped.
                    if (node is not JsonObject item)
                    {
                        continue;
                    }

                    var content = item["content"]?.GetValue<string>() ?? string.Empty;
                    var name = item["name"]?.GetValue<string>() ?? string.Empty;
                    // Lines are split on newline only; Trim also removes a trailing carriage
                    // return. A line of spaces is not removed by RemoveEmptyEntries, so content "
                    // \nHello" yields an empty first line and the title becomes "Untitled memory".
                    var firstLine =
                        content
                            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault()
                            ?.Trim()
                        ?? string.Empty;
                    // The title is the name when it has text, otherwise the first line cut to 100
                    // characters plus an ellipsis, otherwise a placeholder. Missing fields take
                    // the defaults shown.
                    _memories.Add(
                        new MemoryItemViewModel
                        {
                            Id = item["id"]?.GetValue<string>() ?? string.Empty,
                            Title = string.IsNullOrWhiteSpace(name)
                                ? string.IsNullOrWhiteSpace(firstLine)
                                    ? "Untitled memory"
                                    : firstLine.Length > 100
                                        ? firstLine[..100] + "…"
                                        : firstLine
                                : name,
                            Name = name,
                            Content = content,
                            ContentType = item["content_type"]?.GetValue<string>() ?? "text",
                            Thread = item["thread"]?.GetValue<string>() ?? "default",
                            GroupId =
                                item["group_id"]?.GetValue<string>()
                                ?? WorkspaceTools.DefaultGroup,
                            CreatedAt = item["created_at"]?.GetValue<string>() ?? string.Empty,
                        }
                    );
                }
            }

            ApplyFilter();
            // ApplyFilter's count text stays while a filter is active, so it matches the list.
            if (FilterBox.Text.Trim().Length == 0) CountText.Text = $"{_memories.Count} memories";
            HideError();
            var selected =
                _memories.FirstOrDefault(m => m.Id == selectedId) ?? _memories.FirstOrDefault();
            // The flag stops SelectionChanged from showing the memory a second time; ShowMemory is
            // called directly below instead.
            _refreshingSelection = true;
            MemoriesList.SelectedItem = selected;
            _refreshingSelection = false;
            if (selected is not null)
            {
                ShowMemory(selected);
            }
            else
            {
                // Empty-state text, shown when the backend returned no episodes.
                DetailTitle.Text = "No memories yet";
                DetailMeta.Text = "Add a note or document to begin building your local knowledge base.";
                DetailContent.Text = string.Empty;
                DetailStatus.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            LoadingRing.IsActive = false;
        }
    }

    /// <summary>
    /// Keeps memories whose title, content or thread contains the query, using a case-insensitive
    /// current-culture match. It binds the result as a new list and keeps the selection by id.
    /// </summary>
    private void ApplyFilter()
    {
        // The null checks let this run even when the named controls are not yet set.
        var query = FilterBox?.Text?.Trim() ?? string.Empty;
        var selectedId =
            (MemoriesList?.SelectedItem as MemoryItemViewModel)?.Id;
        // An empty query keeps every memory.
        var filtered = _memories
            .Where(m =>
                query.Length == 0
                || m.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || m.Content.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || m.Thread.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            )
            .ToList();
        if (MemoriesList is null)
        {
            return;
        }

        // If the selected memory is filtered out, the lookup returns null and the selection is
        // cleared. The detail pane is left as it was, because the flag mutes SelectionChanged.
        _refreshingSelection = true;
        MemoriesList.ItemsSource = null;
        MemoriesList.ItemsSource = filtered;
        MemoriesList.SelectedItem = filtered.FirstOrDefault(m => m.Id == selectedId);
        _refreshingSelection = false;
        // Example: with 40 memories and a query matching 3, this shows "3 of 40 memories".
        CountText.Text =
            query.Length == 0
                ? $"{_memories.Count} memories"
                : $"{filtered.Count} of {_memories.Count} memories";
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void MemoriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingSelection)
        {
            return;
        }

        // A cleared selection leaves the detail pane unchanged.
        if (MemoriesList.SelectedItem is MemoryItemViewModel memory)
        {
            ShowMemory(memory);
        }
    }

    private void ShowMemory(MemoryItemViewModel memory)
    {
        DetailTitle.Text = memory.Title;
        // Example: content type text and thread default give "TEXT  ·  default  ·  " followed by
        // the raw created_at string.
        DetailMeta.Text = $"{memory.ContentType.ToUpperInvariant()}  ·  {memory.Thread}  ·  {memory.CreatedAt}";
        DetailContent.Text = memory.Content;
        DetailStatus.Text = "ID: " + memory.Id;
    }

    private async void Add_Click(object sender, RoutedEventArgs e) => await EditMemoryAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (MemoriesList.SelectedItem is MemoryItemViewModel memory)
        {
            await EditMemoryAsync(memory);
        }
        else
        {
            DetailStatus.Text = "Select a memory first.";
        }
    }

    /// <summary>
    /// Shows one dialog for both adding (memory is null) and editing. Editing first fetches the
    /// memory's entity and fact graph so the rows can be prefilled. Saving calls add_memory or
    /// update_memory and, on success, closes the dialog and reloads the list. Errors before the
    /// dialog opens go to the error bar; errors while saving stay in the dialog.
    /// </summary>
    private async Task EditMemoryAsync(MemoryItemViewModel? memory)
    {
        if (_client is null)
        {
            ShowError("The backend API is not available yet.");
            return;
        }

        try
        {
            JsonObject? existingGraph = null;
            if (memory is not null)
            {
                var graph = await WorkspaceTools.CallAsync(
                    _client,
                    "get_episode_entities",
                    new { episode_ids = new[] { memory.Id } }
                );
                // The response maps episode ids to graphs. No entry for this id means the memory
                // is gone, and the outer catch reports the exception.
                existingGraph = graph["episodes"]?[memory.Id] as JsonObject;
                if (existingGraph is null)
                {
                    throw new InvalidOperationException(
                        "Memory no longer exists. Refresh the list."
                    );
                }
            }
            var nameBox = new TextBox
            {
                Header = "Name (optional)",
                Text = memory?.Name ?? string.Empty,
            };
            var contentBox = new TextBox
            {
                Header = "Memory content",
                Text = memory?.Content ?? string.Empty,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 140,
                MaxHeight = 240,
            };
            var typeBox = new ComboBox { Header = "Content type" };
            var typeValues = new List<string> { "text", "json" };
            // An unknown stored type is added as a choice so that SelectedItem below can match it;
            // otherwise the save would fall back to text.
            if (memory is not null && !typeValues.Contains(memory.ContentType))
            {
                typeValues.Add(memory.ContentType);
            }

            foreach (var type in typeValues)
            {
                typeBox.Items.Add(type);
            }

            typeBox.SelectedItem = memory?.ContentType ?? "text";
            foreach (
                var box in new Control[] { nameBox, contentBox, typeBox }
            )
            {
                box.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                box.BorderThickness = new Thickness(1);
            }

            // When true, the save sends explicit entities and facts arrays. Editing always sends
            // them, even when empty. Adding sends them only once a row has been added, and the
            // flag stays set after that row is deleted.
            var manual = memory is not null;
            var guide = new TextBlock
            {
                Text =
                    "Entities and facts are extracted automatically unless you add your own. Adding rows saves exactly the graph you provide. Removing an entity removes its facts from this memory. Shared descriptions and fact text update across the stack; other memories keep their links.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            };
            var entityPanel = new StackPanel { Spacing = 8 };
            var factPanel = new StackPanel { Spacing = 8 };
            // Each row maps a field key to its TextBox. Row order matches the child order of
            // entityPanel and factPanel, and the entity delete handler relies on this when it
            // removes facts by index.
            var entityRows = new List<Dictionary<string, TextBox>>();
            var factRows = new List<Dictionary<string, TextBox>>();

            // Builds one editable row, prefilled from data when given, and wires its delete
            // button. For entities it also keeps fact endpoints in step with the entity's name.
            void AddGraphRow(bool entity, JsonNode? data = null)
            {
                manual = true;
                string[] keys = entity
                    ? new[] { "name", "kind", "summary" }
                    : new[] { "source", "relation", "target", "fact" };
                var row = new StackPanel { Spacing = 6 };
                var boxes = new Dictionary<string, TextBox>();
                foreach (var key in keys)
                {
                    var box = new TextBox
                    {
                        Header = key == "fact" ? "Description (optional)" : key,
                        Text = data?[key]?.GetValue<string>() ?? string.Empty,
                    };
                    box.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    box.BorderThickness = new Thickness(1);
                    boxes[key] = box;
                    row.Children.Add(box);
                }

                var rows = entity ? entityRows : factRows;
                var parent = entity ? entityPanel : factPanel;
                rows.Add(boxes);
                var remove = new Button { Content = entity ? "Delete entity" : "Delete fact" };
                remove.Click += (_, _) =>
                {
                    if (entity)
                    {
                        // Deleting an entity also deletes every fact whose source or target text
                        // equals the entity's current name; a blank name deletes no facts, as in
                        // the rename handler. ToList takes a snapshot because factRows shrinks
                        // inside the loop.
                        var name = boxes["name"].Text;
                        foreach (
                            var fact in factRows
                                .Where(f => name.Length > 0 && (f["source"].Text == name || f["target"].Text == name))
                                .ToList()
                        )
                        {
                            // The panel child is removed first, while its index in factRows still
                            // points at it.
                            factPanel.Children.RemoveAt(factRows.IndexOf(fact));
                            factRows.Remove(fact);
                        }
                    }

                    parent.Children.Remove(row);
                    rows.Remove(boxes);
                };
                if (entity)
                {
                    // oldName holds the name from before each edit, so every keystroke carries
                    // linked facts along. Example: renaming Ada to Adam rewrites source and target
                    // fields that read Ada. An empty previous name rewrites nothing, so once the
                    // name has been cleared, facts no longer follow it.
                    var oldName = boxes["name"].Text;
                    boxes["name"].TextChanged += (_, _) =>
                    {
                        var newName = boxes["name"].Text;
                        if (oldName.Length > 0)
                        {
                            foreach (var fact in factRows)
                            {
                                if (fact["source"].Text == oldName)
                                {
                                    fact["source"].Text = newName;
                                }

                                if (fact["target"].Text == oldName)
                                {
                                    fact["target"].Text = newName;
                                }
                            }
                        }

                        oldName = newName;
                    };
                }

                row.Children.Add(remove);
                parent.Children.Add(row);
            }

            // Missing or non-array entities and facts yield no rows. These calls also set manual.
            foreach (var node in existingGraph?["entities"] as JsonArray ?? [])
            {
                AddGraphRow(true, node);
            }

            foreach (var node in existingGraph?["facts"] as JsonArray ?? [])
            {
                AddGraphRow(false, node);
            }

            var addEntity = new Button { Content = "＋ Add entity" };
            addEntity.Click += (_, _) => AddGraphRow(true);
            var addFact = new Button { Content = "＋ Add fact" };
            addFact.Click += (_, _) => AddGraphRow(false);

            var panel = new StackPanel { Spacing = 12, Width = 580 };
            foreach (
                var child in new UIElement[]
                {
                    nameBox,
                    contentBox,
                    typeBox,
                    guide,
                    addEntity,
                    entityPanel,
                    addFact,
                    factPanel,
                }
            )
            {
                panel.Children.Add(child);
            }

            var validation = new TextBlock { TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(validation);
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = memory is null ? "Add memory" : "Edit memory, entities & facts",
                Content = new ScrollViewer { Content = panel, MaxHeight = 580 },
                PrimaryButtonText = "Save memory",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            var saving = false;
            // Blocks every close, including Escape, while a save is in flight.
            dialog.Closing += (_, args) =>
            {
                if (saving)
                {
                    args.Cancel = true;
                }
            };
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // The dialog stays open by default; it closes only through Hide after a successful
                // save.
                args.Cancel = true;
                if (string.IsNullOrWhiteSpace(contentBox.Text))
                {
                    validation.Text = "Memory content is required.";
                    return;
                }

                saving = true;
                // The deferral holds the button click open across the awaited backend call.
                var deferral = args.GetDeferral();
                dialog.IsPrimaryButtonEnabled = false;
                dialog.IsSecondaryButtonEnabled = false;
                dialog.CloseButtonText = "";
                ControlState.SetEnabled(panel, false);
                try
                {
                    // Content and name are trimmed, and group_id keeps the memory's original
                    // group.
                    var arguments = new JsonObject
                    {
                        ["content"] = contentBox.Text.Trim(),
                        ["group_id"] = memory?.GroupId ?? WorkspaceTools.DefaultGroup,
                        ["content_type"] = typeBox.SelectedItem?.ToString() ?? "text",
                        ["name"] = nameBox.Text.Trim(),
                    };
                    if (manual)
                    {
                        // Each row becomes an object of its keys with trimmed text, blanks
                        // included. Example: a fact row gives an object with source, relation,
                        // target and fact.
                        arguments["entities"] = new JsonArray(
                            entityRows
                                .Select(row => (JsonNode)
                                    new JsonObject(
                                        row.Select(pair =>
                                            new KeyValuePair<string, JsonNode?>(
                                                pair.Key,
                                                JsonValue.Create(pair.Value.Text.Trim())
                                            )
                                        )
                                    ))
                                .ToArray()
                        );
                        arguments["facts"] = new JsonArray(
                            factRows
                                .Select(row => (JsonNode)
                                    new JsonObject(
                                        row.Select(pair =>
                                            new KeyValuePair<string, JsonNode?>(
                                                pair.Key,
                                                JsonValue.Create(pair.Value.Text.Trim())
                                            )
                                        )
                                    ))
                                .ToArray()
                        );
                    }
                    if (memory is not null)
                    {
                        arguments["episode_id"] = memory.Id;
                    }

                    var result = await WorkspaceTools.CallAsync(
                        _client,
                        memory is null ? "add_memory" : "update_memory",
                        arguments
                    );
                    // Cleared before Hide so that the Closing handler lets the dialog close.
                    saving = false;
                    dialog.Hide();
                    // The reload replaces the detail pane, and the status line below then reports
                    // the result.
                    await LoadAsync();
                    // Warnings are shown as their raw JSON array.
                    DetailStatus.Text =
                        result["warnings"] is JsonArray warnings && warnings.Count > 0
                            ? "Saved with warnings: " + warnings.ToJsonString()
                            : "Memory saved and indexed.";
                }
                catch (Exception ex)
                {
                    // A save failure stays in the dialog, and the finally block re-enables the
                    // fields so the user can retry.
                    validation.Text = ex.Message;
                }
                finally
                {
                    saving = false;
                    dialog.IsPrimaryButtonEnabled = true;
                    dialog.CloseButtonText = "Cancel";
                    ControlState.SetEnabled(panel, true);
                    deferral.Complete();
                }
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Asks for confirmation, deletes the selected episode by id, then reloads; any failure shows
    /// in the error bar.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null || MemoriesList.SelectedItem is not MemoryItemViewModel memory)
        {
            DetailStatus.Text = "Select a memory first.";
            return;
        }

        // Close is the default button, so Enter cancels instead of deleting.
        var confirm = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete memory?",
            Content = $"Delete ‘{memory.Title}’? Associated facts may also be removed if nothing else supports them.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        }.ShowAsync();
        if (confirm != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            await WorkspaceTools.CallAsync(_client, "delete_episode", new { episode_id = memory.Id });
            await LoadAsync();
            DetailStatus.Text = "Memory deleted.";
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    /// <summary>
    /// Called only after a successful load, so errors from add, edit or delete stay shown until the
    /// next successful load.
    /// </summary>
    private void HideError() => ErrorBar.IsOpen = false;
}
