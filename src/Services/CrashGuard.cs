/*
 * Keeps failures in event handlers and fire-and-forget work from closing the app: Run and RunAsync
 * log a non-fatal exception with the operation's name and hand it to an optional error callback.
 * Logs go to %LOCALAPPDATA%\RagTerminal\Logs, the folder the error panels name. Writing a log
 * never throws.
 */
namespace ZenbeRa.Windows.Services;

public static class CrashGuard
{
    private static readonly object LogLock = new();

    internal static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RagTerminal", "Logs");

    /// <summary>Exceptions after which the process state cannot be trusted; they are never caught.</summary>
    public static bool IsFatal(Exception? exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException
            or AppDomainUnloadedException or BadImageFormatException or InvalidProgramException;

    public static void AppendLog(string fileName, string text)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, fileName),
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {text}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (!IsFatal(ex)) { }
    }

    public static void Run(string operation, Action action, Action<Exception>? onError = null)
    {
        try { action(); }
        catch (Exception ex) when (!IsFatal(ex)) { Report(operation, ex, onError); }
    }

    public static async Task RunAsync(string operation, Func<Task> work, Action<Exception>? onError = null)
    {
        try { await work(); }
        catch (Exception ex) when (!IsFatal(ex)) { Report(operation, ex, onError); }
    }

    private static void Report(string operation, Exception exception, Action<Exception>? onError)
    {
        AppendLog("windows-app-crash.log", $"{operation}: {exception}");
        if (onError is null) return;
        // The callback usually touches the UI; if it fails too, that failure is only logged.
        try { onError(exception); }
        catch (Exception ex) when (!IsFatal(ex)) { AppendLog("windows-app-crash.log", $"{operation} (error handler): {ex}"); }
    }
}
