// Tests that point HOME and the local application data folder at temp folders change the whole
// process's environment, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeRa.Windows.Tests;

/// <summary>A temp folder used as the user's home and local application data for one test.</summary>
public sealed class TempUserFolders : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public TempUserFolders()
    {
        Root = Directory.CreateTempSubdirectory("zenbera-tests-").FullName;
        Set("HOME", Root);
        Set("USERPROFILE", Root);
        Set("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Set("LOCALAPPDATA", Path.Combine(Root, "local"));
        // GetFolderPath gives "" for a folder that does not exist.
        Directory.CreateDirectory(Path.Combine(Root, "local"));
    }

    public string Root { get; }

    public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public void Set(string name, string? value)
    {
        if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
