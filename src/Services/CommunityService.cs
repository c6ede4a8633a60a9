/*
 * Talks to the community backend over HTTP to restore, create and end the signed-in session, read
 * the public catalog, download and checksum-verify packages, upload packages for validation and
 * review, and run moderator actions. Requests built by SendAsync get the key, an optional bearer
 * token and JSON parsing, then pass through SendWithRefreshAsync, which on a 401 renews the tokens
 * once under a lock and replays the request. Session state (tokens, email, user id, moderator
 * flag) lives in fields shared by every call and is mirrored to the Windows credential store. A
 * generation counter bumped by sign-in, sign-up and sign-out lets in-flight work notice that the
 * account changed and drop its result instead of overwriting the newer session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenbeRa.Windows.Models;

namespace ZenbeRa.Windows.Services;

/// <summary>
/// Native Windows client for the ZenbeRa Community project.
/// Uses only the project's public URL and publishable key.
/// </summary>
public sealed partial class CommunityService : IDisposable
{
    /// <summary>RAG_COMMUNITY_URL when that environment variable is set (a local server), else the project's address.</summary>
    internal static Uri BaseUri => new(Environment.GetEnvironmentVariable("RAG_COMMUNITY_URL") is { Length: > 0 } url
        ? url : "https://your-project-ref.supabase.co/");
    internal const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    private const string SignupRedirect = "https://community-site.example/";
    /// <summary>
    /// Name of the credential-store entry that holds the serialized session JSON; restore, persist
    /// and clear all use this single entry.
    /// </summary>
    private const string SessionCredentialTarget = "RagTerminal.Community.Session.v1";

    private readonly HttpClient _http;
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// Makes RestoreSessionAsync run its body at most once per instance; later calls only report
    /// IsSignedIn.
    /// </summary>
    private bool _restoreAttempted;
    /// <summary>
    /// True when the current tokens came from a restore or a renewal rather than an interactive
    /// sign-in; while set, the moderator probe and queue refuse to run, so moderator tools need a
    /// fresh password sign-in.
    /// </summary>
    private bool _requiresExplicitModeratorSignIn;
    /// <summary>
    /// Bumped by sign-in, sign-up and sign-out. Async methods capture it before awaiting and treat
    /// a different value afterwards as an account change. Zero means no account action has happened
    /// yet.
    /// </summary>
    private int _sessionGeneration;
    /// <summary>
    /// Serializes token renewal so that several requests failing with 401 at once cause only one
    /// refresh call.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Guards sign-in and sign-up; it is taken with a zero timeout, so a second account action
    /// fails at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _accountLock = new(1, 1);

    public CommunityService(HttpClient? http = null)
    {
        // When no client is supplied, one is created with a 90-second timeout; Dispose disposes
        // whichever client is held, including one passed in.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
    }

    public string? Email { get; private set; }

    public string? UserId { get; private set; }

    public string? SessionNotice { get; private set; }
    public bool IsModerator { get; private set; }
    /// <summary>
    /// Only the access token decides this, so a restored session whose refresh failed transiently
    /// still counts as signed in.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(_accessToken);
    public string AccountLabel => Email ?? "Community account";

    public async Task<bool> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        if (_restoreAttempted)
        {
            return IsSignedIn;
        }

        _restoreAttempted = true;
        var generation = _sessionGeneration;
        // An account action already ran before restore, so the saved credential must not overwrite
        // that newer state.
        if (generation != 0)
        {
            return IsSignedIn;
        }

        string? savedSession;
        try
        {
            if (!WindowsCredentialStore.TryRead(SessionCredentialTarget, out _, out savedSession))
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            SessionNotice = $"Windows could not read the saved Community session. Please sign in again. ({ex.Message})";
            return false;
        }

        try
        {
            var node = JsonNode.Parse(savedSession!);
            _accessToken = GetString(node, "access_token");
            _refreshToken = GetString(node, "refresh_token");
            Email = GetString(node, "email");
            UserId = GetString(node, "user_id");
            // Without a refresh token the saved entry can never be renewed, so it is discarded
            // together with the stored credential.
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                ClearLocalSession(deleteCredential: true);
                return false;
            }

            try
            {
                var body = new JsonObject { ["refresh_token"] = _refreshToken };
                var session = await SendAsync(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token", body, authenticated: false, cancellationToken);
                // The refresh awaited network I/O; if the user signed in or out meanwhile, that
                // newer state wins and the restored tokens are not applied.
                if (generation != _sessionGeneration)
                {
                    return IsSignedIn;
                }
                // interactiveSignIn false marks the session as restored, and AcceptSession also
                // re-saves the renewed tokens to the credential store.
                AcceptSession(session!, requireSession: true, interactiveSignIn: false);
                _requiresExplicitModeratorSignIn = true;
                IsModerator = false;
                SessionNotice = "Community session restored securely. Sign in again if you need moderator tools.";
                return IsSignedIn;
            }
            catch (CommunityRequestException ex) when (ex.InvalidRefreshToken)
            {
                if (generation != _sessionGeneration)
                {
                    return IsSignedIn;
                }
                // The server rejected the refresh token itself, so the saved session is unusable
                // and its credential is deleted.
                ClearLocalSession(deleteCredential: true);
                SessionNotice = "The saved Community session expired. Sign in again to continue.";
                return false;
            }
            catch (Exception ex)
            {
                if (generation != _sessionGeneration)
                {
                    return IsSignedIn;
                }
                // Preserve the saved token through transient network outages. It may still be valid
                // when the user reconnects; authenticated requests renew it on demand.
                SessionNotice = $"The saved Community session could not be refreshed. Sign in again if Community actions fail. ({ex.Message})";
                _requiresExplicitModeratorSignIn = true;
                IsModerator = false;
                return IsSignedIn;
            }
        }
        catch (Exception ex)
        {
            // Reached when the stored text cannot be parsed as JSON; the unreadable entry is
            // deleted so the next launch does not retry it.
            ClearLocalSession(deleteCredential: true);
            SessionNotice = $"The saved Community session is invalid. Please sign in again. ({ex.Message})";
            return false;
        }
    }

    public async Task<IReadOnlyList<CommunityAssetViewModel>> LoadCatalogAsync(CancellationToken cancellationToken = default)
    {
        var assets = new List<CommunityAssetViewModel>();
        var offset = 0;
        const int pageSize = 200;

        while (true)
        {
            // Embeds the parent repository through an inner join, so the server leaves out
            // artifacts without a matching repository instead of returning them with a null
            // repository.
            var select = "select=" + Uri.EscapeDataString(
                "id,owner_id,title,description,artifact_type,tags,license,latest_version,sha256,metadata,updated_at," +
                "repository:community_repositories!inner(id,slug,title,description,latest_version,package_storage_path,package_sha256,package_size_bytes,visibility,status)");
            // Lists only published artifacts in published, public repositories. Sorting by
            // updated_at and then id keeps page boundaries stable when timestamps tie. The request
            // is sent without a bearer token.
            var path = $"rest/v1/community_artifacts?{select}&status=eq.published&repository.status=eq.published&repository.visibility=eq.public&order=updated_at.desc,id.asc&limit={pageSize}&offset={offset}";
            var rows = await SendAsync(HttpMethod.Get, path, null, authenticated: false, cancellationToken) as JsonArray;
            if (rows is null)
            {
                throw new InvalidOperationException("Community catalog returned an unexpected response.");
            }

            foreach (var row in rows.OfType<JsonObject>())
            {
                var repository = row["repository"] as JsonObject;
                if (repository is null)
                {
                    // Rows without a repository object are skipped rather than failing the whole
                    // catalog.
                    continue;
                }

                var tags = row["tags"] as JsonArray;
                var tagsText = tags is null
                    ? string.Empty
                    : string.Join(", ", tags.Select(x => x?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)));
                // The size is read through ToString and parsed, because GetString returns its
                // fallback for JSON numbers. A missing or non-numeric size stays null, which turns
                // off the size checks on download.
                var sizeText = repository["package_size_bytes"]?.ToString();
                long? size = null;
                if (long.TryParse(sizeText, out var parsedSize))
                {
                    size = parsedSize;
                }

                // Prefers the repository's package hash and falls back to the artifact's own
                // sha256 when that is blank.
                var packageHash = GetString(repository, "package_sha256");
                if (string.IsNullOrWhiteSpace(packageHash))
                {
                    packageHash = GetString(row, "sha256");
                }
                // Version falls back from the artifact's latest_version to the repository's, then
                // to a dash; the artifact type is lower-cased for comparison elsewhere.
                assets.Add(new CommunityAssetViewModel
                {
                    Id = GetString(row, "id"),
                    OwnerId = GetString(row, "owner_id"),
                    RepositoryId = GetString(repository, "id"),
                    Title = GetString(row, "title", "Untitled asset"),
                    Description = GetString(row, "description"),
                    ArtifactType = GetString(row, "artifact_type").ToLowerInvariant(),
                    RepositoryTitle = GetString(repository, "title", GetString(row, "title", "Community asset")),
                    RepositorySlug = GetString(repository, "slug"),
                    License = GetString(row, "license", "Unspecified"),
                    Version = GetString(row, "latest_version", GetString(repository, "latest_version", "—")),
                    Sha256 = packageHash,
                    PackagePath = GetString(repository, "package_storage_path"),
                    PackageSizeBytes = size,
                    UpdatedAt = GetString(row, "updated_at"),
                    TagsText = tagsText
                });
            }

            // A short page ends paging. With 200 per page, a first page of 200 rows moves offset
            // to 200 for another request, and a second page of 37 stops. An exact multiple of 200
            // costs one extra request that returns an empty array.
            if (rows.Count < pageSize)
            {
                break;
            }
            offset += rows.Count;
        }

        return assets;
    }

    public async Task<byte[]> DownloadVerifiedPackageAsync(CommunityAssetViewModel asset, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(asset.PackagePath))
        {
            throw new InvalidOperationException("No published package release is attached to this community asset.");
        }
        var segments = asset.PackagePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The path must have exactly three segments, begin with the asset's own repository id and
        // end with one of the two accepted package file names. Segments of '.' or '..' and
        // segments containing a backslash or NUL are refused, so the URL cannot leave the
        // repository's folder; a four-segment path fails.
        if (segments.Length != 3 || segments[0] != asset.RepositoryId || (segments[2] != "ZenbeRa.pack" && segments[2] != "RAGTerminal.pack") || segments.Any(segment => segment == "." || segment == ".." || segment.Contains('\\') || segment.Contains('\0')))
        {
            throw new InvalidOperationException("The published package storage path is invalid.");
        }
        var expected = asset.Sha256.Trim();
        // Requires exactly 64 hex digits of either case, the length of a hex-written SHA-256
        // digest; anything else blocks the install before any download starts.
        if (!Regex.IsMatch(expected, "^[0-9a-fA-F]{64}$"))
        {
            throw new InvalidOperationException("This release has no valid SHA-256 checksum and cannot be installed securely.");
        }
        // The advertised size is checked against the same 22 to 204800 byte window before
        // downloading; a null size skips this check.
        if (asset.PackageSizeBytes is { } advertisedSize && (advertisedSize is < 22 or > 204800))
        {
            throw new InvalidOperationException("The community package exceeds the 200 KiB install limit.");
        }
        var encoded = segments.Select(Uri.EscapeDataString);
        var path = $"storage/v1/object/public/community-releases/{string.Join("/", encoded)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, path));
        request.Headers.TryAddWithoutValidation("apikey", PublishableKey);
        // ResponseHeadersRead lets a failing status be reported before the body is read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Could not retrieve the public package (HTTP {(int)response.StatusCode}). Refresh the Community catalog and try again.", null, response.StatusCode);
        }

        // The body is read fully into memory, then its real length is checked against the window
        // and, when the catalog gave a size, against that exact value.
        var packageData = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (packageData.Length is < 22 or > 204800)
        {
            throw new InvalidOperationException("The published .pack download has an invalid size.");
        }
        if (asset.PackageSizeBytes is { } reportedSize && reportedSize != packageData.Length)
        {
            throw new InvalidOperationException("Downloaded package size does not match the catalog release metadata.");
        }

        var actual = SHA256.HashData(packageData);
        var expectedBytes = Convert.FromHexString(expected);
        // Compares digests in fixed time; FromHexString accepts either letter case, so an
        // upper-case catalog hash still matches.
        if (!CryptographicOperations.FixedTimeEquals(actual, expectedBytes))
        {
            throw new InvalidOperationException("Package SHA-256 verification failed. Nothing was installed.");
        }

        return packageData;
    }


    public async Task<JsonObject> UploadAndValidatePackageAsync(
        byte[] packageData,
        string originalFileName,
        string title,
        string slug,
        string description,
        string license,
        IReadOnlyList<string> tags,
        CancellationToken cancellationToken = default)
    {
        // The staging path is built from UserId, so a session that has no user id is refused too.
        if (!IsSignedIn || string.IsNullOrWhiteSpace(UserId))
        {
            throw new InvalidOperationException("Sign in before sharing workspace items.");
        }
        if (packageData.Length is < 22 or > 204800)
        {
            throw new InvalidOperationException("The generated package must be between 22 bytes and 200 KiB.");
        }
        if (title.Trim().Length is < 2 or > 120)
        {
            throw new InvalidOperationException("Title must be 2–120 characters.");
        }
        // One leading lowercase letter or digit plus 1–80 more characters: 'ab' and 'my-pack.v2'
        // pass, while 'a', '-ab' and 'My' fail. The trimmed text is what gets tested.
        if (!Regex.IsMatch(slug.Trim(), "^[a-z0-9][a-z0-9._-]{1,80}$"))
        {
            throw new InvalidOperationException("Slug must be 2–81 lowercase letters, numbers, dots, underscores or hyphens.");
        }
        if (description.Length > 2000)
        {
            throw new InvalidOperationException("Description must be 2,000 characters or fewer.");
        }
        if (string.IsNullOrWhiteSpace(license))
        {
            throw new InvalidOperationException("Choose a license.");
        }

        // A fresh lowercase GUID serves as the reservation key, the staging file name and the
        // metadata row id, which ties the three steps together.
        var uploadId = Guid.NewGuid().ToString("D").ToLowerInvariant();
        // First step: asks the lifecycle function to reserve an upload of this size; a refusal
        // surfaces as an exception before any bytes are sent.
        await SendAsync(
            HttpMethod.Post,
            "functions/v1/pack-lifecycle",
            new JsonObject
            {
                ["action"] = "reserve",
                ["upload_id"] = uploadId,
                ["size_bytes"] = packageData.Length
            },
            authenticated: true,
            cancellationToken);

        const string bucket = "community-staging";
        // Staging objects sit under the user's id folder; each segment is escaped on its own so
        // the slash stays a separator.
        var storagePath = $"{UserId}/{uploadId}.pack";
        var encodedPath = string.Join("/", storagePath.Split('/').Select(Uri.EscapeDataString));
        using (var storageRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, $"storage/v1/object/{bucket}/{encodedPath}")))
        {
            storageRequest.Headers.TryAddWithoutValidation("apikey", PublishableKey);
            storageRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
            storageRequest.Headers.TryAddWithoutValidation("Cache-Control", "0");
            // x-upsert false makes the storage service refuse to overwrite an object already
            // stored at this path.
            storageRequest.Headers.TryAddWithoutValidation("x-upsert", "false");
            storageRequest.Content = new ByteArrayContent(packageData);
            storageRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Goes through the refresh path so an expired token is renewed and the bytes are sent
            // again once.
            using var storageResponse = await SendWithRefreshAsync(storageRequest, cancellationToken);
            var text = await storageResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!storageResponse.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Community package upload failed (HTTP {(int)storageResponse.StatusCode}): {GetServiceError(text)}", null, storageResponse.StatusCode);
            }
        }

        // Tracks whether the metadata row exists; once it does, a later failure leaves the staged
        // object in place.
        var rowRegistered = false;
        try
        {
            // Tags are trimmed, blanks dropped, duplicates removed ignoring case with the first
            // spelling kept, and the list capped at ten: [' Ai', 'ai', ''] becomes ['Ai'].
            var normalizedTags = tags
                .Select(tag => tag.Trim())
                .Where(tag => tag.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(10)
                .ToArray();
            // The row repeats the reserved id and storage path. File names longer than 255
            // characters are cut to their first 255, and status starts as uploaded.
            var row = new JsonObject
            {
                ["id"] = uploadId,
                ["owner_id"] = UserId,
                ["original_file_name"] = originalFileName.Length > 255 ? originalFileName[..255] : originalFileName,
                ["title"] = title.Trim(),
                ["slug"] = slug.Trim().ToLowerInvariant(),
                ["description"] = description.Trim(),
                ["tags"] = new JsonArray(normalizedTags.Select(tag => JsonValue.Create(tag)).ToArray()),
                ["license"] = license.Trim(),
                ["storage_path"] = storagePath,
                ["size_bytes"] = packageData.Length,
                ["status"] = "uploaded"
            };
            // return=representation asks the REST endpoint to echo the inserted row in an array;
            // an empty array or a row with no id counts as failure.
            var inserted = await SendAsync(HttpMethod.Post, "rest/v1/community_uploads", row, authenticated: true, cancellationToken, prefer: "return=representation") as JsonArray;
            if (inserted?.FirstOrDefault() is not JsonObject insertedRow || string.IsNullOrWhiteSpace(GetString(insertedRow, "id")))
            {
                throw new InvalidOperationException("Upload metadata was not registered by the Community service.");
            }
            rowRegistered = true;

            // Validation is requested with the id that the server echoed back.
            var validation = await SendAsync(
                HttpMethod.Post,
                "functions/v1/pack-lifecycle",
                new JsonObject { ["action"] = "validate", ["upload_id"] = GetString(insertedRow, "id") },
                authenticated: true,
                cancellationToken) as JsonObject;

            if (validation is null)
            {
                throw new InvalidOperationException("Community validation returned an unexpected response.");
            }
            // Only an explicit ok of false is a rejection; a missing or non-boolean ok returns the
            // object to the caller as the validation result.
            if (validation["ok"] is JsonValue okValue && okValue.TryGetValue<bool>(out var ok) && !ok)
            {
                throw new InvalidOperationException(GetString(validation, "error", "The Community service rejected package validation."));
            }

            return validation;
        }
        catch
        {
            // Cleanup covers only failures after the bytes were stored and before the row existed;
            // failures in reservation or in the upload itself happen before this try.
            if (!rowRegistered)
            {
                try
                {
                    // Removal is a DELETE on the bucket that names the object path in a prefixes
                    // list.
                    using var cleanupRequest = new HttpRequestMessage(HttpMethod.Delete, new Uri(BaseUri, $"storage/v1/object/{bucket}"));
                    cleanupRequest.Headers.TryAddWithoutValidation("apikey", PublishableKey);
                    cleanupRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
                    cleanupRequest.Content = new StringContent(
                        new JsonObject { ["prefixes"] = new JsonArray(storagePath) }.ToJsonString(),
                        Encoding.UTF8,
                        "application/json");
                    // Cleanup uses its own 15-second timeout instead of the caller's token, so it
                    // still runs when the failure was a cancellation.
                    using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    using var _ = await SendWithRefreshAsync(cleanupRequest, cleanupTimeout.Token);
                }
                catch
                {
                    // Keep the staging object.
                }
            }

            // Rethrows the original failure whatever happened during cleanup.
            throw;
        }
    }

    public async Task<JsonNode> SubmitForReviewAsync(
        string uploadId,
        bool rightsAttested,
        CancellationToken cancellationToken = default)
    {
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Sign in before submitting a Community package.");
        }
        // Submission needs explicit confirmation; the request then always sends attestation as
        // true.
        if (!rightsAttested)
        {
            throw new InvalidOperationException("Confirm that you have the right to share this content under the selected license.");
        }

        var response = await SendAsync(
            HttpMethod.Post,
            "functions/v1/pack-lifecycle",
            new JsonObject { ["action"] = "submit_review", ["upload_id"] = uploadId, ["attestation"] = true },
            authenticated: true,
            cancellationToken);

        // As elsewhere, only an explicit ok of false becomes an error, using the server's error
        // text when present.
        if (response!["ok"] is JsonValue value && value.TryGetValue<bool>(out var submitted) && !submitted)
        {
            throw new InvalidOperationException(GetString(response, "error", "The Community service could not submit this package."));
        }

        return response;
    }

    /// <summary>
    /// Picks the first string among message, error_description, msg and error, else the raw text;
    /// text that is not JSON is returned as is, or a generic message when blank.
    /// </summary>
    private static string GetServiceError(string text)
    {
        try
        {
            var node = JsonNode.Parse(text);
            return GetString(node, "message", GetString(node, "error_description", GetString(node, "msg", GetString(node, "error", text))));
        }
        catch
        {
            return string.IsNullOrWhiteSpace(text) ? "Unknown server error." : text;
        }
    }

    public async Task SignInAsync(string email, string password, CancellationToken cancellationToken = default, string? captchaToken = null)
    {
        if (!await _accountLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("An account action is already in progress.");
        }
        // Incrementing the generation before the request makes any restore, renewal or logout
        // notice still in flight discard its result.
        var generation = Interlocked.Increment(ref _sessionGeneration);
        try
        {
            // The email is trimmed and lower-cased, and the captcha token is sent as an empty
            // string when none is given.
            var body = new JsonObject
            {
                ["email"] = email.Trim().ToLowerInvariant(),
                ["password"] = password,
                ["gotrue_meta_security"] = new JsonObject { ["captcha_token"] = captchaToken ?? "" }
            };
            var session = await SendAsync(HttpMethod.Post, "auth/v1/token?grant_type=password", body, authenticated: false, cancellationToken);
            // A sign-out during the request bumps the generation, and this sign-in then ends
            // without touching state.
            if (generation != _sessionGeneration)
            {
                throw new OperationCanceledException("The account action was cancelled.");
            }
            // Requires both tokens. The moderator probe that follows turns its own failures into
            // false instead of throwing.
            AcceptSession(session!, requireSession: true);
            await ProbeModeratorAccessAsync(cancellationToken);
        }
        finally
        {
            _accountLock.Release();
        }
    }

    public async Task<bool> SignUpAsync(string email, string password, string username, string displayName, CancellationToken cancellationToken = default, string? captchaToken = null)
    {
        if (!await _accountLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("An account action is already in progress.");
        }
        try
        {
        // Refused while signed in, so sign-up cannot replace an active session.
        if (IsSignedIn)
        {
            throw new InvalidOperationException("Sign out before creating another account.");
        }
        // The password goes through CommunityPasswordPolicy.Validate first; the trimmed username
        // must be 3–32 ASCII letters, digits, underscores or hyphens.
        CommunityPasswordPolicy.Validate(password);
        if (!Regex.IsMatch(username.Trim(), "^[a-zA-Z0-9_-]{3,32}$"))
        {
            throw new InvalidOperationException("Username must be 3–32 letters, numbers, underscores or hyphens.");
        }
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 80)
        {
            throw new InvalidOperationException("Enter a display name up to 80 characters.");
        }
        // The generation is bumped only after all local checks pass.
        var generation = Interlocked.Increment(ref _sessionGeneration);
        var body = new JsonObject
        {
            ["email"] = email.Trim().ToLowerInvariant(),
            ["password"] = password,
            ["data"] = new JsonObject
            {
                ["username"] = username.Trim(),
                ["display_name"] = displayName.Trim()
            }
        };
        var redirect = "auth/v1/signup?redirect_to=" + Uri.EscapeDataString(SignupRedirect);
        body["gotrue_meta_security"] = new JsonObject { ["captcha_token"] = captchaToken ?? "" };
        var response = await SendAsync(HttpMethod.Post, redirect, body, false, cancellationToken);
        if (generation != _sessionGeneration)
        {
            throw new OperationCanceledException("The account action was cancelled.");
        }
        // requireSession false accepts a reply without tokens, meaning the account awaits email
        // confirmation and the client stays signed out; the method returns true only when tokens
        // arrived.
        AcceptSession(response!, requireSession: false);
        if (IsSignedIn)
        {
            await ProbeModeratorAccessAsync(cancellationToken);
        }
        return IsSignedIn;
        }
        finally
        {
            _accountLock.Release();
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // The token is captured before the local session is wiped, because the logout call still
        // needs it.
        var token = _accessToken;
        var generation = Interlocked.Increment(ref _sessionGeneration);
        SessionNotice = null;
        // Local state and the saved credential are cleared first, so the app is signed out even
        // when the server call fails or hangs.
        ClearLocalSession(deleteCredential: true);

        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, "auth/v1/logout"));
                request.Headers.TryAddWithoutValidation("apikey", PublishableKey);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Sent straight on the client rather than through the refresh path, so a 401 here
                // never triggers a renewal.
                using var response = await _http.SendAsync(request, cancellationToken);
                // The notice is added only if no new account action started in the meantime.
                if (!response.IsSuccessStatusCode && generation == _sessionGeneration)
                {
                    SessionNotice = (SessionNotice ?? "Signed out locally.") + " Server logout could not be confirmed.";
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Local sign-out still succeeds; this only reports that server logout was not confirmed.
                if (generation == _sessionGeneration)
                {
                    SessionNotice = (SessionNotice ?? "Signed out locally.") + " Server logout could not be confirmed.";
                }
            }
        }
    }

    private void AcceptSession(JsonNode response, bool requireSession, bool interactiveSignIn = true)
    {
        // When the reply has no user object, the reply itself is read as the user.
        var user = response["user"] as JsonObject ?? response as JsonObject;
        var accessToken = GetString(response, "access_token");
        var refreshToken = GetString(response, "refresh_token");
        var email = GetString(user, "email");
        var userId = GetString(user, "id");

        // A session needs both tokens and a user id; accepting it replaces every identity field,
        // resets the moderator flag and saves to the credential store.
        if (!string.IsNullOrWhiteSpace(accessToken) && !string.IsNullOrWhiteSpace(refreshToken))
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException("Community session returned no user ID.");
            }
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            Email = string.IsNullOrWhiteSpace(email) ? null : email;
            UserId = userId;
            // Restore and renewal pass interactiveSignIn as false, which keeps moderator tools
            // locked until the next password sign-in.
            _requiresExplicitModeratorSignIn = !interactiveSignIn;
            IsModerator = false;
            PersistSession();
            return;
        }

        if (requireSession)
        {
            throw new InvalidOperationException("Sign-in returned no valid session. Check your email and password.");
        }

        // Supabase email confirmation returns a user without a token. Leave the local session signed out.
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("Account creation returned an unexpected response.");
        }
        // A created user without tokens also wipes any leftover local session and saved
        // credential.
        ClearLocalSession(deleteCredential: true);
    }

    private void PersistSession()
    {
        if (string.IsNullOrWhiteSpace(_accessToken) || string.IsNullOrWhiteSpace(_refreshToken))
        {
            return;
        }
        try
        {
            var session = new JsonObject
            {
                ["access_token"] = _accessToken,
                ["refresh_token"] = _refreshToken,
                ["email"] = Email,
                ["user_id"] = UserId
            };
            // The email is used as the credential's user name, with a fixed label when it is
            // unknown.
            WindowsCredentialStore.Write(
                SessionCredentialTarget,
                Email ?? "ZenbeRa Community",
                session.ToJsonString());
            // A successful save clears any earlier warning.
            SessionNotice = null;
        }
        catch (Exception ex)
        {
            SessionNotice = $"Signed in for this launch, but Windows could not persist the session securely. It will not survive closing the app. ({ex.Message})";
        }
    }

    /// <summary>
    /// Resets every identity field, including the restore-only moderator lock; every caller passes
    /// true, so the saved credential is deleted as well.
    /// </summary>
    private void ClearLocalSession(bool deleteCredential)
    {
        _accessToken = null;
        _refreshToken = null;
        Email = null;
        UserId = null;
        IsModerator = false;
        _requiresExplicitModeratorSignIn = false;
        if (deleteCredential)
        {
            try
            {
                WindowsCredentialStore.Delete(SessionCredentialTarget);
            }
            catch (Exception ex)
            {
                SessionNotice = $"Signed out, but Windows could not remove the saved session: {ex.Message}";
            }
        }
    }

    public async Task<bool> ProbeModeratorAccessAsync(CancellationToken cancellationToken = default)
    {
        var generation = _sessionGeneration;
        // Cleared first, so a skipped or failed probe leaves the flag false.
        IsModerator = false;
        if (!IsSignedIn || _requiresExplicitModeratorSignIn)
        {
            return false;
        }
        try
        {
            // The probe ends after 12 seconds or when the caller cancels, whichever comes first.
            using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            probeTimeout.CancelAfter(TimeSpan.FromSeconds(12));
            var response = await SendAsync(
                HttpMethod.Post,
                "functions/v1/pack-lifecycle",
                new JsonObject { ["action"] = "moderation_list" },
                authenticated: true,
                probeTimeout.Token) as JsonObject;
            if (response?["ok"] is JsonValue value && value.TryGetValue<bool>(out var ok) && !ok)
            {
                return false;
            }
            if (generation == _sessionGeneration && !_requiresExplicitModeratorSignIn)
            {
                // Moderator status is inferred from the moderation list succeeding with an uploads
                // array. It is written only while the session is unchanged and still interactive.
                IsModerator = response?["uploads"] is JsonArray;
            }
        }
        catch
        {
            // Timeouts, network errors and HTTP failures all count as not a moderator.
            if (generation == _sessionGeneration)
            {
                IsModerator = false;
            }
        }

        return IsModerator;
    }

    public async Task<IReadOnlyList<JsonObject>> LoadModerationQueueAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Sign in to Community first.");
        }
        if (_requiresExplicitModeratorSignIn)
        {
            throw new InvalidOperationException("Sign in again to access moderator tools after restoring a saved session.");
        }
        // A cached true skips the probe; otherwise one probe decides, so the list endpoint is
        // called twice on the first load.
        if (!IsModerator && !await ProbeModeratorAccessAsync(cancellationToken))
        {
            throw new InvalidOperationException("This Community account does not have moderator access.");
        }
        var response = await SendAsync(
            HttpMethod.Post,
            "functions/v1/pack-lifecycle",
            new JsonObject { ["action"] = "moderation_list" },
            authenticated: true,
            cancellationToken);
        if (response!["ok"] is JsonValue value && value.TryGetValue<bool>(out var success) && !success)
        {
            throw new InvalidOperationException(GetString(response, "error", "Could not load the moderation queue."));
        }
        if (response["uploads"] is not JsonArray uploads)
        {
            return Array.Empty<JsonObject>();
        }
        // Each upload is deep-cloned so the returned objects have no parent and stand apart from
        // the response tree; entries that are not objects are dropped.
        return uploads.OfType<JsonObject>().Select(upload => (JsonObject)upload.DeepClone()).ToArray();
    }

    public async Task DecideReviewAsync(string uploadId, string action, string notes = "", CancellationToken cancellationToken = default)
    {
        // Relies on the flag from an earlier probe; no probe runs here.
        if (!IsModerator)
        {
            throw new InvalidOperationException("Moderator access is required for review decisions.");
        }
        if (action is not ("approve" or "request_changes" or "reject"))
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }
        // Approval needs no note, while request_changes and reject need at least five characters
        // after trimming, so '  ok  ' is refused.
        if (action != "approve" && notes.Trim().Length < 5)
        {
            throw new InvalidOperationException("Add a review note of at least five characters.");
        }
        var body = new JsonObject
        {
            ["action"] = action,
            ["upload_id"] = uploadId
        };
        // Notes are sent only with non-approval actions.
        if (action != "approve")
        {
            body["notes"] = notes.Trim();
        }
        var response = await SendAsync(
            HttpMethod.Post,
            "functions/v1/pack-lifecycle",
            body,
            authenticated: true,
            cancellationToken);
        if (response?["ok"] is JsonValue value && value.TryGetValue<bool>(out var success) && !success)
        {
            throw new InvalidOperationException(GetString(response, "error", "The moderation decision was rejected."));
        }
    }
    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body, bool authenticated, CancellationToken cancellationToken, string? prefer = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(BaseUri, path));
        request.Headers.TryAddWithoutValidation("apikey", PublishableKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A bearer token is attached only when one exists; with none, an authenticated request
        // still goes out carrying only the key.
        if (authenticated && !string.IsNullOrWhiteSpace(_accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }
        if (!string.IsNullOrWhiteSpace(prefer))
        {
            request.Headers.TryAddWithoutValidation("Prefer", prefer);
        }
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        // SendWithRefreshAsync may renew the tokens and replay this request once after a 401.
        using var response = await SendWithRefreshAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty or non-JSON body leaves parsed null, and a successful empty reply then becomes
        // an empty JsonObject.
        JsonNode? parsed = null;
        try
        {
            parsed = JsonNode.Parse(text);
        }
        catch
        {
            // Non-JSON errors are reported below.
        }

        if (!response.IsSuccessStatusCode)
        {
            // Error text comes from the first of message, error_description, msg and error, then
            // the raw body.
            var message = GetString(parsed, "message", GetString(parsed, "error_description", GetString(parsed, "msg", GetString(parsed, "error", text))));
            // Email rate-limit errors are matched by their text and raised as
            // InvalidOperationException instead of CommunityRequestException, so the
            // InvalidRefreshToken filters never see them.
            if (message.Contains("email rate limit exceeded", StringComparison.OrdinalIgnoreCase) || message.Contains("over_email_send_rate_limit", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Supabase temporarily rate-limited confirmation emails. Check your inbox and spam folder, or wait before trying again.");
            }
            // The service's code field is passed along with the status code.
            throw new CommunityRequestException($"Community request failed (HTTP {(int)response.StatusCode}): {message}", response.StatusCode, GetString(parsed, "code", ""));
        }

        return parsed ?? new JsonObject();
    }

    private async Task<HttpResponseMessage> SendWithRefreshAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var generation = _sessionGeneration;
        // The token this request carried; comparing it with the current token later shows whether
        // another task already renewed.
        var oldToken = request.Headers.Authorization?.Parameter;
        var response = await _http.SendAsync(request, cancellationToken);
        // Only a 401 on a request with a bearer token, sent to the service's own host and outside
        // the auth endpoints, leads to renewal. Everything else, including a 401 from the token
        // endpoint, goes back to the caller unread.
        if (response.StatusCode != HttpStatusCode.Unauthorized
            || string.IsNullOrWhiteSpace(oldToken)
            || request.RequestUri?.Host != BaseUri.Host
            || request.RequestUri.AbsolutePath.StartsWith("/auth/v1/", StringComparison.Ordinal))
        {
            return response;
        }
        // The 401 response is disposed because the caller will receive the replay's response
        // instead.
        response.Dispose();

        // Concurrent requests that all got 401 queue here; the first renews and the rest find a
        // changed token and go straight to the replay.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            if (generation != _sessionGeneration || !IsSignedIn)
            {
                throw new OperationCanceledException("The account changed during the request.");
            }
            // Another task may have renewed while this one waited.
            if (_accessToken == oldToken)
            {
                var refreshToken = _refreshToken;
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    throw new InvalidOperationException("Sign in again to continue.");
                }
                JsonNode? session;
                try
                {
                    // The refresh call has no bearer token and targets an auth path, so it never
                    // recurses into another renewal.
                    session = await SendAsync(
                        HttpMethod.Post,
                        "auth/v1/token?grant_type=refresh_token",
                        new JsonObject { ["refresh_token"] = refreshToken },
                        authenticated: false,
                        cancellationToken);
                }
                catch (CommunityRequestException ex) when (ex.InvalidRefreshToken)
                {
                    // The session is wiped only if it is still the one whose refresh token was
                    // rejected.
                    if (generation == _sessionGeneration)
                    {
                        ClearLocalSession(deleteCredential: true);
                    }
                    throw;
                }
                if (generation != _sessionGeneration)
                {
                    throw new OperationCanceledException("The account changed during renewal.");
                }
                // Renewal must not switch identity: the returned user id has to match the current
                // one.
                if (GetString(session!["user"], "id") != UserId)
                {
                    throw new InvalidOperationException("Session renewal returned a different account. Sign in again.");
                }
                // Accepting as non-interactive saves the new tokens and locks moderator tools
                // until a password sign-in.
                AcceptSession(session, requireSession: true, interactiveSignIn: false);
            }
        }
        finally
        {
            _refreshLock.Release();
        }
        if (generation != _sessionGeneration || !IsSignedIn)
        {
            throw new OperationCanceledException("The account changed during the request.");
        }

        // HttpClient refuses to send the same request message twice, so a copy is built with the
        // same method, URI and headers plus the new bearer token.
        using var retry = new HttpRequestMessage(request.Method, request.RequestUri);
        foreach (var header in request.Headers)
        {
            if (!header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        if (request.Content is not null)
        {
            // The body is buffered into bytes and its content headers copied, so JSON and binary
            // uploads replay unchanged.
            retry.Content = new ByteArrayContent(await request.Content.ReadAsByteArrayAsync(cancellationToken));
            foreach (var header in request.Content.Headers)
            {
                retry.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        // Checked again because buffering the body awaited, and the account may have changed
        // meanwhile.
        if (generation != _sessionGeneration || !IsSignedIn)
        {
            throw new OperationCanceledException("The account changed during the request.");
        }
        // The replay's response is returned as is; a second 401 is not retried.
        return await _http.SendAsync(retry, cancellationToken);
    }

    /// <summary>
    /// Returns the fallback for a null node, a missing key, a JSON null, or a value that is not a
    /// string, since GetValue throws for numbers and booleans and the catch absorbs it;
    /// "size_bytes": 42 yields the fallback, not "42".
    /// </summary>
    private static string GetString(JsonNode? node, string key, string fallback = "")
    {
        try
        {
            return node?[key]?.GetValue<string>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private sealed partial class CommunityRequestException : HttpRequestException
    {
        /// <summary>
        /// The error code from the service reply, tested by InvalidRefreshToken.
        /// </summary>
        private string? _code;

        public CommunityRequestException(string message, HttpStatusCode statusCode, string code)
            : base(message, null, statusCode)
        {
            _code = code;
        }

        public bool InvalidRefreshToken
        {
            get
            {
                // Only 400 and 401 can mean a dead refresh token; then the code must equal one of
                // the listed markers or the message must contain 'invalid refresh token' in any
                // case. A 500 with the same text returns false, so callers keep the session.
                if (StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                {
                    string[] markers = ["refresh_token_not_found", "refresh_token_already_used", "invalid_grant", "session_not_found", "user_not_found", "user_banned"];
                    return markers.Contains(_code, StringComparer.Ordinal)
                           || Message.Contains("invalid refresh token", StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }
    }

    public void Dispose()
    {
        // Disposes the HttpClient, including one supplied to the constructor.
        _http.Dispose();
    }
}
