/*
 * Shows the backend's state and a live log, and lets the user set up or restart the backend. Log
 * lines can arrive on any thread through Backend_LogLine and go into a locked buffer. A 250 ms
 * UI-thread timer then moves them into LogBox, keeping the last 60,000 characters once the text
 * passes 80,000. State events are sent to the UI thread before UpdateState runs. On unload the
 * page stops the timer, stops buffering, flushes one last time and drops both subscriptions.
 */
using ZenbeRa.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text;

namespace ZenbeRa.Windows.Pages;

public sealed partial class SetupPage : Page
{
    private readonly BackendManager _backend = App.Backend;
    private readonly object _pendingLogLock = new();
    private readonly StringBuilder _pendingLog = new();
    private readonly DispatcherQueueTimer _logFlushTimer;
    private bool _disposed;

    public SetupPage()
    {
        InitializeComponent();
        _backend.StateChanged += Backend_StateChanged;
        var buffered = _backend.SubscribeToLogs(Backend_LogLine);
        // The backlog from SubscribeToLogs is trimmed the same way, so a backlog of 90,000
        // characters keeps only its final 60,000.
        LogBox.Text = buffered.Length > 80_000 ? buffered[^60_000..] : buffered;
        // Putting the caret after the last character places it at the newest log text.
        LogBox.SelectionStart = LogBox.Text.Length;
        LogBox.SelectionLength = 0;

        _logFlushTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _logFlushTimer.Interval = TimeSpan.FromMilliseconds(250);
        _logFlushTimer.IsRepeating = true;
        _logFlushTimer.Tick += (_, _) => FlushPendingLogs();
        _logFlushTimer.Start();

        Unloaded += (_, _) =>
        {
            _logFlushTimer.Stop();
            // Setting the flag under the lock means a line that arrives at the same time is either
            // buffered before the final flush or dropped, and is never appended after it.
            lock (_pendingLogLock) { _disposed = true; }
            FlushPendingLogs();
            _backend.StateChanged -= Backend_StateChanged;
            _backend.UnsubscribeFromLogs(Backend_LogLine);
        };
        UpdateState();
    }

    private async void SetupButton_Click(object sender, RoutedEventArgs e)
    {
        SetupButton.IsEnabled = false;
        try
        {
            await _backend.SetupAndStartAsync();
        }
        finally
        {
            SetupButton.IsEnabled = true;
            // UpdateState runs last, so its state rule sets the final enabled flag, for example
            // keeping the button off while the backend is still Starting.
            UpdateState();
        }
    }

    private async void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        // Setup stays disabled while the restart runs, so this page cannot start both operations
        // at once.
        SetupButton.IsEnabled = false;
        try
        {
            await _backend.RestartAsync();
        }
        finally
        {
            SetupButton.IsEnabled = true;
            UpdateState();
        }
    }

    /// <summary>
    /// State events can come from any thread, so TryEnqueue runs UpdateState on the page's
    /// dispatcher.
    /// </summary>
    private void Backend_StateChanged(object? sender, EventArgs e)
        => DispatcherQueue.TryEnqueue(UpdateState);

    /// <summary>
    /// Buffer log lines off the UI thread and flush them on a timer.
    /// </summary>
    private void Backend_LogLine(string line)
    {
        lock (_pendingLogLock)
        {
            if (_disposed)
            {
                return;
            }
            _pendingLog.Append(line);
        }
    }

    private void FlushPendingLogs()
    {
        string chunk;
        lock (_pendingLogLock)
        {
            if (_pendingLog.Length == 0)
            {
                return;
            }
            // The buffer is copied and cleared inside the lock, and LogBox is updated outside it,
            // so senders never wait on UI work.
            chunk = _pendingLog.ToString();
            _pendingLog.Clear();
        }

        var current = LogBox.Text + chunk;
        // Cutting to 60,000 rather than 80,000 leaves 20,000 characters of room, so the cut is not
        // repeated on every flush.
        LogBox.Text = current.Length > 80_000 ? current[^60_000..] : current;
        LogBox.SelectionStart = LogBox.Text.Length;
        LogBox.SelectionLength = 0;
    }

    private void UpdateState()
    {
        StateText.Text = _backend.State switch
        {
            BackendState.NeedsSetup => "Python environment is not installed yet.",
            BackendState.Installing => "Installing Python packages… this may take several minutes on first run.",
            BackendState.Starting => "Starting the local API and loading the memory index…",
            BackendState.Running => "Backend is running. Select Chat or another section from the navigation pane.",
            BackendState.Failed => "Backend needs attention.",
            _ => "Unknown state"
        };
        ErrorText.Text = _backend.ErrorMessage;
        ErrorText.Visibility = string.IsNullOrWhiteSpace(_backend.ErrorMessage)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The ring spins only in the two transitional states.
        BusyRing.IsActive = _backend.State is BackendState.Installing or BackendState.Starting;
        SetupButton.IsEnabled = _backend.State is not (BackendState.Installing or BackendState.Starting);
    }
}
