/*
 * Sets up the WinUI application and guards it against crashes. The constructor sends three
 * separate exception sources to one crash log, and it creates the shared Backend and Community
 * services before any window exists. OnLaunched then builds and activates the main window and
 * publishes it through the static MainWindow property. With the --startup-check argument, the app
 * skips the backend, collects XAML resource lookup failures and builds every page once on the UI
 * queue. FinishStartupCheck then writes a JSON report and ends the process with an exit code.
 * Outside that mode, a failed launch is logged and replaced by a plain window showing the
 * exception text.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ZenbeRa.Windows.Pages;
using ZenbeRa.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;


namespace ZenbeRa.Windows;

public partial class App : Application
{
    private Window _window;
    public static Window MainWindow { get; private set; }
    public static BackendManager Backend { get; private set; } = null;
    public static CommunityService Community { get; private set; } = null;
    public static bool IsDarkTheme { get; internal set; }
    /// <summary>
    /// Filled only in startup-check mode and read once, by FinishStartupCheck, for the report.
    /// </summary>
    private static readonly System.Collections.Generic.List<string> StartupResourceErrors = new();

    public App()
    {
        this.InitializeComponent();
        if (Environment.GetCommandLineArgs().Contains("--startup-check", StringComparer.Ordinal))
        {
            // Tracing must be switched on before any XAML loads, so that failed resource
            // references raise the event below.
            DebugSettings.IsXamlResourceReferenceTracingEnabled = true;
            DebugSettings.XamlResourceReferenceFailed += (_, e) =>
            {
                // Capped at 32 messages, so one repeated failure cannot grow the report without
                // limit.
                if (StartupResourceErrors.Count < 32) StartupResourceErrors.Add(e.Message);
            };
        }

        UnhandledException += App_UnhandledException;

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped using its
            // text, or a fixed message when it is null.
            var exception = args.ExceptionObject as Exception
                ?? new Exception(args.ExceptionObject?.ToString() ?? "Unknown fatal exception");
            WriteCrashLog("AppDomain UnhandledException", exception);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog("UnobservedTaskException", args.Exception);
            // Marks the task exception as observed once it has been logged.
            args.SetObserved();
        };
        Backend = new BackendManager();
        Community = new CommunityService();
    }

    static void SetWindowIcon(Window window)
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (File.Exists(iconPath))
                window.AppWindow.SetIcon(iconPath);
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            WriteCrashLog("SetWindowIcon", ex);
        }
    }

    void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // e.Exception can be null, so the event message is wrapped to keep the log entry useful.
        WriteCrashLog("WinUI UnhandledException", e.Exception ?? new Exception(e.Message));
        // Stale XAML callbacks fail while unrelated UI is still usable. Keep those non-fatal failures from closing the app.
        if (!CrashGuard.IsFatal(e.Exception))
            e.Handled = true;
    }

    /// <summary>
    /// Every handler in this class writes to this single log file, and each entry is tagged with
    /// its source.
    /// </summary>
    internal static void WriteCrashLog(string source, Exception exception)
    {
        CrashGuard.AppendLog("windows-app-crash.log", $"{source}: {exception}");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var startupCheck = Environment.GetCommandLineArgs().Contains("--startup-check", StringComparer.Ordinal);
        try
        {
            // The startup check only verifies the interface, so the backend is not launched in
            // that mode.
            _window = new MainWindow(startBackend: !startupCheck);
            MainWindow = _window;
            SetWindowIcon(_window);
            _window.Activate();
            if (startupCheck)
                _window.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    try
                    {
                        // Reaching each page also constructs reusable templates declared on other pages.
                        new SetupPage();
                        new ChatPage();
                        new BlocksPage();
                        var settings = new SettingsPage();
                        // Beyond construction, these two calls run the checks the settings page
                        // and main window expose.
                        settings.CheckMcpEditor();
                        ((MainWindow)_window).CheckSpacesNavigation();
                        (_window.Content as FrameworkElement)?.UpdateLayout();
                        // FinishStartupCheck always ends the process, so nothing after it on this
                        // path runs.
                        FinishStartupCheck(null);
                    }
                    catch (Exception error) when (!CrashGuard.IsFatal(error))
                    {
                        FinishStartupCheck(error);
                    }
                });
        }
        catch (Exception ex) when (!CrashGuard.IsFatal(ex))
        {
            if (startupCheck)
            {
                // In check mode, a launch failure goes into the report and the exit code instead
                // of the crash log and fallback window.
                FinishStartupCheck(ex);
                return;
            }
            WriteCrashLog("OnLaunched", ex);
            ShowStartupFailureWindow(ex);
        }
    }

    private static void FinishStartupCheck(Exception error)
    {
        try
        {
            // The report is written only when this variable names a path; the exit code reports
            // the outcome either way.
            var reportPath = Environment.GetEnvironmentVariable("BRIVEDEX_STARTUP_CHECK_REPORT");
            if (!string.IsNullOrWhiteSpace(reportPath))
            {
                File.WriteAllText(reportPath, JsonSerializer.Serialize(new
                {
                    success = error is null,
                    error = error?.ToString(),
                    resourceErrors = StartupResourceErrors.ToArray(),
                    hresult = error?.HResult,
                    details = new
                    {
                        description = error?.Data["Description"]?.ToString(),
                        restrictedDescription = error?.Data["RestrictedDescription"]?.ToString(),
                    },
                }));
            }
        }
        finally
        {
            // Runs in finally, so the process still exits, 0 on success and 1 on error, even if
            // writing the report throws.
            Environment.Exit(error is null ? 0 : 1);
        }
    }

    private void ShowStartupFailureWindow(Exception ex)
    {
        try
        {
            // Built entirely in code with no XAML resources, so this window can still appear when
            // resource loading is what failed.
            var panel = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = "ZenbeRa could not start its main window",
                FontSize = 22,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "The error was saved to %LOCALAPPDATA%\\RagTerminal\\Logs\\windows-app-crash.log. Close this window and start the app again.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75
            });
            panel.Children.Add(new TextBlock
            {
                Text = ex.ToString(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            });

            // Replaces the reference to the failed main window with this fallback window.
            _window = new Window
            {
                Title = "ZenbeRa",
                Content = new ScrollViewer { Content = panel }
            };
            SetWindowIcon(_window);
            _window.Activate();
        }
        catch (Exception fallbackEx) when (!CrashGuard.IsFatal(fallbackEx))
        {
            // If even the fallback window fails, the error can only be logged.
            WriteCrashLog("ShowStartupFailureWindow", fallbackEx);
        }
    }
}
