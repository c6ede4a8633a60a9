/*
 * Stand-in for the remote Community server (a Supabase-style project: auth/v1, rest/v1, storage/v1
 * and the functions/v1/pack-lifecycle function), which cannot be had here. It is an in-memory
 * HttpMessageHandler that a test hands to `new CommunityService(new HttpClient(standIn))`, and it
 * serves only the endpoints CommunityService calls, doing the work from what it holds: accounts
 * with PBKDF2-hashed passwords, sign-up, password and refresh-token grants that issue access tokens
 * it can expire, logout, the published catalog with PostgREST-style select, filters, order and
 * limit/offset paging, public package downloads, staging uploads, community_uploads rows, and the
 * lifecycle actions reserve, validate (opening the uploaded zip and checking it against its
 * manifest), submit_review, moderation_list and a moderator's approve / request_changes / reject.
 * An approval publishes the package as a repository and artifact of the catalog. Errors come in
 * the shapes CommunityService reads (message, error_description, code).
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace ZenbeRa.Community.StandIn;

/// <summary>
/// Answers HttpClient requests: SendAsync requires an apikey header, then routes under one lock so
/// the dictionaries and lists see one request at a time, and turns a thrown ServiceError into a
/// JSON message and code reply. The apikey value itself is never checked, unlike Supabase, which
/// rejects an unknown key. Access tokens are random hex strings, not JWTs, and expire only through
/// ExpireAccessTokens, never after the reported 3600 seconds. An upload goes in order: reserve its
/// size, stage exactly that many bytes, insert the row, validate, submit with attestation, then a
/// moderator decides.
/// </summary>
public sealed class CommunityStandIn : HttpMessageHandler
{
    private sealed record Account(string Id, string Email, byte[] Salt, byte[] Hash, JsonObject Metadata)
    {
        public bool Moderator { get; set; }
    }

    private sealed class ServiceError(HttpStatusCode status, string message, string code = "") : Exception(message)
    {
        public HttpStatusCode Status { get; } = status;
        public string Code { get; } = code;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _accountsByEmail = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string UserId, bool Expired)> _accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);
    private readonly HashSet<string> _usedRefreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _objects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string UserId, int Size)> _reservations = new(StringComparer.Ordinal);
    private readonly List<JsonObject> _uploads = [];
    private readonly List<JsonObject> _repositories = [];
    private readonly List<JsonObject> _artifacts = [];
    private long _clock;

    /// <summary>How many refresh-token grants were served.</summary>
    public int RefreshGrants { get; private set; }

    /// <summary>Marks every access token issued so far as expired, as time passing would.</summary>
    public void ExpireAccessTokens()
    {
        lock (_lock)
            foreach (var token in _accessTokens.Keys.ToList())
                _accessTokens[token] = (_accessTokens[token].UserId, true);
    }

    /// <summary>Gives an account moderator rights, as an administrator would.</summary>
    public void GrantModerator(string email)
    {
        lock (_lock) _accountsByEmail[email.ToLowerInvariant()].Moderator = true;
    }

    /// <summary>Replaces a stored object's bytes, as a compromised mirror would.</summary>
    public void ReplaceObject(string bucketAndPath, byte[] bytes)
    {
        lock (_lock)
        {
            if (!_objects.ContainsKey(bucketAndPath)) throw new KeyNotFoundException(bucketAndPath);
            _objects[bucketAndPath] = bytes;
        }
    }

    /// <summary>Publishes a package straight into the catalog and returns its artifact id.</summary>
    public string Publish(string ownerId, string title, string slug, string artifactType, byte[] package, string license = "MIT", params string[] tags)
    {
        lock (_lock)
        {
            return PublishCore(ownerId, title, slug, "", artifactType, license, new JsonArray(tags.Select(tag => (JsonNode?)tag).ToArray()), package);
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        try
        {
            if (!request.Headers.Contains("apikey")) throw new ServiceError(HttpStatusCode.Unauthorized, "No API key found in request", "no_api_key");
            lock (_lock) return Route(request, body);
        }
        catch (ServiceError error)
        {
            var payload = new JsonObject { ["message"] = error.Message };
            if (error.Code.Length > 0) payload["code"] = error.Code;
            return Json(error.Status, payload);
        }
    }

    private HttpResponseMessage Route(HttpRequestMessage request, byte[] body)
    {
        var uri = request.RequestUri!;
        var path = uri.AbsolutePath.TrimStart('/');
        var query = HttpUtility.ParseQueryString(uri.Query);
        var method = request.Method.Method;
        switch (method, path)
        {
            case ("POST", "auth/v1/signup"):
                return Json(HttpStatusCode.OK, SignUp(Parse(body)));
            case ("POST", "auth/v1/token"):
                return Json(HttpStatusCode.OK, query["grant_type"] switch
                {
                    "password" => PasswordGrant(Parse(body)),
                    "refresh_token" => RefreshGrant(Parse(body)),
                    _ => throw new ServiceError(HttpStatusCode.BadRequest, "Unsupported grant type", "validation_failed"),
                });
            case ("POST", "auth/v1/logout"):
                Logout(Authenticate(request).Id);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            case ("GET", "rest/v1/community_artifacts"):
                return Json(HttpStatusCode.OK, Catalog(query));
            case ("POST", "rest/v1/community_uploads"):
                return Json(HttpStatusCode.Created, InsertUpload(Authenticate(request), Parse(body), request.Headers.TryGetValues("Prefer", out var prefer) && prefer.Contains("return=representation")));
            case ("POST", "functions/v1/pack-lifecycle"):
                return Json(HttpStatusCode.OK, Lifecycle(Authenticate(request), Parse(body)));
            case ("DELETE", "storage/v1/object/community-staging"):
                var owner = Authenticate(request);
                foreach (var prefix in Parse(body)["prefixes"] as JsonArray ?? [])
                    if (prefix?.ToString() is { } objectPath && objectPath.StartsWith(owner.Id + "/", StringComparison.Ordinal))
                        _objects.Remove("community-staging/" + objectPath);
                return Json(HttpStatusCode.OK, new JsonArray());
        }
        if (method == "GET" && path.StartsWith("storage/v1/object/public/community-releases/", StringComparison.Ordinal))
        {
            var key = Uri.UnescapeDataString(path["storage/v1/object/public/".Length..]);
            if (!_objects.TryGetValue(key, out var bytes)) throw new ServiceError(HttpStatusCode.NotFound, "Object not found", "not_found");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        }
        if (method == "POST" && path.StartsWith("storage/v1/object/community-staging/", StringComparison.Ordinal))
            return Json(HttpStatusCode.OK, StoreStaging(Authenticate(request), Uri.UnescapeDataString(path["storage/v1/object/community-staging/".Length..]), body));
        throw new ServiceError(HttpStatusCode.NotFound, $"No route for {method} /{path}", "not_found");
    }

    // ------------------------------------------------------------------------------------- auth
    private JsonObject SignUp(JsonObject body)
    {
        var email = Text(body, "email").Trim().ToLowerInvariant();
        var password = Text(body, "password");
        if (!email.Contains('@')) throw new ServiceError(HttpStatusCode.BadRequest, "Unable to validate email address: invalid format", "validation_failed");
        if (password.Length < 6) throw new ServiceError(HttpStatusCode.UnprocessableEntity, "Password should be at least 6 characters.", "weak_password");
        if (_accountsByEmail.ContainsKey(email)) throw new ServiceError(HttpStatusCode.UnprocessableEntity, "User already registered", "user_already_exists");
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(Guid.NewGuid().ToString(), email, salt, HashPassword(password, salt), body["data"] as JsonObject is { } data ? (JsonObject)data.DeepClone() : []);
        _accountsByEmail[email] = account;
        return IssueSession(account);
    }

    private JsonObject PasswordGrant(JsonObject body)
    {
        var email = Text(body, "email").Trim().ToLowerInvariant();
        if (!_accountsByEmail.TryGetValue(email, out var account)
            || !CryptographicOperations.FixedTimeEquals(account.Hash, HashPassword(Text(body, "password"), account.Salt)))
            throw new ServiceError(HttpStatusCode.BadRequest, "Invalid login credentials", "invalid_credentials");
        return IssueSession(account);
    }

    /// <summary>A refresh token works once; the grant rotates it.</summary>
    private JsonObject RefreshGrant(JsonObject body)
    {
        var token = Text(body, "refresh_token");
        if (_usedRefreshTokens.Contains(token)) throw new ServiceError(HttpStatusCode.BadRequest, "Invalid Refresh Token: Already Used", "refresh_token_already_used");
        if (!_refreshTokens.Remove(token, out var userId)) throw new ServiceError(HttpStatusCode.BadRequest, "Invalid Refresh Token: Refresh Token Not Found", "refresh_token_not_found");
        _usedRefreshTokens.Add(token);
        RefreshGrants++;
        return IssueSession(_accountsByEmail.Values.Single(account => account.Id == userId));
    }

    private void Logout(string userId)
    {
        foreach (var token in _accessTokens.Where(pair => pair.Value.UserId == userId).Select(pair => pair.Key).ToList()) _accessTokens.Remove(token);
        foreach (var token in _refreshTokens.Where(pair => pair.Value == userId).Select(pair => pair.Key).ToList()) _refreshTokens.Remove(token);
    }

    private JsonObject IssueSession(Account account)
    {
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _accessTokens[access] = (account.Id, false);
        _refreshTokens[refresh] = account.Id;
        return new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "bearer",
            ["expires_in"] = 3600,
            ["refresh_token"] = refresh,
            ["user"] = new JsonObject { ["id"] = account.Id, ["email"] = account.Email, ["user_metadata"] = account.Metadata.DeepClone() },
        };
    }

    private Account Authenticate(HttpRequestMessage request)
    {
        var token = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter ?? "" : "";
        if (!_accessTokens.TryGetValue(token, out var session)) throw new ServiceError(HttpStatusCode.Unauthorized, "Invalid JWT", "bad_jwt");
        if (session.Expired) throw new ServiceError(HttpStatusCode.Unauthorized, "JWT expired", "bad_jwt");
        return _accountsByEmail.Values.Single(account => account.Id == session.UserId);
    }

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    // ---------------------------------------------------------------------------------- catalog
    /// <summary>
    /// community_artifacts with the embedded repository (select "alias:table!inner(columns)"),
    /// eq filters on the artifact and on the embedded repository, order and limit/offset.
    /// </summary>
    private JsonArray Catalog(System.Collections.Specialized.NameValueCollection query)
    {
        var (columns, embedAlias, embedColumns) = ParseSelect(query["select"] ?? "*");
        var rows = new List<JsonObject>();
        foreach (var artifact in _artifacts)
        {
            var repository = _repositories.FirstOrDefault(repo => Text(repo, "id") == Text(artifact, "repository_id"));
            var row = new JsonObject();
            foreach (var column in columns) row[column] = artifact[column]?.DeepClone();
            if (embedAlias is not null)
            {
                var embedded = repository is null ? null : new JsonObject(embedColumns.Select(column => KeyValuePair.Create(column, repository[column]?.DeepClone())));
                row[embedAlias] = embedded;
            }
            var keep = true;
            foreach (string? key in query.Keys)
            {
                if (key is null || key is "select" or "order" or "limit" or "offset") continue;
                var value = query[key]!;
                if (!value.StartsWith("eq.", StringComparison.Ordinal)) throw new ServiceError(HttpStatusCode.BadRequest, "Unsupported filter " + value, "PGRST100");
                var source = key.Contains('.') ? repository : artifact;
                if (source is null || Text(source, key[(key.IndexOf('.') + 1)..]) != value[3..]) keep = false;
            }
            if (keep && (embedAlias is null || repository is not null)) rows.Add(row);
        }
        IOrderedEnumerable<JsonObject>? ordered = null;
        foreach (var term in (query["order"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = term.Split('.');
            Func<JsonObject, string> key = row => Text(row, parts[0]);
            var descending = parts.Length > 1 && parts[1] == "desc";
            ordered = ordered is null
                ? descending ? rows.OrderByDescending(key, StringComparer.Ordinal) : rows.OrderBy(key, StringComparer.Ordinal)
                : descending ? ordered.ThenByDescending(key, StringComparer.Ordinal) : ordered.ThenBy(key, StringComparer.Ordinal);
        }
        var offset = int.TryParse(query["offset"], out var o) ? o : 0;
        var limit = int.TryParse(query["limit"], out var l) ? l : int.MaxValue;
        return new JsonArray((ordered ?? rows.AsEnumerable()).Skip(offset).Take(limit).Select(row => (JsonNode?)row).ToArray());
    }

    private static (List<string> Columns, string? EmbedAlias, List<string> EmbedColumns) ParseSelect(string select)
    {
        var columns = new List<string>();
        string? alias = null;
        var embedded = new List<string>();
        var open = select.IndexOf('(');
        var head = open < 0 ? select : select[..select.LastIndexOf(',', open)];
        columns.AddRange(head.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (open >= 0)
        {
            var embed = select[(select.LastIndexOf(',', open) + 1)..];
            alias = embed[..embed.IndexOf(':')];
            embedded.AddRange(embed[(embed.IndexOf('(') + 1)..embed.LastIndexOf(')')].Split(',', StringSplitOptions.TrimEntries));
        }
        return (columns, alias, embedded);
    }

    private string PublishCore(string ownerId, string title, string slug, string description, string artifactType, string license, JsonArray tags, byte[] package)
    {
        var stamp = DateTimeOffset.UnixEpoch.AddSeconds(1_800_000_000 + ++_clock).ToString("O");
        var repositoryId = Guid.NewGuid().ToString();
        var storagePath = $"{repositoryId}/1.0.0/ZenbeRa.pack";
        var sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        _objects["community-releases/" + storagePath] = package;
        _repositories.Add(new JsonObject
        {
            ["id"] = repositoryId, ["slug"] = slug, ["title"] = title, ["description"] = description,
            ["latest_version"] = "1.0.0", ["package_storage_path"] = storagePath, ["package_sha256"] = sha,
            ["package_size_bytes"] = package.Length, ["visibility"] = "public", ["status"] = "published",
        });
        var artifactId = Guid.NewGuid().ToString();
        _artifacts.Add(new JsonObject
        {
            ["id"] = artifactId, ["owner_id"] = ownerId, ["repository_id"] = repositoryId, ["title"] = title,
            ["description"] = description, ["artifact_type"] = artifactType, ["tags"] = tags.DeepClone(),
            ["license"] = license, ["latest_version"] = "1.0.0", ["sha256"] = sha, ["metadata"] = new JsonObject(),
            ["updated_at"] = stamp, ["status"] = "published",
        });
        return artifactId;
    }

    // ---------------------------------------------------------------------------------- uploads
    private JsonObject StoreStaging(Account user, string objectPath, byte[] body)
    {
        var segments = objectPath.Split('/');
        if (segments.Length != 2 || segments[0] != user.Id || !segments[1].EndsWith(".pack", StringComparison.Ordinal))
            throw new ServiceError(HttpStatusCode.Forbidden, "new row violates row-level security policy", "42501");
        var uploadId = segments[1][..^".pack".Length];
        if (!_reservations.TryGetValue(uploadId, out var reservation) || reservation.UserId != user.Id)
            throw new ServiceError(HttpStatusCode.Forbidden, "No reservation for this upload", "42501");
        if (reservation.Size != body.Length) throw new ServiceError(HttpStatusCode.BadRequest, "The upload size does not match its reservation", "invalid_size");
        var key = "community-staging/" + objectPath;
        if (_objects.ContainsKey(key)) throw new ServiceError(HttpStatusCode.Conflict, "The resource already exists", "Duplicate");
        _objects[key] = body;
        return new JsonObject { ["Key"] = key };
    }

    private JsonNode InsertUpload(Account user, JsonObject row, bool returnRepresentation)
    {
        if (Text(row, "owner_id") != user.Id) throw new ServiceError(HttpStatusCode.Forbidden, "new row violates row-level security policy", "42501");
        if (!_objects.ContainsKey("community-staging/" + Text(row, "storage_path"))) throw new ServiceError(HttpStatusCode.BadRequest, "The staged package does not exist", "23503");
        if (_uploads.Any(upload => Text(upload, "id") == Text(row, "id"))) throw new ServiceError(HttpStatusCode.Conflict, "duplicate key value violates unique constraint", "23505");
        var stored = (JsonObject)row.DeepClone();
        stored["status"] = "uploaded";
        _uploads.Add(stored);
        return returnRepresentation ? new JsonArray(stored.DeepClone()) : new JsonArray();
    }

    private JsonObject Lifecycle(Account user, JsonObject body)
    {
        var action = Text(body, "action");
        var uploadId = Text(body, "upload_id");
        switch (action)
        {
            case "reserve":
                var size = body["size_bytes"]?.GetValue<int>() ?? 0;
                if (size is < 22 or > 204_800) return new JsonObject { ["ok"] = false, ["error"] = "The package must be between 22 bytes and 200 KiB." };
                _reservations[uploadId] = (user.Id, size);
                return new JsonObject { ["ok"] = true, ["upload_id"] = uploadId };
            case "validate":
                return Validate(OwnUpload(user, uploadId));
            case "submit_review":
                var upload = OwnUpload(user, uploadId);
                if (body["attestation"]?.GetValue<bool>() != true) return new JsonObject { ["ok"] = false, ["error"] = "Rights attestation is required." };
                if (Text(upload, "status") != "validated") return new JsonObject { ["ok"] = false, ["error"] = "Only a validated upload can be submitted." };
                upload["status"] = "pending_review";
                return new JsonObject { ["ok"] = true, ["status"] = "pending_review" };
            case "moderation_list":
                RequireModerator(user);
                return new JsonObject { ["ok"] = true, ["uploads"] = new JsonArray(_uploads.Where(u => Text(u, "status") == "pending_review").Select(u => u.DeepClone()).ToArray()) };
            case "approve" or "request_changes" or "reject":
                RequireModerator(user);
                var reviewed = _uploads.FirstOrDefault(u => Text(u, "id") == uploadId && Text(u, "status") == "pending_review")
                    ?? throw new ServiceError(HttpStatusCode.NotFound, "No upload is waiting for review with this id.", "not_found");
                if (action != "approve" && Text(body, "notes").Trim().Length < 5) return new JsonObject { ["ok"] = false, ["error"] = "A review note is required." };
                reviewed["status"] = action switch { "approve" => "published", "request_changes" => "changes_requested", _ => "rejected" };
                reviewed["review_notes"] = Text(body, "notes");
                if (action == "approve")
                    reviewed["artifact_id"] = PublishCore(Text(reviewed, "owner_id"), Text(reviewed, "title"), Text(reviewed, "slug"), Text(reviewed, "description"),
                        Text(reviewed, "artifact_type"), Text(reviewed, "license"), reviewed["tags"] as JsonArray ?? [], _objects["community-staging/" + Text(reviewed, "storage_path")]);
                return new JsonObject { ["ok"] = true, ["status"] = Text(reviewed, "status") };
            default:
                throw new ServiceError(HttpStatusCode.BadRequest, "Unknown action: " + action, "validation_failed");
        }
    }

    private JsonObject OwnUpload(Account user, string uploadId) =>
        _uploads.FirstOrDefault(upload => Text(upload, "id") == uploadId && Text(upload, "owner_id") == user.Id)
            ?? throw new ServiceError(HttpStatusCode.NotFound, "Upload not found.", "not_found");

    private static void RequireModerator(Account user)
    {
        if (!user.Moderator) throw new ServiceError(HttpStatusCode.Forbidden, "Moderator access required.", "forbidden");
    }

    /// <summary>
    /// Opens the staged zip, lists its files with sizes and SHA-256, and checks manifest.json's
    /// checksums; the artifact type is the first kind of record the package holds.
    /// </summary>
    private JsonObject Validate(JsonObject upload)
    {
        var files = new JsonArray();
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        JsonObject? manifest = null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(_objects["community-staging/" + Text(upload, "storage_path")]), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
            {
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var hash = Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
                hashes[entry.FullName] = hash;
                var records = entry.FullName.EndsWith(".jsonl", StringComparison.Ordinal)
                    ? Encoding.UTF8.GetString(buffer.ToArray()).Split('\n').Count(line => line.Trim().Length > 0) : 0;
                files.Add(new JsonObject { ["path"] = entry.FullName, ["size_bytes"] = buffer.Length, ["sha256"] = hash, ["records"] = records });
                if (entry.FullName == "manifest.json") manifest = JsonNode.Parse(buffer.ToArray()) as JsonObject;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            return Reject(upload, "The upload is not a readable .pack archive: " + ex.Message);
        }
        if (manifest is null) return Reject(upload, "manifest.json is missing.");
        foreach (var file in manifest["files"] as JsonArray ?? [])
        {
            var path = Text(file, "path");
            if (!hashes.TryGetValue(path, out var actual) || !string.Equals(actual, Text(file, "sha256"), StringComparison.OrdinalIgnoreCase))
                return Reject(upload, "Manifest checksum failed for " + path + ".");
        }
        var kinds = new (string Folder, string Type)[] { ("knowledge/", "knowledge"), ("flows/", "flow"), ("blocks/", "block"), ("scripts/", "script"), ("plays/", "play") };
        upload["artifact_type"] = kinds.FirstOrDefault(kind => hashes.Keys.Any(path => path.StartsWith(kind.Folder, StringComparison.Ordinal))).Type ?? "knowledge";
        upload["status"] = "validated";
        upload["sha256"] = Convert.ToHexString(SHA256.HashData(_objects["community-staging/" + Text(upload, "storage_path")])).ToLowerInvariant();
        upload["discovered_files"] = files;
        var listed = (manifest["files"] as JsonArray ?? []).Select(file => Text(file, "path")).ToHashSet();
        var preview = new JsonObject
        {
            ["file_count"] = files.Count,
            ["jsonl_record_count"] = files.Sum(file => file!["records"]!.GetValue<int>()),
            ["expanded_size_bytes"] = files.Sum(file => file!["size_bytes"]!.GetValue<long>()),
            ["package_sha256"] = Text(upload, "sha256"),
            ["warnings"] = new JsonArray(hashes.Keys.Where(path => path != "manifest.json" && !listed.Contains(path))
                .Select(path => (JsonNode)(path + " is not listed in the manifest.")).ToArray()),
        };
        return new JsonObject { ["ok"] = true, ["upload"] = upload.DeepClone(), ["preview"] = preview };
    }

    private static JsonObject Reject(JsonObject upload, string error)
    {
        upload["status"] = "rejected";
        return new JsonObject { ["ok"] = false, ["error"] = error };
    }

    // ---------------------------------------------------------------------------------- helpers
    private static JsonObject Parse(byte[] body) =>
        body.Length == 0 ? [] : JsonNode.Parse(body) as JsonObject ?? throw new ServiceError(HttpStatusCode.BadRequest, "The body must be a JSON object", "bad_json");

    private static string Text(JsonNode? node, string key) =>
        node?[key] is JsonValue value ? value.ToString() : "";

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode payload) =>
        new(status) { Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json") };
}
