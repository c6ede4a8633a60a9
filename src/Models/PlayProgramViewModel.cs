/*
 * One saved Play program; the Plays list and the cron target box show Name.
 */
namespace ZenbeRa.Windows.Models;

public sealed class PlayProgramViewModel
{
    public string Id { get; init; } = "";
    public string GroupId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Source { get; init; } = "";
    public string UpdatedAt { get; init; } = "";
}
