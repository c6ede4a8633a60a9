using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

public class WorkspaceToolsGroupTests
{
    [Theory]
    [InlineData(null, "main")]
    [InlineData("RAG_DEFAULT_GROUP=\"my stack\"\n", "my stack")]
    [InlineData("RAG_DEFAULT_GROUP=first\nOTHER=1\nRAG_DEFAULT_GROUP=\"second \\u0022quoted\\u0022\"\n", "second \"quoted\"")]
    public void DefaultGroupComesFromTheEnvFile(string? envFile, string expected)
    {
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
        var tooLong = Assert.Throws<InvalidOperationException>(() => CommunityPasswordPolicy.Validate("Aa1!" + new string('x', 70)));
        Assert.Equal("Password must fit within 72 UTF-8 bytes.", tooLong.Message);
    }
}
