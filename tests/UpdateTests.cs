/*
 * Tests update discovery, download and installation against an in-memory website. Publisher holds
 * a test signing key and builds signed release manifests, and Site answers HttpClient requests
 * from a dictionary of pages, so no network is used. UpdateServiceTests drive
 * UpdateService.CheckAsync and DownloadAsync through that site with a temporary cache folder.
 * UpdateCycleTests drive UpdateCycle.Advance with stub delegates that count discoveries, downloads
 * and launches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace AlnoTec.Tests;

// A publisher key made for the tests, and manifests signed the way UpdateRelease.Verify reads them:
// RSA PKCS#1 v1.5 over SHA-256 of the format and the four raw attribute values, each ending in "\n".
internal static class Publisher
{
    internal const string Url = "https://updates.test/AlnoTec-Setup.exe";
    internal static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ signed installer body");
    /// <summary>
    /// Every manifest is signed with this 3072-bit key; the weak-key case below shows a 2048-bit
    /// one being refused.
    /// </summary>
    internal static readonly RSA Key = RSA.Create(3072);
    internal static readonly byte[] Certificate = CertificateOf(Key);

    /// <summary>
    /// The self-signed certificate is valid from a day before until a day after the run, so it is
    /// current whenever the tests execute.
    /// </summary>
    internal static byte[] CertificateOf(RSA key) =>
        new CertificateRequest("CN=AlnoTec test publisher", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Cert);

    /// <summary>
    /// Any argument left null takes the real installer's length and lower-case SHA-256 hex;
    /// signedVersion and key let the signed text or the signing key differ from what the XML
    /// carries.
    /// </summary>
    internal static byte[] Manifest(string version, string url = Url, string bytes = null, string sha = null,
        string signedVersion = null, RSA key = null)
    {
        bytes ??= Installer.Length.ToString();
        sha ??= Convert.ToHexStringLower(SHA256.HashData(Installer));
        var payload = Encoding.UTF8.GetBytes(string.Join("\n", Edition.UpdateFormat, signedVersion ?? version, url, bytes, sha, ""));
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Encoding.UTF8.GetBytes(new XElement("release",
            new XAttribute("format", Edition.UpdateFormat), new XAttribute("version", version), new XAttribute("url", url),
            new XAttribute("bytes", bytes), new XAttribute("sha256", sha),
            new XElement("signature", Convert.ToBase64String(signature))).ToString());
    }

    /// <summary>
    /// Builds a correctly signed manifest for the version and verifies it directly, without a Site,
    /// for tests that start from a release.
    /// </summary>
    internal static UpdateRelease Release(string version) => UpdateRelease.Verify(Manifest(version), Certificate);
}

// The update website: each address answers with its body, or a redirect when the value is a string.
internal sealed class Site : HttpMessageHandler
{
    /// <summary>
    /// Keys are compared with the request's AbsoluteUri, so they must be full addresses; an address
    /// with no entry gets 404.
    /// </summary>
    internal readonly Dictionary<string, object> Pages = new();
    /// <summary>
    /// Counts every request, including redirects and missing pages, so a test can prove that no
    /// request was made.
    /// </summary>
    internal int Requests;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests++;
        var response = new HttpResponseMessage(HttpStatusCode.NotFound);
        if (Pages.TryGetValue(request.RequestUri.AbsoluteUri, out var page) && page is byte[] body)
            response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        else if (page is string location)
        {
            // Site only answers 302; because it is used directly as the HttpClient handler,
            // nothing else follows it, so resolving the relative or absolute Location is left to
            // UpdateService.
            response = new HttpResponseMessage(HttpStatusCode.Found);
            response.Headers.Location = new Uri(location, UriKind.RelativeOrAbsolute);
        }
        return Task.FromResult(response);
    }
}

public sealed class UpdateServiceTests : IDisposable
{
    private const string Feed = "https://updates.test/feed";
    private readonly Site site = new();
    /// <summary>
    /// A unique folder per test instance; xUnit creates a new instance for each test and calls
    /// Dispose after it, which deletes the folder.
    /// </summary>
    private readonly string cache = Path.Combine(Path.GetTempPath(), "alnotec-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Releases are offered only if newer than this: 1.5.0 is, 1.4.0 is not.
    /// </summary>
    private static readonly Version Running = new(1, 4, 0);

    public void Dispose() { if (Directory.Exists(cache)) Directory.Delete(cache, true); }

    private Task<UpdateRelease> Check(byte[] certificate = null) =>
        UpdateService.CheckAsync(new HttpClient(site), new Uri(Feed), certificate ?? Publisher.Certificate, Running, CancellationToken.None);

    private sealed class Percent : IProgress<int> { internal int Last = -1; public void Report(int value) => Last = value; }

    [Fact]
    public async Task ASignedNewerReleaseIsFoundAndItsInstallerDownloadedAndChecked()
    {
        site.Pages[Feed] = "/manifest.xml"; // a relative redirect is followed
        site.Pages["https://updates.test/manifest.xml"] = Publisher.Manifest("1.5.0");
        site.Pages[Publisher.Url] = Publisher.Installer;

        var release = await Check();
        Assert.Equal(new Version(1, 5, 0), release.Version);

        var progress = new Percent();
        var path = await UpdateService.DownloadAsync(new HttpClient(site), release, cache, progress, CancellationToken.None);
        // The installer lands in a folder named by its signed checksum, under the same file name
        // as the last segment of Publisher.Url.
        Assert.Equal(Path.Combine(cache, release.Sha256, "AlnoTec-Setup.exe"), path);
        Assert.Equal(Publisher.Installer, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Last);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));

        // a cached installer that still matches is reused without a request
        int requests = site.Requests;
        Assert.Equal(path, await UpdateService.DownloadAsync(new HttpClient(site), release, cache, null, CancellationToken.None));
        Assert.Equal(requests, site.Requests);
    }

    [Fact]
    public async Task AReleaseNoNewerThanTheRunningVersionIsNotOffered()
    {
        site.Pages[Feed] = Publisher.Manifest("1.4.0");
        Assert.Null(await Check());
    }

    [Theory]
    [InlineData("tampered")]          // signed as 1.0.0, served as 9.0.0
    [InlineData("weak key")]          // a 2048-bit publisher certificate
    [InlineData("http redirect")]
    [InlineData("http installer")]
    [InlineData("short version")]     // "1.5" does not round-trip
    [InlineData("major over 255")]
    [InlineData("signed length")]     // "+24" does not round-trip
    [InlineData("upper-case checksum")]
    public async Task AnUntrustedManifestIsRefused(string fault)
    {
        byte[] certificate = null;
        // Every case but the weak key is verified against the publisher certificate, so only the
        // named defect can cause the refusal.
        site.Pages[Feed] = fault switch
        {
            "tampered" => Publisher.Manifest("9.0.0", signedVersion: "1.0.0"),
            "weak key" => Publisher.Manifest("1.5.0", key: Weak(out certificate)),
            "http redirect" => "http://updates.test/manifest.xml",
            "http installer" => Publisher.Manifest("1.5.0", url: "http://updates.test/AlnoTec-Setup.exe"),
            "short version" => Publisher.Manifest("1.5"),
            "major over 255" => Publisher.Manifest("256.0.0"),
            "signed length" => Publisher.Manifest("1.5.0", bytes: "+" + Publisher.Installer.Length),
            _ => Publisher.Manifest("1.5.0", sha: Convert.ToHexString(SHA256.HashData(Publisher.Installer))),
        };
        // This plain-http copy is validly signed, so in the redirect case only its http scheme can
        // be refused.
        site.Pages["http://updates.test/manifest.xml"] = Publisher.Manifest("1.5.0");
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(certificate));
    }

    /// <summary>
    /// The signature verifies with the matching certificate, so the refusal rests on the key size
    /// alone.
    /// </summary>
    private static RSA Weak(out byte[] certificate)
    {
        var key = RSA.Create(2048);
        certificate = Publisher.CertificateOf(key);
        return key;
    }

    [Theory]
    [InlineData("other bytes")]
    [InlineData("truncated")]
    [InlineData("longer")]
    public async Task AnInstallerNotMatchingTheSignedChecksumIsRefused(string fault)
    {
        var release = Publisher.Release("1.5.0");
        var body = (byte[])Publisher.Installer.Clone();
        // Flips the low bit of the last byte, keeping the length at 24 so only the checksum
        // differs.
        if (fault == "other bytes") body[^1] ^= 1;
        site.Pages[Publisher.Url] = fault switch
        {
            "truncated" => body[..^1],
            "longer" => [.. body, 0],
            _ => body,
        };
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateService.DownloadAsync(new HttpClient(site), release, cache, null, CancellationToken.None));
        // GetFiles would throw if the folder were missing, so the download creates the checksum
        // folder and leaves no partial or rejected file in it.
        Assert.Empty(Directory.GetFiles(Path.Combine(cache, release.Sha256)));
    }
}

public sealed class UpdateCycleTests
{
    private static readonly UpdateRelease Release = Publisher.Release("2.0.0");
    /// <summary>
    /// Instance fields, and xUnit creates a new instance per test, so counting starts at zero in
    /// each test.
    /// </summary>
    private int discovered, downloaded;
    private readonly List<string> launched = new();

    /// <summary>
    /// Stub delegates in order: discovery returns found and counts the call, download returns
    /// setup-N.exe with N counting downloads, the third says whether the release was already
    /// attempted, and launch records the path unless replaced.
    /// </summary>
    private UpdateCycle Cycle(UpdateRelease found, bool attempted = false, Action<UpdateRelease, string> launch = null) =>
        new(_ => { discovered++; return Task.FromResult(found); },
            (_, _, _) => Task.FromResult("setup-" + ++downloaded + ".exe"),
            _ => attempted,
            launch ?? ((_, path) => launched.Add(path)));

    /// <summary>
    /// Advance is given whether to install, a busy check, a null argument, no cancellation, the
    /// portable flag and an optional approval callback.
    /// </summary>
    private static Task<UpdateOutcome> Step(UpdateCycle cycle, bool install, bool busy = false, bool portable = false,
        Func<UpdateRelease, bool> approve = null) =>
        cycle.Advance(install, () => busy, null, CancellationToken.None, portable, approve);

    [Fact]
    public async Task ADiscoveredReleaseWaitsForAnIdleDesktopThenStartsOnce()
    {
        Assert.Equal(UpdateOutcome.Current, await Step(Cycle(null), false));

        var cycle = Cycle(Release);
        Assert.Equal(UpdateOutcome.Available, await Step(cycle, false));
        Assert.Same(Release, cycle.Available);
        Assert.Equal(0, downloaded);

        // Installing while busy downloads setup-1.exe and keeps it waiting instead of launching
        // it.
        Assert.Equal(UpdateOutcome.WaitingForIdle, await Step(cycle, true, busy: true));
        Assert.True(cycle.Waiting);
        // with an installer waiting, a plain step launches it rather than discovering again
        Assert.Equal(UpdateOutcome.Started, await Step(cycle, false));
        Assert.Equal(UpdateOutcome.Current, await Step(cycle, true));
        // The counters are shared by both cycles built in this test, so (2, 1) includes the null
        // cycle's discovery: the second cycle discovered once and downloaded once across all four
        // of its steps.
        Assert.Equal((2, 1), (discovered, downloaded));
        Assert.Equal(["setup-1.exe"], launched);
    }

    [Fact]
    public async Task AnAlreadyAttemptedReleaseIsPublishedButNotFetched()
    {
        var cycle = Cycle(Release, attempted: true);
        Assert.Equal(UpdateOutcome.AlreadyAttempted, await Step(cycle, false));
        Assert.Same(Release, cycle.Available);
        Assert.Equal(0, downloaded);
    }

    [Fact]
    public async Task APortableCopyFetchesOnlyWithApproval()
    {
        var cycle = Cycle(Release);
        await Step(cycle, false);
        // With no approval callback a portable copy does not download, just as with one that
        // declines.
        Assert.Equal(UpdateOutcome.PortableUnchanged, await Step(cycle, true, portable: true));
        Assert.Equal(UpdateOutcome.PortableUnchanged, await Step(cycle, true, portable: true, approve: _ => false));
        Assert.Equal(0, downloaded);

        Assert.Equal(UpdateOutcome.WaitingForIdle, await Step(cycle, true, busy: true, portable: true, approve: r => r == Release));
        // a waiting installer is launched without asking again
        Assert.Equal(UpdateOutcome.Started, await Step(cycle, true, portable: true, approve: _ => false));
        Assert.Single(launched);
    }

    [Fact]
    public async Task AFailedLaunchDiscardsTheInstallerSoTheNextStepFetchesAgain()
    {
        // The first downloaded installer fails to launch with IOException; later ones are
        // recorded.
        var cycle = Cycle(Release, launch: (_, path) => { if (downloaded == 1) throw new IOException(); launched.Add(path); });
        await Step(cycle, false);
        await Assert.ThrowsAsync<IOException>(() => Step(cycle, true));
        Assert.False(cycle.Waiting);
        // A new installer, setup-2.exe, is fetched and launched because the failed one was
        // discarded.
        Assert.Equal(UpdateOutcome.Started, await Step(cycle, true));
        Assert.Equal(["setup-2.exe"], launched);
    }
}
