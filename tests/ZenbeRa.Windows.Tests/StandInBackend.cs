using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

/// <summary>
/// The backend stand-in (stubs/backend), set up and started once through BackendManager with the
/// user folders in a temp folder, for every test class of the "Backend" collection.
/// </summary>
public sealed class StandInBackend : IAsyncLifetime
{
    public TempUserFolders Folders { get; } = new();
    public BackendManager Manager { get; } = new();
    public ApiClient Client => Manager.Client ?? throw new InvalidOperationException(Manager.ErrorMessage);

    public static string StubDirectory
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "stubs", "backend");
                if (File.Exists(Path.Combine(candidate, "server.py"))) return candidate;
            }
            throw new DirectoryNotFoundException("stubs/backend not found above the test binaries.");
        }
    }

    public async Task InitializeAsync()
    {
        Folders.Set("RAG_BACKEND_DIR", StubDirectory);
        await Manager.SetupAndStartAsync();
    }

    public Task DisposeAsync()
    {
        Manager.Stop();
        Folders.Dispose();
        return Task.CompletedTask;
    }
}

[CollectionDefinition("Backend")]
public sealed class BackendCollection : ICollectionFixture<StandInBackend>;
