/*
 * The backend's workspace tools (memories, Flows, Blocks, Scripts, Spaces, search) and the stack
 * they work on. DefaultGroup starts from RAG_DEFAULT_GROUP in the user's .env, the file MainWindow
 * writes when the stack is switched, so a restart comes back to the chosen stack; SetActiveGroup
 * replaces it for this run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeRa.Windows.Services;

public static class WorkspaceTools
{
    public static string DefaultGroup { get; private set; } = ReadConfiguredGroup();

    public static void SetActiveGroup(string group) => DefaultGroup = group;

    /// <summary>
    /// Posts {name, arguments} to tools/call and returns the tool's JSON as it is. A tool reports
    /// its own failures in-band as {"error": ...}, which callers check; transport and HTTP
    /// failures throw as ApiClient's do.
    /// </summary>
    public static Task<JsonNode> CallAsync(ApiClient client, string tool, object arguments, CancellationToken cancellationToken = default) =>
        client.PostAsync("tools/call", new { name = tool, arguments }, cancellationToken);

    /// <summary>
    /// The first RAG_DEFAULT_GROUP line of %USERPROFILE%\.rag-terminal\.env wins, the line that
    /// MainWindow.PersistDefaultGroup rewrites; a double-quoted
    /// value is a JSON string. No file, no line or a blank value gives "main".
    /// </summary>
    internal static string ReadConfiguredGroup()
    {
        var group = "";
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rag-terminal", ".env");
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    var trimmed = line.Trim();
                    if (!trimmed.StartsWith("RAG_DEFAULT_GROUP=", StringComparison.OrdinalIgnoreCase)) continue;
                    var value = trimmed["RAG_DEFAULT_GROUP=".Length..].Trim();
                    if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                    {
                        try { value = JsonSerializer.Deserialize<string>(value) ?? ""; }
                        catch (JsonException) { value = value[1..^1]; }
                    }
                    group = value.Trim();
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return group.Length > 0 ? group : "main";
    }
}
