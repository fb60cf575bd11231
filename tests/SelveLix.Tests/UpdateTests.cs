/*
 * Tests the update path piece by piece: version comparison, feed parsing with package URLs
 * resolved against the feed address, choosing a package format from os-release text, building and
 * running the install command, checking a download's hash, and mapping check outcomes to a status.
 * The Answer handler stands in for the network, returning a canned response or throwing, so no
 * test contacts a server. Install is given a delegate in place of the real tool, so nothing is
 * installed either.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveLix.Core;
using SelveLix.Core.Updates;
using Xunit;

namespace SelveLix.Tests;

public class UpdateTests
{
    /// <summary>
    /// Serves only as the base for relative package URLs and as the check address; Answer ignores
    /// the request entirely.
    /// </summary>
    static readonly Uri Feed = new("http://127.0.0.1:8765/updates/deck-linux.json");

    /// <summary>
    /// A leading "v" is skipped and 10 beats 9 numerically; 1.2.0 equals 1.2; text after "+" is
    /// ignored; an unparseable offer is not newer.
    /// </summary>
    [Theory]
    [InlineData("v1.2.10", "1.2.9", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.2.3", "1.2.3+4f2a (Debug)", false)]
    [InlineData("newest", "1.0", false)]
    public void NewerMeansAHigherVersion(string offered, string current, bool newer) =>
        Assert.Equal(newer, UpdateVersion.IsNewer(offered, current));

    [Fact]
    public void FeedGivesVersionNotesAndAPackagePerFormat()
    {
        // The relative deb URL is resolved against the feed's folder, the absolute arch URL is
        // kept, and the empty msi entry does not appear.
        var feed = UpdateFeed.Parse("""
            {"version":"1.4.0","critical":true,"notes":"Fixes","packages":{
             "deb":{"url":"files/selvelix_1.4.0_amd64.deb","size":12,"sha256":"ab"},
             "arch":{"url":"https://example.org/a.pkg.tar.zst","size":3,"sha256":"cd"},"msi":{}}}
            """, Feed);
        Assert.Equal(("1.4.0", true, "Fixes"), (feed.Version, feed.Critical, feed.Notes));
        Assert.Equal([PackageFormat.Deb, PackageFormat.Arch], feed.Packages.Keys.Order());
        Assert.Equal(new UpdatePackage(new("http://127.0.0.1:8765/updates/files/selvelix_1.4.0_amd64.deb"), 12, "ab"), feed.Packages[PackageFormat.Deb]);
    }

    /// <summary>
    /// Non-JSON text, a non-numeric version, and a package lacking size and hash are each expected
    /// to fail with a JsonException.
    /// </summary>
    [Theory]
    [InlineData("<html>")]
    [InlineData("""{"version":"soon"}""")]
    [InlineData("""{"version":"1.0","packages":{"deb":{"url":"a.deb"}}}""")]
    public void MalformedFeedIsRefused(string json) =>
        Assert.ThrowsAny<JsonException>(() => UpdateFeed.Parse(json, Feed));

    /// <summary>
    /// Quoted values are unquoted and ID_LIKE lets derived systems map to their family; a system
    /// matching no family gives null.
    /// </summary>
    [Theory]
    [InlineData("ID=ubuntu\nID_LIKE=debian", PackageFormat.Deb)]
    [InlineData("ID=\"rocky\"\nID_LIKE=\"rhel centos fedora\"", PackageFormat.RpmFedora)]
    [InlineData("ID=\"opensuse-tumbleweed\"\nID_LIKE=\"opensuse suse\"", PackageFormat.RpmOpenSuse)]
    [InlineData("ID=manjaro\nID_LIKE=arch", PackageFormat.Arch)]
    [InlineData("ID=gentoo", null)]
    public void FormatComesFromOsRelease(string osRelease, PackageFormat? format) =>
        Assert.Equal(format, SystemPackage.Detect(SystemPackage.ParseOsRelease(osRelease)));

    /// <summary>
    /// As root the tool runs directly; otherwise pkexec is placed in front of it.
    /// </summary>
    [Theory]
    [InlineData(PackageFormat.Deb, false, "pkexec apt-get install -y /tmp/p")]
    [InlineData(PackageFormat.RpmFedora, true, "dnf install -y /tmp/p")]
    public void PackageToolRunsThroughPkexecUnlessRoot(PackageFormat format, bool root, string command)
    {
        var (program, arguments) = SystemPackage.InstallCommand(format, "/tmp/p", root);
        Assert.Equal(command, string.Join(' ', [program, .. arguments]));
    }

    /// <summary>
    /// A non-zero exit code becomes an IOException whose message is the tool's output without the
    /// trailing newline.
    /// </summary>
    [Fact]
    public void FailedInstallReportsTheToolsOutput() =>
        Assert.Equal("E: broken", Assert.Throws<IOException>(() =>
            SystemPackage.Install((_, _) => (100, "E: broken\n"), PackageFormat.Deb, "/tmp/p", true)).Message);

    [Fact]
    public async Task CorruptedDownloadIsRefusedAndRemoved()
    {
        // The body has the expected seven bytes but one differs, so only the hash check can reject
        // it; the folder must be empty afterwards.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var http = new HttpClient(new Answer(() => new(HttpStatusCode.OK) { Content = new StringContent("packagX") }));
        var package = new UpdatePackage(new("http://127.0.0.1/updates/files/p.deb"), 7, Convert.ToHexString(SHA256.HashData("package"u8)));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateClient.DownloadAsync(http, package, folder, null, TestContext.Current.CancellationToken));
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>
    /// A connection error means Offline, a bad gateway or broken JSON means Failed, and the version
    /// compared with 1.2.0 gives UpToDate or Available.
    /// </summary>
    public static TheoryData<Func<HttpResponseMessage>, UpdateStatus> Answers => new()
    {
        { () => throw new HttpRequestException(HttpRequestError.ConnectionError, "refused"), UpdateStatus.Offline },
        { () => new(HttpStatusCode.BadGateway), UpdateStatus.Failed },
        { () => new(HttpStatusCode.OK) { Content = new StringContent("{") }, UpdateStatus.Failed },
        { () => new(HttpStatusCode.OK) { Content = new StringContent("""{"version":"1.2.0"}""") }, UpdateStatus.UpToDate },
        { () => new(HttpStatusCode.OK) { Content = new StringContent("""{"version":"1.3.0"}""") }, UpdateStatus.Available },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public async Task CheckTellsOfflineFromFailed(Func<HttpResponseMessage> answer, UpdateStatus status) =>
        Assert.Equal(status, (await UpdateClient.CheckAsync(new HttpClient(new Answer(answer)), Feed, "1.2.0", TestContext.Current.CancellationToken)).Status);

    sealed class Answer(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// A throwing delegate throws here before any task is made, which is how the
        /// connection-error case reaches CheckAsync.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) => Task.FromResult(answer());
    }
}
