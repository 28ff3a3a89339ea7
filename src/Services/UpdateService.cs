using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace AirFlyout.Services;

public static class UpdateService
{
    private const string RepoOwner = "garlenor";
    private const string RepoName = "AirFlyout";

    /// <summary>
    /// Anonymous REST endpoint for the newest release; a 404 from it is read as a private repo or
    /// no release and, on the public path, triggers the gh CLI fallback.
    /// </summary>
    private static readonly string LatestReleaseApi =
        "https://api.github.com/repos/garlenor/AirFlyout/releases/latest";

    /// <summary>
    /// Matched case-insensitively against Uri.Host by IsTrustedGitHubUrl, which also demands https
    /// on the default port, so a listed host on another scheme or port still fails; only exact
    /// names pass, so an unlisted subdomain of a listed host is refused.
    /// </summary>
    private static readonly HashSet<string> TrustedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "github.com", "api.github.com",
        "objects.githubusercontent.com", "release-assets.githubusercontent.com",
        "github-releases.githubusercontent.com",
    };

    /// <summary>
    /// One client for the process lifetime; the static initializer runs CreateClient, which reads
    /// the assembly version for the User-Agent.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Private repo fallback: <c>gh-release://&lt;tag&gt;</c> — app downloads via authenticated gh CLI.
    /// </summary>
    private const string GhPrivateScheme = "gh-release://";

    /// <summary>
    /// 80 MiB, that is 83,886,080 bytes, checked against the declared Content-Length before
    /// streaming and again against the running byte count while streaming.
    /// </summary>
    private const long MaxDownloadBytes = 80L * 1024 * 1024;
    /// <summary>
    /// GetWithTrustedRedirectsAsync runs hops 0 through 4, so it sends at most five requests and
    /// follows at most four redirects; a redirect on the fifth response yields null.
    /// </summary>
    private const int MaxRedirects = 4;

    private static HttpClient CreateClient()
    {
        // Auto-redirect is off so that every Location target passes through
        // GetWithTrustedRedirectsAsync's host check instead of being followed by the handler; TLS
        // is limited to 1.2 and 1.3 with online revocation checking.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                      | System.Security.Authentication.SslProtocols.Tls13,
                CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online,
            },
        };
        // disposeHandler: true ties the handler's lifetime to this client; the 25 s Timeout
        // applies to each request on top of any token a caller passes.
        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(25),
        };
        // The product token is RepoName plus the three-part current version, e.g. a 3.4.0 build
        // sends RepoName/3.4.0.
        client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue(RepoName, GetCurrentVersion().ToString(3)));
        // Asks the API for its GitHub JSON media type rather than the generic one.
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return client;
    }

    public static Version GetCurrentVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v is not null ? new Version(v.Major, v.Minor, Math.Max(0, v.Build)) : new Version(3, 4, 0);
    }

    public static bool IsTrustedGitHubUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) { return false; }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) { return false; }
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) { return false; }
        if (!uri.IsDefaultPort) { return false; }
        return TrustedHosts.Contains(uri.Host);
    }

    /// <summary>Feature if minor or major jumps; otherwise bugfix (includes patch-only next versions → bugfix).</summary>
    internal static UpdateCategory ClassifyUpdate(Version current, Version latest)
    {
        // Major and minor are compared independently: 3.4.0 to 4.0.0 and 3.4.0 to 3.5.0 are
        // Feature, while 3.4.2 to 3.4.3 is Bugfix, and so is an equal or lower version.
        if (latest.Major > current.Major || latest.Minor > current.Minor)
        {
            return UpdateCategory.Feature;
        }
        return UpdateCategory.Bugfix;
    }

    internal static string FormatFileSize(long bytes)
    {
        // Zero or negative sizes, including the unknown size a caller may map to 0, show a dash
        // placeholder.
        if (bytes <= 0) { return "—"; }
        // From 1 MiB up, one decimal in MB with the invariant culture so the separator is always a
        // dot: 5,452,595 bytes gives "5.2 MB".
        if (bytes >= 1024 * 1024)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:0.0} MB", bytes / (1024.0 * 1024.0));
        }
        // Below 1 MiB, whole KB rounded down with a floor of 1: 500 bytes gives "1 KB" and
        // 1,048,575 bytes gives "1023 KB".
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} KB", Math.Max(1, bytes / 1024));
    }

    /// <summary>
    /// Public entry point; it uses the shared client and is the only path that enables the gh CLI
    /// fallback.
    /// </summary>
    public static Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        // Store builds are updated exclusively through Microsoft Store (MSIX package
        // servicing). Self-update and GitHub checks are short-circuited so the sideload
        // update path can never touch files inside WindowsApps.
        if (AppEnvironment.IsStoreBuild)
        {
            // Reports a successful check with latest equal to current, so IsNewer stays false; the
            // STORE_MANAGED code lets callers tell this apart from a real check.
            var current = GetCurrentVersion();
            return Task.FromResult(new UpdateCheckResult(
                CheckSucceeded: true,
                IsNewer: false,
                CurrentVersion: current,
                LatestVersion: current,
                DownloadUrl: null,
                ReleaseNotesUrl: null,
                ReleaseNotes: null,
                Error: "STORE_MANAGED"));
        }

        // Non-store builds pass the shared redirect-free client, so a 3xx from the API reaches the
        // caller as an HTTP_3xx error rather than being followed.
        return CheckForUpdatesAsync(Http, GetCurrentVersion(), allowGhPrivateFallback: true);
    }

    /// <summary>
    /// Lets a caller supply its own HttpClient and current version; the gh CLI fallback is always
    /// off on this path.
    /// </summary>
    internal static Task<UpdateCheckResult> CheckForUpdatesAsync(
        HttpClient client,
        Version current) => CheckForUpdatesAsync(client, current, allowGhPrivateFallback: false);

    private static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        HttpClient client,
        Version current,
        bool allowGhPrivateFallback)
    {
        try
        {
            // Any exception here or in the parsing below lands in the final catch and becomes
            // NETWORK.
            using var resp = await client.GetAsync(LatestReleaseApi);

            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) // 404 - Repo is private or no release
            {
                // A gh result replaces the 404 outcome only if gh produced a parsed,
                // non-prerelease release; otherwise NO_RELEASE is reported as a successful check
                // with nothing newer.
                if (allowGhPrivateFallback)
                {
                    var ghResult = await TryCheckViaGhCliAsync(current);
                    if (ghResult is not null) { return ghResult; }
                }

                return new UpdateCheckResult(
                    CheckSucceeded: true,
                    IsNewer: false,
                    CurrentVersion: current,
                    LatestVersion: current,
                    DownloadUrl: null,
                    ReleaseNotesUrl: null,
                    ReleaseNotes: null,
                    Error: "NO_RELEASE");
            }
            else if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) // 403 - Rate limit
            {
                // Every 403 is mapped to RATE_LIMIT without inspecting headers, and the check
                // counts as failed.
                return new UpdateCheckResult(
                    CheckSucceeded: false,
                    IsNewer: false,
                    CurrentVersion: current,
                    LatestVersion: null,
                    DownloadUrl: null,
                    ReleaseNotesUrl: null,
                    ReleaseNotes: null,
                    Error: "RATE_LIMIT");
            }
            else if (!resp.IsSuccessStatusCode)
            {
                // Other non-2xx codes carry the status in the error, e.g. 502 gives "HTTP_502".
                return new UpdateCheckResult(
                    CheckSucceeded: false,
                    IsNewer: false,
                    CurrentVersion: current,
                    LatestVersion: null,
                    DownloadUrl: null,
                    ReleaseNotesUrl: null,
                    ReleaseNotes: null,
                    Error: $"HTTP_{(int)resp.StatusCode}");
            }

            // Invalid JSON throws and is reported as NETWORK by the catch below.
            using var body = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = body.RootElement;

            // Only a literal JSON true marks a prerelease; a missing, null or string value counts
            // as a normal release.
            bool prerelease = root.TryGetProperty("prerelease", out var pre) && pre.ValueKind == JsonValueKind.True;
            // A missing or null tag_name becomes an empty string, which ParseTagVersion rejects.
            string tag = root.TryGetProperty("tag_name", out var tagEl) ? tagEl.GetString() ?? "" : "";
            string? htmlUrl = root.TryGetProperty("html_url", out var h) ? h.GetString() : null;
            // The release page is passed on only if it passes IsTrustedGitHubUrl; otherwise
            // ReleaseNotesUrl is null.
            string? trustedPage = IsTrustedGitHubUrl(htmlUrl) ? htmlUrl : null;
            string? releaseNotes = root.TryGetProperty("body", out var b) ? b.GetString() : null;

            // Parsed with prereleases disallowed, so a tag such as v3.5.0-beta.1 fails here even
            // if the flag says false; a bad tag and a flagged prerelease both give BAD_TAG but
            // keep the vetted page link.
            var latest = ParseTagVersion(tag);
            if (latest is null || prerelease)
            {
                return new UpdateCheckResult(
                    CheckSucceeded: false,
                    IsNewer: false,
                    CurrentVersion: current,
                    LatestVersion: null,
                    DownloadUrl: null,
                    ReleaseNotesUrl: trustedPage,
                    ReleaseNotes: null,
                    Error: "BAD_TAG");
            }

            string? downloadUrl = null;
            string? checksumUrl = null;
            string? assetName = null;
            long? assetSize = null;
            // Assets are scanned in array order, and one whose download URL fails the host check
            // is skipped before it can be chosen as either the exe or the checksum.
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    string name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    string? assetDownloadUrl =
                        asset.TryGetProperty("browser_download_url", out var du) ? du.GetString() : null;
                    if (!IsTrustedGitHubUrl(assetDownloadUrl)) { continue; }

                    // The first allowed .exe wins and later ones are ignored; its size is kept
                    // only when it is a positive 64-bit integer, otherwise it stays null.
                    if (downloadUrl is null && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        downloadUrl = assetDownloadUrl;
                        assetName = name;
                        if (asset.TryGetProperty("size", out var sizeEl) && sizeEl.TryGetInt64(out var sz) && sz > 0)
                        {
                            assetSize = sz;
                        }
                    }
                    else if (checksumUrl is null && name.EndsWith(".sha256", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first allowed .sha256 asset wins; without one the apply step skips
                        // the checksum check.
                        checksumUrl = assetDownloadUrl;
                    }
                }
            }

            // Both sides are three-part versions, so a tag "v3.4" parsed as 3.4.0 equals a current
            // 3.4.0 and is not newer.
            bool newer = latest > current;
            // The last three positional values carry the checksum URL, asset name and size;
            // downloadUrl can be null when no allowed .exe exists, so IsNewer may be true with
            // nothing to download.
            return new UpdateCheckResult(true, newer, current, latest, downloadUrl, trustedPage, releaseNotes, null, checksumUrl, assetName, assetSize);
        }
        catch
        {
            // Catch-all so callers always receive a result instead of an exception.
            return new UpdateCheckResult(
                CheckSucceeded: false,
                IsNewer: false,
                CurrentVersion: current,
                LatestVersion: null,
                DownloadUrl: null,
                ReleaseNotesUrl: null,
                ReleaseNotes: null,
                Error: "NETWORK");
        }
    }

    /// <summary>
    /// Tries to resolve latest release via <c>gh release view</c> when GitHub API returns
    /// 404 (private repo / no releases visible to anonymous clients). Works for developer
    /// machines with authenticated GitHub CLI. Failures are swallowed — caller decides
    /// the final fallback result.
    /// </summary>
    private static async Task<UpdateCheckResult?> TryCheckViaGhCliAsync(Version current)
    {
        // Every failure in this method returns null, and the caller then reports NO_RELEASE.
        try
        {
            // Only the two install locations FindGhExecutable probes are searched; a gh found only
            // elsewhere on PATH gives null here.
            var ghPath = FindGhExecutable();
            if (ghPath is null) { return null; }

            // ArgumentList passes each argument separately, so no command-line quoting is built by
            // hand; UseShellExecute must be false for the redirection to work.
            var psi = new ProcessStartInfo
            {
                FileName = ghPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            psi.ArgumentList.Add("release");
            psi.ArgumentList.Add("view");
            psi.ArgumentList.Add("--repo");
            psi.ArgumentList.Add("garlenor/AirFlyout");
            psi.ArgumentList.Add("--json");
            // The field names asked of gh differ from the REST API's (tagName, url, isPrerelease),
            // which is why the parsing below uses different property names from the HTTP path.
            psi.ArgumentList.Add("tagName,url,body,isPrerelease,assets");

            using var proc = Process.Start(psi);
            if (proc is null) { return null; }

            // One 15 s budget covers both output reads and the wait; on timeout the whole gh
            // process tree is killed and the fallback gives up.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Both pipes are drained at once before waiting, so output that fills a pipe cannot
            // keep gh from exiting.
            var outTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
            var errTask = proc.StandardError.ReadToEndAsync(cts.Token);

            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return null;
            }

            // After exit, awaiting the read tasks collects the rest of the output; stderr is read
            // only to keep its pipe empty and is discarded.
            string stdout = await outTask;
            await errTask;

            // A non-zero exit or empty output gives null rather than an error result.
            if (proc.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(stdout);
            var root = doc.RootElement;

            bool prerelease = root.TryGetProperty("isPrerelease", out var pre) && pre.ValueKind == JsonValueKind.True;
            string tag = root.TryGetProperty("tagName", out var tagEl) ? tagEl.GetString() ?? "" : "";
            string? htmlUrl = root.TryGetProperty("url", out var h) ? h.GetString() : null;
            string? trustedPage = IsTrustedGitHubUrl(htmlUrl) ? htmlUrl : null;
            string? releaseNotes = root.TryGetProperty("body", out var b) ? b.GetString() : null;

            var latest = ParseTagVersion(tag);
            // Unlike the HTTP path, an unparsable tag or prerelease gives null here, not BAD_TAG,
            // so the caller falls back to NO_RELEASE.
            if (latest is null || prerelease) { return null; }

            // Downstream downloads also go through gh CLI (gh-release:// scheme).
            // Public GitHub asset URLs would fail authentication.
            string? downloadUrl = null;
            string? checksumUrl = null;
            // Only the presence of each asset kind is recorded, since the URLs come from the tag;
            // the first .exe supplies the name and size.
            bool exeSeen = false;
            bool checksumSeen = false;
            string? assetName = null;
            long? assetSizeBytes = null;
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    string name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    if (!exeSeen && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        exeSeen = true;
                        assetName = name;
                        if (asset.TryGetProperty("size", out var sizeEl) && sizeEl.TryGetInt64(out var sz) && sz > 0)
                        {
                            assetSizeBytes = sz;
                        }
                    }
                    else if (name.EndsWith(".sha256", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any .sha256 asset sets the flag; a second .exe cannot, because the
                        // else-if tests only the .sha256 suffix.
                        checksumSeen = true;
                    }
                }
            }

            // The tag is kept as gh reported it, so "3.4" or "v3.4.0+build" still names the release.
            // It is checked again with ParseTagVersion before it reaches gh. The exe and the checksum
            // share one URL because gh picks the asset by --pattern at download time.
            downloadUrl = exeSeen ? GhPrivateScheme + tag : null;
            checksumUrl = checksumSeen ? GhPrivateScheme + tag : null;

            // Same comparison rule as the HTTP path: an equal version is not newer.
            bool newer = latest > current;
            return new UpdateCheckResult(true, newer, current, latest, downloadUrl, trustedPage, releaseNotes, null, checksumUrl, assetName, assetSizeBytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Probes Program Files\GitHub CLI\gh.exe first, then each WinGet package folder under
    /// LocalAppData whose name starts with GitHub.cli, taking the first that holds bin\gh.exe;
    /// directory enumeration order decides among several. Any IO or permission exception is
    /// swallowed and gives null.
    /// </summary>
    private static string? FindGhExecutable()
    {
        try
        {
            string gh = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "GitHub CLI", "gh.exe");
            if (File.Exists(gh)) { return gh; }

            string winget = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WinGet", "Packages");
            if (Directory.Exists(winget))
            {
                foreach (var pkg in Directory.EnumerateDirectories(winget, "GitHub.cli*"))
                {
                    string candidate = Path.Combine(pkg, "bin", "gh.exe");
                    if (File.Exists(candidate)) { return candidate; }
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Accepts <c>v3.4.0</c>, <c>v3.4</c> and, when prereleases are allowed, <c>v3.5.0-beta.1</c>.
    /// Returns null for unparseable tags.
    /// </summary>
    internal static Version? ParseTagVersion(string? tag, bool allowPrerelease = false)
    {
        if (string.IsNullOrWhiteSpace(tag)) { return null; }

        string s = tag.Trim();
        // Exactly one leading v or V is stripped; "vv3.4" then fails the digit check below.
        if (s.StartsWith('v') || s.StartsWith('V')) { s = s[1..]; }
        if (string.IsNullOrWhiteSpace(s) || !char.IsDigit(s[0])) { return null; }
        // Build metadata after the first '+' must be non-empty and made only of letters, digits,
        // dots and hyphens, and is then dropped: "v3.4.0+build.7" becomes "3.4.0", while "3.4+"
        // gives null. Because this runs before the '-' check, "3.4.0+a-b" parses as 3.4.0 without
        // counting as a prerelease.
        int buildPlus = s.IndexOf('+');
        if (buildPlus >= 0)
        {
            string buildMetadata = s[(buildPlus + 1)..];
            if (string.IsNullOrEmpty(buildMetadata) || !buildMetadata.All(c =>
                    char.IsLetterOrDigit(c) || c == '.' || c == '-'))
            {
                return null;
            }
            s = s[..buildPlus];
        }

        // Anything after the first '-' is a prerelease suffix: it is rejected unless
        // allowPrerelease is set, and otherwise dropped, so "3.5.0-beta.1" becomes 3.5.0.
        int dash = s.IndexOf('-');
        if (dash >= 0)
        {
            if (!allowPrerelease) { return null; }
            s = s[..dash];
        }

        var parts = s.Split('.');
        if (parts.Length < 2 || parts.Length > 3) { return null; }

        if (!int.TryParse(parts[0], out int major) || major < 0) { return null; }
        if (!int.TryParse(parts[1], out int minor) || minor < 0) { return null; }
        int patch = 0;
        if (parts.Length == 3)
        {
            if (!int.TryParse(parts[2], out patch) || patch < 0) { return null; }
        }

        return new Version(major, minor, patch);
    }

    /// <summary>
    /// Reads the first two bytes and compares them with the executable signature. An IOException,
    /// including a missing file or a sharing violation, is retried up to six attempts with five
    /// blocking 120 ms sleeps in between, about 600 ms in all. On the last attempt the filter no
    /// longer matches, so the general catch returns false.
    /// </summary>
    internal static bool HasValidPeHeader(string filePath)
    {
        const int maxAttempts = 6;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                var header = new byte[2];
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A file shorter than two bytes fails the count check; FileShare.Read lets other
                // readers share the file but fails while a writer still has it open, which is what
                // the retry waits out.
                return stream.Read(header, 0, 2) == 2 && header[0] == 0x4D && header[1] == 0x5A;
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                // gh CLI may briefly lock the file after writing — retry
                Thread.Sleep(120);
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts sha256sum-style lines ("hash  name") as well as a bare hash, split on CR or LF. The
    /// first line whose first space- or tab-separated token is exactly 64 hex digits wins, returned
    /// lowercased. Lines under 64 characters are skipped early, and no match gives null.
    /// </summary>
    internal static string? ParseSha256Hex(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) { return null; }

        var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            string trimmed = line.Trim();
            if (trimmed.Length < 64) { continue; }
            var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) { continue; }
            string hash = parts[0];
            if (hash.Length != 64) { continue; }
            if (hash.All(c => Uri.IsHexDigit(c)))
            {
                return hash.ToLowerInvariant();
            }
        }

        return null;
    }

    /// <summary>
    /// Hashes the whole file as lowercase hex, matching ParseSha256Hex's output, with the same
    /// six-attempt IOException retry as HasValidPeHeader; null, which the caller treats as a
    /// mismatch, means the file could not be read.
    /// </summary>
    internal static string? ComputeFileSha256(string filePath)
    {
        const int maxAttempts = 6;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                Thread.Sleep(120);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Follows 3xx responses by hand on the shared client, never a passed one. Each target is
    /// checked with IsTrustedGitHubUrl before it is requested, a relative Location is resolved
    /// against the current URL, and each redirect response is disposed before the next hop. A 3xx
    /// without a Location is returned as is, so the caller sees a non-success status. The caller
    /// owns and must dispose the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage?> GetWithTrustedRedirectsAsync(
        string startUrl,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        string currentUrl = startUrl;

        for (int hop = 0; hop <= MaxRedirects; hop++)
        {
            if (!IsTrustedGitHubUrl(currentUrl)) { return null; }

            var resp = await Http.GetAsync(currentUrl, completion, ct);
            int code = (int)resp.StatusCode;

            if (code >= 300 && code <= 399 && resp.Headers.Location is not null)
            {
                var next = resp.Headers.Location.IsAbsoluteUri
                    ? resp.Headers.Location
                    : new Uri(new Uri(currentUrl), resp.Headers.Location);
                resp.Dispose();
                currentUrl = next.AbsoluteUri;
                continue;
            }

            return resp;
        }

        return null;
    }

    private static async Task<string?> TryFetchExpectedSha256Async(
        string checksumUrl,
        string stagingDir,
        CancellationToken ct)
    {
        try
        {
            if (checksumUrl.StartsWith(GhPrivateScheme, StringComparison.Ordinal))
            {
                string versionTag = checksumUrl[GhPrivateScheme.Length..];
                // The tag is re-validated before it becomes a gh argument, so a string that does
                // not parse as a release version never reaches the CLI.
                if (ParseTagVersion(versionTag) is null) { return null; }

                string? ghPath = FindGhExecutable();
                if (ghPath is null) { return null; }

                // A GUID file name in stagingDir, which the caller sets to the executable's
                // directory, avoids clashing with other files; the finally block deletes it
                // whether or not parsing succeeds.
                string tempSha = Path.Combine(stagingDir, $"AirFlyout_{Guid.NewGuid():N}.sha256");
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = ghPath,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    psi.ArgumentList.Add("release");
                    psi.ArgumentList.Add("download");
                    psi.ArgumentList.Add(versionTag);
                    psi.ArgumentList.Add("--repo");
                    psi.ArgumentList.Add("garlenor/AirFlyout");
                    psi.ArgumentList.Add("--pattern");
                    psi.ArgumentList.Add("*.sha256");
                    psi.ArgumentList.Add("--output");
                    psi.ArgumentList.Add(tempSha);
                    psi.ArgumentList.Add("--clobber");

                    using var proc = Process.Start(psi);
                    if (proc is null) { return null; }

                    var outTask = proc.StandardOutput.ReadToEndAsync(ct);
                    var errTask = proc.StandardError.ReadToEndAsync(ct);
                    // Cancellation comes from the caller's token (20 s in
                    // DownloadAndApplyUpdateAsync); on cancel the process tree is killed and null
                    // returned.
                    try { await proc.WaitForExitAsync(ct); }
                    catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } return null; }
                    await outTask;
                    await errTask;

                    // The hash is read from the file gh wrote, not from stdout; a non-zero exit or
                    // no file gives null.
                    if (proc.ExitCode == 0 && File.Exists(tempSha))
                    {
                        var content = await File.ReadAllTextAsync(tempSha, ct);
                        return ParseSha256Hex(content);
                    }
                    return null;
                }
                finally
                {
                    try { if (File.Exists(tempSha)) { File.Delete(tempSha); } } catch { }
                }
            }

            using var resp = await GetWithTrustedRedirectsAsync(
                checksumUrl,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            // The HTTP path re-checks hosts on every redirect; a null or non-2xx response gives
            // null.
            if (resp is null || !resp.IsSuccessStatusCode) { return null; }
            // Bodies over 4096 bytes by declared Content-Length are refused before reading; the
            // check applies only when that header is present.
            if (resp.Content.Headers.ContentLength is { } length && length > 4096)
            {
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(ct);
            return ParseSha256Hex(body);
        }
        catch
        {
            // Any exception, cancellation included, gives null, which the caller treats as a
            // failed check and aborts the update.
            return null;
        }
    }

    /// <summary>
    /// Safe update flow: the running exe is NEVER deleted. New binary is downloaded to a
    /// <c>.new</c> file next to the running exe, the running exe is renamed to <c>.old</c>,
    /// then the <c>.new</c> file takes the original filename, and the app restarts with
    /// <c>--updated</c>. If anything fails mid-flight the current exe is untouched.
    /// When <paramref name="checksumUrl"/> is set, the <c>.sha256</c> asset must match before
    /// the swap. <c>gh-release://</c> URLs use the authenticated GitHub CLI.
    /// </summary>
    public static async Task<bool> DownloadAndApplyUpdateAsync(
        string downloadUrl,
        IProgress<int>? progress = null,
        string? checksumUrl = null)
    {
        // Hard block double-check: Store builds never perform self-update and cannot
        // write to the protected WindowsApps install directory.
        if (AppEnvironment.IsStoreBuild) { return false; }

        // A null or missing process path ends the update before anything is written.
        string? currentPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath)) { return false; }

        bool isGhPrivate = downloadUrl.StartsWith(GhPrivateScheme, StringComparison.Ordinal);
        if (!isGhPrivate && !IsTrustedGitHubUrl(downloadUrl)) { return false; }

        string? currentDir = Path.GetDirectoryName(currentPath);
        if (string.IsNullOrWhiteSpace(currentDir)) { return false; }

        // Both files sit beside the executable, so the swap is a pair of renames in one directory
        // and needs write access there.
        string newPath = currentPath + ".new";
        string oldPath = currentPath + ".old";

        // gh.exe occasionally holds the file for a brief moment right after it finishes
        // writing (antivirus scan, child-process handle inheritance). Instead of failing the
        // whole update on the first transient error, retry the download a couple of times.
        bool downloadSucceeded = false;
        const int maxDownloadAttempts = 3;
        // Up to three attempts; the loop stops as soon as one succeeds.
        for (int attempt = 1; attempt <= maxDownloadAttempts && !downloadSucceeded; attempt++)
        {
            // Always start each attempt from a clean destination so a partially-written file
            // from the previous try (or a stale .new from a crashed previous run) can't leak in.
            try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch { }

            try
            {
                if (isGhPrivate)
                {
                    string versionTag = downloadUrl[GhPrivateScheme.Length..];
                    // A bad tag or a missing gh ends the whole update at once instead of retrying,
                    // since neither can change between attempts; this return is outside the catch.
                    if (ParseTagVersion(versionTag) is null) { return false; }

                    string? ghPath = FindGhExecutable();
                    if (ghPath is null) { return false; }

                    // -1 signals indeterminate progress, since gh reports no byte counts here.
                    progress?.Report(-1);
                    var psi = new ProcessStartInfo
                    {
                        FileName = ghPath,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    psi.ArgumentList.Add("release");
                    psi.ArgumentList.Add("download");
                    psi.ArgumentList.Add(versionTag);
                    psi.ArgumentList.Add("--repo");
                    psi.ArgumentList.Add("garlenor/AirFlyout");
                    psi.ArgumentList.Add("--pattern");
                    psi.ArgumentList.Add("*.exe");
                    psi.ArgumentList.Add("--output");
                    psi.ArgumentList.Add(newPath);
                    psi.ArgumentList.Add("--clobber");

                    using var proc = Process.Start(psi);
                    // A process that fails to start counts as a failed attempt and moves on to the
                    // next one after the delay.
                    if (proc is null) { continue; }

                    // Each gh attempt gets three minutes; on timeout the process tree is killed
                    // and the next attempt starts.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));

                    var outTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
                    var errTask = proc.StandardError.ReadToEndAsync(cts.Token);
                    try
                    {
                        await proc.WaitForExitAsync(cts.Token);
                        await outTask;
                        await errTask;
                    }
                    catch (OperationCanceledException)
                    {
                        try { proc.Kill(entireProcessTree: true); } catch { }
                        continue;
                    }

                    // Success needs exit code 0, the .new file present and a valid executable
                    // header.
                    if (proc.ExitCode == 0 && File.Exists(newPath) && HasValidPeHeader(newPath))
                    {
                        downloadSucceeded = true;
                    }
                }
                else
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                    using var resp = await GetWithTrustedRedirectsAsync(
                        downloadUrl,
                        HttpCompletionOption.ResponseHeadersRead,
                        cts.Token);
                    if (resp is null || !resp.IsSuccessStatusCode) { continue; }

                    long? total = resp.Content.Headers.ContentLength;
                    // An oversized declared length returns false straight away, with no retry.
                    if (total.HasValue && total.Value > MaxDownloadBytes) { return false; }

                    long downloaded = 0;
                    await using (var inputStream = await resp.Content.ReadAsStreamAsync(cts.Token))
                    await using (var fileStream = File.Create(newPath))
                    {
                        // Progress is the integer percent of the declared length, e.g. 40 MiB of
                        // 80 MiB reports 50; the product is computed in long and clamped in case
                        // the body outruns its header, and without a length each chunk reports -1.
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await inputStream.ReadAsync(buffer.AsMemory(), cts.Token)) > 0)
                        {
                            downloaded += read;
                            // A body that grows past the cap without a declared length also ends
                            // the update here, with no retry.
                            if (downloaded > MaxDownloadBytes) { return false; }
                            await fileStream.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                            if (total.HasValue && total.Value > 0)
                            {
                                int pct = (int)Math.Clamp(downloaded * 100 / total.Value, 0, 100);
                                progress?.Report(pct);
                            }
                            else
                            {
                                progress?.Report(-1);
                            }
                        }
                    }

                    // Require full declared length so a truncated .new file never replaces the app.
                    if (total is null || total.Value <= 0 || downloaded == total.Value)
                    {
                        // Runs after the using blocks have closed the streams, so the header check
                        // sees flushed data and no open write handle.
                        if (File.Exists(newPath) && HasValidPeHeader(newPath))
                        {
                            downloadSucceeded = true;
                        }
                    }
                }
            }
            catch
            {
                // Any exception inside an attempt, including the HTTP path's three-minute
                // cancellation, counts as a failed attempt; the explicit return false statements
                // above exit the method directly instead.
                downloadSucceeded = false;
            }

            if (!downloadSucceeded && attempt < maxDownloadAttempts)
            {
                // Linear back-off: 800 ms after the first failure, 1600 ms after the second, none
                // after the third.
                await Task.Delay(attempt * 800);
            }
        }

        if (!downloadSucceeded)
        {
            // Never let a half-downloaded file linger around.
            try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch { }
            return false;
        }

        // Optional integrity check: if checksumUrl is set, download the .sha256 asset and
        // confirm it matches the downloaded .exe before swapping.
        if (!string.IsNullOrWhiteSpace(checksumUrl))
        {
            try
            {
                // The checksum fetch, gh or HTTP, gets 20 s, and the executable's directory serves
                // as gh's staging folder.
                using var shaCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string? expected = await TryFetchExpectedSha256Async(checksumUrl, currentDir!, shaCts.Token);
                // The file is hashed only once an expected value exists, so a failed fetch does
                // not read the download.
                string? actual = !string.IsNullOrWhiteSpace(expected) ? ComputeFileSha256(newPath) : null;
                // With a checksum URL given, an unfetchable checksum, an unreadable file or a
                // mismatch all delete .new and abort: no checksum means no update.
                if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual)
                    || !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                {
                    try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch { }
                    return false;
                }
            }
            catch
            {
                try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch { }
                return false;
            }
        }

        // Step 1: move current exe aside (does NOT delete - Windows allows rename while running).
        progress?.Report(100);

        // Clean up any leftover .old from a previous update.
        try { if (File.Exists(oldPath)) { File.Delete(oldPath); } } catch { }

        try
        {
            // Renaming the running executable aside; overwrite covers an .old the delete above
            // could not remove, and on failure only .new is cleaned up, leaving the app as it was.
            File.Move(currentPath, oldPath, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch { }
            return false;
        }

        // Step 2: move new exe into the original filename.
        try
        {
            // Puts the new binary under the original name; if this fails, the running file is only
            // in .old until the rollback below.
            File.Move(newPath, currentPath, overwrite: true);
        }
        catch
        {
            // Rollback: put the original exe back so a broken download target does not
            // strand the user without a binary. Also deletes the .new leftover.
            try
            {
                // The rollback runs only when the original name is empty and .old exists, so it
                // never overwrites a file that is already in place.
                if (!File.Exists(currentPath) && File.Exists(oldPath))
                {
                    File.Move(oldPath, currentPath);
                }
            }
            catch { }

            try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch { }
            return false;
        }

        try
        {
            // Launches the new binary directly with --updated; this method does not end the
            // current process, so the caller must exit. A false from the catch means the swap has
            // already happened.
            Process.Start(new ProcessStartInfo { FileName = currentPath, Arguments = "--updated", UseShellExecute = false });
        }
        catch
        {
            return false;
        }
        // True means the new binary is in place and started; .old is left on disk and removed by
        // the next update before its swap.
        return true;
    }
}
