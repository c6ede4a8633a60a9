/*
 * One result row of SearchPage: a fact, passage or entity with its score label.
 */
namespace ZenbeRa.Windows.Models;

public sealed class SearchResultViewModel
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Score { get; init; } = "";
}
