/*
 * One cron job row of CronJobsPage. The list binds Enabled, CanToggle, NextRunAt, StatusLabel and
 * the progress members OneWay and the page changes them after binding, so they raise
 * PropertyChanged. Enabled changes only through UpdateProgress, with the backend's answer: the
 * toggle in the row is bound OneWay and snapped back by the page.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace ZenbeRa.Windows.Models;

public sealed class CronJobViewModel : INotifyPropertyChanged
{
    private bool _enabled;
    private string _nextRunAt = "";
    private string _statusLabel = "";
    private bool _listenerActive;
    private bool _canToggle = true;
    private bool _progressRunning;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string JobId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>"script" or "ragscript" (a Play).</summary>
    public string TargetType { get; init; } = "";
    public string TargetId { get; init; } = "";
    public string TargetName { get; init; } = "";
    public string CronExpression { get; init; } = "";
    public string TimeZone { get; init; } = "";
    /// <summary>The saved script arguments, one per entry; empty for Plays.</summary>
    public string[] Args { get; init; } = [];
    public bool Enabled { get => _enabled; init => _enabled = value; }
    public bool EventJob { get; init; }
    public bool KeepActive { get; init; }
    public string LastStatus { get; init; } = "";
    public string LastRunAt { get; init; } = "";
    public string ActiveRunId { get; set; } = "";
    public bool IsStopping { get; set; }

    public string NextRunAt => _nextRunAt;
    public string StatusLabel => _statusLabel;
    public string TargetTypeLabel => TargetType == "ragscript" ? "Play" : "Script";
    /// <summary>True while the job's event listener reports a status other than stopped or idle.</summary>
    public bool ListenerActive => _listenerActive;
    public bool CanToggle => _canToggle;
    public bool ProgressRunning => _progressRunning;
    public Visibility ProgressVisibility => _progressRunning ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Applies one backend row: the label shown is the progress label, else the listener status,
    /// else "Disabled".
    /// </summary>
    public void UpdateProgress(string listenerStatus, string progressLabel, bool isRunning, bool enabled, string nextRunLabel)
    {
        var listenerActive = listenerStatus.Length > 0 && listenerStatus is not ("stopped" or "idle" or "inactive");
        var status = progressLabel.Length > 0 ? progressLabel
            : listenerActive ? "Listener " + listenerStatus
            : enabled ? "Active" : "Disabled";
        Set(ref _enabled, enabled, nameof(Enabled));
        Set(ref _nextRunAt, nextRunLabel ?? "", nameof(NextRunAt));
        Set(ref _statusLabel, status, nameof(StatusLabel));
        Set(ref _listenerActive, listenerActive, nameof(ListenerActive));
        if (Set(ref _progressRunning, isRunning, nameof(ProgressRunning)))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressVisibility)));
    }

    /// <summary>Turns the row's toggle off while a toggle request for this job is in flight.</summary>
    public void SetToggleAvailable(bool available) => Set(ref _canToggle, available, nameof(CanToggle));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
