using System.Diagnostics;
using System.Net;
using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

[Collection("Backend")]
public class BackendManagerTests(StandInBackend backend)
{
    [Fact]
    public async Task SetupStartsTheBackendAndRestartAndStopControlIt()
    {
        Assert.Equal(BackendState.Running, backend.Manager.State);
        var status = await backend.Client.GetAsync("status");
        Assert.Equal("stand-in", status["version"]!.GetValue<string>());
        // SubscribeToLogs returns the log backlog so far as one string, so a late subscriber still
        // sees the environment setup and listening lines written during fixture setup.
        var backlog = backend.Manager.SubscribeToLogs(_ => { });
        Assert.Contains("Creating the Python environment", backlog);
        Assert.Contains("Backend stand-in listening", backlog);

        // A second manager on the same installed environment starts, restarts and stops its own.
        var manager = new BackendManager();
        var lines = new List<string>();
        var states = new List<BackendState>();
        manager.StateChanged += (_, _) => states.Add(manager.State);
        // A manager that has not been initialised has no backlog, so every later line reaches the
        // callback; the list is locked on both write and read because the callback is not assumed
        // to run on the test thread.
        Assert.Equal("", manager.SubscribeToLogs(line => { lock (lines) lines.Add(line); }));
        await manager.InitializeAsync();
        Assert.Equal(BackendState.Running, manager.State);
        var first = manager.Client!;

        await manager.RestartAsync();
        Assert.Equal(BackendState.Running, manager.State);
        Assert.NotSame(first, manager.Client);
        await manager.Client!.GetAsync("status");
        // After a restart the old client no longer reaches a live server, so a request through it
        // fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => first.GetAsync("status"));
        // Each start raises StateChanged twice, Starting then Running, so one initialise plus one
        // restart gives four entries.
        Assert.Equal([BackendState.Starting, BackendState.Running, BackendState.Starting, BackendState.Running], states);
        lock (lines) Assert.Equal(2, lines.Count(line => line.StartsWith("Backend stand-in listening", StringComparison.Ordinal)));

        var last = manager.Client;
        manager.Stop();
        Assert.Null(manager.Client);
        Assert.NotEqual(BackendState.Running, manager.State);
        await Assert.ThrowsAsync<HttpRequestException>(() => last.GetAsync("status"));
    }

    [Fact]
    public async Task ABackendThatExitsAtOnceEndsInFailed()
    {
        var folder = Directory.CreateTempSubdirectory("zenbera-failing-backend-").FullName;
        File.WriteAllText(Path.Combine(folder, "requirements.txt"), "");
        File.WriteAllText(Path.Combine(folder, "server.py"), "import sys\nprint('cannot start')\nsys.exit(3)\n");
        // Pointing the backend folder at an empty requirements file and a script that prints and
        // exits with code 3 makes the start fail, with that output kept in the log backlog.
        backend.Folders.Set("RAG_BACKEND_DIR", folder);
        try
        {
            var manager = new BackendManager();
            await manager.InitializeAsync();
            Assert.Equal(BackendState.Failed, manager.State);
            Assert.Null(manager.Client);
            Assert.Contains("exited with code 3", manager.ErrorMessage);
            Assert.Contains("cannot start", manager.SubscribeToLogs(_ => { }));
        }
        finally
        {
            backend.Folders.Set("RAG_BACKEND_DIR", StandInBackend.StubDirectory);
            Directory.Delete(folder, recursive: true);
        }
    }
}

[Collection("Backend")]
public class ApiClientTests(StandInBackend backend)
{
    [Fact]
    public async Task AnHttpErrorCarriesTheBackendsErrorText()
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => backend.Client.DeleteAsync("chats/no-such-chat"));
        Assert.Equal("Chat not found.", error.Message);
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public async Task AToolErrorComesBackAsItsReply()
    {
        var reply = await WorkspaceTools.CallAsync(backend.Client, "read_script", new { script_id = "missing", group_id = "main" });
        Assert.Equal("Script not found.", reply["error"]!.GetValue<string>());
    }
}
