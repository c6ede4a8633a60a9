/*
 * Checks a community .pack ZIP in memory, turns its JSONL records into an install plan and creates
 * the matching workspace items through backend calls, then records the install in a local JSON
 * registry. ImportAsync drives the process: it hashes the archive and checks the registry,
 * ParseAndValidate checks entries, manifest checksums and secrets, and MakePlan maps rows to typed
 * records. Items are then created in a fixed order (knowledge, flows, scripts, blocks, block
 * links, plays), so later items can point to IDs returned for earlier ones. Each created item is
 * added to a list that RollbackAsync walks in reverse if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZenbeRa.Windows.Models;

namespace ZenbeRa.Windows.Services;

public static class CommunityPackageInstaller
{
    /// <summary>
    /// Exact, case-sensitive archive paths a package may hold; any other file entry rejects the
    /// whole package in ParseAndValidate.
    /// </summary>
    private static readonly HashSet<string> AllowedFiles = new(StringComparer.Ordinal){
     "manifest.json","README.md","LICENSE","LICENSE.txt","knowledge/knowledge.jsonl","knowledge/entities.jsonl","knowledge/relationships.jsonl",
     "flows/flows.jsonl","blocks/blocks.jsonl","blocks/block_links.jsonl","scripts/scripts.jsonl","plays/plays.jsonl"};
    /// <summary>
    /// Only these top-level folders may appear as explicit directory entries; nested folder entries
    /// are always rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedDirectories = new(StringComparer.Ordinal){ "knowledge","flows","blocks","scripts","plays"};
    /// <summary>
    /// Every size cap is 204,800 bytes (200 KiB): the raw archive, the sum of declared expanded
    /// sizes, each file, and each JSONL line share this bound.
    /// </summary>
    private const int MaxCompressedBytes = 204_800, MaxExpandedBytes = 204_800, MaxFileBytes = 204_800, MaxArchiveEntries = 32;
    /// <summary>
    /// Record caps are checked while parsing, per file and across files, and then again over the
    /// install plan in ImportAsync.
    /// </summary>
    private const int MaxRecordsPerJsonl = 100, MaxTotalInstallRecords = 100, MaxJsonLineBytes = 204_800;
    /// <summary>
    /// Matches private key PEM headers and several well-known token prefixes followed by long
    /// key-like runs; any match in a file or a JSON string aborts the import.
    /// </summary>
    private static readonly Regex SecretPattern = new("-----BEGIN (?:RSA |EC |OPENSSH |DSA |PGP )?PRIVATE KEY-----|sb_secret_[A-Za-z0-9_-]{16,}|service_role.{0,24}eyJ[A-Za-z0-9_-]{20,}|sk-[A-Za-z0-9_-]{24,}|AKIA[0-9A-Z]{16}|gh[pousr]_[A-Za-z0-9]{30,}|github_pat_[A-Za-z0-9_]{30,}", RegexOptions.IgnoreCase|RegexOptions.Compiled);
    /// <summary>
    /// Matches a secret-like key name assigned a quoted value of 16 or more characters, unless the
    /// value starts with a template marker or a placeholder word such as example or redacted, so
    /// sample configs still pass.
    /// </summary>
    private static readonly Regex SecretAssignmentPattern = new("\\b(?:api[_-]?key|client[_-]?secret|access[_-]?token|password|secret)\\b\\s*[:=]\\s*['\"](?!\\s*(?:\\$\\{|<|your_|example|replace[_-]?me|change[_-]?me|redacted|placeholder))[^'\"\\r\\n]{16,}['\"]", RegexOptions.IgnoreCase|RegexOptions.Compiled);
    private const string RegistryFileName = "installed-packages.json";
    /// <summary>
    /// Records maps each JSONL path to its parsed object rows; Name, Title and Version are already
    /// cleaned, with the archive file name as fallback.
    /// </summary>
    private sealed record ParsedPackage(Dictionary<string,List<JsonObject>> Records, string Name, string Title, string Version);
    private sealed record FlowRecord(string OriginalId,string Name,string Purpose,string Procedure,string Note);
    /// <summary>
    /// OriginalId is the package's own block ID and LocalId is the new ID sent to the backend; the
    /// parent, dependency, knowledge, flow and script lists still hold package IDs until install
    /// maps them to backend IDs.
    /// </summary>
    private sealed record BlockRecord(string OriginalId,string LocalId,string Scope,string Summary,string? ParentOriginalId,List<string> DependencyOriginalIds,List<string> KnowledgeOriginalIds,List<string> FlowOriginalIds,List<string> ScriptOriginalIds);
    private sealed record ScriptRecord(string OriginalId,string Name,string Description,string Code,string RunCommand,int Timeout);
    private sealed record PlayRecord(string Name,string Source);
    private sealed record InstallPlan(List<(string Path,JsonObject Row)> Knowledge,List<FlowRecord> Flows,List<BlockRecord> Blocks,List<ScriptRecord> Scripts,List<PlayRecord> Plays);
    /// <summary>
    /// One row of the local registry; the pair GroupId and PackageHash identifies an install.
    /// </summary>
    private sealed record InstalledRecord(string PackageHash,string GroupId,string Title,string Slug,string Version,DateTimeOffset InstalledAt);
    /// <summary>
    /// Kind selects the delete call RollbackAsync uses: memory, flow, block, script or play.
    /// </summary>
    private sealed record CreatedResource(string Kind,string Id);

    /// <summary>
    /// Throws on the first match; the message names the file path but never repeats the matched
    /// text.
    /// </summary>
    private static void DetectSecrets(string text, string path)
    {
        if (SecretPattern.IsMatch(text) || SecretAssignmentPattern.IsMatch(text))
            throw new InvalidOperationException("Potential credential or private key detected in " + path + ". Remove secrets before importing.");
    }

    /// <summary>
    /// Walks the JSON tree with an explicit stack rather than recursion, so deep nesting cannot
    /// exhaust the call stack. String properties of objects are checked twice: once as a built key
    /// = "value" line, so SecretAssignmentPattern can see the key name, and once as the bare value
    /// when it is popped.
    /// </summary>
    private static void DetectJsonSecrets(JsonNode? value, string path)
    {
        var stack = new Stack<JsonNode?>();
        stack.Push(value);
        while (stack.TryPop(out var node))
        {
            // Numbers, booleans and other non-string scalars match none of the branches and are
            // skipped.
            if (node is JsonValue scalar && scalar.TryGetValue<string>(out var text))
            {
                DetectSecrets(text, path);
                continue;
            }
            if (node is JsonArray array)
            {
                foreach (var item in array)
                    if (item != null) stack.Push(item);
                continue;
            }
            if (node is JsonObject obj)
                foreach (var property in obj)
                {
                    // Example: {"password":"abcdefghijklmnopqr"} becomes password =
                    // "abcdefghijklmnopqr", which the assignment pattern matches because the value
                    // has 18 characters.
                    if (property.Value is JsonValue propertyValue && propertyValue.TryGetValue<string>(out var propertyText))
                        DetectSecrets(property.Key + " = \"" + propertyText + "\"", path);
                    if (property.Value != null) stack.Push(property.Value);
                }
        }
    }

    /// <summary>
    /// Downloads the asset bytes, then runs the local-file import with the asset's title, slug,
    /// version and ID overriding manifest values; the fixed file name passes ImportAsync's .pack
    /// extension check.
    /// </summary>
    public static async Task<CommunityInstallSummary> InstallPublishedAsync(CommunityAssetViewModel asset, ApiClient client, string groupId, IProgress<string>? progress=null, CancellationToken cancellationToken=default)
    {
        progress?.Report("Downloading published package…");
        var bytes = await App.Community.DownloadVerifiedPackageAsync(asset, cancellationToken);
        return await ImportAsync(bytes, "ZenbeRa.pack", client, groupId, asset.RepositoryTitle, asset.RepositorySlug, asset.Version, asset.Id, progress, cancellationToken);
    }

    /// <summary>
    /// Installs a package into groupId and returns per-kind counts. Validation, planning and the
    /// preflight call all finish before anything is created; after that, any exception, including
    /// cancellation, triggers rollback and is rethrown.
    /// </summary>
    public static async Task<CommunityInstallSummary> ImportAsync(byte[] archiveBytes, string fileName, ApiClient client, string groupId,
        string? suppliedTitle=null, string? suppliedSlug=null, string? suppliedVersion=null, string? assetId=null, IProgress<string>? progress=null,
        CancellationToken cancellationToken=default)
    {
        if (string.IsNullOrWhiteSpace(groupId)) throw new InvalidOperationException("Choose a workspace before importing a package.");
        if (!fileName.EndsWith(".pack", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose a ZenbeRa .pack file.");
        // 22 bytes is the size of an empty ZIP end-of-central-directory record, the smallest
        // possible archive.
        if (archiveBytes.Length < 22 || archiveBytes.Length > MaxCompressedBytes) throw new InvalidOperationException("The .pack file must be between 22 bytes and 200 KiB.");
        // The hash covers the raw archive bytes, so repacking identical content gives a different
        // hash and is not seen as a duplicate.
        var hash = Sha256(archiveBytes);
        // IsInstalled returns false when the registry is missing or unreadable, so registry
        // problems never block an install.
        if (IsInstalled(hash,groupId)) throw new InvalidOperationException("This exact package is already installed in the selected workspace.");
        progress?.Report("Validating package manifest, archive paths, and file checksums…");
        var package = ParseAndValidate(archiveBytes,fileName);
        // Supplied values win over manifest values; Clean then trims, falls back when blank and
        // caps the length.
        var title = Clean(suppliedTitle ?? package.Title, "Imported ZenbeRa package",120);
        // CleanSlug falls back to the hex hash when the name leaves fewer than two usable
        // characters.
        var slug = CleanSlug(suppliedSlug ?? package.Name,hash);
        var version = Clean(suppliedVersion ?? package.Version,"1.0.0",32);
        var plan = MakePlan(package,title,slug);
        var total = plan.Knowledge.Count + plan.Flows.Count + plan.Blocks.Count + plan.Scripts.Count + plan.Plays.Count;
        if (total == 0) throw new InvalidOperationException("This package contains no installable ZenbeRa records.");
        if (total > MaxTotalInstallRecords) throw new InvalidOperationException($"This package contains {total} records. The in-app installer limits each package to {MaxTotalInstallRecords} records.");
        // Collects the backend tools this plan will call, including the delete tools that rollback
        // needs, so the preflight can fail before any item exists.
        var required = new List<string>();
        if (plan.Knowledge.Count > 0) required.AddRange(["add_memory","delete_episode"]);
        if (plan.Flows.Count > 0) required.AddRange(["save_flow","delete_flow"]);
        if (plan.Blocks.Count > 0) required.Add("create_block");
        var originalBlocks = plan.Blocks.Select(b=>b.OriginalId).ToHashSet(StringComparer.Ordinal);
        // update_block is needed only when the second block pass will send an update: a block with
        // dependencies, or one whose parent is another block in this package.
        if (plan.Blocks.Any(b=>b.DependencyOriginalIds.Count>0 || b.ParentOriginalId!=null && originalBlocks.Contains(b.ParentOriginalId))) required.Add("update_block");
        if (plan.Scripts.Count > 0) required.Add("delete_script");
        // Runs before the try block; a failed preflight, by status or by an "error" in its reply,
        // has created nothing, so no rollback runs.
        ThrowToolError(await client.PostAsync("community/import/preflight", new { tools=required }, cancellationToken));
        var knowledgeIds = new Dictionary<string,string>(StringComparer.Ordinal);
        var flowIds = new Dictionary<string,string>(StringComparer.Ordinal);
        var created = new List<CreatedResource>();
        // An item is added to created right after its call returns an ID, so rollback removes
        // exactly what exists.
        try
        {
            // Knowledge rows are sent as a few combined memories instead of one call per row.
            var knowledgeBatches = MakeKnowledgeBatches(plan.Knowledge);
            for (var batchIndex=0; batchIndex<knowledgeBatches.Count; batchIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each row becomes its path, a colon, a newline and its indented JSON, with a
                // blank line between rows.
                var text = string.Join("\n\n", knowledgeBatches[batchIndex].Select(row => row.Path + ":\n" + row.Row.ToJsonString(new JsonSerializerOptions { WriteIndented=true })));
                progress?.Report($"Installing Knowledge batch {batchIndex+1} of {knowledgeBatches.Count}…");
                var result = await WorkspaceTools.CallAsync(client,"add_memory",new {
                    content=text,content_type="text",name=$"{title} — Knowledge {batchIndex+1}",source_description="Installed from ZenbeRa Community: "+slug,
                    thread="community-"+slug,group_id=groupId,metadata=new {
                        source=assetId==null ? "ZenbeRa local .pack import" : "ZenbeRa Hub Community",
                        community_repository_slug=slug,community_package_sha256=hash,community_package_version=version,community_asset_id=assetId,installed_kind="knowledge"
                    }}, cancellationToken);
                ThrowToolError(result);
                var episodeId = ReadString(result,"episode_id");
                if (episodeId.Length == 0) throw new InvalidOperationException("The backend saved Knowledge but returned no episode ID; import stopped to prevent an untracked install.");
                foreach (var row in knowledgeBatches[batchIndex])
                {
                    // Knowledge rows take their package ID from id or episode_id, while entity and
                    // relationship rows also try entity_id, edge_id and fact_id; the first
                    // non-blank value wins, and rows with none stay unmapped.
                    var originalId = (row.Path == "knowledge/knowledge.jsonl" ? new[]{"id","episode_id"} : new[]{"id","entity_id","edge_id","fact_id"})
                        .Select(k=>ReadString(row.Row,k)).FirstOrDefault(v=>v.Length>0);
                    // Every row in the batch maps to the same episode ID, so a block that links
                    // any of them links the whole batch memory.
                    if (originalId!=null) knowledgeIds[originalId]=episodeId;
                }
                created.Add(new("memory",episodeId));
            }
            foreach (var flow in plan.Flows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report("Installing Flow: "+flow.Name+"…");
                // Flows are saved disabled, so imported procedures never run before review.
                var result=await WorkspaceTools.CallAsync(client,"save_flow",new{name=flow.Name,purpose=flow.Purpose,procedure=flow.Procedure,note=flow.Note,group_id=groupId,source="community-install",enabled=false},cancellationToken);
                // flowIds is keyed by the planned OriginalId, which comes from flow_id, id or the
                // flow name; a repeated package ID keeps only the last mapping.
                ThrowToolError(result); var id=ReadString(result,"flow_id"); if(id.Length==0) throw new InvalidOperationException("Flow '"+flow.Name+"' was saved but returned no ID."); flowIds[flow.OriginalId]=id; created.Add(new("flow",id));
            }
            var scriptIds=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach (var script in plan.Scripts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report("Saving Script disabled: "+script.Name+"…");
                // Scripts go through a dedicated import endpoint instead of a workspace tool; rows
                // without a package ID are still created but blocks cannot link to them.
                var result=await client.PostAsync("community/import/script",new{name=script.Name,description=script.Description,code=script.Code,run_command=script.RunCommand,timeout=script.Timeout,group_id=groupId},cancellationToken);
                ThrowToolError(result); var id=ReadString(result,"script_id"); if(id.Length==0) throw new InvalidOperationException("Script '"+script.Name+"' was created without returning its ID."); if(script.OriginalId.Length>0)scriptIds[script.OriginalId]=id; created.Add(new("script",id));
            }
            // Starts with the planned LocalId for every block, so links to blocks created later in
            // the loop still resolve; each entry is replaced by the ID the backend returns.
            var blockIds=plan.Blocks.ToDictionary(b=>b.OriginalId,b=>b.LocalId,StringComparer.Ordinal);
            foreach (var block in plan.Blocks)
            {
                cancellationToken.ThrowIfCancellationRequested(); progress?.Report("Installing Block: "+block.Scope+"…");
                // Knowledge and flow references that did not map to a created item are dropped
                // silently; script_ids is sent only when at least one script mapped.
                var dict=new Dictionary<string,object?>{["scope"]=block.Scope,["summary"]=block.Summary,["group_id"]=groupId,["block_id"]=block.LocalId,["knowledge_ids"]=block.KnowledgeOriginalIds.Where(knowledgeIds.ContainsKey).Select(id=>knowledgeIds[id]).Distinct().ToArray(),["flow_ids"]=block.FlowOriginalIds.Where(flowIds.ContainsKey).Select(id=>flowIds[id]).Distinct().ToArray()};
                var mappedScripts=block.ScriptOriginalIds.Where(scriptIds.ContainsKey).Select(id=>scriptIds[id]).Distinct().ToArray(); if(mappedScripts.Length>0)dict["script_ids"]=mappedScripts;
                var result=await WorkspaceTools.CallAsync(client,"create_block",dict,cancellationToken);
                // If the backend returns no block_id, the LocalId sent in the request is kept.
                ThrowToolError(result); var id=ReadString(result,"block_id",block.LocalId); blockIds[block.OriginalId]=id; created.Add(new("block",id));
            }
            // This second pass sets parents and dependencies only after every block exists, so the
            // order of rows in the file doesn't matter and blocks can refer to each other in
            // either direction.
            foreach (var block in plan.Blocks)
            {
                // update starts with two keys, so Count > 2 below means a parent or a dependency
                // was added.
                cancellationToken.ThrowIfCancellationRequested(); var update=new JsonObject {["block_id"]=blockIds[block.OriginalId],["group_id"]=groupId};
                // A parent that is not a block in this package is ignored.
                if(block.ParentOriginalId!=null && blockIds.TryGetValue(block.ParentOriginalId,out var parent)) update["parent_block_id"]=parent;
                var deps=block.DependencyOriginalIds.Where(blockIds.ContainsKey).Select(id=>blockIds[id]).Distinct().ToArray(); if(deps.Length>0)update["dependency_block_ids"]=new JsonArray(deps.Select(id=>JsonValue.Create(id)).ToArray());
                if(update.Count>2){ progress?.Report("Linking Block: "+block.Scope+"…"); ThrowToolError(await WorkspaceTools.CallAsync(client,"update_block",update,cancellationToken)); }
            }
            foreach (var play in plan.Plays)
            {
                cancellationToken.ThrowIfCancellationRequested(); progress?.Report("Saving Play (not running): "+play.Name+"…");
                var result=await client.PostAsync("plays/programs",new{group_id=groupId,name=play.Name,source=play.Source},cancellationToken);
                // Accepts the ID either inside a program object or at the top level of the
                // response.
                var obj=result["program"] as JsonObject ?? result as JsonObject; var id=ReadString(obj,"id"); if(id.Length==0) throw new InvalidOperationException("Play '"+play.Name+"' was saved without returning its ID."); created.Add(new("play",id));
            }
            // Written only after every item succeeded; an exception from this write also lands in
            // the catch and rolls everything back.
            SaveInstalled(new InstalledRecord(hash,groupId,title,slug,version,DateTimeOffset.UtcNow));
            progress?.Report("Import complete.");
            return new CommunityInstallSummary(hash,title,slug,version,plan.Knowledge.Count,plan.Flows.Count,plan.Blocks.Count,plan.Scripts.Count,plan.Plays.Count);
        }
        catch
        {
            // RollbackAsync swallows its own errors, so the caller sees the original exception;
            // the rollback calls receive no cancellation token, so a cancelled import is still
            // cleaned up.
            progress?.Report("Import failed. Rolling back records already created…"); await RollbackAsync(created,client,groupId); throw;
        }
    }
    /// <summary>
    /// Reads the archive entirely from memory and checks every entry first: path shape, duplicates,
    /// Unix file type, allow-lists, sizes, compression ratio, UTF-8 and secrets. It then checks the
    /// manifest and its checksums and parses each JSONL file into object rows under the per-file
    /// and total record limits.
    /// </summary>
    private static ParsedPackage ParseAndValidate(byte[] data,string fileName)
    {
        using var input=new MemoryStream(data,false); using var zip=new ZipArchive(input,ZipArchiveMode.Read,false);
        if(zip.Entries.Count<1 || zip.Entries.Count>MaxArchiveEntries) throw new InvalidOperationException($"A package may contain at most {MaxArchiveEntries} entries.");
        var paths=new HashSet<string>(StringComparer.Ordinal); var files=new Dictionary<string,byte[]>(StringComparer.Ordinal); long expanded=0;
        foreach(var entry in zip.Entries)
        {
            // Directory entry names end with a slash, which is removed before the path checks, so
            // "knowledge/" is compared as "knowledge".
            var name=entry.FullName; var isDirectory=name.EndsWith("/",StringComparison.Ordinal); var path=isDirectory ? name[..^1] : name;
            // Rejects absolute paths, backslashes, NUL bytes and empty, "." or ".." segments, so
            // no entry can point outside the package root.
            if(path.Length==0||path.Length>200||path.StartsWith('/')||path.Contains('\\')||path.Contains('\0')||path.Split('/').Any(part=>part is ""or"."or".."))
                throw new InvalidOperationException("The package contains an unsafe ZIP path.");
            // Compares the raw name, so "knowledge/" and a file named "knowledge" count as
            // different entries.
            if(!paths.Add(name)) throw new InvalidOperationException("The package contains duplicate archive entry '"+name+"'.");
            // When the archive was made on Unix, the high 16 bits of the external attributes hold
            // the Unix mode, and masking with 0xF000 leaves the file type: 0 means no type was
            // recorded, 0x8000 a regular file and 0x4000 a directory, so symlinks and devices
            // fail.
            int fileType=(entry.ExternalAttributes>>16)&0xF000;
            if(fileType is not 0 and not 0x8000 and not 0x4000) throw new InvalidOperationException("Symbolic links and special files are not allowed in packages.");
            if(isDirectory){ if(!AllowedDirectories.Contains(path)||entry.Length!=0) throw new InvalidOperationException("Unsupported archive directory: "+name+"."); continue; }
            if(!AllowedFiles.Contains(name)) throw new InvalidOperationException("Unsupported package file: "+name+".");
            if(entry.Length>MaxFileBytes) throw new InvalidOperationException(name+" exceeds the 200 KiB file limit.");
            if(entry.Length>0 && entry.CompressedLength==0) throw new InvalidOperationException("The archive has invalid compression metadata.");
            // Example: a 150,000-byte file stored in 1,000 compressed bytes has a ratio of 150 and
            // is rejected.
            if(entry.CompressedLength>0 && entry.Length/(double)entry.CompressedLength>100) throw new InvalidOperationException(name+" exceeds the compression-ratio safety limit.");
            // Uses declared sizes to reject early; the read loop below enforces the limit on the
            // bytes actually produced.
            expanded+=entry.Length; if(expanded>MaxExpandedBytes) throw new InvalidOperationException("The expanded package exceeds 200 KiB.");
            using var stream=entry.Open(); using var ms=new MemoryStream((int)entry.Length); var buffer=new byte[81920]; int n;
            // Counts bytes as they are inflated, so an entry whose header understates its size
            // stops at MaxFileBytes instead of filling memory.
            while((n=stream.Read(buffer,0,buffer.Length))>0){ if(ms.Length+n>MaxFileBytes) throw new InvalidOperationException(name+" expands beyond the file safety limit."); ms.Write(buffer,0,n);}
            // Header metadata and actual content must agree exactly, or the package is rejected.
            if(ms.Length != entry.Length) throw new InvalidOperationException("Expanded size metadata does not match "+name+".");
            var bytes=ms.ToArray();
            string text;
            // The strict decoder throws on invalid byte sequences instead of replacing them.
            try{ text=new UTF8Encoding(false,true).GetString(bytes);}catch(DecoderFallbackException){ throw new InvalidOperationException(name+" is not valid UTF-8 text.");}
            // Every file, including README and LICENSE, is scanned as plain text before it is
            // kept.
            DetectSecrets(text,name); files.Add(name,bytes);
        }
        // Only manifest.json and the .jsonl files are used further; README and LICENSE are only
        // validated and scanned.
        if(!files.TryGetValue("manifest.json",out var manifestBytes) || !files.Keys.Any(p=>p.EndsWith(".jsonl",StringComparison.Ordinal)))
            throw new InvalidOperationException("This is not a ZenbeRa package: manifest.json and at least one JSONL file are required.");
        var manifest=JsonNode.Parse(manifestBytes) as JsonObject ?? throw new InvalidOperationException("manifest.json must contain a JSON object.");
        DetectJsonSecrets(manifest,"manifest.json");
        var format=ReadString(manifest,"format");
        // A missing format is accepted; a present one must be one of the two names.
        if(manifest.ContainsKey("format") && format is not "zenbera.pack" and not "ragterminal.pack") throw new InvalidOperationException("Unsupported package format. Expected zenbera.pack.");
        if(manifest["package"]!=null && manifest["package"] is not JsonObject) throw new InvalidOperationException("manifest.json package field must be an object.");
        var packageManifest=manifest["package"] as JsonObject;
        // Lookups nest as fallbacks: package.slug, then package.name, then the top-level slug.
        var manifestName=ReadString(packageManifest,"slug",ReadString(packageManifest,"name",ReadString(manifest,"slug")));
        var manifestTitle=ReadString(packageManifest,"title",ReadString(packageManifest,"display_name",ReadString(manifest,"title",ReadString(manifest,"name"))));
        var manifestVersion=ReadString(packageManifest,"version",ReadString(manifest,"version","1.0.0"));
        if(manifest["files"]!=null && manifest["files"] is not JsonArray) throw new InvalidOperationException("manifest.json files field must be an array of file records.");
        // Files not listed in the manifest are still accepted, and an entry without sha256 only
        // checks that its path exists.
        if(manifest["files"] is JsonArray manifestFiles)
            foreach(var node in manifestFiles)
            {
                if(node is not JsonObject item) throw new InvalidOperationException("A manifest file entry must be an object.");
                var path=ReadString(item,"path");
                if(!files.TryGetValue(path,out var content)) throw new InvalidOperationException("The manifest references a missing file: "+path+".");
                var expected=ReadString(item,"sha256");
                // A blank sha256 reads as an empty string, which fails this format check when the
                // key is present.
                if(item.ContainsKey("sha256") && !Regex.IsMatch(expected,"^[a-fA-F0-9]{64}$")) throw new InvalidOperationException("Invalid manifest checksum for "+path+".");
                // Compared ignoring case, against the lowercase hex that Sha256 produces.
                if(expected.Length>0 && !string.Equals(Sha256(content),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Manifest checksum failed for "+path+". Nothing was installed.");
            }
        var records=new Dictionary<string,List<JsonObject>>(StringComparer.Ordinal); int total=0;
        foreach(var pair in files.Where(p=>p.Key.EndsWith(".jsonl",StringComparison.Ordinal)))
        {
            // These bytes already passed the strict UTF-8 decode, so this decode yields the same
            // text.
            var text=Encoding.UTF8.GetString(pair.Value); var rows=new List<JsonObject>(); var lines=new StringReader(text); string? line; int lineNo=0;
            while((line=lines.ReadLine())!=null){ lineNo++; if(string.IsNullOrWhiteSpace(line)) continue;
                if (Encoding.UTF8.GetByteCount(line) > MaxJsonLineBytes)
                    throw new InvalidOperationException($"{pair.Key} line {lineNo} exceeds the {MaxJsonLineBytes/1024} KiB record limit.");
                // Each line must parse as a JSON object; arrays or scalars raise JsonException and
                // get the same line-numbered message.
                JsonObject row; try{ row=JsonNode.Parse(line) as JsonObject ?? throw new JsonException();}catch(JsonException){ throw new InvalidOperationException($"{pair.Key} contains invalid JSON object on line {lineNo}.");} DetectJsonSecrets(row,pair.Key); rows.Add(row);
                // Checked after the row is added, so the 101st row fails.
                if (rows.Count > MaxRecordsPerJsonl) throw new InvalidOperationException($"{pair.Key} exceeds {MaxRecordsPerJsonl} records.");
            }
            total+=rows.Count;
            // The running total includes link rows, so rows in block_links.jsonl use the same
            // budget as rows that create items.
            if(total>MaxTotalInstallRecords) throw new InvalidOperationException($"A pack may contain at most {MaxTotalInstallRecords} data records across all files, including links.");
            records[pair.Key]=rows;
        }
        // Reached when every JSONL file held only blank lines.
        if(total==0) throw new InvalidOperationException("At least one JSONL file must contain a valid object record.");
        var fallback=Path.GetFileNameWithoutExtension(fileName);
        return new ParsedPackage(records,Clean(manifestName,fallback,120),Clean(manifestTitle,fallback,120),Clean(manifestVersion,"1.0.0",32));
    }
    /// <summary>
    /// Returns the distinct, non-empty string IDs in an array property; a missing array, non-string
    /// items and nulls yield nothing.
    /// </summary>
    private static List<string> ReadIds(JsonObject row,string key)
    {
        var arr=row[key] as JsonArray ?? new JsonArray();
        return arr.OfType<JsonValue>().Select(value=>value.TryGetValue<string>(out var s)?s:string.Empty).Where(id=>!string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Maps raw rows to typed records with defaults and limits, without any backend calls.
    /// Knowledge rows stay as raw JSON, while flows, blocks, scripts and plays get names, fallbacks
    /// and size checks; blocks also get new local IDs and a merged dependency list.
    /// </summary>
    private static InstallPlan MakePlan(ParsedPackage package,string title,string slug)
    {
        var knowledge=new List<(string,JsonObject)>();
        // The fixed order (plain knowledge, then entities, then relationships) also sets the order
        // of the batches.
        foreach(var path in new[]{"knowledge/knowledge.jsonl","knowledge/entities.jsonl","knowledge/relationships.jsonl"}) if(package.Records.TryGetValue(path,out var rows)) knowledge.AddRange(rows.Select(row=>(path,row)));
        var flows=new List<FlowRecord>();
        if(package.Records.TryGetValue("flows/flows.jsonl",out var flowRows)) for(var i=0;i<flowRows.Count;i++){
            var r=flowRows[i]; var name=Clean(ReadString(r,"name",ReadString(r,"title")),$"{title} — Flow {i+1}",200); var purpose=Clean(ReadString(r,"purpose",ReadString(r,"description")),"Imported from community package "+slug+"; review before enabling.",2000);
            // A flow without a procedure keeps its whole row as indented JSON, so no content is
            // lost.
            var procedure=ReadString(r,"procedure"); if(string.IsNullOrWhiteSpace(procedure)) procedure=r.ToJsonString(new JsonSerializerOptions{WriteIndented=true});
            var note=Clean(ReadString(r,"note"),"Imported from Community. Disabled until reviewed.",4000);
            if(procedure.Length>8000) throw new InvalidOperationException("Flow '"+name+"' exceeds the 8,000 character procedure limit.");
            // The package ID falls back to the cleaned name, so a flow with no ID is keyed by a
            // name such as "Title — Flow 2".
            flows.Add(new(ReadString(r,"flow_id",ReadString(r,"id",name)),name,purpose,procedure,note));
        }
        var blocks=new List<BlockRecord>();
        if(package.Records.TryGetValue("blocks/blocks.jsonl",out var blockRows))
        {
            // Rows with neither id nor block_id get positional IDs: the third row becomes block-3.
            var originalIds=blockRows.Select((row,i)=>ReadString(row,"id",ReadString(row,"block_id",$"block-{i+1}"))).ToList();
            if(originalIds.Distinct(StringComparer.Ordinal).Count()!=originalIds.Count) throw new InvalidOperationException("Block IDs must be unique inside the package.");
            var localDependencies=new Dictionary<string,List<string>>(StringComparer.Ordinal);
            // Dependencies can come inline from dependency_block_ids or from link rows below; both
            // sources merge into one list per source block.
            for(var i=0;i<blockRows.Count;i++){ var id=originalIds[i]; if(blockRows[i]["dependency_block_ids"] is JsonArray localDeps) localDependencies[id]=localDeps.Select(n=>n?.ToString()??"").Where(s=>s.Length>0).ToList(); }
            if(package.Records.TryGetValue("blocks/block_links.jsonl",out var links)) foreach(var link in links){
                var type=ReadString(link,"type","").ToLowerInvariant(); 
                // Only dependency-like link types are used; rows with other types are skipped.
                if(type=="dependency"||type=="depends_on"||type=="requires"||type=="prerequisite"){
                    var source=ReadString(link,"source_block_id",ReadString(link,"source",ReadString(link,"from"))); var target=ReadString(link,"target_block_id",ReadString(link,"target",ReadString(link,"to")));
                    // Example: {"type":"requires","from":"a","to":"b"} adds b to block a's
                    // dependencies.
                    if(source.Length>0&&target.Length>0){ if(!localDependencies.TryGetValue(source,out var list)) localDependencies[source]=list=new List<string>(); list.Add(target); }
                }
            }
            // Each package ID gets a new random local ID, so installing the same package twice
            // gives distinct blocks.
            var localIds=originalIds.ToDictionary(id=>id,CreateLocalBlockId,StringComparer.Ordinal);
            for(var i=0;i<blockRows.Count;i++){ var r=blockRows[i]; var original=originalIds[i];
                var scope=Clean(ReadString(r,"scope",ReadString(r,"name",ReadString(r,"title"))),$"{title} — Block {i+1}",200); var summary=Clean(ReadString(r,"summary",ReadString(r,"description")),r.ToJsonString(),4000);
                // Dependencies naming blocks outside this package are dropped here; the parent is
                // kept as given and checked at link time.
                var parent=ReadString(r,"parent_block_id",""); var deps=localDependencies.TryGetValue(original,out var dep)?dep.Where(localIds.ContainsKey).Distinct(StringComparer.Ordinal).ToList():new(); blocks.Add(new(original,localIds[original],scope,summary,parent.Length>0?parent:null,deps,ReadIds(r,"knowledge_ids"),ReadIds(r,"flow_ids"),ReadIds(r,"script_ids")));
            }
        }
        var scripts=new List<ScriptRecord>();
        if(package.Records.TryGetValue("scripts/scripts.jsonl",out var scriptRows)) for(var i=0;i<scriptRows.Count;i++){
            // The code comes from source, code or content; if none is present, the whole row's
            // JSON becomes the script body.
            var r=scriptRows[i]; var name=Clean(ReadString(r,"name",ReadString(r,"title")),$"{title} — Script {i+1}",200); var code=ReadString(r,"source",ReadString(r,"code",ReadString(r,"content",r.ToJsonString())));
            if(code.Length>500_000) throw new InvalidOperationException("Script '"+name+"' exceeds the size limit."); var description=Clean(ReadString(r,"description",ReadString(r,"language")),"Imported community script. Disabled by default; inspect before enabling.",4000);
            // Defaults are python {script_path} and 30 seconds; GetValue throws when run_command
            // or timeout can't be read as a string or an int, and that exception leaves MakePlan
            // before anything is created.
            var command=r["run_command"]?.GetValue<string>() ?? "python {script_path}"; var timeout=r["timeout"]==null?30:r["timeout"]!.GetValue<int>();
            if(string.IsNullOrWhiteSpace(command)||command.Length>2000||timeout<1||timeout>3600) throw new InvalidOperationException("Script '"+name+"' has an invalid run command or timeout.");
            // An empty ID is allowed and makes the script unreachable from block links.
            scripts.Add(new(ReadString(r,"script_id",ReadString(r,"id","")),name,description,code,command,timeout));
        }
        var plays=new List<PlayRecord>();
        if(package.Records.TryGetValue("plays/plays.jsonl",out var playRows)) for(var i=0;i<playRows.Count;i++){
            var r=playRows[i]; var name=Clean(ReadString(r,"name",ReadString(r,"title")),$"{title} — Play {i+1}",120);
            // A play without source is stored as a comment plus a Base64 string holding its
            // indented JSON, so the saved program keeps the definition but does nothing by itself.
            var source=ReadString(r,"source",ReadString(r,"code")); if(source.Length==0){ var encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(r.ToJsonString(new JsonSerializerOptions{WriteIndented=true}))); source="# Imported community Play definition. Never run automatically.\nCOMMUNITY_PLAY_DEFINITION_BASE64 = \""+encoded+"\"\n"; }
            if(source.Length>100_000) throw new InvalidOperationException("Play '"+name+"' exceeds the source limit."); plays.Add(new(name,source));
        }
        return new InstallPlan(knowledge,flows,blocks,scripts,plays);
    }
    /// <summary>
    /// Splits knowledge rows, in order, into batches of at most 25 rows and about 256 KiB, starting
    /// a new batch when the next row would break either limit. A single oversized row still gets
    /// its own batch, because a split needs a non-empty current batch. Example: 60 small rows
    /// become batches of 25, 25 and 10.
    /// </summary>
    private static List<List<(string Path,JsonObject Row)>> MakeKnowledgeBatches(List<(string Path,JsonObject Row)> records)
    {
        var batches=new List<List<(string Path,JsonObject Row)>>(); var current=new List<(string Path,JsonObject Row)>(); var currentBytes=0;
        foreach(var item in records)
        {
            var recordBytes = Encoding.UTF8.GetByteCount(item.Path) + Encoding.UTF8.GetByteCount(item.Row.ToJsonString()) + 12;
            if(current.Count>0 && (current.Count>=25 || currentBytes+recordBytes>262_144)){ batches.Add(current); current=new(); currentBytes=0; }
            current.Add(item); currentBytes+=recordBytes;
        }
        if(current.Count>0) batches.Add(current); return batches;
    }
    /// <summary>
    /// Deletes created items newest first, reversing creation order so plays and blocks go before
    /// the scripts and flows they reference and memories go last. Each deletion runs in its own try
    /// and errors are ignored, so one failed delete doesn't stop the rest.
    /// </summary>
    private static async Task RollbackAsync(IEnumerable<CreatedResource> resources,ApiClient client,string groupId)
    {
        foreach(var r in resources.Reverse()) try
        {
            switch(r.Kind)
            {
                case "memory": await WorkspaceTools.CallAsync(client,"delete_episode",new{episode_id=r.Id}); break;
                case "flow": await WorkspaceTools.CallAsync(client,"delete_flow",new{flow_id=r.Id,group_id=groupId,source="community-install-rollback"}); break;
                case "block": await client.DeleteAsync("blocks/"+Uri.EscapeDataString(r.Id),new{group_id=groupId}); break;
                case "script": await WorkspaceTools.CallAsync(client,"delete_script",new{script_id=r.Id,group_id=groupId}); break;
                case "play": await client.DeleteAsync("plays/programs/"+Uri.EscapeDataString(r.Id),new{group_id=groupId}); break;
            }
        }catch { }
    }
    /// <summary>
    /// Any read or parse failure counts as not installed.
    /// </summary>
    private static bool IsInstalled(string hash,string groupId)
    {
        try{var p=RegistryPath; return File.Exists(p)&&(JsonSerializer.Deserialize<List<InstalledRecord>>(File.ReadAllText(p))??new()).Any(r=>r.GroupId==groupId&&string.Equals(r.PackageHash,hash,StringComparison.OrdinalIgnoreCase));}catch{return false;}
    }
    /// <summary>
    /// Replaces any record with the same workspace and hash, then writes to a temp file and moves
    /// it over the registry, so a reader never sees a half-written file.
    /// </summary>
    private static void SaveInstalled(InstalledRecord installed)
    {
        var path=RegistryPath; Directory.CreateDirectory(Path.GetDirectoryName(path)!); List<InstalledRecord> all;
        // If the registry can't be read, the file is rewritten holding only the new record.
        try{ all=File.Exists(path)?JsonSerializer.Deserialize<List<InstalledRecord>>(File.ReadAllText(path))??new():new(); }catch{ all=new(); }
        all.RemoveAll(r=>r.GroupId==installed.GroupId&&string.Equals(r.PackageHash,installed.PackageHash,StringComparison.OrdinalIgnoreCase)); all.Add(installed);
        var temp=path+".tmp"; File.WriteAllText(temp,JsonSerializer.Serialize(all,new JsonSerializerOptions{WriteIndented=true})); File.Move(temp,path,true);
    }
    /// <summary>
    /// Kept in the per-user local application data folder, so installs are tracked per user and
    /// machine.
    /// </summary>
    private static string RegistryPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RagTerminal","Community",RegistryFileName);
    /// <summary>
    /// Example: "My Block!" becomes "community-myblock-" plus 32 GUID hex digits, 50 characters in
    /// total; slugs are cut to 40 and the whole ID to 60, which can shorten the GUID part.
    /// </summary>
    private static string CreateLocalBlockId(string originalId){var slug=CleanSlug(originalId,"block"); slug=slug.Length>40?slug[..40]:slug; var candidate=$"community-{slug}-{Guid.NewGuid():N}"; return candidate.Length<=60?candidate:candidate[..60];}
    private static string Sha256(byte[] data)=>Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    /// <summary>
    /// Example: Clean("  ", "x", 5) returns "x" and Clean("abcdefg", "x", 5) returns "abcde"; the
    /// fallback is cut to maxLength as well.
    /// </summary>
    private static string Clean(string? value,string fallback,int maxLength){var s=(value??string.Empty).Trim(); if(s.Length==0)s=fallback; return s.Length<=maxLength?s:s[..maxLength];}
    /// <summary>
    /// Lowercases the text, keeps ASCII letters, digits, dashes, dots and underscores, takes the
    /// first 80 kept characters and trims edge punctuation. Example: "My Pack v2!" becomes
    /// "mypackv2", while "_a" trims to "a" and returns the fallback.
    /// </summary>
    private static string CleanSlug(string? value,string fallback){var text=(value??string.Empty).ToLowerInvariant(); var s=new string(text.Where(ch=>char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_').Take(80).ToArray()).Trim('.','-','_'); return s.Length>=2?s:fallback;}
    /// <summary>
    /// Returns the trimmed string, or the fallback when the key is missing or blank or its value
    /// isn't a string; GetValue throws for non-strings and the catch turns that into the fallback.
    /// </summary>
    private static string ReadString(JsonNode? node,string key,string fallback=""){try{var v=node?[key]?.GetValue<string>(); return string.IsNullOrWhiteSpace(v)?fallback:v.Trim();}catch{return fallback;}}
    /// <summary>
    /// Only a non-blank string error property counts as a failure; any other shape of error value
    /// is ignored.
    /// </summary>
    private static void ThrowToolError(JsonNode result){if(result["error"] is JsonValue v&&v.TryGetValue<string>(out var e)&&!string.IsNullOrWhiteSpace(e))throw new InvalidOperationException(e);}
}
