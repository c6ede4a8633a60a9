/*
 * Reads the Spaces of a stack from the backend for SpacesPage.
 */
using System.Text.Json.Nodes;

namespace ZenbeRa.Windows.Services;

public static class SharedSpaces
{
    /// <summary>The stack's spaces, items {id, name, blockIDs}; a tool error throws.</summary>
    public static async Task<JsonArray> ImportAsync(ApiClient client, string group)
    {
        var response = await WorkspaceTools.CallAsync(client, "list_spaces", new { group_id = group });
        if (response["error"] is { } error) throw new InvalidOperationException(error.ToString());
        return response["spaces"] as JsonArray ?? [];
    }
}
