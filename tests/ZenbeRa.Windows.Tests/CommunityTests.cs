using ZenbeRa.Community.StandIn;
using ZenbeRa.Windows.Services;
using Xunit;

namespace ZenbeRa.Windows.Tests;

public class CommunityServiceTests
{
    private const string Password = "Str0ng!Passw0rd";
    private readonly CommunityStandIn _server = new();

    private CommunityService NewService() => new(new HttpClient(_server, disposeHandler: false));

    [Fact]
    public async Task SignUpSignOutAndSignInAgain()
    {
        using var service = NewService();
        Assert.True(await service.SignUpAsync("Ada@Example.com", Password, "ada", "Ada Lovelace"));
        Assert.True(service.IsSignedIn);
        // The email is stored lower-cased, which is the form the later sign-in uses.
        Assert.Equal("ada@example.com", service.Email);
        var userId = service.UserId;

        await service.SignOutAsync();
        Assert.False(service.IsSignedIn);
        Assert.Null(service.UserId);

        using var again = NewService();
        await again.SignInAsync("ada@example.com", Password);
        Assert.Equal(userId, again.UserId);
        Assert.False(again.IsModerator);
    }

    [Fact]
    public async Task AccountAndValidationErrorsReachTheCaller()
    {
        using var service = NewService();
        await service.SignUpAsync("bob@example.com", Password, "bob", "Bob");
        await service.SignOutAsync();

        var wrong = await Assert.ThrowsAnyAsync<HttpRequestException>(() => service.SignInAsync("bob@example.com", "Wr0ng!Password"));
        Assert.Contains("Invalid login credentials", wrong.Message);
        // A second sign-up with an existing email fails even with a new username, and the failed
        // attempt leaves the service signed out.
        var duplicate = await Assert.ThrowsAnyAsync<HttpRequestException>(() => service.SignUpAsync("bob@example.com", Password, "bob2", "Bob"));
        Assert.Contains("User already registered", duplicate.Message);
        Assert.False(service.IsSignedIn);

        await service.SignInAsync("bob@example.com", Password);
        // The hash mapper swaps each file's real checksum for another string of the same length,
        // so the manifest no longer matches its file and validation refuses the upload.
        var broken = TestPacks.Build(new Dictionary<string, string> { ["flows/flows.jsonl"] = "{\"name\": \"x\"}\n" }, hash => new string('0', hash.Length));
        var rejected = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.UploadAndValidatePackageAsync(broken, "x.pack", "Broken", "broken", "", "MIT", []));
        Assert.Contains("Manifest checksum failed", rejected.Message);
    }

    [Fact]
    public async Task TheCatalogIsReadAcrossPages()
    {
        // 205 assets are enough to need several catalog pages, so LoadCatalogAsync must follow
        // pages; even numbers are published as flows and odd ones as scripts.
        for (var i = 0; i < 205; i++)
            _server.Publish("owner-1", $"Pack {i}", $"pack-{i}", i % 2 == 0 ? "flow" : "script", TestPacks.FlowPack(), "MIT", "ops");
        using var service = NewService();

        var assets = await service.LoadCatalogAsync();

        Assert.Equal(205, assets.Count);
        Assert.Equal(205, assets.Select(asset => asset.Id).Distinct().Count());
        // The last asset published comes first, so Pack 204 leads the list.
        Assert.Equal("Pack 204", assets[0].Title);
        Assert.Equal(("pack-204", "flow", "ops"), (assets[0].RepositorySlug, assets[0].ArtifactType, assets[0].TagsText));
    }

    [Fact]
    public async Task ADownloadIsCheckedAgainstItsSha256()
    {
        var package = TestPacks.FlowPack();
        _server.Publish("owner-1", "Weekly review", "weekly-review", "flow", package);
        using var service = NewService();
        var asset = Assert.Single(await service.LoadCatalogAsync());

        Assert.Equal(package, await service.DownloadVerifiedPackageAsync(asset));

        var tampered = (byte[])package.Clone();
        // Flipping every bit of one byte near the end changes the stored object's SHA-256, so it
        // no longer matches the hash recorded for the asset and the download is refused.
        tampered[^30] ^= 0xFF;
        _server.ReplaceObject("community-releases/" + asset.PackagePath, tampered);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadVerifiedPackageAsync(asset));
        Assert.Contains("SHA-256 verification failed", refused.Message);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRenewedOnceAndTheRequestReplayed()
    {
        using var service = NewService();
        await service.SignUpAsync("cyril@example.com", Password, "cyril", "Cyril");
        // Expiring every access token makes the next authorised call fail, so the service must use
        // its refresh token once and resend the upload; RefreshGrants counts those refreshes.
        _server.ExpireAccessTokens();

        var validation = await service.UploadAndValidatePackageAsync(TestPacks.FlowPack(), "review.pack", "Weekly review", "weekly-review", "", "MIT", []);

        Assert.True(validation["ok"]!.GetValue<bool>());
        Assert.Equal(1, _server.RefreshGrants);
        Assert.True(service.IsSignedIn);
    }

    [Fact]
    public async Task AnUploadIsValidatedSubmittedModeratedAndPublished()
    {
        using var author = NewService();
        await author.SignUpAsync("dee@example.com", Password, "dee", "Dee");
        var package = TestPacks.FlowPack();
        // The tags hold a padded duplicate and a blank; the published asset ends up with the
        // single tag Ops, so tags are trimmed, blanks are dropped and case-insensitive duplicates
        // keep the first.
        var validation = await author.UploadAndValidatePackageAsync(package, "review.pack", "Weekly review", "weekly-review", "A weekly routine", "MIT", [" Ops", "ops", ""]);
        // The fields the share review dialog reads.
        var upload = validation["upload"]!;
        var uploadId = upload["id"]!.GetValue<string>();
        var packageSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package)).ToLowerInvariant();
        Assert.Equal(("Weekly review", packageSha), (upload["title"]!.GetValue<string>(), upload["sha256"]!.GetValue<string>()));
        // Order sorts the paths so the check does not depend on the order in which the server
        // lists them.
        Assert.Equal(["flows/flows.jsonl", "manifest.json"], upload["discovered_files"]!.AsArray().Select(file => file!["path"]!.GetValue<string>()).Order());
        var preview = validation["preview"]!;
        Assert.Equal((2, 1, packageSha), (preview["file_count"]!.GetValue<int>(), preview["jsonl_record_count"]!.GetValue<int>(), preview["package_sha256"]!.GetValue<string>()));
        Assert.True(preview["expanded_size_bytes"]!.GetValue<long>() > 0);
        Assert.Empty(preview["warnings"]!.AsArray());
        Assert.Equal("pending_review", (await author.SubmitForReviewAsync(uploadId, rightsAttested: true))["status"]!.GetValue<string>());
        // The author is not a moderator, so reading the queue is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => author.LoadModerationQueueAsync());

        // The account is made in a service that is disposed at once; moderator rights are granted
        // afterwards, and a fresh sign-in is what makes IsModerator true.
        using (var signup = NewService()) await signup.SignUpAsync("mod@example.com", Password, "mod", "Moderator");
        _server.GrantModerator("mod@example.com");
        using var moderator = NewService();
        await moderator.SignInAsync("mod@example.com", Password);
        Assert.True(moderator.IsModerator);
        var queued = Assert.Single(await moderator.LoadModerationQueueAsync());
        Assert.Equal((uploadId, packageSha), (queued["id"]!.GetValue<string>(), queued["sha256"]!.GetValue<string>()));
        Assert.Equal(2, queued["discovered_files"]!.AsArray().Count);
        // A rejection with the reason " no " is refused, which leaves the upload in the queue for
        // the approval that follows.
        await Assert.ThrowsAsync<InvalidOperationException>(() => moderator.DecideReviewAsync(uploadId, "reject", " no "));
        await moderator.DecideReviewAsync(uploadId, "approve");

        Assert.Empty(await moderator.LoadModerationQueueAsync());
        var asset = Assert.Single(await author.LoadCatalogAsync());
        Assert.Equal(("Weekly review", "flow", "Ops"), (asset.Title, asset.ArtifactType, asset.TagsText));
        Assert.Equal(package, await author.DownloadVerifiedPackageAsync(asset));
    }
}
