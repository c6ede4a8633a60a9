/*
 * Covers small service rules that need no backend: the default group read from the user's .env
 * file, the community password policy, and how the update feed compares with the running version.
 * The feed tests swap in an HTTP handler that returns fixed JSON, so no request leaves the
 * process.
 */
using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

public class WorkspaceToolsGroupTests
{
    [Theory]
    [InlineData(null, "main")]
    [InlineData("RAG_DEFAULT_GROUP=\"my stack\"\n", "my stack")]
    [InlineData("RAG_DEFAULT_GROUP=\"first \\u0022quoted\\u0022\"\nOTHER=1\nRAG_DEFAULT_GROUP=second\n", "first \"quoted\"")]
    public void DefaultGroupComesFromTheEnvFile(string? envFile, string expected)
    {
        // TempUserFolders points HOME and related variables at a temp folder, so
        // ReadConfiguredGroup finds the .env file written below or, with no file, falls back to
        // main.
        using var folders = new TempUserFolders();
        if (envFile is not null)
        {
            Directory.CreateDirectory(Path.Combine(folders.Root, ".rag-terminal"));
            File.WriteAllText(Path.Combine(folders.Root, ".rag-terminal", ".env"), envFile);
        }
        Assert.Equal(expected, WorkspaceTools.ReadConfiguredGroup());
    }
}

public class CommunityPasswordPolicyTests
{
    /// <summary>
    /// Length counts characters rather than UTF-16 units: nine characters fail, while the emoji
    /// case is four ASCII characters plus six emoji, ten in all, and passes.
    /// </summary>
    [Theory]
    [InlineData("Abcdefgh1!", true)]
    [InlineData("Abcdefg1!", false)]          // nine characters
    [InlineData("abcdefgh1!", false)]         // no uppercase
    [InlineData("ABCDEFGH1!", false)]         // no lowercase
    [InlineData("Abcdefghi!", false)]         // no digit
    [InlineData("Abcdefghi1", false)]         // no symbol
    [InlineData("Abcd efgh1!", false)]        // whitespace
    [InlineData("Ab1!\U0001F600\U0001F600\U0001F600\U0001F600\U0001F600\U0001F600", true)] // emoji count once each
    public void RulesDecideValidity(string password, bool valid) =>
        Assert.Equal(valid, CommunityPasswordPolicy.IsValid(password));

    [Fact]
    public void ValidateNamesTheRuleThatFailed()
    {
        CommunityPasswordPolicy.Validate("Abcdefgh1!");
        var requirements = Assert.Throws<InvalidOperationException>(() => CommunityPasswordPolicy.Validate("short"));
        Assert.Equal(CommunityPasswordPolicy.Requirements, requirements.Message);
        // Aa1! plus 70 x characters is 74 UTF-8 bytes, over the 72-byte limit, so the length
        // message appears rather than the general requirements.
        var tooLong = Assert.Throws<InvalidOperationException>(() => CommunityPasswordPolicy.Validate("Aa1!" + new string('x', 70)));
        Assert.Equal("Password must fit within 72 UTF-8 bytes.", tooLong.Message);
    }
}

public class AppUpdaterTests
{
    private sealed class FeedHandler(string feed) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(feed, System.Text.Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task TheFeedOffersADownloadOnlyForANewerVersion()
    {
        var current = new Version(1, 0, 0, 0);
        using var newer = new HttpClient(new FeedHandler("""{"version": "v1.2.0", "url": "https://releases.example/ZenbeRa-1.2.0.msix"}"""));
        // A leading v on the version is accepted, and a newer version yields that version together
        // with its download URL.
        Assert.Equal((new Version(1, 2, 0), new Uri("https://releases.example/ZenbeRa-1.2.0.msix")), await AppUpdater.ReadFeedAsync(newer, current));

        using var same = new HttpClient(new FeedHandler("""{"version": "1.0.0.0", "url": "https://releases.example/ZenbeRa-1.0.0.msix"}"""));
        // An equal version gives no download.
        Assert.Null((await AppUpdater.ReadFeedAsync(same, current)).Download);

        using var broken = new HttpClient(new FeedHandler("""{"version": "latest"}"""));
        // A feed without a parseable version is an error rather than a report of no update.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdater.ReadFeedAsync(broken, current));
    }
}
