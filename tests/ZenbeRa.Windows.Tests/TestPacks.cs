/*
 * Builds zip packs in memory. Each given text file is written as UTF-8 and listed in manifest.json
 * with its lower-case hex SHA-256, which a caller can alter through manifestHash to make the
 * checksum check fail. FlowPack wraps one Flow record in a pack.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZenbeRa.Windows.Tests;

/// <summary>Builds .pack archives for tests: the files given plus a manifest of their checksums.</summary>
internal static class TestPacks
{
    public static byte[] Build(IReadOnlyDictionary<string, string> files, Func<string, string>? manifestHash = null)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed; disposing the archive
        // writes the zip directory, so ToArray has to come after this block.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            var manifestFiles = new JsonArray();
            foreach (var (path, text) in files)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                manifestFiles.Add(new JsonObject { ["path"] = path, ["sha256"] = manifestHash?.Invoke(hash) ?? hash });
                Write(zip, path, bytes);
            }
            var manifest = new JsonObject { ["format"] = "zenbera.pack", ["package"] = new JsonObject { ["name"] = "test-pack", ["version"] = "1.0.0" }, ["files"] = manifestFiles };
            Write(zip, "manifest.json", Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        }
        return output.ToArray();
    }

    public static byte[] FlowPack(string name = "Weekly review") =>
        Build(new Dictionary<string, string> { ["flows/flows.jsonl"] = $$"""{"flow_id": "f1", "name": "{{name}}", "purpose": "Review the week", "procedure": "1. Gather notes\n2. Summarise"}""" + "\n" });

    private static void Write(ZipArchive zip, string path, byte[] bytes)
    {
        using var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }
}
