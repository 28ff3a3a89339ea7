/*
 * Checks the update check against a stubbed release answer with installed version 3.4.0. It covers
 * picking assets from trusted hosts, how each failure kind maps to an error code, tag parsing,
 * reading the checksum file and classifying an update. No download URL is offered unless a newer,
 * usable release is found.
 */
using System.Net;
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Base path of the release's assets, and assets under it pass the host check.
    /// </summary>
    private const string Download = "https://github.com/garlenor/AirFlyout/releases/download/v3.5.0/";

    /// <summary>
    /// Every request gets the same status and body, with 3.4.0 as the installed version.
    /// </summary>
    private static Task<UpdateCheckResult> Check(HttpStatusCode status, string body)
        => UpdateService.CheckForUpdatesAsync(new HttpClient(new StubHttpHandler(_ => (status, body))), new Version(3, 4, 0));

    [Fact]
    public async Task NewerReleaseGivesTrustedExeAndChecksumAndSkipsUntrustedHosts()
    {
        // In the $$ raw string, double braces interpolate Download and single braces stay JSON.
        var result = await Check(HttpStatusCode.OK, $$"""
            {"tag_name":"v3.5.0","prerelease":false,"html_url":"https://github.com/garlenor/AirFlyout/releases/tag/v3.5.0","body":"Notes",
             "assets":[{"name":"Evil.exe","browser_download_url":"https://evil.example.com/Evil.exe","size":9},
                       {"name":"AirFlyout.exe","browser_download_url":"{{Download}}AirFlyout.exe","size":1234},
                       {"name":"AirFlyout.exe.sha256","browser_download_url":"{{Download}}AirFlyout.exe.sha256"}]}
            """);

        // The exe on the foreign host is skipped. The trusted exe with its size and its .sha256
        // companion are picked, and the release page and notes carry over.
        Assert.Equal(new UpdateCheckResult(true, true, new Version(3, 4, 0), new Version(3, 5, 0), Download + "AirFlyout.exe",
            "https://github.com/garlenor/AirFlyout/releases/tag/v3.5.0", "Notes", null, Download + "AirFlyout.exe.sha256", "AirFlyout.exe", 1234), result);
    }

    /// <summary>
    /// A 404 counts as a successful check with no release. A 403 is a rate limit and other statuses
    /// become HTTP_ plus the code. A prerelease is rejected as a bad tag, unparsable JSON is
    /// reported as a network error, and an equal version succeeds with nothing to offer.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", true, "NO_RELEASE")]
    [InlineData(HttpStatusCode.Forbidden, "", false, "RATE_LIMIT")]
    [InlineData(HttpStatusCode.BadGateway, "", false, "HTTP_502")]
    [InlineData(HttpStatusCode.OK, """{"tag_name":"v3.5.0","prerelease":true}""", false, "BAD_TAG")]
    [InlineData(HttpStatusCode.OK, "not json", false, "NETWORK")]
    [InlineData(HttpStatusCode.OK, """{"tag_name":"v3.4.0","prerelease":false}""", true, null)]
    public async Task NoUpdateIsOfferedWithoutANewerUsableRelease(HttpStatusCode status, string body, bool succeeded, string? error)
    {
        var result = await Check(status, body);

        Assert.Equal((succeeded, false, error), (result.CheckSucceeded, result.IsNewer, result.Error));
        Assert.Null(result.DownloadUrl);
    }

    /// <summary>
    /// Tags are trimmed and a leading v in either case is dropped. Two parts are padded to three,
    /// and build metadata after + is dropped, but a bare + is rejected. A prerelease suffix passes
    /// only when allowed, and four parts or a non-digit prefix are rejected.
    /// </summary>
    [Theory]
    [InlineData("v3.4.1", false, "3.4.1")]
    [InlineData(" 3.5 ", false, "3.5.0")]
    [InlineData("V3.4.0+build.7", false, "3.4.0")]
    [InlineData("v3.5.0-beta", false, null)]
    [InlineData("v3.5.0-beta", true, "3.5.0")]
    [InlineData("3.4.0+", false, null)]
    [InlineData("x1.2", false, null)]
    [InlineData("1.2.3.4", false, null)]
    public void ParseTagVersionReadsReleaseTags(string tag, bool allowPrerelease, string? expected)
        => Assert.Equal(expected, UpdateService.ParseTagVersion(tag, allowPrerelease)?.ToString());

    /// <summary>
    /// Comment lines are skipped, and the first token must be exactly 64 hex digits, returned
    /// lower-cased. A non-hex token or a longer one gives null rather than being cut.
    /// </summary>
    [Theory]
    [InlineData("# sums\nABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789  AirFlyout.exe", "abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789")]
    [InlineData("zzcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", null)]
    [InlineData("abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef  AirFlyout.exe", null)]
    public void ParseSha256HexTakesTheFirstHashToken(string content, string? expected)
        => Assert.Equal(expected, UpdateService.ParseSha256Hex(content));

    /// <summary>
    /// A minor or major bump is a feature update, and a patch-only bump is a bugfix.
    /// </summary>
    [Theory]
    [InlineData("3.4.2", "3.5.0", UpdateCategory.Feature)]
    [InlineData("3.4.2", "4.0.0", UpdateCategory.Feature)]
    [InlineData("3.4.2", "3.4.3", UpdateCategory.Bugfix)]
    public void ClassifyUpdateSeparatesFeaturesFromBugfixes(string current, string latest, UpdateCategory expected)
        => Assert.Equal(expected, UpdateService.ClassifyUpdate(Version.Parse(current), Version.Parse(latest)));
}
