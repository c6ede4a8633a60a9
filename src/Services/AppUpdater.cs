/*
 * Checks the update feed for a newer release of the app. The feed is JSON {version, url}, read
 * from RAG_UPDATE_FEED when that environment variable is set (a local feed), else from the release
 * site; its version is compared with this assembly's. An interactive check (Settings) reports every outcome
 * in a dialog; the start-up check shows a dialog only when a newer version exists and never
 * throws. Accepting the dialog opens the release's download address in the browser.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Services;

public static class AppUpdater
{
    internal static Uri FeedUri => new(Environment.GetEnvironmentVariable("RAG_UPDATE_FEED") is { Length: > 0 } feed
        ? feed : "https://community-site.example/releases/windows/latest.json");

    /// <summary>
    /// Reads the feed and compares its version with current: the download address is set only when
    /// the feed names a newer version with an https address. A feed without a valid version throws.
    /// </summary>
    internal static async Task<(Version Latest, Uri? Download)> ReadFeedAsync(HttpClient http, Version current)
    {
        var feed = await http.GetFromJsonAsync<JsonObject>(FeedUri) ?? [];
        if (!Version.TryParse(feed["version"]?.GetValue<string>()?.TrimStart('v', 'V'), out var latest))
            throw new InvalidOperationException("The update feed has no valid version.");
        return latest > current && Uri.TryCreate(feed["url"]?.GetValue<string>(), UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
            ? (latest, url) : (latest, null);
    }

    public static async Task CheckAsync(XamlRoot xamlRoot, bool interactive)
    {
        string title, message;
        Uri? download = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            (var latest, download) = await ReadFeedAsync(http, current);
            if (download is not null)
            {
                title = "Update available";
                message = $"ZenbeRa {latest} is available (you have {current}). Download it now?";
            }
            else
            {
                if (!interactive) return;
                title = "ZenbeRa is up to date";
                message = $"You have version {current}, the newest release.";
            }
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            CrashGuard.AppendLog("windows-app-crash.log", "Update check failed: " + ex);
            if (!interactive) return;
            title = "Could not check for updates";
            message = ex.Message;
        }

        try
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                PrimaryButtonText = download is null ? "" : "Download",
                CloseButtonText = download is null ? "OK" : "Later",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot,
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && download is not null)
                await global::Windows.System.Launcher.LaunchUriAsync(download);
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            // Another dialog may already be open; the check itself has done its work.
            CrashGuard.AppendLog("windows-app-crash.log", "Update dialog failed: " + ex);
        }
    }
}
