/*
 * One saved Script in ScriptsPage's list.
 */
namespace ZenbeRa.Windows.Models;

public sealed class ScriptItemViewModel
{
    public string ScriptId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string RunCommand { get; init; } = "";
    public int Timeout { get; init; }
    public bool Enabled { get; init; }
    public string UpdatedAt { get; init; } = "";

    public string StatusLabel => (Enabled ? "Enabled" : "Disabled") + $" · timeout {Timeout}s";
}
