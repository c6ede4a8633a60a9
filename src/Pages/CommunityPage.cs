/*
 * Drives the community page: the catalog is loaded once through the community service, filtered in
 * memory into the bound list, and every action runs in a modal dialog built in code. Sharing is a
 * fixed sequence: a picker dialog exports the checked workspace items and uploads them for server
 * validation. A second dialog then asks for a rights attestation and submits the upload for
 * review, and moderators later decide on it from the queue dialog. Installs and local imports pass
 * data and the backend client to the package installer, which reports progress into the status
 * bar. Sign-in and sign-up first obtain a browser verification proof by polling the backend.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using ZenbeRa.Windows.Models;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages;

public sealed partial class CommunityPage : Page
{
    /// <summary>
    /// All account state (IsSignedIn, IsModerator, UserId, AccountLabel, SessionNotice) is read
    /// from this service rather than kept on the page, so UpdateAccountButton must run after any
    /// call that can change it.
    /// </summary>
    private readonly CommunityService _community = App.Community;
    /// <summary>
    /// Bound to AssetsList in the constructor. FilterAssets rebuilds it from _catalog, so it only
    /// ever holds a filtered view and is never the source of truth.
    /// </summary>
    private readonly ObservableCollection<CommunityAssetViewModel> _assets = [];
    /// <summary>
    /// The full catalog from the last successful load. Search and category filters never change it,
    /// and a failed reload leaves its previous contents in place while only the visible list is
    /// cleared.
    /// </summary>
    private readonly List<CommunityAssetViewModel> _catalog = [];
    /// <summary>
    /// Loaded can fire again whenever the page re-enters the visual tree; this flag limits the
    /// session restore and the first catalog load to one run.
    /// </summary>
    private bool _loaded;

    public CommunityPage()
    {
        InitializeComponent();
        AssetsList.ItemsSource = _assets;
        // Shows whatever the service knows before the stored session is restored; the Loaded
        // handler refreshes the button again after RestoreSessionAsync.
        UpdateAccountButton();
        Loaded += async (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            // The session is restored before the catalog load, so the account button, the
            // moderator button and any session notice are current before the list fills.
            await _community.RestoreSessionAsync();
            UpdateAccountButton();
            if (!string.IsNullOrWhiteSpace(_community.SessionNotice))
                OperationStatus.Text = _community.SessionNotice;
            await LoadCatalogAsync();
        };
    }

    private async Task LoadCatalogAsync()
    {
        LoadingRing.IsActive = true;
        ErrorBar.IsOpen = false;
        // The empty-state panel is shown up front as a loading message. FilterAssets collapses it
        // again once the loaded catalog yields at least one visible row.
        EmptyState.Visibility = Visibility.Visible;
        // The title tells a first load from a refresh by whether an earlier catalog is still held
        // in _catalog.
        EmptyTitle.Text = _catalog.Count == 0 ? "Loading community assets" : "Refreshing catalog";
        EmptyMessage.Text = "Connecting to the public ZenbeRa catalog…";
        try
        {
            var assets = await _community.LoadCatalogAsync();
            // The old catalog is replaced only after the await succeeds, so an exception from the
            // service leaves _catalog untouched.
            _catalog.Clear();
            _catalog.AddRange(assets);
            FilterAssets();
        }
        catch (Exception ex)
        {
            ErrorBar.Message = ex.Message;
            ErrorBar.IsOpen = true;
            EmptyTitle.Text = "Community catalog unavailable";
            EmptyMessage.Text = "Check the Windows guest's internet connection, then select Refresh to try again.";
            // Only the visible list is cleared here. A later search or category change runs
            // FilterAssets against the retained _catalog and can show rows again.
            _assets.Clear();
            AssetCount.Text = "Unavailable";
            EmptyState.Visibility = Visibility.Visible;
        }
        finally { LoadingRing.IsActive = false; }
    }

    private void FilterAssets()
    {
        // The picker's items are plain strings, so the selected text is matched directly; a null
        // selection is treated as All assets.
        var selectedType = CategoryPicker.SelectedItem?.ToString() ?? "All assets";
        // Maps each plural label to a singular artifact type value. Any other label, including
        // "All assets", yields an empty type, which turns the category test off.
        var type = selectedType switch
        {
            "Knowledge" => "knowledge",
            "Flows" => "flow",
            "Blocks" => "block",
            "Scripts" => "script",
            "Plays" => "play",
            _ => string.Empty,
        };
        var needle = SearchBox.Text.Trim();
        // An asset must pass both tests. The needle is searched as a substring of one joined
        // string of title, description, type, repository title, owner, license and tags. For
        // example, "mit" matches an asset licensed MIT even when its title never mentions it.
        var filtered = _catalog.Where(asset =>
            (type.Length == 0 || string.Equals(asset.ArtifactType, type, StringComparison.OrdinalIgnoreCase)) &&
            (needle.Length == 0 || $"{asset.Title} {asset.Description} {asset.ArtifactType} {asset.RepositoryTitle} {asset.OwnerId} {asset.License} {asset.TagsText}"
                .Contains(needle, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // The bound collection is cleared and refilled from the filtered copy, which keeps
        // ListView bound to the same instance.
        _assets.Clear();
        foreach (var asset in filtered) _assets.Add(asset);
        // Example: if 3 of 10 catalog assets pass the filters, this reads "3 of 10".
        AssetCount.Text = $"{_assets.Count} of {_catalog.Count}";
        EmptyState.Visibility = _assets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_assets.Count == 0)
        {
            // An empty catalog and a filter with no hits get different texts, so users are not
            // told to change a search when nothing is published.
            EmptyTitle.Text = _catalog.Count == 0 ? "No published assets yet" : "No matching assets";
            EmptyMessage.Text = _catalog.Count == 0
                ? "When packages are published to the community, they will appear here."
                : "Try a different search or select All assets.";
        }
    }

    private void UpdateAccountButton()
    {
        // The label depends only on IsSignedIn; signing in shows "Sign out · " plus the account
        // label, and a click on the button later leads to the sign-out confirmation.
        AccountButton.Content = _community.IsSignedIn ? "Sign out · " + _community.AccountLabel : "Sign in";
        // Visibility only reflects the state at the last call; ReviewQueue_Click checks
        // IsModerator again before it opens the queue.
        ReviewQueueButton.Visibility = _community.IsModerator ? Visibility.Visible : Visibility.Collapsed;
        ReviewQueueButton.Content = "Review queue";
    }

    /// <summary>
    /// The Click event needs async void. LoadCatalogAsync catches its own exceptions, so the
    /// refresh cannot throw out of the handler.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadCatalogAsync();

    private async void ShareWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // Sign-in is checked before the backend, because the upload that ends this flow needs an
        // account; focus moves to the account button as the next step.
        if (!_community.IsSignedIn)
        {
            ShowOperationError("Sign in to your Community account before sharing workspace items.");
            AccountButton.Focus(FocusState.Programmatic);
            return;
        }
        var client = App.Backend.Client;
        if (client is null)
        {
            ShowOperationError("The local backend is not ready. Start it before sharing workspace items.");
            return;
        }

        IReadOnlyList<CommunityWorkspaceItem> items;
        try
        {
            OperationRing.IsActive = true;
            OperationStatus.Text = "Loading workspace items for sharing…";
            // Loads every shareable record of the default workspace group through the backend. The
            // ring is switched off in finally, so it stops on both success and failure before the
            // empty check below.
            items = await CommunityWorkspaceExporter.LoadAsync(client, WorkspaceTools.DefaultGroup);
        }
        catch (Exception ex) { ShowOperationError("Could not load workspace items: " + ex.Message); return; }
        finally { OperationRing.IsActive = false; }

        // An empty workspace stops here, before any dialog is built, since the picker would have
        // nothing to show.
        if (items.Count == 0)
        {
            ShowOperationError("There are no shareable workspace records in the active stack yet.");
            return;
        }

        var titleBox = new TextBox { Header = "Package title", Text = "Workspace Collection", PlaceholderText = "A clear public title" };
        // Shows the signed-in user ID read-only. The value shown here is never read back; the
        // upload call does not receive it.
        var uploaderBox = new TextBox { Header = "Uploader ID", Text = _community.UserId ?? "", IsReadOnly = true };
        var descriptionBox = new TextBox { Header = "Description", PlaceholderText = "What does this collection help with?", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 72 };
        var licenseBox = new ComboBox { Header = "License", MinWidth = 250 };
        // The first license is preselected by the line below, so a license is normally chosen; the
        // check in the click handler covers a cleared selection.
        foreach (var license in new[] { "MIT", "Apache-2.0", "CC0-1.0", "CC-BY-4.0", "CC-BY-SA-4.0", "CC-BY-NC-4.0", "Proprietary - all rights reserved" })
            licenseBox.Items.Add(new ComboBoxItem { Content = license });
        licenseBox.SelectedIndex = 0;
        var tagsBox = new TextBox { Header = "Tags", Text = "RAG, community", PlaceholderText = "comma, separated, tags" };
        var searchBox = new TextBox { PlaceholderText = "Search workspace items…", Width = 310 };
        var categoryBox = new ComboBox { SelectedIndex = 0, MinWidth = 160 };
        foreach (var category in new[] { "All items", "Knowledge", "Flows", "Blocks", "Scripts", "Plays" }) categoryBox.Items.Add(new ComboBoxItem { Content = category });
        var selectedCount = new TextBlock { Text = "0 selected", VerticalAlignment = VerticalAlignment.Center, Opacity = .75 };
        var listPanel = new StackPanel { Spacing = 2 };
        var listScroller = new ScrollViewer { Content = listPanel, Height = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Pairs each checkbox with its workspace item so the checked items can be read back
        // directly, without looking anything up by Tag.
        var itemChecks = new List<(CheckBox Check, CommunityWorkspaceItem Item)>();
        var localStatus = new TextBlock { Text = $"{items.Count} existing items found in workspace ‘{WorkspaceTools.DefaultGroup}’. Select only content you own or have permission to share.", Opacity = .75, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Counts checked boxes across all items, including those hidden by the filter. A hidden
        // but checked item is still counted and is still included in the upload.
        void UpdateCount() => selectedCount.Text = $"{itemChecks.Count(x => x.Check.IsChecked == true)} selected";
        RoutedEventHandler checkChanged = (_, _) => UpdateCount();
        foreach (var item in items)
        {
            // Every box starts unchecked, so nothing is shared unless the user picks it.
            var check = new CheckBox { Content = item.DisplayText, Tag = item.Id, IsChecked = false, Margin = new Thickness(2, 0, 2, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
            // Both events update the count, so checking or unchecking any box, by hand or by the
            // buttons below, keeps the label current.
            check.Checked += checkChanged; check.Unchecked += checkChanged;
            itemChecks.Add((check, item));
            listPanel.Children.Add(check);
        }
        searchBox.TextChanged += (_, _) => FilterWorkspaceItems();
        void FilterWorkspaceItems()
        {
            var needle = searchBox.Text.Trim();
            var selectedType = (categoryBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All items";
            foreach (var item in itemChecks)
            {
                // "All items" turns the type test off; any other label is lowercased to match
                // against the item's Kind.
                var type = selectedType.Equals("All items", StringComparison.OrdinalIgnoreCase) ? string.Empty : selectedType.ToLowerInvariant();
                // Drops a trailing "s" to reach the singular kind: "Scripts" becomes "scripts" and
                // then "script". "Knowledge" is excluded because it has no plural form to strip.
                if (type.EndsWith("s", StringComparison.Ordinal) && type != "knowledge") type = type[..^1];
                var typeMatches = type.Length == 0 || string.Equals(item.Item.Kind, type, StringComparison.OrdinalIgnoreCase);
                // Matches the needle against title, subtitle and kind label together; an empty
                // needle is short-circuited on the next line.
                var matches = $"{item.Item.Title} {item.Item.Subtitle} {item.Item.KindLabel}".Contains(needle, StringComparison.OrdinalIgnoreCase);
                // Filtering only hides boxes and never unchecks them, so selections survive
                // changes to the search text or category.
                item.Check.Visibility = typeMatches && (needle.Length == 0 || matches) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        categoryBox.SelectionChanged += (_, _) => FilterWorkspaceItems();
        var selectVisible = new Button { Content = "Select visible", VerticalAlignment = VerticalAlignment.Center };
        selectVisible.Click += (_, _) =>
        {
            // Only boxes visible under the current filter are checked. Boxes that are hidden keep
            // their state, whether checked or not.
            foreach (var item in itemChecks.Where(x => x.Check.Visibility == Visibility.Visible)) item.Check.IsChecked = true;
            UpdateCount();
        };
        var clear = new Button { Content = "Clear", VerticalAlignment = VerticalAlignment.Center };
        // Clear unchecks every item, hidden ones included, unlike Select visible.
        clear.Click += (_, _) => { foreach (var item in itemChecks) item.Check.IsChecked = false; UpdateCount(); };

        var form = new StackPanel { Spacing = 10, MinWidth = 620, MaxWidth = 820 };
        form.Children.Add(new TextBlock { Text = "Share existing workspace items", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // The limits in this text are shown for information only. Apart from the field lengths
        // checked below, this code does not enforce them, so the service decides whether an upload
        // is accepted.
        form.Children.Add(new TextBlock { Text = "The package uploads privately first. It is not publicly downloadable unless a moderator approves it. Limits: 200 KiB and 100 records per pack; 3 uploads per UTC day; 3 pending submissions; 10 stored packs, up to 2 MiB per account.", TextWrapping = TextWrapping.Wrap, Opacity = .72, FontSize = 12 });
        var metadataGrid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        metadataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metadataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metadataGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        metadataGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(titleBox, 0); Grid.SetRow(titleBox, 0); metadataGrid.Children.Add(titleBox);
        Grid.SetColumn(uploaderBox, 1); Grid.SetRow(uploaderBox, 0); metadataGrid.Children.Add(uploaderBox);
        Grid.SetColumn(descriptionBox, 0); Grid.SetColumnSpan(descriptionBox, 2); Grid.SetRow(descriptionBox, 1); metadataGrid.Children.Add(descriptionBox);
        form.Children.Add(metadataGrid);
        var licenseGrid = new Grid { ColumnSpacing = 12 };
        licenseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        licenseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(licenseBox, 0); Grid.SetColumn(tagsBox, 1);
        licenseGrid.Children.Add(licenseBox); licenseGrid.Children.Add(tagsBox);
        form.Children.Add(licenseGrid);
        var filterRow = new Grid { ColumnSpacing = 8 };
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(searchBox, 0); Grid.SetColumn(categoryBox, 1);
        filterRow.Children.Add(searchBox); filterRow.Children.Add(categoryBox);
        form.Children.Add(filterRow);
        var selectionActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        selectionActions.Children.Add(selectedCount);
        selectionActions.Children.Add(selectVisible);
        selectionActions.Children.Add(clear);
        form.Children.Add(selectionActions);
        form.Children.Add(new Border { BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Child = listScroller });
        form.Children.Add(new TextBlock { Text = "Scripts and Plays are packaged as data only. Review the generated package before submitting; never publish secrets or content you do not have rights to share.", TextWrapping = TextWrapping.Wrap, Opacity = .72, FontSize = 12 });
        form.Children.Add(localStatus);

        var dialog = new ContentDialog
        {
            Title = "Community publisher",
            Content = new ScrollViewer { Content = form, MaxHeight = 650, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Build package & upload privately",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Set only after the upload and validation succeed. It carries the server response from
        // this dialog to the review dialog, which can open only after this one has closed.
        JsonObject? submittedValidation = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelling keeps the dialog open after any validation failure or error. The deferral
            // makes the dialog wait for the async work, and a successful run closes the dialog
            // itself with Hide.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                // Reads every checked item, hidden or visible, in the order the items were loaded.
                var selected = itemChecks.Where(x => x.Check.IsChecked == true).Select(x => x.Item).ToList();
                if (selected.Count == 0) { localStatus.Text = "Select at least one workspace item."; return; }
                // The title is measured after trimming, so " A " counts as 1 character and is
                // refused. The description is measured untrimmed against its 2,000-character
                // limit.
                if (titleBox.Text.Trim().Length is < 2 or > 120) { localStatus.Text = "Title must be 2–120 characters."; return; }
                if (descriptionBox.Text.Length > 2000) { localStatus.Text = "Description must be 2,000 characters or fewer."; return; }
                if (licenseBox.SelectedItem is not ComboBoxItem licenseItem) { localStatus.Text = "Choose a license."; return; }
                // Disabled while building and uploading so a second click cannot start a duplicate
                // upload; finally turns it back on whatever the outcome.
                dialog.IsPrimaryButtonEnabled = false;
                localStatus.Text = $"Preparing {selected.Count} selected item(s)…";
                // A new GUID slug is made on every attempt and serves both as the package slug
                // and, with ".pack", as the file name. A retry after a failure therefore uploads
                // under a different slug.
                var slug = $"upload-{Guid.NewGuid():D}";
                var package = await CommunityWorkspaceExporter.MakePackageAsync(titleBox.Text, slug, descriptionBox.Text, selected, client, WorkspaceTools.DefaultGroup);
                // Size shown in KiB with at most one decimal: a 51,712-byte package reads "50.5
                // KiB".
                localStatus.Text = $"Uploading {package.Length / 1024.0:0.#} KiB privately and validating…";
                // Tags are split on commas, trimmed and stripped of blanks, and de-duplicated
                // ignoring case, keeping the first 10. Example: "RAG, rag, community, " becomes
                // RAG and community.
                var tags = tagsBox.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
                // The title and description are passed as typed, not trimmed. The license falls
                // back to "MIT" only if the selected item's content is null.
                submittedValidation = await _community.UploadAndValidatePackageAsync(package, slug + ".pack", titleBox.Text, slug, descriptionBox.Text, licenseItem.Content?.ToString() ?? "MIT", tags);
                localStatus.Text = "Package validated. Opening review confirmation…";
                // Closes the picker only after a validation response exists; every earlier failure
                // returns with the message left in localStatus.
                dialog.Hide();
            }
            catch (Exception ex) { localStatus.Text = ex.Message; }
            finally { dialog.IsPrimaryButtonEnabled = true; deferral.Complete(); }
        };
        await dialog.ShowAsync();
        // The review dialog opens only when the upload succeeded. Cancelling the picker leaves
        // submittedValidation null, so the flow ends with nothing uploaded.
        if (submittedValidation is not null) await ShowSubmissionReviewAsync(submittedValidation);
    }

    private async Task ShowSubmissionReviewAsync(JsonObject validation)
    {
        // Both parts are read with "as", so a missing or differently shaped part becomes null and
        // each lookup below falls back to its default.
        var upload = validation["upload"] as JsonObject;
        var preview = validation["preview"] as JsonObject;
        var uploadId = ReadJsonString(upload, "id");
        // Without an upload ID there is nothing to submit, so the flow stops before the
        // attestation is shown.
        if (uploadId.Length == 0)
        {
            ShowOperationError("The package was validated, but the service did not return an upload ID. Check Community account uploads before retrying.");
            return;
        }

        // Each figure tries the snake_case key, then the camelCase key, then a dash. The hash
        // prefers the preview's package_sha256 and falls back to the upload's sha256.
        var fileCount = ReadJsonString(preview, "file_count", ReadJsonString(preview, "fileCount", "—"));
        var recordCount = ReadJsonString(preview, "jsonl_record_count", ReadJsonString(preview, "jsonlRecordCount", "—"));
        var expanded = ReadJsonString(preview, "expanded_size_bytes", ReadJsonString(preview, "expandedSizeBytes", "—"));
        var sha = ReadJsonString(preview, "package_sha256", ReadJsonString(upload, "sha256", "—"));
        var content = new StackPanel { Spacing = 10, MinWidth = 520, MaxWidth = 720 };
        content.Children.Add(new TextBlock { Text = ReadJsonString(upload, "title", "Validated package"), FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = $"Server validation succeeded. Files: {fileCount} · JSONL records: {recordCount} · Expanded bytes: {expanded}\nSHA-256: {sha}", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        // Each warning is shown as its own line, using the node's text form.
        if (preview?["warnings"] is JsonArray warnings && warnings.Count > 0)
        {
            foreach (var warning in warnings)
                content.Children.Add(new TextBlock { Text = "⚠ " + warning, TextWrapping = TextWrapping.Wrap, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DarkOrange) });
        }
        // Lists the path of every validated file, naming objects without a path "file" and
        // skipping entries that are not objects.
        if (upload?["discovered_files"] is JsonArray discovered)
        {
            content.Children.Add(new TextBlock { Text = "Validated files: " + string.Join(", ", discovered.OfType<JsonObject>().Select(f => ReadJsonString(f, "path", "file"))), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        }
        var attest = new CheckBox { Content = new TextBlock { Text = "I have the right to share this content under the selected license. I understand approval makes it publicly downloadable.", TextWrapping = TextWrapping.Wrap }, IsChecked = false };
        content.Children.Add(attest);
        var status = new TextBlock { Text = "The upload stays private until a moderator approves it.", TextWrapping = TextWrapping.Wrap, Opacity = .75 };
        content.Children.Add(status);

        // Close is the default button, so pressing Enter keeps the upload private rather than
        // submitting it.
        var review = new ContentDialog
        {
            Title = "Review Community submission",
            Content = content,
            PrimaryButtonText = "Submit for moderator review",
            CloseButtonText = "Keep private",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        review.PrimaryButtonClick += async (_, args) =>
        {
            // The dialog stays open after a refused or failed submission; only the success path
            // closes it with Hide.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                // Submission is refused until the attestation box is checked, and the true
                // argument below is passed only after that check.
                if (attest.IsChecked != true)
                {
                    status.Text = "Confirm that you have the right to share this content under the selected license.";
                    return;
                }
                review.IsPrimaryButtonEnabled = false;
                status.Text = "Submitting for review…";
                await _community.SubmitForReviewAsync(uploadId, true);
                status.Text = "Submitted for moderator review. The package remains private until approval.";
                // The message is also copied to the page's status line, where it remains after the
                // dialog closes.
                OperationStatus.Text = status.Text;
                ErrorBar.IsOpen = false;
                // The short pause leaves the success text visible in the dialog before it closes.
                await Task.Delay(600);
                review.Hide();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the service's message, and finally turns
                // the button back on so the user can retry.
                status.Text = ex.Message;
            }
            finally
            {
                review.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };
        await review.ShowAsync();
    }

    /// <summary>
    /// Returns the text form of node[key], or the fallback when the node or key is missing or the
    /// value is blank. Numbers come back as text, so a count of 42 reads "42". Indexing a JsonNode
    /// by string key throws when the node is an array or a plain value rather than an object; the
    /// catch turns that into the fallback too.
    /// </summary>
    private static string ReadJsonString(JsonNode? node, string key, string fallback = "")
    {
        try
        {
            var value = node?[key]?.ToString();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
        catch
        {
            return fallback;
        }
    }

    private async void ImportPack_Click(object sender, RoutedEventArgs e)
    {
        // Checked before the confirmation, so no dialog appears while the backend is down.
        if (App.Backend.Client is null)
        {
            ShowOperationError("The local backend is not ready. Start it before importing a package.");
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Import a ZenbeRa package?",
            Content = "The .pack archive will be validated before any workspace changes. Scripts are disabled after import, Flows remain disabled, and Plays are saved but never run. Review imported content before enabling or executing it.",
            PrimaryButtonText = "Choose package",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Any result other than the primary button, such as Cancel or Escape, ends the flow before
        // the file picker opens.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".pack" } };
            // In a desktop WinUI app the picker must be tied to the main window's handle before it
            // can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null, and the import simply ends.
            if (file is null) return;
            var properties = await file.GetBasicPropertiesAsync();
            // The size range is checked from the file properties before any bytes are read; the
            // upper bound is 52,428,800 bytes.
            if (properties.Size is < 22 or > 50 * 1024 * 1024) throw new InvalidOperationException("The .pack file must be between 22 bytes and 50 MiB.");
            var buffer = await global::Windows.Storage.FileIO.ReadBufferAsync(file);
            // After the size check the length is far below int.MaxValue; checked makes any
            // overflow throw instead of wrapping to a wrong array length.
            var data = new byte[checked((int)buffer.Length)];
            using var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(buffer);
            reader.ReadBytes(data);
            // The file name goes to the installer along with the bytes. Errors from the import are
            // caught inside ImportPackageAsync, so this catch sees only failures from picking and
            // reading the file.
            await ImportPackageAsync(data, file.Name);
        }
        catch (Exception ex) { ShowOperationError($"Could not open package: {ex.Message}"); }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips events raised before the page has loaded; the first filtering run comes from
        // LoadCatalogAsync once the catalog arrives.
        if (IsLoaded) FilterAssets();
    }

    private void CategoryPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same guard as the search box; the picker's initial SelectedIndex of 0 is applied before
        // the page loads.
        if (IsLoaded) FilterAssets();
    }

    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        // A signed-in user always gets the sign-out confirmation from this button; the sign-in
        // dialog is reached only when signed out.
        if (_community.IsSignedIn)
        {
            var confirm = new ContentDialog
            {
                Title = "Sign out of Community?",
                Content = "Your community session will be cleared from this app.",
                PrimaryButtonText = "Sign out",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
                // The button is updated only after sign-out completes; cancelling the confirmation
                // leaves the session and the button as they were.
                await _community.SignOutAsync();
                UpdateAccountButton();
            }
            return;
        }
        await ShowAccountDialogAsync();
    }

    private async void ReviewQueue_Click(object sender, RoutedEventArgs e)
    {
        // Checked again because the button's visibility reflects only the state at the last
        // UpdateAccountButton call.
        if (!_community.IsModerator)
        {
            ShowOperationError("Sign in with a moderator account to access the review queue.");
            return;
        }
        await ShowModerationQueueAsync(null);
    }

    /// <summary>
    /// bannerMessage replaces the default intro text. The click handler passes null, which gives
    /// the standard explanation.
    /// </summary>
    private async Task ShowModerationQueueAsync(string? bannerMessage = null)
    {
        var content = new StackPanel { Spacing = 12, MinWidth = 640 };
        var intro = new TextBlock
        {
            Text = bannerMessage ?? "Only validated uploads with explicit rights attestation appear here. Approval makes the package public.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.78,
        };
        var queueStatus = new TextBlock { Text = "Loading moderation queue…", TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
        var cardsPanel = new StackPanel { Spacing = 10 };
        content.Children.Add(intro);
        content.Children.Add(queueStatus);
        content.Children.Add(cardsPanel);

        var dialog = new ContentDialog
        {
            Title = "Pending moderation",
            Content = new ScrollViewer { Content = content, MaxHeight = 650, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        // A local function used for the first load and again after every decision. Each run
        // rebuilds all cards, so an upload the server no longer lists disappears from the dialog.
        async Task LoadAsync()
        {
            queueStatus.Text = "Refreshing review queue…";
            try
            {
                var uploads = await _community.LoadModerationQueueAsync();
                // Old cards are removed only after the new list arrives; the catch clears them as
                // well, so stale cards never sit beside an error.
                cardsPanel.Children.Clear();
                if (uploads.Count == 0)
                {
                    queueStatus.Text = "Queue is clear. There are no uploads awaiting review.";
                    return;
                }
                queueStatus.Text = $"{uploads.Count} upload(s) awaiting review.";
                foreach (var upload in uploads)
                    cardsPanel.Children.Add(BuildModerationCard(upload,
                        async (action, notes) =>
                        {
                            try
                            {
                                queueStatus.Text = action == "approve"
                                    ? "Approving and publishing…"
                                    : "Saving moderation decision…";
                                await _community.DecideReviewAsync(ReadJsonString(upload, "id"), action, notes);
                                // LoadAsync catches its own errors and never throws. The intro
                                // text below is therefore updated even when the refresh fails, and
                                // the refresh's error appears in queueStatus.
                                await LoadAsync();
                                // Any action other than approve or reject is reported as a change
                                // request, matching the three actions a card can send.
                                intro.Text = action == "approve"
                                    ? "Package approved and published."
                                    : action == "reject"
                                        ? "Upload rejected; the decision was recorded."
                                        : "Changes requested; the decision was recorded.";
                                // Only an approval changes the published catalog, so only it
                                // reloads the page list. The reload runs without being awaited and
                                // reports its own errors.
                                if (action == "approve") _ = LoadCatalogAsync();
                            }
                            catch (Exception moderationEx)
                            {
                                queueStatus.Text = $"Review action failed: {moderationEx.Message}";
                            }
                        }));
            }
            catch (Exception ex)
            {
                cardsPanel.Children.Clear();
                queueStatus.Text = $"Could not load the moderation queue: {ex.Message}";
            }
        }

        // The queue is loaded before the dialog is shown, so it opens either filled or with the
        // load error.
        await LoadAsync();
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Builds one upload's card. The buttons call decide with the action name and an optional note;
    /// the caller sends the request and refreshes the queue.
    /// </summary>
    private Border BuildModerationCard(JsonObject upload, Func<string, string?, Task> decide)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = ReadJsonString(upload, "title", "Untitled upload"),
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // The first label falls back from original_file_name to slug to id and finally to empty
        // text; status and license have their own defaults.
        stack.Children.Add(new TextBlock
        {
            Text = $"{ReadJsonString(upload, "original_file_name", ReadJsonString(upload, "slug", ReadJsonString(upload, "id", "")))} · {ReadJsonString(upload, "status", "pending")} · {ReadJsonString(upload, "license", "No license")}",
            FontSize = 12,
            Opacity = 0.72,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = ReadJsonString(upload, "description", "No description provided."),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        });

        // The file list is read under either key spelling; when neither holds an array, the counts
        // stay at zero.
        var discovered = upload["discovered_files"] as JsonArray ?? upload["discoveredFiles"] as JsonArray;
        var fileCount = discovered?.Count ?? 0;
        var recordCount = 0;
        if (discovered is not null)
        {
            foreach (var item in discovered.OfType<JsonObject>())
            {
                // Record counts are summed across files. A missing count reads as "0", and text
                // that does not parse adds nothing: "12", "3" and "x" total 15.
                if (int.TryParse(ReadJsonString(item, "records", "0"), out var records)) recordCount += records;
            }
        }
        // The summary line is shown only when at least one file is listed.
        if (fileCount > 0)
            stack.Children.Add(new TextBlock
            {
                Text = $"{fileCount} validated files · {recordCount} JSONL records",
                FontSize = 12,
                Opacity = 0.75,
            });

        var sha = ReadJsonString(upload, "sha256");
        // The hash line is shown only when the upload carries a non-blank sha256.
        if (!string.IsNullOrWhiteSpace(sha))
            stack.Children.Add(new TextBlock
            {
                Text = "SHA-256  " + sha,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var approveButton = new Button { Content = "Approve & publish" };
        var requestChangesButton = new Button { Content = "Request changes" };
        var rejectButton = new Button { Content = "Reject" };
        var notesEditor = new TextBox
        {
            PlaceholderText = "Review note (required, at least five characters)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            Visibility = Visibility.Collapsed,
        };
        var confirmNote = new Button { Content = "Submit decision", Visibility = Visibility.Collapsed };
        var cancelNote = new Button { Content = "Cancel", Visibility = Visibility.Collapsed };

        // Shared by both note buttons: whichever of Request changes or Reject was pressed last
        // decides the action that Submit decision sends.
        var selectedAction = "request_changes";
        requestChangesButton.Click += (_, _) =>
        {
            selectedAction = "request_changes";
            notesEditor.PlaceholderText = "Describe the changes required (minimum five characters).";
            notesEditor.Visibility = Visibility.Visible;
            confirmNote.Visibility = Visibility.Visible;
            cancelNote.Visibility = Visibility.Visible;
            notesEditor.Focus(FocusState.Programmatic);
        };
        rejectButton.Click += (_, _) =>
        {
            selectedAction = "reject";
            notesEditor.PlaceholderText = "Explain why this package should be rejected (minimum five characters).";
            notesEditor.Visibility = Visibility.Visible;
            confirmNote.Visibility = Visibility.Visible;
            cancelNote.Visibility = Visibility.Visible;
            notesEditor.Focus(FocusState.Programmatic);
        };
        // Approve sends at once with an empty note and no confirmation step; only the other two
        // actions require a note.
        approveButton.Click += async (_, _) => await decide("approve", string.Empty);
        confirmNote.Click += async (_, _) =>
        {
            // The note must be at least 5 characters after trimming. The editor's header doubles
            // as the error text and is cleared only by Cancel.
            if (notesEditor.Text.Trim().Length < 5)
            {
                notesEditor.Header = "A note of at least five characters is required";
                return;
            }
            await decide(selectedAction, notesEditor.Text.Trim());
        };
        cancelNote.Click += (_, _) =>
        {
            // Cancel hides the editor and clears the note and header, while selectedAction keeps
            // its last value until another button sets it.
            notesEditor.Text = string.Empty;
            notesEditor.Header = null;
            notesEditor.Visibility = Visibility.Collapsed;
            confirmNote.Visibility = Visibility.Collapsed;
            cancelNote.Visibility = Visibility.Collapsed;
        };

        actions.Children.Add(approveButton);
        actions.Children.Add(requestChangesButton);
        actions.Children.Add(rejectButton);
        stack.Children.Add(actions);
        stack.Children.Add(notesEditor);
        var noteActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        noteActions.Children.Add(confirmNote);
        noteActions.Children.Add(cancelNote);
        stack.Children.Add(noteActions);

        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Background = Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Child = stack,
        };
    }

    private async Task ShowAccountDialogAsync()
    {
        // Index 0 is sign-in and 1 is account creation. SelectedIndex is the only mode state; the
        // handlers below and the primary click all read it.
        var mode = new RadioButtons
        {
            MaxColumns = 2,
            SelectedIndex = 0,
        };
        mode.Items.Add("Sign in");
        mode.Items.Add("Create account");
        var email = new TextBox
        {
            Header = "Email address",
            PlaceholderText = "you@example.com",
            Text = string.Empty,
        };
        var password = new PasswordBox
        {
            Header = "Password",
            PlaceholderText = "Password",
        };
        var username = new TextBox { Header = "Username", PlaceholderText = "letters, numbers, _ or -", Visibility = Visibility.Collapsed };
        var displayName = new TextBox { Header = "Display name", PlaceholderText = "How you appear in the community", Visibility = Visibility.Collapsed };
        var note = new TextBlock { Text = "Your Community session is stored in Windows Credential Manager when available. Moderator tools require an interactive sign-in.", TextWrapping = TextWrapping.Wrap, Opacity = 0.68, FontSize = 12 };
        // This first handler toggles the fields used only for sign-up. A second handler, added
        // once the dialog exists, relabels the buttons and swaps the note.
        mode.SelectionChanged += (_, _) =>
        {
            var createMode = mode.SelectedIndex == 1;
            username.Visibility = createMode ? Visibility.Visible : Visibility.Collapsed;
            displayName.Visibility = createMode ? Visibility.Visible : Visibility.Collapsed;
        };
        var panel = new StackPanel { Spacing = 12, MinWidth = 340, MaxWidth = 440 };
        panel.Children.Add(mode);
        panel.Children.Add(email);
        panel.Children.Add(password);
        panel.Children.Add(new HyperlinkButton { Content = "Forgot password?", NavigateUri = new Uri("https://studio.brivedex.example/community.html?auth=reset") });
        panel.Children.Add(username);
        panel.Children.Add(displayName);
        panel.Children.Add(note);
        var dialog = new ContentDialog
        {
            Title = "Community account",
            Content = panel,
            PrimaryButtonText = "Sign in",
            SecondaryButtonText = "Create account",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Keeps the button labels and the note in step with the mode, so the primary button always
        // performs the mode shown.
        mode.SelectionChanged += (_, _) =>
        {
            var createMode = mode.SelectedIndex == 1;
            dialog.PrimaryButtonText = createMode ? "Create account" : "Sign in";
            dialog.SecondaryButtonText = createMode ? "Back to sign in" : "Create account";
            note.Text = createMode
                ? "Use at least 10 characters, including an uppercase letter, a lowercase letter, a number and a symbol. No spaces or other whitespace. Confirm your email before signing in."
                : "Your Community session is stored in Windows Credential Manager when available. Moderator tools require an interactive sign-in.";
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The dialog never closes on its own. SignInAsync and CreateAccountAsync hide it on
            // success; on failure their message stays in the note.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                var createMode = mode.SelectedIndex == 1;
                if (createMode) await CreateAccountAsync(email.Text, password.Password, username.Text, displayName.Text, note, dialog);
                else await SignInAsync(email.Text, password.Password, note, dialog);
            }
            catch (Exception ex) { note.Text = ex.Message; }
            finally { deferral.Complete(); }
        };
        // The secondary button only flips between the two modes and never closes the dialog.
        dialog.SecondaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            mode.SelectedIndex = mode.SelectedIndex == 1 ? 0 : 1;
        };
        var result = await dialog.ShowAsync();
        // Sign-in and account creation update the account button themselves before hiding the
        // dialog; this call refreshes it again for the listed results.
        if (result is ContentDialogResult.Primary or ContentDialogResult.Secondary)
            UpdateAccountButton();
    }

    private async Task SignInAsync(string email, string password, TextBlock note, ContentDialog dialog)
    {
        // The password is tested with IsNullOrEmpty, so a password of spaces is not refused here
        // and goes on to the service.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            note.Text = "Enter your email and password.";
            return;
        }
        note.Text = "Signing in…";
        try
        {
            note.Text = "Complete verification in your browser, then return here.";
            // The proof is obtained before any credentials are sent. If verification fails or
            // expires, the exception reaches the catch and the sign-in call is never made.
            var browserProof = await VerifyAccountInBrowserAsync("login");
            await _community.SignInAsync(email, password, captchaToken: browserProof);
            // The service's session notice takes priority over the generic success text when one
            // is set.
            note.Text = _community.SessionNotice ?? "Signed in successfully.";
            dialog.Hide();
            UpdateAccountButton();
            // The moderator hint goes to the page status line, since the dialog has just closed.
            if (_community.IsModerator) OperationStatus.Text = "Moderator access granted. Use Review queue to review pending uploads.";
        }
        catch (Exception ex) { note.Text = ex.Message; }
    }

    private async Task CreateAccountAsync(string email, string password, string username, string displayName, TextBlock note, ContentDialog dialog)
    {
        // Unlike sign-in, a whitespace-only password is refused here, and all four fields are
        // required.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(displayName))
        {
            note.Text = "Complete email, password, username, and display name.";
            return;
        }
        // The password policy is checked locally before the browser is opened, so a weak password
        // does not cost a verification round trip.
        if (!CommunityPasswordPolicy.IsValid(password))
        {
            note.Text = "Use at least 10 characters, including an uppercase letter, a lowercase letter, a number and a symbol. No spaces or other whitespace.";
            return;
        }
        note.Text = "Creating account…";
        try
        {
            note.Text = "Complete verification in your browser, then return here.";
            var browserProof = await VerifyAccountInBrowserAsync("signup");
            // True means the account was created and signed in. False means it was created but
            // needs email confirmation, so the dialog stays open with that instruction.
            if (await _community.SignUpAsync(email, password, username, displayName, captchaToken: browserProof))
            {
                note.Text = _community.SessionNotice ?? "Account created and signed in.";
                dialog.Hide();
                UpdateAccountButton();
            }
            else note.Text = "Account created. Check your email to confirm it, then sign in.";
        }
        catch (Exception ex) { note.Text = ex.Message; }
    }

    /// <summary>
    /// Starts a backend verification session for the given action and opens the returned page in
    /// the default browser. It then polls the backend until a token arrives, the session expires or
    /// the attempts run out.
    /// </summary>
    private static async Task<string> VerifyAccountInBrowserAsync(string action)
    {
        var client = App.Backend.Client ?? throw new InvalidOperationException("Start the local backend before signing in.");
        var start = await client.PostAsync("community/verification/start", new { action });
        // Without a verification ID the session cannot be polled or cancelled, so the method fails
        // before opening the browser.
        var verificationId = start["verification_id"]?.GetValue<string>() ?? throw new InvalidOperationException("Could not start verification.");
        string? resultToken = null;
        Exception? completionFailure = null;
        try
        {
            // A backend must not be able to redirect the browser to a look-alike verifier.
            if (!Uri.TryCreate(start["url"]?.GetValue<string>() ?? "", UriKind.Absolute, out var verifyUri)
                || verifyUri.Scheme != "https" || verifyUri.Host != "studio.brivedex.example" || verifyUri.AbsolutePath != "/auth-verify.html")
                throw new InvalidOperationException("Update and restart ZenbeRa before signing in.");
            if (!await global::Windows.System.Launcher.LaunchUriAsync(verifyUri))
                throw new InvalidOperationException("Could not open your default browser for verification.");
            // Polling budget: 360 attempts with a 500 ms pause between them comes to at least 180
            // seconds plus request time. An "expired" status ends the loop early; any other status
            // keeps it polling.
            for (var attempt = 0; attempt < 360; attempt++)
            {
                var response = await client.PostAsync("community/verification/result", new { verification_id = verificationId });
                if (response["status"]?.GetValue<string>() == "complete")
                {
                    var token = response["token"]?.GetValue<string>();
                    // A completed result must carry a token of 1 to 2,048 characters; anything
                    // else is treated as a failed verification.
                    if (string.IsNullOrEmpty(token) || token.Length > 2048) throw new InvalidOperationException("Verification returned an invalid response. Please try again.");
                    resultToken = token;
                    break;
                }
                if (response["status"]?.GetValue<string>() == "expired") break;
                await Task.Delay(500);
            }
        }
        catch (Exception ex) { completionFailure = ex; }
        // Failures are held in completionFailure rather than thrown, so this cancel request still
        // runs. It is sent after success, expiry or failure alike, and its own errors are ignored.
        try
        {
            await client.PostAsync("community/verification/cancel", new { verification_id = verificationId });
        }
        catch { }
        // Rethrows the held exception with its original stack trace, after the cancel request has
        // been sent.
        if (completionFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(completionFailure).Throw();
        if (resultToken is { Length: > 0 }) return resultToken;
        // Reached when the session expired or all 360 polls ran without a token; both are reported
        // as expiry.
        throw new InvalidOperationException("Browser verification expired. Please try again.");
    }

    private async void AssetsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicking anywhere on a row opens the same details dialog as the row's Details button.
        if (e.ClickedItem is CommunityAssetViewModel asset) await ShowAssetDetailsAsync(asset);
    }

    private async void AssetDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the asset's Id and is looked up in the full catalog, not the filtered
        // list; if no asset matches, nothing happens.
        if (sender is Button button && button.Tag is string id &&
            _catalog.FirstOrDefault(a => a.Id == id) is { } asset)
            await ShowAssetDetailsAsync(asset);
    }

    private async Task ShowAssetDetailsAsync(CommunityAssetViewModel asset)
    {
        // Install is offered only when both the package path and the hash are present. An empty
        // PrimaryButtonText hides the primary button, so other assets show only Done.
        var installMessage = !string.IsNullOrWhiteSpace(asset.PackagePath) && !string.IsNullOrWhiteSpace(asset.Sha256)
            ? "Install to Workspace"
            : string.Empty;
        var panel = new StackPanel { Spacing = 12, MaxWidth = 620 };
        panel.Children.Add(new TextBlock { Text = asset.RepositoryTitle, FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = $"{asset.CategoryLabel} · {asset.UploaderLabel} · version {asset.Version}", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(asset.Description) ? "No description provided." : asset.Description, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        if (!string.IsNullOrWhiteSpace(asset.TagsText))
            panel.Children.Add(new TextBlock { Text = $"Tags: {asset.TagsText}", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = $"License: {asset.License}\nPackage size: {asset.PackageSizeLabel}\n{asset.UpdatedLabel}", TextWrapping = TextWrapping.Wrap, Opacity = 0.82 });
        if (!string.IsNullOrWhiteSpace(asset.Sha256))
        {
            panel.Children.Add(new TextBlock { Text = "Package SHA-256", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(new TextBox { Text = asset.Sha256, IsReadOnly = true, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MaxHeight = 90 });
        }
        panel.Children.Add(new TextBlock { Text = "Install safety: package contents are validated before workspace changes. Imported Flows remain disabled, Scripts are disabled, and Plays are saved but never run. Review imported content before enabling or executing it.", TextWrapping = TextWrapping.Wrap, Opacity = 0.72, Margin = new Thickness(0, 8, 0, 0) });
        var installable = installMessage.Length > 0;
        var dialog = new ContentDialog
        {
            Title = "Community asset",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = installMessage,
            CloseButtonText = "Done",
            DefaultButton = installable ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // The installable check repeats the condition, so only the install button can lead to an
        // install.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && installable)
            await InstallPublishedAssetAsync(asset);
    }

    private async Task InstallPublishedAssetAsync(CommunityAssetViewModel asset)
    {
        var client = App.Backend.Client;
        if (client is null)
        {
            ShowOperationError("The local backend is not ready. Start it before installing a community package.");
            return;
        }
        try
        {
            ErrorBar.IsOpen = false;
            OperationRing.IsActive = true;
            OperationStatus.Text = "Preparing installation…";
            // A Progress created on the UI thread posts its reports back to that thread, so the
            // installer's messages can update the status text safely.
            var progress = new Progress<string>(message => OperationStatus.Text = message);
            var summary = await CommunityPackageInstaller.InstallPublishedAsync(asset, client, WorkspaceTools.DefaultGroup, progress);
            // The installer's summary replaces the last progress message, followed by the
            // workspace group the content was installed into.
            OperationStatus.Text = $"{summary.DisplayText}\nWorkspace: {WorkspaceTools.DefaultGroup}.";
        }
        catch (Exception ex) { ShowOperationError($"Install failed: {ex.Message}"); }
        finally { OperationRing.IsActive = false; }
    }

    private async Task ImportPackageAsync(byte[] data, string fileName)
    {
        var client = App.Backend.Client;
        if (client is null) { ShowOperationError("The local backend is not ready."); return; }
        try
        {
            ErrorBar.IsOpen = false;
            OperationRing.IsActive = true;
            OperationStatus.Text = "Validating local package…";
            var progress = new Progress<string>(message => OperationStatus.Text = message);
            // Same flow as installing a published asset, except that the bytes come from the local
            // file and carry its file name.
            var summary = await CommunityPackageInstaller.ImportAsync(data, fileName, client, WorkspaceTools.DefaultGroup, progress: progress);
            OperationStatus.Text = $"{summary.DisplayText}\nWorkspace: {WorkspaceTools.DefaultGroup}.";
        }
        catch (Exception ex) { ShowOperationError($"Import failed: {ex.Message}"); }
        finally { OperationRing.IsActive = false; }
    }

    private void ShowOperationError(string message)
    {
        // Errors go both to the status text, which stays selectable, and to the closable error
        // bar.
        OperationStatus.Text = message;
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }
}
