/*
 * One memory of the current stack in MemoriesPage's list.
 */
namespace ZenbeRa.Windows.Models;

public sealed class MemoryItemViewModel
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Name { get; init; } = "";
    public string Content { get; init; } = "";
    public string ContentType { get; init; } = "";
    public string Thread { get; init; } = "";
    public string GroupId { get; init; } = "";
    public string CreatedAt { get; init; } = "";

    /// <summary>The content on one line, cut to 160 characters.</summary>
    public string Preview => TextPreview.Of(Content, 160);
}
