/*
 * One published Community artifact as CommunityService.LoadCatalogAsync reads it, with the labels
 * the catalog list and the details dialog show. The labels are computed from the stored fields, so
 * the list binds them one-time.
 */
using System.Globalization;

namespace ZenbeRa.Windows.Models;

public sealed class CommunityAssetViewModel
{
    public string Id { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string RepositoryId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Lower-cased: knowledge, flow, block, script or play.</summary>
    public string ArtifactType { get; init; } = "";
    public string RepositoryTitle { get; init; } = "";
    public string RepositorySlug { get; init; } = "";
    public string License { get; init; } = "";
    public string Version { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string PackagePath { get; init; } = "";
    public long? PackageSizeBytes { get; init; }
    public string UpdatedAt { get; init; } = "";
    public string TagsText { get; init; } = "";

    /// <summary>The description, or a placeholder when there is none.</summary>
    public string Preview => string.IsNullOrWhiteSpace(Description) ? "No description provided." : Description.Trim();

    /// <summary>Only the start of the uploader's id is shown; ids are opaque.</summary>
    public string UploaderLabel => string.IsNullOrWhiteSpace(OwnerId)
        ? "Uploaded by unknown user"
        : "Uploaded by " + (OwnerId.Length > 8 ? OwnerId[..8] : OwnerId);

    /// <summary>For example 2048 bytes gives "2.0 KB"; an unknown size gives "Size unknown".</summary>
    public string PackageSizeLabel => PackageSizeBytes switch
    {
        null => "Size unknown",
        < 1024 => $"{PackageSizeBytes} bytes",
        < 1024 * 1024 => (PackageSizeBytes.Value / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " KB",
        _ => (PackageSizeBytes.Value / (1024d * 1024d)).ToString("0.0", CultureInfo.CurrentCulture) + " MB",
    };

    /// <summary>The same plural labels as the category picker; an unknown type is shown as it is.</summary>
    public string CategoryLabel => ArtifactType switch
    {
        "knowledge" => "Knowledge",
        "flow" => "Flows",
        "block" => "Blocks",
        "script" => "Scripts",
        "play" => "Plays",
        "" => "Asset",
        _ => ArtifactType,
    };

    public string IconGlyph => ArtifactType switch
    {
        "knowledge" => "\uE82D",
        "flow" => "\uE8AB",
        "block" => "\uE74C",
        "script" => "\uE943",
        "play" => "\uE768",
        _ => "\uE7B8",
    };

    /// <summary>A parseable timestamp is shown as a local date and time, anything else as it is.</summary>
    public string UpdatedLabel => DateTimeOffset.TryParse(UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var updated)
        ? "Updated " + updated.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : string.IsNullOrWhiteSpace(UpdatedAt) ? "Update time unknown" : "Updated " + UpdatedAt;
}
