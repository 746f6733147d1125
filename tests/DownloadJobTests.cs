/*
 * Runs whole download jobs through DownloadEngine and ExtractionRetry. Each test posts random data
 * to the loopback news servers with News.Post, writes an NZB listing those articles, runs the job
 * and compares the published files byte for byte. Every instance owns a temporary folder that
 * Dispose deletes, so one test's NZBs, par2 sets, checkpoints and output never meet another's.
 * Download fixes the server, the credentials and the count argument, and lets a test change the
 * port or add a checkpoint, a progress callback or a token.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace AlnoTec.Tests;

// The download jobs through the engine's entry points, against the loopback INN servers with
// articles each test posts (NewsFixture.cs).
public sealed class DownloadJobTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alnotec-job-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Output => Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private DownloadResult Download(string nzb, string title, DownloadCheckpoint? checkpoint = null,
        int port = News.TlsPort, Action<DownloadProgress>? progress = null, CancellationToken token = default)
        => DownloadEngine.RunQueued(nzb, title, Output, News.Host, port, News.User, News.Password, 2, progress, token, checkpoint);

    /// <summary>
    /// Ordinal order makes the comparison independent of culture: "Sample" sorts before "notes.txt"
    /// because uppercase letters come first.
    /// </summary>
    private string[] Published() => Directory.EnumerateFileSystemEntries(Output).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    // Pairs of entry name and text.
    private static byte[] Zip(params string[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and that
        // disposal is what finishes the archive before ToArray. An odd number of arguments makes
        // entries[i + 1] throw on the last name.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            for (int i = 0; i < entries.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open())) writer.Write(entries[i + 1]);
        return stream.ToArray();
    }

    [Fact]
    public void TheNewsServerLoginIsCheckedOverTls()
    {
        DownloadEngine.TestConnection(News.Host, News.TlsPort, News.User, News.Password, CancellationToken.None);
        var error = Assert.Throws<IOException>(() => DownloadEngine.TestConnection(News.Host, News.TlsPort, News.User, "wrong", CancellationToken.None));
        Assert.StartsWith("News server sign-in failed", error.Message);
    }

    // An obfuscated movie that its PAR2 set names, and a ZIP that tar.exe (bsdtar) extracts.
    [Fact]
    public void AReleaseIsPublishedUnderItsRealNames()
    {
        var movie = News.Random(300000, 1);
        File.WriteAllBytes(Path.Combine(dir, "Movie.Name.2024.mkv"), movie);
        // The par2 set is made under the real name before posting, so it records
        // Movie.Name.2024.mkv while the movie's own articles carry only the random hex name.
        News.Run(dir, "par2", "create", "-q", "-q", "-r5", "-n1", "Movie.Name.2024.par2", "Movie.Name.2024.mkv");
        var nzb = News.Nzb(dir, News.Post("5f0c3a9e7b2d4c18a6e1f03b9d7c2e54", movie, 3),
            News.Post("extras.zip", Zip("notes.txt", "cast and crew", "Sample/sample.txt", "a sample"), 2),
            News.Post("Movie.Name.2024.par2", File.ReadAllBytes(Path.Combine(dir, "Movie.Name.2024.par2")), 1));
        var result = Download(nzb, "Movie Name 2024");
        Assert.False(result.NeedsAttention, result.Message);
        // Only the renamed movie and the ZIP's contents are expected; neither extras.zip nor the
        // .par2 file may appear among the published names.
        Assert.Equal(new[] { "Movie.Name.2024.mkv", "Sample", "notes.txt" }, Published());
        Assert.Equal(movie, File.ReadAllBytes(Path.Combine(Output, "Movie.Name.2024.mkv")));
        Assert.Equal("a sample", File.ReadAllText(Path.Combine(Output, "Sample", "sample.txt")));
        Assert.Equal(Path.Combine(Output, "Movie.Name.2024.mkv"), result.RevealFile);
    }

    // The relay holds the transfer midway; the pause is taken as MainWindow.PauseActiveJob takes
    // it. The articles saved by then are cancelled on the server before the job resumes.
    [Fact]
    public void APausedDownloadResumesWithoutFetchingItsSavedArticles()
    {
        var data = News.Random(8 * 40000, 3);
        var posted = News.Post("data.bin", data, 8);
        var nzb = News.Nzb(dir, posted);
        var checkpoint = new DownloadCheckpoint(Directory.CreateDirectory(Path.Combine(dir, "job")).FullName);
        using var pause = new CancellationTokenSource();
        long saved = 0;
        using (var relay = new Relay(150000))
            Assert.ThrowsAny<OperationCanceledException>(() => Download(nzb, "Data", checkpoint, relay.Port, p =>
            {
                // The callback acts once. The first Downloading report with bytes done records
                // them and requests the pause, and the saved check keeps later reports from
                // overwriting that count.
                if (p.Stage != "Downloading" || p.CompletedBytes == 0 || saved != 0) return;
                saved = p.CompletedBytes;
                // PauseRequested is set before Cancel so the cancellation counts as a pause; the
                // Exists assertion below requires the checkpoint to survive it.
                checkpoint.PauseRequested = true;
                pause.Cancel();
            }, pause.Token));
        Assert.True(checkpoint.Exists);
        // Each part is 320000 / 8 = 40000 bytes, so SegmentBytes is 40000 * 2 + 1024 = 81024, and
        // a report of 162048 bytes gives kept = 2. The range requires the pause to fall after at
        // least one whole part and before all eight.
        var kept = (int)(saved / posted.SegmentBytes);
        Assert.InRange(kept, 1, 7);
        // Once these parts are cancelled, the resumed run can only produce byte-equal output by
        // taking them from the checkpoint instead of the server.
        foreach (var id in posted.Ids.Take(kept)) News.Cancel(id);
        checkpoint.PauseRequested = false;
        Download(nzb, "Data", checkpoint);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Output, "data.bin")));
        Assert.False(checkpoint.Exists);
    }

    // A truncated archive leaves the job in need of attention; once the whole archive is put in
    // its place, the retry extracts and publishes it.
    [Fact]
    public void ARetryFinishesAJobThatNeededAttention()
    {
        var zip = Zip("notes.txt", Convert.ToBase64String(News.Random(3000, 4)), "Sample/sample.txt", "a sample");
        // Only the first half of the archive is posted, so extraction fails on a truncated ZIP.
        var result = Download(News.Nzb(dir, News.Post("pack.zip", zip[..(zip.Length / 2)], 2)), "Pack");
        Assert.True(result.NeedsAttention);
        File.WriteAllBytes(Path.Combine(result.OutputDirectory, "pack.zip"), zip);
        var retry = ExtractionRetry.Run(result.OutputDirectory, null, CancellationToken.None, result.RetryDigest);
        Assert.False(retry.NeedsAttention, retry.Message);
        Assert.Equal("a sample", File.ReadAllText(Path.Combine(Output, "Sample", "sample.txt")));
    }

    // Part 2 is posted to the second server only, so the first answers 430 for it.
    [Fact]
    public void TheProPathTakesWhatTheFirstServerLacksFromTheNext()
    {
        var data = News.Random(60000, 5);
        // Part 2 goes to the second server's plain port and part 1 to the first, so neither server
        // alone holds the whole file.
        var nzb = News.Nzb(dir, News.Post("two.bin", data, 2, n => n == 2 ? News.Second : News.First));
        var servers = new[]
        {
            new NewsServer(News.Host, News.TlsPort, true, News.User, News.Password, 2, true, 1),
            new NewsServer(News.Host, News.SecondTls, true, News.User, News.Password, 2, true, 2),
        };
        DownloadEngine.RunServers(nzb, "Two", Output, servers, null, CancellationToken.None, null);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Output, "two.bin")));
    }

    [Fact]
    public void AMissingArticleFailsTheJobUnlessItIsTheOptionalNfo()
    {
        var clip = News.Random(50000, 6);
        // The selector returns null for every part, so the .nfo is listed in the NZB while no
        // server has its article.
        var nfo = News.Post("release.nfo", Encoding.ASCII.GetBytes("release notes"), 1, _ => null);
        Download(News.Nzb(dir, News.Post("clip.mkv", clip, 2), nfo), "Clip");
        Assert.Equal(new[] { "clip.mkv" }, Published());
        var lost = News.Post("lost.mkv", clip, 2, n => n == 1 ? News.First : null);
        // Part 2 of lost.mkv is never posted, so the job must throw rather than publish a partial
        // file, and the listing below stays as it was.
        var error = Assert.Throws<InvalidDataException>(() => Download(News.Nzb(dir, lost), "Lost"));
        Assert.Contains("required article", error.Message);
        Assert.Equal(new[] { "clip.mkv" }, Published());
    }
}
