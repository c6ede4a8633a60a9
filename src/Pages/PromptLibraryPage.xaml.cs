/*
 * Keeps a library of titled prompts in a JSON file under the user's local application data folder
 * and edits them in a list beside an editor. The file is read when the page loads and rewritten
 * whole on every save or delete, sorted by title. The list shows a filtered copy of the in-memory
 * collection, which RefreshFilter rebuilds after each change. _editingId ties the editor to one
 * prompt, and _loadingSelection keeps list changes made by code from reloading the editor. A
 * prompt's text can be handed to the chat page as a draft.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;

namespace ZenbeRa.Windows.Pages
{
    public sealed partial class PromptLibraryPage : Page
    {
        /// <summary>
        /// Set while code changes the list's source or selection, so SelectionChanged does not
        /// overwrite the editor with the item that becomes selected.
        /// </summary>
        private bool _loadingSelection;

        /// <summary>
        /// Id of the prompt the editor writes to on Save; null means the editor holds a new prompt,
        /// which gets a fresh id when first saved.
        /// </summary>
        private string _editingId;

        // True while the prompt file exists but could not be read, so a save cannot overwrite it.
        private bool _loadFailed;

        /// <summary>
        /// The full, unfiltered set of prompts; the list is bound to a filtered copy built from it,
        /// so changes here appear only after RefreshFilter runs.
        /// </summary>
        private readonly ObservableCollection<PromptItemViewModel> _prompts = new();

        private readonly string _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RagTerminal", "prompt-library.json");


        public PromptLibraryPage()
        {
            this.InitializeComponent();
            PromptsList.ItemsSource = _prompts;
            Loaded += delegate { LoadPrompts(); };
        }

        private void LoadPrompts()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                // A missing file gives an empty library, and so does a file holding JSON null; any
                // read or parse error goes to the catch and sets _loadFailed.
                var loaded = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<List<PromptItemViewModel>>(File.ReadAllText(_filePath)) ?? new()
                    : new List<PromptItemViewModel>();
                _prompts.Clear();
                // Items are added in title order, compared case-insensitively in the current
                // culture, the same order SaveAll writes.
                foreach (var p in loaded.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase)) _prompts.Add(p);
                RefreshFilter();
                StatusText.Text = $"{_prompts.Count} saved prompt(s)";
                _loadFailed = false;
            }
            catch (Exception ex) { _loadFailed = true; StatusText.Text = "Could not load prompts: " + ex.Message; }
        }

        private void SaveAll()
        {
            // Refusing here keeps an unreadable file from being replaced by the in-memory list;
            // the exception reaches the status text through the callers' catch blocks.
            if (_loadFailed) throw new InvalidOperationException("the saved prompts could not be read, so saving would overwrite them. Fix or move " + _filePath + ", then reopen this page.");
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(
                _prompts.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase),
                new JsonSerializerOptions { WriteIndented = true }));
        }

        private void NewPrompt_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Clearing the selection under the guard keeps SelectionChanged from refilling the
            // editor before it is emptied.
            _loadingSelection = true;
            PromptsList.SelectedItem = null;
            _loadingSelection = false;
            _editingId = null;
            EditorHeading.Text = "Create a prompt";
            TitleBox.Text = string.Empty;
            PromptTextBox.Text = string.Empty;
            StatusText.Text = "New prompt · not saved yet";
            TitleBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }

        private void PromptsList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // Ignored while code changes the selection, and when the selection is cleared.
            if (_loadingSelection || PromptsList.SelectedItem is not PromptItemViewModel p) return;
            _editingId = p.Id;
            EditorHeading.Text = "Edit prompt";
            TitleBox.Text = p.Title;
            PromptTextBox.Text = p.Text;
            StatusText.Text = "Changes are saved only when you select Save prompt.";
        }

        private void Save_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var title = TitleBox.Text.Trim();
            var text = PromptTextBox.Text.Trim();
            if (title.Length == 0 || text.Length == 0) { StatusText.Text = "Enter both a title and prompt text before saving."; return; }
            // When the edited id is no longer in the collection, the prompt is added back under
            // that same id rather than a new one.
            if (_editingId is not null)
            {
                var existing = _prompts.FirstOrDefault(p => p.Id == _editingId);
                if (existing is not null) { existing.Title = title; existing.Text = text; }
                else _prompts.Add(new PromptItemViewModel { Id = _editingId, Title = title, Text = text });
            }
            else
            {
                // Format "N" gives the 32 hex digits without hyphens.
                var item = new PromptItemViewModel { Id = Guid.NewGuid().ToString("N"), Title = title, Text = text };
                _prompts.Add(item);
                _editingId = item.Id;
            }
            try
            {
                SaveAll();
                _loadingSelection = true;
                // The list is rebound and refiltered, then the saved prompt is reselected by id;
                // if the current filter hides it, nothing is selected.
                PromptsList.ItemsSource = null;
                PromptsList.ItemsSource = _prompts;
                RefreshFilter();
                PromptsList.SelectedItem = _prompts.FirstOrDefault(p => p.Id == _editingId);
                _loadingSelection = false;
                EditorHeading.Text = "Edit prompt";
                StatusText.Text = "Saved locally.";
            }
            catch (Exception ex) { _loadingSelection = false; StatusText.Text = "Save failed: " + ex.Message; }
        }

        private async void Delete_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_editingId is null) { StatusText.Text = "Select a saved prompt to delete."; return; }
            // The dialog defaults to Cancel, and only the primary Delete button lets the removal
            // go on.
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Delete this prompt?",
                Content = "This removes the saved prompt from this Windows profile.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            var r = await confirm.ShowAsync();
            if (r != ContentDialogResult.Primary) return;

            var p = _prompts.FirstOrDefault(x => x.Id == _editingId);
            if (p is not null) _prompts.Remove(p);
            try
            {
                SaveAll();
                // Reusing NewPrompt_Click clears the selection, _editingId and the editor fields
                // once the file is written.
                NewPrompt_Click(sender, e);
                RefreshFilter();
                StatusText.Text = "Prompt deleted.";
            }
            catch (Exception ex) { StatusText.Text = "Delete failed: " + ex.Message; }
        }

        private void UseInChat_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var text = PromptTextBox.Text.Trim();
            if (text.Length == 0) { StatusText.Text = "Choose or write a prompt first."; return; }
            // The chat page takes this draft once when it next loads, puts it in its input box
            // with the caret at the end, and clears it.
            WorkspaceNavigation.OpenChatWithDraft(text);
        }

        private void FilterBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => RefreshFilter();

        private void RefreshFilter()
        {
            // The null checks cover calls made before the named elements are assigned.
            var query = FilterBox?.Text?.Trim() ?? string.Empty;
            var selectedId = (PromptsList?.SelectedItem as PromptItemViewModel)?.Id;
            // An empty query keeps every prompt; otherwise a prompt stays when its title or text
            // contains the query ignoring case, so "sum" keeps a prompt titled "Summary".
            var filtered = _prompts.Where(p => query.Length == 0 ||
                p.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                p.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (PromptsList is null) return;

            _loadingSelection = true;
            PromptsList.ItemsSource = null;
            PromptsList.ItemsSource = filtered;
            // Selection is restored by id; when that prompt is filtered out the list has no
            // selection while the editor keeps its fields.
            PromptsList.SelectedItem = filtered.FirstOrDefault(p => p.Id == selectedId);
            _loadingSelection = false;
        }
    }
}
