/*
 * Builds a shareable archive from a workspace's existing content in two steps that share no state.
 * LoadAsync pages through five backend listings, each via FetchAllAsync, and turns every row into
 * an item whose Id carries a kind prefix, so ids stay unique across kinds. MakePackageAsync takes
 * a subset of those items and re-reads each script's source. It then writes one JSON-lines file
 * per kind plus a readme, hashes them into a manifest and zips everything uncompressed. Every
 * record is deep-cloned before it is edited, so the caller's loaded items are never changed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenbeRa.Windows.Services;

public sealed record CommunityWorkspaceItem(string Id, string Kind,
    string Title, string Subtitle, JsonObject Record)
{
    /// <summary>
    /// Unknown kinds fall through and show their raw Kind string.
    /// </summary>
    public string KindLabel => Kind switch { "knowledge" => "Knowledge", "flow" => "Flow", "block" => "Block", "script" => "Script", "play" => "Play", _ => Kind };
    public string DisplayText => KindLabel + " · " + Title + (string.IsNullOrWhiteSpace(Subtitle) ? string.Empty : " — " + Subtitle);
}

public static class CommunityWorkspaceExporter
{
    /// <summary>
    /// Allows 2–81 characters in total: one leading letter or digit, then 1–80 more from the wider
    /// set.
    /// </summary>
    private static readonly Regex SlugPattern = new("^[a-z0-9][a-z0-9._-]{1,80}$", RegexOptions.Compiled);
    private const int PageSize = 100;
    /// <summary>
    /// Caps each kind separately, because FetchAllAsync checks this count per endpoint.
    /// </summary>
    private const int MaxItemsPerKind = 10_000;
    private const int MaxFileBytes = 200 * 1024;
    private const int MaxPackageBytes = 200 * 1024;

    public static async Task<IReadOnlyList<CommunityWorkspaceItem>> LoadAsync(ApiClient client,
        string groupId, CancellationToken cancellationToken = default)
    {
        string group = (groupId ?? string.Empty).Trim();
        if (group.Length == 0) throw new InvalidOperationException("Choose a workspace before sharing existing content.");
        var result = new List<CommunityWorkspaceItem>();
        List<JsonObject> episodes = await FetchAllAsync("get_episodes", "episodes",
            offset => WorkspaceTools.CallAsync(client, "get_episodes", new { group_ids = new[] { group }, limit = PageSize, offset }, cancellationToken), cancellationToken);
        for (int i = 0; i < episodes.Count; i++)
        {
            JsonObject item = episodes[i];
            // The index-based fallback keeps rows without any id distinct, for example
            // "knowledge-3", but it changes if the backend reorders rows.
            string id = Read(item, "id", Read(item, "episode_id", $"knowledge-{i}"));
            result.Add(new CommunityWorkspaceItem("knowledge:" + id, "knowledge", Read(item, "name", Read(item, "title", $"Memory {i + 1}")), Preview(Read(item, "content", Read(item, "text", string.Empty))), Clone(item)));
        }
        List<JsonObject> flows = await FetchAllAsync("list_flows", "flows",
            offset => WorkspaceTools.CallAsync(client, "list_flows", new { group_id = group, include_disabled = true, limit = PageSize, offset }, cancellationToken), cancellationToken);
        for (int i = 0; i < flows.Count; i++)
        {
            JsonObject item = flows[i];
            string id = Read(item, "flow_id", Read(item, "id", $"flow-{i}"));
            result.Add(new CommunityWorkspaceItem("flow:" + id, "flow", Read(item, "name", $"Flow {i + 1}"), Preview(Read(item, "purpose", Read(item, "note", "Existing workspace Flow"))), Clone(item)));
        }
        List<JsonObject> blocks = await FetchAllAsync("list_blocks", "blocks",
            offset => WorkspaceTools.CallAsync(client, "list_blocks", new { group_id = group, include_disconnected = true, limit = PageSize, offset }, cancellationToken), cancellationToken);
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = Clone(blocks[i]);
            string id = Read(block, "block_id", Read(block, "id", $"block-{i}"));
            // Copies the resolved id and the scope and summary aliases into the record, so the
            // exported block carries name, id and description even when the backend only sent
            // block_id, scope and summary.
            if (block["id"] is null) block["id"] = id;
            if (block["name"] is null && block["scope"] is not null) block["name"] = block["scope"]!.DeepClone();
            if (block["description"] is null && block["summary"] is not null) block["description"] = block["summary"]!.DeepClone();
            result.Add(new CommunityWorkspaceItem("block:" + id, "block", Read(block, "scope", Read(block, "name", $"Block {i + 1}")), Preview(Read(block, "summary", "Existing workspace Block")), block));
        }
        List<JsonObject> scripts = await FetchAllAsync("list_scripts", "scripts",
            offset => WorkspaceTools.CallAsync(client, "list_scripts", new { group_id = group, include_examples = false, limit = PageSize, offset }, cancellationToken), cancellationToken);
        for (int i = 0; i < scripts.Count; i++)
        {
            JsonObject item = scripts[i];
            string id = Read(item, "script_id", string.Empty);
            // Scripts without script_id are dropped, because MakePackageAsync needs that id to
            // fetch their source.
            if (id.Length == 0) continue;
            result.Add(new CommunityWorkspaceItem("script:" + id, "script", Read(item, "name", $"Script {i + 1}"), Preview(Read(item, "description", "Existing workspace Script")), Clone(item)));
        }
        List<JsonObject> plays = await FetchAllAsync("plays/programs", "programs",
            offset => client.GetAsync($"plays/programs?group_id={Uri.EscapeDataString(group)}&limit={PageSize}&offset={offset}", cancellationToken), cancellationToken);
        for (int i = 0; i < plays.Count; i++)
        {
            JsonObject item = plays[i];
            string id = Read(item, "id", $"play-{i}");
            result.Add(new CommunityWorkspaceItem("play:" + id, "play", Read(item, "name", $"Play {i + 1}"), "Saved Play · shared as data and never executed", Clone(item)));
        }
        // The ordinal kind sort gives block, flow, knowledge, play, script; titles inside each
        // kind ignore case using the current culture.
        return result.OrderBy(x => x.Kind, StringComparer.Ordinal).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static async Task<byte[]> MakePackageAsync(string title, string slug, string description,
        IReadOnlyCollection<CommunityWorkspaceItem> selected, ApiClient client, string groupId,
        CancellationToken cancellationToken = default)
    {
        string cleanTitle = (title ?? string.Empty).Trim();
        string cleanSlug = (slug ?? string.Empty).Trim().ToLowerInvariant();
        string cleanDescription = (description ?? string.Empty).Trim();
        if (selected.Count == 0) throw new InvalidOperationException("Select at least one existing workspace item to share.");
        // The limit reuses PageSize, so changing the page size also changes how many items one
        // package may hold.
        if (selected.Count > PageSize) throw new InvalidOperationException("Select no more than 100 items per package so it can be installed in every app.");
        if (cleanTitle.Length is < 2 or > 120) throw new InvalidOperationException("Title must be 2–120 characters.");
        if (cleanSlug.Length is < 2 or > 81 || !SlugPattern.IsMatch(cleanSlug)) throw new InvalidOperationException("Package slug must be 2–81 lowercase letters, numbers, dots, underscores or hyphens.");
        if (cleanDescription.Length > 2000) throw new InvalidOperationException("Description must be 2,000 characters or fewer.");
        var prepared = new List<CommunityWorkspaceItem>(selected.Count);
        foreach (CommunityWorkspaceItem item in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item.Kind != "script") { prepared.Add(item); continue; }
            // Falls back to the item Id minus its 7-character "script:" prefix when the record
            // lacks script_id.
            string scriptId = Read(item.Record, "script_id", item.Id.StartsWith("script:", StringComparison.Ordinal) ? item.Id[7..] : string.Empty);
            if (scriptId.Length == 0) throw new InvalidOperationException($"Could not identify Script '{item.Title}'.");
            JsonNode reply = await WorkspaceTools.CallAsync(client, "read_script", new { script_id = scriptId, group_id = groupId }, cancellationToken);
            if (reply["script"] is not JsonObject script) throw new InvalidOperationException($"Could not read source for selected Script '{item.Title}'.");
            var disabled = Clone(script);
            // Takes the source from code or content when source is absent, and uses an empty
            // string when neither exists.
            if (disabled["source"] is null) disabled["source"] = (disabled["code"] ?? disabled["content"] ?? JsonValue.Create(string.Empty)).DeepClone();
            disabled["execution_mode"] = "disabled";
            // Uses a with-expression, so only the prepared copy gets the freshly read record and
            // the caller's item keeps its listing record.
            prepared.Add(item with { Record = disabled });
        }
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var categories = new (string Kind, string Path, string Label)[] { ("knowledge", "knowledge/knowledge.jsonl", "Knowledge"), ("flow", "flows/flows.jsonl", "Flows"), ("block", "blocks/blocks.jsonl", "Blocks"), ("script", "scripts/scripts.jsonl", "Scripts"), ("play", "plays/plays.jsonl", "Plays") };
        foreach ((string kind, string path, string label) in categories)
        {
            // Rows keep the caller's selection order inside each file, while the files themselves
            // follow this fixed category order.
            List<CommunityWorkspaceItem> rows = prepared.Where(item => item.Kind == kind).ToList();
            if (rows.Count == 0) continue;
            using var stream = new MemoryStream();
            foreach (CommunityWorkspaceItem item in rows)
            {
                JsonObject record = Normalize(item);
                byte[] bytes = Encoding.UTF8.GetBytes(record.ToJsonString());
                stream.Write(bytes);
                stream.WriteByte((byte)'\n');
                // The size is checked after each row, so the limit of 204,800 bytes is caught as
                // soon as a row crosses it, before the next row is written.
                if (stream.Length > MaxFileBytes) throw new InvalidOperationException($"Selected {label} exceed the 200 KiB per-file limit. Select fewer items and upload them separately.");
            }
            files[path] = stream.ToArray();
        }
        // Reached only when every selected item has a kind outside the five categories.
        if (files.Count == 0) throw new InvalidOperationException("The selection does not contain supported workspace records.");
        // Produces one line per category that has items, in category order, for example "- Flows:
        // 3 selected item(s)".
        string counts = string.Join("\n", categories.Select(c => (c.Label, Count: prepared.Count(x => x.Kind == c.Kind))).Where(x => x.Count > 0).Select(x => $"- {x.Label}: {x.Count} selected item(s)"));
        string readme = $"# {cleanTitle}\n\n{(cleanDescription.Length == 0 ? "Shared from the ZenbeRa workspace." : cleanDescription)}\n\n## Included workspace items\n{counts}\n\n## Safety\nThis package was generated from items explicitly selected by the uploader. Scripts and Plays are shared as text/data only and are never executed during upload, validation, review, or publication. Review all content before making it public.\n";
        files["README.md"] = Encoding.UTF8.GetBytes(readme);
        // The hashes are taken before manifest.json is added, so the manifest lists the data files
        // and README.md but not itself.
        var manifestFiles = new JsonArray();
        foreach (string path in files.Keys.OrderBy(x => x, StringComparer.Ordinal))
            manifestFiles.Add(new JsonObject { ["path"] = path, ["sha256"] = Sha256(files[path]) });
        var manifest = new JsonObject
        {
            ["format"] = "zenbera.pack",
            ["package"] = new JsonObject { ["name"] = cleanSlug, ["version"] = "1.0.0" },
            ["description"] = cleanDescription,
            ["files"] = manifestFiles
        };
        files["manifest.json"] = Encoding.UTF8.GetBytes(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed; disposal writes the zip's
        // central directory, so ToArray must come after this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (KeyValuePair<string, byte[]> entry in files.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                // Entries are stored uncompressed and in ordinal path order, so the same selection
                // always yields the same layout.
                var zipEntry = archive.CreateEntry(entry.Key, CompressionLevel.NoCompression);
                using Stream stream = zipEntry.Open();
                stream.Write(entry.Value, 0, entry.Value.Length);
            }
        }
        byte[] package = output.ToArray();
        // 22 bytes is the size of an empty zip's end-of-central-directory record, so the lower
        // bound only rejects output too small to be a zip.
        if (package.Length is < 22 or > MaxPackageBytes) throw new InvalidOperationException("The generated package must be between 22 bytes and 200 KiB.");
        return package;
    }

    /// <summary>
    /// Pages through a listing by offset until it gets an empty or short page. It deduplicates rows
    /// across pages and fails instead of looping when the backend stops advancing.
    /// </summary>
    private static async Task<List<JsonObject>> FetchAllAsync(string tool, string key, Func<int, Task<JsonNode>> fetchPage, CancellationToken cancellationToken)
    {
        var result = new List<JsonObject>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int offset = 0;
        string? prior = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            JsonNode reply = await fetchPage(offset);
            // A non-blank string error field in any page aborts the whole load with the backend's
            // message.
            if (reply["error"] is JsonValue error && error.TryGetValue<string>(out string? failure) && !string.IsNullOrWhiteSpace(failure))
                throw new InvalidOperationException(failure);
            if (reply[key] is not JsonArray rows) throw new InvalidOperationException($"Workspace endpoint '{tool}' returned no '{key}' array.");
            if (rows.Count == 0) break;
            // Joins each row's JSON with a record-separator character, so a page identical to the
            // one before is detected exactly.
            string fingerprint = string.Join("\u001e", rows.Select(item => item?.ToJsonString() ?? "null"));
            if (fingerprint == prior) throw new InvalidOperationException($"Workspace endpoint '{tool}' repeated a page. Refresh the backend and retry.");
            prior = fingerprint;
            int added = 0;
            foreach (JsonObject row in rows.OfType<JsonObject>())
            {
                JsonObject clone = Clone(row);
                // Identity is the first non-blank id-like field; rows with none use their full
                // JSON text, so only exact duplicates collapse.
                string stable = Read(clone, "id", Read(clone, "episode_id", Read(clone, "flow_id", Read(clone, "block_id", Read(clone, "script_id", clone.ToJsonString())))));
                if (!seen.Add(stable)) continue;
                result.Add(clone);
                added++;
            }
            if (result.Count > MaxItemsPerKind) throw new InvalidOperationException($"Workspace contains more than {MaxItemsPerKind} '{key}' records. Narrow the selection before sharing.");
            // A page shorter than PageSize is the last one. For example, 250 rows arrive as 100,
            // 100 and 50 and stop here, while exactly 200 rows need one more request that returns
            // an empty page.
            if (rows.Count < PageSize) break;
            // A full page made only of already seen rows would otherwise repeat forever at the
            // same offset.
            if (added == 0) throw new InvalidOperationException($"Workspace endpoint '{tool}' did not advance pagination.");
            // The offset moves by rows received, not rows kept, so skipped duplicates still
            // advance paging.
            offset += rows.Count;
        }
        return result;
    }

    /// <summary>
    /// Fills in the fields each kind needs in the exported file on a clone. It is applied again to
    /// records MakePackageAsync already prepared, so every step only adds missing values and never
    /// overwrites.
    /// </summary>
    private static JsonObject Normalize(CommunityWorkspaceItem item)
    {
        var record = Clone(item.Record);
        switch (item.Kind)
        {
            case "flow":
                record["name"] ??= item.Title;
                record["purpose"] ??= "Shared from the ZenbeRa workspace.";
                record["procedure"] ??= string.Empty;
                break;
            case "block":
                if (record["id"] is null && record["block_id"] is not null) record["id"] = record["block_id"]!.DeepClone();
                if (record["name"] is null && record["scope"] is not null) record["name"] = record["scope"]!.DeepClone();
                if (record["description"] is null && record["summary"] is not null) record["description"] = record["summary"]!.DeepClone();
                break;
            case "script":
                // Unlike the preparation step, this fallback checks only code, so it matters for
                // records that did not pass through read_script.
                if (record["source"] is null) record["source"] = (record["code"] ?? JsonValue.Create(string.Empty)).DeepClone();
                record["execution_mode"] = "disabled";
                break;
            case "play":
                record["name"] ??= item.Title;
                if (record["source"] is null && record["code"] is not null) record["source"] = record["code"]!.DeepClone();
                // A play with no source or code gets its whole record, including the name set
                // above, as Base64 UTF-8 JSON behind a comment line.
                if (record["source"] is null)
                {
                    string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(record.ToJsonString()));
                    record["source"] = "# Saved Play definition; never run automatically.\n" + encoded;
                }
                break;
        }
        return record;
    }

    private static JsonObject Clone(JsonObject source) => (JsonObject)source.DeepClone();
    private static string Read(JsonNode? node, string key, string fallback = "")
    {
        // Non-string values make GetValue throw, so numbers, objects and arrays all yield the
        // fallback; blank strings do too, and found values come back trimmed.
        try { string? value = node?[key]?.GetValue<string>(); return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim(); }
        catch { return fallback; }
    }
    /// <summary>
    /// Splitting on a null separator array breaks on any whitespace, so the preview is the first 32
    /// words joined by single spaces.
    /// </summary>
    private static string Preview(string value) => string.Join(" ", (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Take(32));
    /// <summary>
    /// Lower-case hex of the SHA-256 digest, 64 characters long.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
