/*
 * The tunnel settings typed in Settings, kept on this machine so they survive an offline backend
 * and an app update: executable, tunnel_id and organization_id in tunnel-settings.json under
 * %LOCALAPPDATA%\RagTerminal, and the runtime API key, while it has not yet reached the backend,
 * in the Windows credential store. Pending marks values the backend has not accepted yet; once it
 * has, the key lives only in the backend and the local copy is deleted.
 */
using System.Text.Json;

namespace ZenbeRa.Windows.Services;

internal sealed class TunnelSettingsDraft
{
    private const string ApiKeyKey = "api_key";
    private const string ApiKeyCredentialTarget = "RagTerminal.Tunnel.ApiKey.v1";

    private TunnelSettingsDraft(IReadOnlyDictionary<string, string> settings, bool pending)
    {
        Settings = settings;
        Pending = pending;
    }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RagTerminal", "tunnel-settings.json");

    /// <summary>The saved values without the API key.</summary>
    public IReadOnlyDictionary<string, string> Settings { get; }

    public bool Pending { get; }

    /// <summary>The values to send: the settings plus the stored API key of a pending draft.</summary>
    public IReadOnlyDictionary<string, string> Payload()
    {
        var payload = new Dictionary<string, string>(Settings, StringComparer.Ordinal);
        if (Pending && WindowsCredentialStore.TryRead(ApiKeyCredentialTarget, out _, out var key) && !string.IsNullOrEmpty(key))
            payload[ApiKeyKey] = key;
        return payload;
    }

    /// <summary>Null when nothing was saved yet.</summary>
    public static TunnelSettingsDraft? Load()
    {
        if (!File.Exists(FilePath)) return null;
        var stored = JsonSerializer.Deserialize<StoredDraft>(File.ReadAllText(FilePath));
        return stored is null ? null : new TunnelSettingsDraft(stored.Settings ?? [], stored.Pending);
    }

    public static void Save(IReadOnlyDictionary<string, string> values, bool pending = true)
    {
        var settings = values.Where(pair => pair.Key != ApiKeyKey).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        if (pending && values.TryGetValue(ApiKeyKey, out var key) && !string.IsNullOrEmpty(key))
            WindowsCredentialStore.Write(ApiKeyCredentialTarget, "ZenbeRa Tunnel", key);
        else if (!pending)
            WindowsCredentialStore.Delete(ApiKeyCredentialTarget);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new StoredDraft { Settings = settings, Pending = pending }));
    }

    private sealed class StoredDraft
    {
        public Dictionary<string, string>? Settings { get; set; }
        public bool Pending { get; set; }
    }
}
