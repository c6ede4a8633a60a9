/*
 * One saved Flow in FlowsPage's list. A disabled Flow keeps its row but its name is dimmed.
 */
namespace ZenbeRa.Windows.Models;

public sealed class FlowItemViewModel
{
    public string FlowId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Purpose { get; init; } = "";
    public string Procedure { get; init; } = "";
    public string Note { get; init; } = "";
    public string GroupId { get; init; } = "";
    public int Version { get; init; }
    public bool Enabled { get; init; }

    public string NoteDisplay => string.IsNullOrWhiteSpace(Note) ? "" : "Note: " + Note.Trim();
    public double NameOpacity => Enabled ? 1.0 : 0.55;
    public string VersionLabel => "v" + Version;
    public string StatusLabel => Enabled ? "Enabled" : "Disabled";
}
