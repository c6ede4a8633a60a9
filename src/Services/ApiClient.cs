/*
 * The HTTP client of the local Python backend. One instance per backend start (BackendManager
 * makes a new one each time), shared by every page and used from many threads. Paths are relative
 * to the base address and appended as given: callers escape their own segments and queries. Bodies
 * are serialised with System.Text.Json (no naming policy, nulls written) and replies parsed as
 * JSON; an empty body gives an empty object, so callers index results without null checks. There
 * is no timeout of its own, since a chat turn or a Play run may take minutes: callers that bound a
 * call pass a token. A non-success status throws with the backend's own error text.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeRa.Windows.Services;

public sealed class ApiClient
{
    private readonly HttpClient _http;

    public ApiClient(Uri baseAddress)
    {
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan };
    }

    public Task<JsonNode> GetAsync(string path, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, path, null, cancellationToken);

    public Task<JsonNode> PostAsync(string path, object body, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, path, body, cancellationToken);

    /// <summary>DELETE may carry a body, for example the group a record belongs to.</summary>
    public Task<JsonNode> DeleteAsync(string path, object? body = null, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, path, body, cancellationToken);

    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonNode? parsed = null;
        try { if (!string.IsNullOrWhiteSpace(text)) parsed = JsonNode.Parse(text); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (!response.IsSuccessStatusCode)
        {
            // The backend reports failures as {"error": "..."} (FastAPI-style replies use
            // "detail"); a string there is the message, else the status is.
            var message = ReadText(parsed, "error") ?? ReadText(parsed, "detail")
                ?? $"Backend request failed: {(int)response.StatusCode} {response.ReasonPhrase}";
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        return parsed ?? new JsonObject();
    }

    private static string? ReadText(JsonNode? node, string key) =>
        node is JsonObject obj && obj[key] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;
}
