/*
 * Hosts the main window's navigation shell, routing sidebar selections, keyboard shortcuts,
 * backend state events and page requests from WorkspaceNavigation into NavigateCore, which puts a
 * page into ContentFrame. Backend state from App.Backend is cached in _backendReady and drives the
 * footer status, and once the backend runs the chat list is fetched and rebuilt as sidebar rows
 * tagged "ChatSession:<id>". Code that sets the selected item wraps the change in
 * _suppressSelection so the selection handler does not run again, while _refreshingChats and
 * _switchingStack stop overlapping chat refreshes and stack switches. Failures are logged and
 * shown as an in-frame error panel with a retry button instead of escaping. The theme choice and
 * the chosen stack are saved to small files under the user's folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZenbeRa.Windows.Pages;
using ZenbeRa.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace ZenbeRa.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Cached result of App.Backend.State == Running, refreshed on load and on every backend state
    /// change; chat creation and chat opening check it before calling the backend, and it also
    /// gates the stack switcher buttons.
    /// </summary>
    private bool _backendReady;
    /// <summary>
    /// Set around code-driven SelectedItem changes and around the whole chat list rebuild so
    /// AppNavigation_SelectionChanged ignores them; every place that sets it resets it right after,
    /// otherwise all later user clicks in the sidebar would be dropped.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// Re-entrancy guard for RefreshSidebarChatsAsync: a call made while a refresh is running
    /// returns at once and is not queued, so its preferred selection is not applied.
    /// </summary>
    private bool _refreshingChats;
    /// <summary>
    /// True while a stack switch request is in flight; it blocks a second switch and keeps both
    /// stack buttons disabled through UpdateBackendStatus.
    /// </summary>
    private bool _switchingStack;
    /// <summary>
    /// When false, AppNavigation_Loaded returns at once, so no update check, backend start or first
    /// navigation happens; the public constructor always passes true.
    /// </summary>
    private readonly bool _startBackend;
    public MainWindow() : this(true)
    {
    }

    internal MainWindow(bool startBackend)
    {
        _startBackend = startBackend;
        InitializeComponent();
        AppNavigation.SelectionChanged += AppNavigation_SelectionChanged;
        AppNavigation.Loaded += AppNavigation_Loaded;
        AppNavigation.DisplayModeChanged += AppNavigation_DisplayModeChanged;
        AppNavigation.PaneClosing += AppNavigation_PaneStateChanged;
        AppNavigation.PaneOpening += AppNavigation_PaneStateChanged;
        // The saved theme is applied before the footer layout and before the theme-change handler
        // is attached; ApplyAppearancePreference sets App.IsDarkTheme itself, so the handler below
        // covers later changes such as the system theme changing while "system" is chosen.
        LoadAppearancePreference();
        UpdatePaneFooterLayout();
        // Keeps App.IsDarkTheme in line with the resolved theme and asks an open ChatPage to
        // rebuild its message brushes for the new theme.
        AppNavigation.ActualThemeChanged += (_, _) =>
        {
            App.IsDarkTheme = AppNavigation.ActualTheme == ElementTheme.Dark;
            if (ContentFrame.Content is ChatPage chatPage)
                chatPage.RefreshMessageThemeBrushes();
        };
        // A failed frame navigation is turned into the error panel rather than an unhandled
        // exception.
        ContentFrame.NavigationFailed += ContentFrame_NavigationFailed;
        // These subscriptions are removed again in the Closed handler below, so the handlers stop
        // running once the window has closed.
        App.Backend.StateChanged += Backend_StateChanged;
        WorkspaceNavigation.NavigationRequested += WorkspaceNavigation_NavigationRequested;
        WorkspaceNavigation.ChatListRefreshRequested += WorkspaceNavigation_ChatListRefreshRequested;
        // Starts from WorkspaceTools.DefaultGroup; only a successful SwitchStackAsync changes it
        // afterwards.
        ActiveStackLabel.Text = WorkspaceTools.DefaultGroup;
        ToolTipService.SetToolTip(NewChatItem, "New chat · Ctrl+N");
        ToolTipService.SetToolTip(SearchItem, "Search · Ctrl+K");

        // Both accelerators hang on AppNavigation, and their handlers mark the key press as
        // handled so it is not processed further.
        var newChatShortcut = new KeyboardAccelerator
        {
            Key = VirtualKey.N,
            Modifiers = VirtualKeyModifiers.Control
        };
        newChatShortcut.Invoked += NewChatShortcut_Invoked;
        AppNavigation.KeyboardAccelerators.Add(newChatShortcut);

        var searchShortcut = new KeyboardAccelerator
        {
            Key = VirtualKey.K,
            Modifiers = VirtualKeyModifiers.Control
        };
        searchShortcut.Invoked += SearchShortcut_Invoked;
        AppNavigation.KeyboardAccelerators.Add(searchShortcut);

        // Handlers are detached first, then the backend is stopped and App.Community disposed,
        // each in its own CrashGuard.Run so a failure in one does not skip the other or throw out
        // of the close.
        Closed += (_, __) =>
        {
            App.Backend.StateChanged -= Backend_StateChanged;
            WorkspaceNavigation.NavigationRequested -= WorkspaceNavigation_NavigationRequested;
            WorkspaceNavigation.ChatListRefreshRequested -= WorkspaceNavigation_ChatListRefreshRequested;
            CrashGuard.Run("MainWindow.Closed (stop backend)", App.Backend.Stop);
            CrashGuard.Run("MainWindow.Closed (dispose community)", () => App.Community.Dispose());
        };

        // The title stays on backend setup until a workspace page is opened; NavigateCore rewrites
        // it for every tag.
        Title = "ZenbeRa — Backend setup";
        UpdateBackendStatus();
    }

    /// <summary>
    /// Computed on every access; the folder is only created when the preference is written.
    /// </summary>
    private string AppearancePreferencePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RagTerminal",
            "ui-theme.txt");

    /// <summary>
    /// A missing or unreadable file leaves "system"; read errors that CrashGuard.IsFatal does not
    /// flag are logged, and persist is false so startup never rewrites the file.
    /// </summary>
    private void LoadAppearancePreference()
    {
        var preference = "system";
        try { if (File.Exists(AppearancePreferencePath)) preference = File.ReadAllText(AppearancePreferencePath).Trim(); }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex)) { CrashGuard.AppendLog("windows-app-crash.log", $"Could not read appearance preference: {ex}"); }
        ApplyAppearancePreference(preference, persist: false);
    }

    /// <summary>
    /// The item's Tag ("system", "light" or "dark" in the XAML) is the preference value, and a
    /// click always saves it.
    /// </summary>
    private void ThemeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item)
            ApplyAppearancePreference(item.Tag?.ToString(), persist: true);
    }

    /// <summary>
    /// Trims and lowercases the value and falls back to "system" for anything else, null included:
    /// " Dark\n" becomes "dark", "blue" becomes "system"; "system" maps to ElementTheme.Default,
    /// which follows the system setting.
    /// </summary>
    private void ApplyAppearancePreference(string? preference, bool persist)
    {
        var normalized = preference?.Trim().ToLowerInvariant();
        if (normalized is not ("system" or "light" or "dark")) normalized = "system";

        AppNavigation.RequestedTheme = normalized switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
        AppearanceIcon.Glyph = normalized switch
        {
            "light" => "\uE706",
            "dark" => "\uE708",
            _ => "\uE790"
        };
        // Updates the dark flag and an open ChatPage right here as well, next to the
        // ActualThemeChanged handler attached in the constructor.
        App.IsDarkTheme = AppNavigation.ActualTheme == ElementTheme.Dark;
        if (ContentFrame.Content is ChatPage chatPage)
            chatPage.RefreshMessageThemeBrushes();

        // Startup loads pass persist false, so only menu clicks write the file.
        if (!persist) return;
        try
        {
            // The folder is created first because File.WriteAllText does not create it; a write
            // failure is only logged and the theme stays applied for this session.
            Directory.CreateDirectory(Path.GetDirectoryName(AppearancePreferencePath)!);
            File.WriteAllText(AppearancePreferencePath, normalized + Environment.NewLine);
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            CrashGuard.AppendLog("windows-app-crash.log", $"Could not save appearance preference: {ex}");
        }
    }

    /// <summary>
    /// Shared by the expanded and compact stack buttons: each opening clears the flyout, shows a
    /// disabled loading item and refills it from the backend's "stacks" list; without a backend
    /// client the menu is left as it was.
    /// </summary>
    private async void StackMenu_Opening(object sender, object args)
    {
        if (sender is not MenuFlyout menu || App.Backend.Client is not { } client) return;
        menu.Items.Clear();
        var loading = new MenuFlyoutItem { Text = "Loading stacks…", IsEnabled = false };
        menu.Items.Add(loading);
        try
        {
            var payload = await client.GetAsync("stacks");
            // After the await the result may be stale: if the backend client was replaced, or the
            // flyout was opened again (which cleared it and added a new loading item), this
            // response is dropped so only the latest request fills the menu.
            if (!ReferenceEquals(client, App.Backend.Client) || !menu.Items.Contains(loading))
                return;
            menu.Items.Clear();
            // A missing or non-array "stacks" value gives an empty list; entries that are not
            // objects or have no name are skipped.
            var stacks = payload["stacks"] as JsonArray ?? [];
            foreach (var stack in stacks.OfType<JsonObject>())
            {
                var name = stack["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(name)) continue;
                // The stack equal to WorkspaceTools.DefaultGroup is shown checked and disabled;
                // the others switch with existingOnly true when clicked.
                var isCurrent = name == WorkspaceTools.DefaultGroup;
                var item = new ToggleMenuFlyoutItem { Text = name, IsChecked = isCurrent, IsEnabled = !isCurrent };
                item.Click += async (_, __) => await SwitchStackAsync(name, existingOnly: true);
                menu.Items.Add(item);
            }
            // Reached when no entry had a usable name, so the open menu never stays empty.
            if (menu.Items.Count == 0)
                menu.Items.Add(new MenuFlyoutItem { Text = "No stacks available", IsEnabled = false });
        }
        catch (Exception ex)
        {
            // An error is only shown if this opening's loading item is still there; the item turns
            // into the error text and the message goes to the sidebar status line.
            if (!menu.Items.Contains(loading)) return;
            loading.Text = "Could not load stacks";
            SidebarBackendStatusText.Text = ex.Message;
        }
    }

    private void AppNavigation_DisplayModeChanged(NavigationView sender, NavigationViewDisplayModeChangedEventArgs args)
    {
        UpdatePaneFooterLayout();
    }

    /// <summary>
    /// Runs once now and once more from the dispatcher queue, so the footer is laid out again after
    /// the pane-state change has been processed.
    /// </summary>
    private void AppNavigation_PaneStateChanged(NavigationView sender, object args)
    {
        UpdatePaneFooterLayout();
        DispatcherQueue.TryEnqueue(UpdatePaneFooterLayout);
    }

    private void UpdatePaneFooterLayout()
    {
        // Compact means the pane is closed and the display mode is not Minimal: a closed pane in
        // Compact mode gets icon-only buttons, while in Minimal mode the full rows are kept.
        var compact = !AppNavigation.IsPaneOpen
            && AppNavigation.DisplayMode != NavigationViewDisplayMode.Minimal;

        MemoryGroupExpandedRow.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        MemoryGroupCompactButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        BackendStatusExpandedRow.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        BackendStatusCompactButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        AppearanceLabel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;

        AppearanceButton.HorizontalContentAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        AppearanceButton.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        // NaN gives the button back automatic sizing in the expanded layout.
        AppearanceButton.Width = compact ? 36 : double.NaN;
        AppearanceButton.Height = compact ? 36 : double.NaN;
        AppearanceButton.Padding = compact ? new Thickness(8) : new Thickness(12, 8, 12, 8);
        PaneFooterStack.Padding = compact ? new Thickness(0, 8, 0, 10) : new Thickness(12, 8, 12, 10);

        // The compact status button has no text, so its tooltip copies the current status text; it
        // only changes when this method runs again.
        ToolTipService.SetToolTip(BackendStatusCompactButton, SidebarBackendStatusText.Text);
    }

    /// <summary>
    /// Shows SetupPage while the backend starts; the update check is started without being awaited,
    /// and an InitializeAsync failure is logged and shown in the status line before the backend
    /// state is read anyway.
    /// </summary>
    private async void AppNavigation_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_startBackend) return;
        if (Content is FrameworkElement root)
            AppUpdater.CheckAsync(root.XamlRoot, false);
        UpdatePaneFooterLayout();
        await CrashGuard.RunAsync("MainWindow.Loaded", async () =>
        {
            Title = "ZenbeRa — Backend setup";
            ContentFrame.Content = new SetupPage();
            string? failure = null;
            try { await App.Backend.InitializeAsync(); }
            catch (Exception ex) when (!CrashGuard.IsFatal(ex))
            {
                App.WriteCrashLog("Backend.InitializeAsync", ex);
                SidebarBackendStatusText.Text = failure = "Backend unavailable: " + ex.Message;
            }
            // The state is read after InitializeAsync whether or not it threw, so a failed start
            // leaves _backendReady false and the footer shows the failure; the detailed message
            // then replaces the generic status text.
            _backendReady = App.Backend.State == BackendState.Running;
            UpdateBackendStatus();
            if (failure is not null) SidebarBackendStatusText.Text = failure;
            if (_backendReady)
            {
                // The chat list is loaded before leaving SetupPage, and the page only switches to
                // Chat if the user has not opened something else during the startup.
                await RefreshSidebarChatsAsync();
                if (ContentFrame.Content is SetupPage)
                {
                    // Selecting ChatItem in code would otherwise run HandleSelectionAsync and
                    // navigate a second time.
                    _suppressSelection = true;
                    AppNavigation.SelectedItem = ChatItem;
                    _suppressSelection = false;
                    Navigate("Chat");
                }
            }
            else if (ContentFrame.Content is SetupPage)
            {
                Title = "ZenbeRa — Backend setup";
            }
        }, ex => ShowWorkspaceError("Chat", null, ex));
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the work is queued on the window's dispatcher;
    /// only SetupPage is left automatically, and other open pages stay put when the backend starts
    /// or stops.
    /// </summary>
    private void Backend_StateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() => CrashGuard.Run("MainWindow.BackendStateChanged", () =>
        {
            _backendReady = App.Backend.State == BackendState.Running;
            UpdateBackendStatus();
            // When the backend is not running, the status is updated but the current page is kept;
            // only the setup page gets its title reset.
            if (!_backendReady)
            {
                if (ContentFrame.Content is SetupPage)
                    Title = "ZenbeRa — Backend setup";
                return;
            }
            if (ContentFrame.Content is SetupPage)
            {
                _suppressSelection = true;
                AppNavigation.SelectedItem = ChatItem;
                _suppressSelection = false;
                // The chat refresh is started without awaiting, so the Chat page opens at once and
                // the sidebar rows arrive when the request completes.
                CrashGuard.RunAsync("MainWindow.RefreshSidebar", () => RefreshSidebarChatsAsync());
                Navigate("Chat");
            }
        }));
    }

    /// <summary>
    /// Ignores code-driven selection changes; a null container falls back to "Chat", and errors are
    /// shown against the workspace that is selected at that moment.
    /// </summary>
    private async void AppNavigation_SelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        if (_suppressSelection) return;
        var tag = args.SelectedItemContainer?.Tag?.ToString() ?? "Chat";
        await CrashGuard.RunAsync($"MainWindow.SelectionChanged({tag})", () => HandleSelectionAsync(tag),
            ex => ShowWorkspaceError(CurrentWorkspaceTag(), null, ex));
    }

    /// <summary>
    /// Routes a sidebar tag: "NewChat" creates a chat, "ChatSession:&lt;id&gt;" opens that chat,
    /// "Settings:&lt;section&gt;" opens Settings on that section, "Backend" shows SetupPage, and
    /// any other tag goes to Navigate; for example "Settings:Audio" sets the section to "Audio" and
    /// titles the window "Settings · Audio".
    /// </summary>
    private async Task HandleSelectionAsync(string tag)
    {
        if (tag == "NewChat")
        {
            await CreateNewChatAsync();
            return;
        }

        if (tag.StartsWith("ChatSession:", StringComparison.Ordinal))
        {
            await SelectChatSessionAsync(tag["ChatSession:".Length..]);
            return;
        }

        if (tag.StartsWith("Settings:", StringComparison.Ordinal))
        {
            WorkspaceNavigation.ActiveSettingsSection = tag["Settings:".Length..];
            Navigate("Settings");
            return;
        }

        if (tag == "Backend")
        {
            Title = "ZenbeRa — Backend setup";
            ContentFrame.Content = new SetupPage();
            return;
        }

        // A plain "Settings" clears the section so a previously chosen section does not reappear
        // in the title.
        if (tag == "Settings") WorkspaceNavigation.ActiveSettingsSection = null;
        Navigate(tag);
    }

    /// <summary>
    /// Queued on the dispatcher; if a matching sidebar item exists and is not already selected,
    /// selecting it routes through the selection handler, otherwise (no item, or already selected)
    /// the page is opened directly, since setting the same item again would not raise a selection
    /// change.
    /// </summary>
    private void WorkspaceNavigation_NavigationRequested(string tag)
    {
        DispatcherQueue.TryEnqueue(() => CrashGuard.Run($"MainWindow.NavigationRequested({tag})", () =>
        {
            var item = FindNavigationItem(tag);
            if (item is not null && !ReferenceEquals(AppNavigation.SelectedItem, item))
                AppNavigation.SelectedItem = item;
            else Navigate(tag);
        }, ex => ShowWorkspaceError(tag, null, ex)));
    }

    /// <summary>
    /// Depth-first search over the top-level items and their nested MenuItems with an ordinal tag
    /// match; the first match wins and headers are skipped because they are not
    /// NavigationViewItems.
    /// </summary>
    private NavigationViewItem? FindNavigationItem(string tag)
    {
        foreach (var item in AppNavigation.MenuItems.OfType<NavigationViewItem>())
        {
            if (FindNavigationItem(item, tag) is { } match)
                return match;
        }
        return null;
    }

    private static NavigationViewItem? FindNavigationItem(NavigationViewItem parent, string tag)
    {
        if (string.Equals(parent.Tag?.ToString(), tag, StringComparison.Ordinal))
            return parent;
        foreach (var child in parent.MenuItems.OfType<NavigationViewItem>())
        {
            if (FindNavigationItem(child, tag) is { } match)
                return match;
        }
        return null;
    }

    private void ContentFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
    {
        // Marking the failure handled keeps it from propagating; the error panel then replaces the
        // frame content.
        e.Handled = true;
        ShowWorkspaceError(CurrentWorkspaceTag(), e.SourcePageType, e.Exception);
    }

    /// <summary>
    /// Maps the selection to a page tag: chat rows, "NewChat", "NoChats" and no selection all give
    /// "Chat", and "Settings:&lt;section&gt;" gives "Settings"; for example "ChatSession:42" gives
    /// "Chat".
    /// </summary>
    private string CurrentWorkspaceTag()
    {
        var tag = (AppNavigation.SelectedItem as NavigationViewItem)?.Tag?.ToString() ?? "Chat";
        if (tag.StartsWith("ChatSession:", StringComparison.Ordinal) || tag is "NewChat" or "NoChats")
            return "Chat";
        return tag.StartsWith("Settings:", StringComparison.Ordinal) ? "Settings" : tag;
    }

    /// <summary>
    /// The panel is built in code rather than by frame navigation, and the log is written first; a
    /// failure while building it is only logged.
    /// </summary>
    private void ShowWorkspaceError(string tag, Type? pageType, Exception exception)
    {
        try
        {
            App.WriteCrashLog("Workspace error: " + (pageType?.FullName ?? tag), exception);
            var panel = new StackPanel { Spacing = 12, Padding = new Thickness(24), MaxWidth = 760 };
            panel.Children.Add(new FontIcon { Glyph = "\uE783", FontSize = 30, Opacity = .65 });
            panel.Children.Add(new TextBlock { Text = "This workspace could not be opened", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = "The error has been saved to %LOCALAPPDATA%\\RagTerminal\\Logs\\windows-app-crash.log. You can retry without closing ZenbeRa.", TextWrapping = TextWrapping.Wrap, Opacity = .72 });
            panel.Children.Add(new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = exception.ToString(),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                },
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var retry = new Button { Content = "Retry workspace" };
            // Retry opens the same tag again, so a page that keeps failing simply shows this panel
            // again.
            retry.Click += (_, __) => Navigate(tag);
            var backend = new Button { Content = "Backend setup / log" };
            backend.Click += (_, __) => CrashGuard.Run("MainWindow.OpenSetup", () => ContentFrame.Content = new SetupPage());
            actions.Children.Add(retry);
            actions.Children.Add(backend);
            panel.Children.Add(actions);
            ContentFrame.Content = panel;
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex)) { App.WriteCrashLog("ShowWorkspaceError", ex); }
    }

    /// <summary>
    /// Wraps NavigateCore so that an exception raised during navigation becomes the error panel
    /// instead of leaving the handler.
    /// </summary>
    private void Navigate(string tag)
    {
        try { NavigateCore(tag); }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex)) { ShowWorkspaceError(tag, null, ex); }
    }

    /// <summary>
    /// Switches to Spaces and back to Chat three times, forcing layout after each step, and throws
    /// if SpacesPage is not the frame content after a Spaces navigation; it calls NavigateCore
    /// directly so errors reach its caller.
    /// </summary>
    internal void CheckSpacesNavigation()
    {
        for (var i = 0; i < 3; i++)
        {
            NavigateCore("Spaces");
            ContentFrame.UpdateLayout();
            if (ContentFrame.Content is not SpacesPage)
                throw new InvalidOperationException("Spaces navigation did not display its page.");
            NavigateCore("Chat");
            ContentFrame.UpdateLayout();
        }
    }
    /// <summary>
    /// Sets the title before switching pages, so the title changes even when the navigation then
    /// fails.
    /// </summary>
    private void NavigateCore(string tag)
    {
        // For example tag "Settings" with section "Audio" gives "Settings · Audio"; every other
        // tag is used as it stands.
        var titleSection = tag == "Settings" && !string.IsNullOrWhiteSpace(WorkspaceNavigation.ActiveSettingsSection)
            ? "Settings · " + WorkspaceNavigation.ActiveSettingsSection
            : tag;
        Title = "ZenbeRa — " + titleSection;
        switch (tag)
        {
            case "Chat":
                ContentFrame.Navigate(typeof(ChatPage));
                return;
            case "Prompt Library":
                ContentFrame.Navigate(typeof(PromptLibraryPage));
                return;
            case "Community":
                ContentFrame.Navigate(typeof(CommunityPage));
                return;
            case "Memories":
                ContentFrame.Navigate(typeof(MemoriesPage));
                return;
            case "Flows":
                ContentFrame.Navigate(typeof(FlowsPage));
                return;
            case "Stacks":
                // Stacks, Spaces and Backend are set as new instances straight into Content
                // instead of Frame.Navigate; StacksPage gets a callback that switches stacks with
                // existingOnly left false.
                ContentFrame.Content = new StacksPage(name => SwitchStackAsync(name));
                return;
            case "Spaces":
                ContentFrame.Content = new SpacesPage();
                return;
            case "Blocks":
                ContentFrame.Navigate(typeof(BlocksPage));
                return;
            case "Scripts":
                ContentFrame.Navigate(typeof(ScriptsPage));
                return;
            case "Cron Jobs":
                ContentFrame.Navigate(typeof(CronJobsPage));
                return;
            case "Plays":
                ContentFrame.Navigate(typeof(PlaysPage));
                return;
            case "Logs":
                ContentFrame.Navigate(typeof(LogsPage));
                return;
            case "Search":
                ContentFrame.Navigate(typeof(SearchPage));
                return;
            case "Status":
                ContentFrame.Navigate(typeof(StatusPage));
                return;
            case "Dashboard":
                ContentFrame.Navigate(typeof(UsageDashboardPage));
                return;
            case "Channels":
                ContentFrame.Navigate(typeof(ChannelsPage));
                return;
            case "Settings":
                ContentFrame.Navigate(typeof(SettingsPage));
                return;
            case "Backend":
                ContentFrame.Content = new SetupPage();
                return;
            default:
                // Unknown tags open ComingSoonPage and pass the tag as its navigation parameter.
                ContentFrame.Navigate(typeof(ComingSoonPage), tag);
                return;
        }
    }

    private async void NewChatShortcut_Invoked(
        KeyboardAccelerator sender,
        KeyboardAcceleratorInvokedEventArgs args)
    {
        // Errors from creating the chat go to the sidebar status line rather than the error panel.
        args.Handled = true;
        await CrashGuard.RunAsync("MainWindow.NewChatShortcut", CreateNewChatAsync,
            ex => SidebarBackendStatusText.Text = "Could not create chat: " + ex.Message);
    }

    private void SearchShortcut_Invoked(
        KeyboardAccelerator sender,
        KeyboardAcceleratorInvokedEventArgs args)
    {
        // Selects Search without running the selection handler, then opens the page directly.
        args.Handled = true;
        _suppressSelection = true;
        AppNavigation.SelectedItem = SearchItem;
        _suppressSelection = false;
        Navigate("Search");
    }

    /// <summary>
    /// Without a ready backend this only opens the Chat page; otherwise it creates a chat, rebuilds
    /// the sidebar with the new chat selected and opens Chat.
    /// </summary>
    private async Task CreateNewChatAsync()
    {
        if (!_backendReady || App.Backend.Client is not { } client)
        {
            Navigate("Chat");
            return;
        }

        try
        {
            var payload = await client.PostAsync("chats", new { });
            // Takes the new id from "active_chat_id", else from "chat.id"; if both are missing the
            // refresh falls back to the previously selected chat row.
            var created = payload["active_chat_id"]?.GetValue<string>()
                          ?? payload["chat"]?["id"]?.GetValue<string>();
            await RefreshSidebarChatsAsync(created);
            Navigate("Chat");
        }
        catch (Exception ex)
        {
            SidebarBackendStatusText.Text = "Could not create chat: " + ex.Message;
        }
    }

    /// <summary>
    /// The backend is told to select the chat before the sidebar is rebuilt with that id selected
    /// and Chat is opened; if any call fails the current page stays and the status line shows the
    /// error.
    /// </summary>
    private async Task SelectChatSessionAsync(string id)
    {
        if (!_backendReady || App.Backend.Client is not { } client)
        {
            Navigate("Chat");
            return;
        }

        try
        {
            await client.PostAsync("chats/select", new { id });
            await RefreshSidebarChatsAsync(id);
            Navigate("Chat");
        }
        catch (Exception ex)
        {
            SidebarBackendStatusText.Text = "Could not open chat: " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the dynamic chat rows from the backend's "chats" list and restores a sensible
    /// selection; the fetch happens before any row is removed, so a failed request leaves the old
    /// list in place.
    /// </summary>
    private async Task RefreshSidebarChatsAsync(string? preferSelectedId = null)
    {
        if (_refreshingChats || App.Backend.Client is not { } client) return;
        _refreshingChats = true;
        var previousSelection = AppNavigation.SelectedItem as NavigationViewItem;
        var previousTag = previousSelection?.Tag?.ToString();
        try
        {
            var payload = await client.GetAsync("chats");
            var chats = new List<(string Id, string Title)>();
            // Entries without an id are skipped and a blank title becomes "New chat".
            if (payload["chats"] is JsonArray list)
            {
                foreach (var item in list)
                {
                    var id = item?["id"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    var title = item?["title"]?.GetValue<string>();
                    chats.Add((id, string.IsNullOrWhiteSpace(title) ? "New chat" : title));
                }
            }

            // Suppression starts before rows are removed or selected, because changing the
            // selected item below would otherwise reach HandleSelectionAsync; the finally block
            // clears it even on failure.
            _suppressSelection = true;
            // Existing dynamic chat rows (tag prefixed "ChatSession:"), plus the
            // historical placeholder so a stale empty-state item never lingers.
            foreach (var stale in AppNavigation.MenuItems
                         .OfType<NavigationViewItem>()
                         .Where(item => item.Tag?.ToString()?.StartsWith("ChatSession:", StringComparison.Ordinal) == true
                                        || item.Tag?.ToString() == "NoChats")
                         .ToList())
            {
                AppNavigation.MenuItems.Remove(stale);
            }

            // Rows go right after the "Chats" header, or at the end if the header is missing: with
            // the header at index 3, the first chat lands at 4 and the next at 5.
            var insertAt = AppNavigation.MenuItems.IndexOf(ChatsHeader);
            insertAt = insertAt < 0 ? AppNavigation.MenuItems.Count : insertAt + 1;
            var itemsByChatId = new Dictionary<string, NavigationViewItem>(StringComparer.Ordinal);

            if (chats.Count == 0)
            {
                var empty = new NavigationViewItem
                {
                    Content = "No chats yet",
                    Tag = "NoChats",
                    IsEnabled = false
                };
                AppNavigation.MenuItems.Insert(insertAt, empty);
            }
            else
            {
                foreach (var chat in chats)
                {
                    var item = new NavigationViewItem
                    {
                        Content = chat.Title,
                        Tag = "ChatSession:" + chat.Id,
                        Icon = new SymbolIcon(Symbol.Message)
                    };
                    ToolTipService.SetToolTip(item, chat.Title);

                    var flyout = new MenuFlyout();
                    var delete = new MenuFlyoutItem
                    {
                        Text = "Delete chat",
                        Icon = new SymbolIcon(Symbol.Delete)
                    };
                    // The handler captures this row's id and title, so each context menu deletes
                    // only its own chat.
                    delete.Click += async (_, __) =>
                        await CrashGuard.RunAsync("MainWindow.DeleteChat",
                            () => DeleteChatSessionAsync(chat.Id, chat.Title),
                            ex => SidebarBackendStatusText.Text = "Could not delete chat: " + ex.Message);
                    flyout.Items.Add(delete);
                    item.ContextFlyout = flyout;
                    AppNavigation.MenuItems.Insert(insertAt++, item);
                    itemsByChatId[chat.Id] = item;
                }
            }

            // Selection order: the preferred id, else the id of the chat row selected before the
            // rebuild, as long as that row still exists; otherwise a previous chat, "NewChat" or
            // "NoChats" selection moves to ChatItem, and any other selection such as Search is
            // left alone.
            var selectedId = preferSelectedId;
            if (string.IsNullOrWhiteSpace(selectedId) && previousTag?.StartsWith("ChatSession:", StringComparison.Ordinal) == true)
                selectedId = previousTag["ChatSession:".Length..];
            if (!string.IsNullOrWhiteSpace(selectedId) && itemsByChatId.TryGetValue(selectedId, out var selected))
                AppNavigation.SelectedItem = selected;
            else if (previousTag?.StartsWith("ChatSession:", StringComparison.Ordinal) == true
                     || previousTag is "NewChat" or "NoChats")
                // The selected chat no longer exists; move to the workspace smoothly.
                AppNavigation.SelectedItem = ChatItem;
        }
        catch (Exception ex)
        {
            SidebarBackendStatusText.Text = "Chat list unavailable: " + ex.Message;
        }
        finally
        {
            _suppressSelection = false;
            _refreshingChats = false;
        }
    }

    /// <summary>
    /// Queued on the dispatcher and not awaited; errors are caught inside RefreshSidebarChatsAsync.
    /// </summary>
    private void WorkspaceNavigation_ChatListRefreshRequested()
    {
        DispatcherQueue.TryEnqueue(() => _ = RefreshSidebarChatsAsync());
    }

    /// <summary>
    /// Asks for confirmation with Cancel as the default button; ShowAsync throws when another
    /// dialog is already open, which is reported in the status line instead.
    /// </summary>
    private async Task DeleteChatSessionAsync(string id, string title)
    {
        if (App.Backend.Client is not { } client) return;
        var dialog = new ContentDialog
        {
            Title = $"Delete '{title}'?",
            Content = "This removes the chat and its conversation history. It does not delete other saved workspace memories.",
            PrimaryButtonText = "Delete chat",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = AppNavigation.XamlRoot
        };
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            SidebarBackendStatusText.Text = "Close the open dialog before deleting a chat.";
            return;
        }
        if (result != ContentDialogResult.Primary) return;
        try
        {
            // The id is escaped as one path segment, for example "a/b" becomes "a%2Fb".
            await client.DeleteAsync("chats/" + Uri.EscapeDataString(id));
            // The list is read again after the delete so the sidebar can select whichever chat the
            // backend now reports as active.
            var payload = await client.GetAsync("chats");
            var activeId = payload["active_chat_id"]?.GetValue<string>();
            await RefreshSidebarChatsAsync(activeId);
            Navigate("Chat");
        }
        catch (Exception ex)
        {
            SidebarBackendStatusText.Text = "Could not delete chat: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps the expanded and compact dots on the same brush.
    /// </summary>
    private void SetBackendStatusDot(Brush brush)
    {
        SidebarBackendStatusDot.Fill = brush;
        SidebarBackendStatusCompactDot.Fill = brush;
    }

    /// <summary>
    /// Maps the backend state to status text, dot colour and setup button; the setup button is
    /// hidden only while the backend is running, and any state not listed is shown as "Setup
    /// required".
    /// </summary>
    private void UpdateBackendStatus()
    {
        switch (App.Backend.State)
        {
            case BackendState.Running:
                SidebarBackendStatusText.Text = "Backend running";
                SetBackendStatusDot(new SolidColorBrush(Colors.ForestGreen));
                BackendSetupButton.Visibility = Visibility.Collapsed;
                break;
            case BackendState.Installing:
                SidebarBackendStatusText.Text = "Installing backend…";
                SetBackendStatusDot(new SolidColorBrush(Colors.DarkOrange));
                BackendSetupButton.Visibility = Visibility.Visible;
                break;
            case BackendState.Starting:
                SidebarBackendStatusText.Text = "Backend starting…";
                SetBackendStatusDot(new SolidColorBrush(Colors.DarkOrange));
                BackendSetupButton.Visibility = Visibility.Visible;
                break;
            case BackendState.Failed:
                SidebarBackendStatusText.Text = "Backend unavailable";
                SetBackendStatusDot(new SolidColorBrush(Colors.IndianRed));
                BackendSetupButton.Visibility = Visibility.Visible;
                break;
            default:
                SidebarBackendStatusText.Text = "Setup required";
                SetBackendStatusDot(new SolidColorBrush(Colors.DarkOrange));
                BackendSetupButton.Visibility = Visibility.Visible;
                break;
        }
        // The stack buttons are enabled only when the backend is ready and no switch is in
        // progress.
        GroupBox.IsEnabled = MemoryGroupCompactButton.IsEnabled = _backendReady && !_switchingStack;
    }

    /// <summary>
    /// Validates the trimmed name (1–128 characters, no control characters): "  work  " becomes
    /// "work", while an empty name or one containing a tab is rejected with a status message.
    /// </summary>
    private async Task SwitchStackAsync(string requestedGroup, bool existingOnly = false)
    {
        if (_switchingStack) return;
        var group = requestedGroup.Trim();
        if (group.Length is < 1 or > 128 || group.Any(char.IsControl))
        {
            SidebarBackendStatusText.Text = "Stack name must be 1–128 printable characters";
            return;
        }
        if (App.Backend.Client is not { } client) return;
        try
        {
            // Both stack buttons are disabled before the request; the label and WorkspaceTools
            // change only after the backend accepts the switch, so a failed request leaves the old
            // stack shown.
            _switchingStack = true;
            GroupBox.IsEnabled = MemoryGroupCompactButton.IsEnabled = false;
            await client.PostAsync("group", new { group, existing_only = existingOnly });
            ActiveStackLabel.Text = group;
            WorkspaceTools.SetActiveGroup(group);
            // Reopens the current workspace so its page reloads for the new stack, then rebuilds
            // the chat list for that stack.
            Navigate(CurrentWorkspaceTag());
            await RefreshSidebarChatsAsync();
            // A failure to save the preference is logged but does not undo the switch.
            try { PersistDefaultGroup(group); }
            catch (Exception ex) { CrashGuard.AppendLog("windows-app-crash.log", "Stack selected, but could not persist preference: " + ex.Message); }
            SidebarBackendStatusText.Text = "Stack: " + group + " · backend running";
        }
        catch (Exception ex) { SidebarBackendStatusText.Text = "Stack switch failed: " + ex.Message; }
        finally
        {
            _switchingStack = false;
            // The buttons are enabled again whenever the backend is ready, whether the switch
            // worked or not.
            GroupBox.IsEnabled = MemoryGroupCompactButton.IsEnabled = _backendReady;
        }
    }

    /// <summary>
    /// Writes RAG_DEFAULT_GROUP into .env inside .rag-terminal under the user profile, replacing
    /// the first line whose key matches ignoring leading spaces and case, or appending one; other
    /// lines are kept, and the value is JSON-serialised, so my stack becomes RAG_DEFAULT_GROUP="my
    /// stack".
    /// </summary>
    private static void PersistDefaultGroup(string group)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rag-terminal");
        var path = Path.Combine(directory, ".env");
        Directory.CreateDirectory(directory);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var index = lines.FindIndex(line => line.TrimStart().StartsWith("RAG_DEFAULT_GROUP=", StringComparison.OrdinalIgnoreCase));
        var value = "RAG_DEFAULT_GROUP=" + System.Text.Json.JsonSerializer.Serialize(group);
        if (index >= 0) lines[index] = value; else lines.Add(value);
        File.WriteAllLines(path, lines);
    }

    private void BackendSetup_Click(object sender, RoutedEventArgs e)
    {
        // Shows SetupPage without changing the sidebar selection or the window title.
        ContentFrame.Content = new SetupPage();
    }
}
