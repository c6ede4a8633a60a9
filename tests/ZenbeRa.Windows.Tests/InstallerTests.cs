using System.Text.Json.Nodes;
using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

[Collection("Backend")]
public class CommunityInstallerTests(StandInBackend backend)
{
    /// <summary>
    /// The first eight hex digits of a new GUID, as in test-1a2b3c4d, keep each test's group apart
    /// from the rest.
    /// </summary>
    private static string NewGroup() => "test-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Sends the group both as group_id and in group_ids and asks for disabled and disconnected
    /// entries, so one helper serves every list tool; it returns the array stored under the given
    /// key.
    /// </summary>
    private async Task<JsonArray> ListAsync(string tool, string key, string group) =>
        (await WorkspaceTools.CallAsync(backend.Client, tool, new { group_id = group, group_ids = new[] { group }, include_disabled = true, include_disconnected = true }))[key]!.AsArray();

    [Fact]
    public async Task AnExportedPackInstallsIntoAnotherStackOnce()
    {
        var client = backend.Client;
        var source = NewGroup();
        var memory = await WorkspaceTools.CallAsync(client, "add_memory", new { content = "Invoices are due on the 5th.", name = "Billing", group_id = source });
        var flow = await WorkspaceTools.CallAsync(client, "save_flow", new { name = "Month end", purpose = "Close the books", procedure = "1. Reconcile", group_id = source });
        await WorkspaceTools.CallAsync(client, "create_block", new { scope = "Finance", summary = "Money matters", group_id = source, knowledge_ids = new[] { memory["episode_id"]!.GetValue<string>() }, flow_ids = new[] { flow["flow_id"]!.GetValue<string>() } });
        await client.PostAsync("community/import/script", new { name = "Totals", description = "Adds up", code = "print(1 + 1)", run_command = "python {script_path}", timeout = 30, group_id = source });
        await client.PostAsync("plays/programs", new { group_id = source, name = "Report", source = "print('report')" });

        var items = await CommunityWorkspaceExporter.LoadAsync(client, source);
        // The exporter offers one item per kind, in this order.
        Assert.Equal(["block", "flow", "knowledge", "play", "script"], items.Select(item => item.Kind));
        var pack = await CommunityWorkspaceExporter.MakePackageAsync("Finance kit", "finance-kit", "Month-end routine", items, client, source);

        var target = NewGroup();
        var summary = await CommunityPackageInstaller.ImportAsync(pack, "finance-kit.pack", client, target);
        Assert.Equal((1, 1, 1, 1, 1), (summary.KnowledgeRecords, summary.Flows, summary.Blocks, summary.Scripts, summary.Plays));

        var installedFlow = Assert.Single(await ListAsync("list_flows", "flows", target))!;
        // Installed Flows start disabled.
        Assert.False(installedFlow["enabled"]!.GetValue<bool>());
        var installedMemory = Assert.Single(await ListAsync("get_episodes", "episodes", target))!;
        var block = Assert.Single(await ListAsync("list_blocks", "blocks", target))!;
        // The target Block points at the newly created memory and Flow ids rather than the source
        // ones, so links are remapped during install.
        Assert.Equal(installedMemory["id"]!.GetValue<string>(), Assert.Single(block["knowledge_ids"]!.AsArray())!.GetValue<string>());
        Assert.Equal(installedFlow["flow_id"]!.GetValue<string>(), Assert.Single(block["flow_ids"]!.AsArray())!.GetValue<string>());
        Assert.Single(await ListAsync("list_scripts", "scripts", target));
        Assert.Single((await client.GetAsync("plays/programs?group_id=" + target))["programs"]!.AsArray());
        // Installed packs are recorded by hash in a registry file under the temp local application
        // data folder, and that record is what makes the second import fail.
        var registry = Path.Combine(backend.Folders.LocalAppData, "RagTerminal", "Community", "installed-packages.json");
        Assert.Contains(summary.PackageHash, File.ReadAllText(registry));

        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => CommunityPackageInstaller.ImportAsync(pack, "finance-kit.pack", client, target));
        Assert.Contains("already installed", again.Message);
    }

    [Theory]
    [InlineData("checksum", "Manifest checksum failed")]
    [InlineData("secret", "Potential credential")]
    [InlineData("size", "between 22 bytes and 200 KiB")]
    public async Task AnUnsafePackIsRefusedBeforeAnythingIsCreated(string fault, string message)
    {
        var group = NewGroup();
        // checksum changes the last hex digit of the manifest hash (a 0 becomes 1, anything else
        // becomes 0); secret puts a credential-like assignment in a Flow; anything else gives
        // 204,801 bytes, one more than 200 KiB (204,800).
        var pack = fault switch
        {
            "checksum" => TestPacks.Build(new Dictionary<string, string> { ["flows/flows.jsonl"] = "{\"name\": \"A\"}\n" }, hash => hash[..^1] + (hash[^1] == '0' ? '1' : '0')),
            "secret" => TestPacks.Build(new Dictionary<string, string> { ["flows/flows.jsonl"] = "{\"name\": \"A\", \"note\": \"api_key = 'sk-abcdefghijklmnopqrstuvwxyz012345'\"}\n" }),
            _ => new byte[204_801],
        };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CommunityPackageInstaller.ImportAsync(pack, "bad.pack", backend.Client, group));
        Assert.Contains(message, error.Message);
        // An empty Flow list in the fresh group shows that no record was created before the
        // refusal.
        Assert.Empty(await ListAsync("list_flows", "flows", group));
    }

    [Fact]
    public async Task AFailurePartWayRollsBackWhatWasCreated()
    {
        var group = NewGroup();
        // The Block depends on itself, which the backend refuses when the links are set: by then
        // the memory, Flow, Script and Block exist and must be removed again.
        var pack = TestPacks.Build(new Dictionary<string, string>
        {
            ["knowledge/knowledge.jsonl"] = "{\"id\": \"k1\", \"text\": \"Backups run nightly.\"}\n",
            ["flows/flows.jsonl"] = "{\"flow_id\": \"f1\", \"name\": \"Restore\", \"procedure\": \"1. Restore\"}\n",
            ["scripts/scripts.jsonl"] = "{\"script_id\": \"s1\", \"name\": \"Check\", \"code\": \"print(1)\"}\n",
            ["blocks/blocks.jsonl"] = "{\"id\": \"b1\", \"scope\": \"Ops\", \"knowledge_ids\": [\"k1\"], \"flow_ids\": [\"f1\"], \"script_ids\": [\"s1\"], \"dependency_block_ids\": [\"b1\"]}\n",
        });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CommunityPackageInstaller.ImportAsync(pack, "ops.pack", backend.Client, group));

        Assert.Contains("cannot link to itself", error.Message);
        // Checking every kind shows that the rollback covered each record made before the failure,
        // not only the Block.
        Assert.Empty(await ListAsync("get_episodes", "episodes", group));
        Assert.Empty(await ListAsync("list_flows", "flows", group));
        Assert.Empty(await ListAsync("list_scripts", "scripts", group));
        Assert.Empty(await ListAsync("list_blocks", "blocks", group));
    }
}
