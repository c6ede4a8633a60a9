/*
 * A saved Script or Play offered as a cron job target; the target box shows Name.
 */
namespace ZenbeRa.Windows.Models;

public sealed class CronTargetOption
{
    public string Id { get; init; } = "";
    /// <summary>"script" or "ragscript".</summary>
    public string Type { get; init; } = "";
    public string Name { get; init; } = "";
}
